using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Newtonsoft.Json;
using ObriNor.Model;
using ObriNor.Model.Services;
using UploaderApi;
using Xunit;

namespace ObriNor.Tests
{
    /// <summary>
    /// Starts the home server's stand-in on a free 127.0.0.1 port and points the ServerURL setting
    /// at it before any test of the collection touches ServiceLocations, which reads it once.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        public const string Email = "coach@club.example";
        public const string Password = "letmein";
        public const string KnownPod = "A1B2C3D4E5F6A7B8C9D0E1F2";

        public ServerFixture()
        {
            var port = FreePort();
            Server = new UploaderServer(string.Format("http://127.0.0.1:{0}/", port));
            Server.Start();
            Properties.Settings.Default["ServerURL"] = string.Format("http://127.0.0.1:{0}/api", port);
        }

        public UploaderServer Server { get; }

        /// <summary>
        /// A 127.0.0.1 port that nothing listens on.
        /// </summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Logs in the way UserServices.Login does and keeps the session the way the login page
        /// does, since neither can run without WPF.
        /// </summary>
        public void LogIn()
        {
            ApplicationStateManager.Instance.AppVersion = "5.69.0000";
            var handler = new HttpClientHandler { CookieContainer = new CookieContainer() };
            using (var client = new HttpClient(handler, false))
            {
                client.DefaultRequestHeaders.Add("UploaderVersion", ApplicationStateManager.Instance.AppVersion);
                var body = new StringContent(JsonConvert.SerializeObject(new { userName = Email, password = Password }));
                var reply = client.PostAsync(ServiceLocations.Instance.LoginURL, body).Result;
                var result = JsonConvert.DeserializeObject<ServiceResponse>(reply.Content.ReadAsStringAsync().Result);
                Assert.Equal(1, result.Status);

                var user = JsonConvert.DeserializeObject<User>(result.Data.ToString());
                ApplicationStateManager.Instance.Handler = handler;
                ApplicationStateManager.Instance.UserID = user.UserID;
                ApplicationStateManager.Instance.DisplayName = user.Email;
                ApplicationStateManager.Instance.Token = user.SessionToken;
            }
        }

        /// <summary>
        /// Stops the upload worker, a foreground thread, as the program does when it closes.
        /// </summary>
        public void Dispose()
        {
            UploadManager.Instance.Stop();
            Server.Stop();
        }
    }
}
