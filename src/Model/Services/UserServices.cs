/*
 * ServiceLocations turns fixed web-interface paths into full URLs by prefixing each one with a
 * server root, and UserServices uses those URLs to look up a user's home server, log in, and keep
 * a login token on disk. Login and LoginWithToken both post to the singleton's LoginURL with an
 * uploader-version header. On a successful status they parse the returned user and hand their
 * cookie-bearing HttpClientHandler to ApplicationStateManager. GetHostAddress instead posts to the
 * static UtilServiceURL, which stays fixed to the configured server. Results and errors reach
 * callers through callbacks rather than return values or thrown exceptions, except for argument
 * checks.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;   
using log4net;
using System.Windows;
using System.Reflection;
using System.IO;
using System.Net.NetworkInformation;

namespace ObriNor.Model.Services
{
    /// <summary>
    /// A single shared instance whose URL properties are recomputed on every read. Assigning
    /// UserHomeServer on Instance therefore redirects every later URL built from it, while the
    /// static URLs stay as they were.
    /// </summary>
    sealed class ServiceLocations 
    {
        public static readonly string LiveURL = "https://api.uploader.example/api";

        /// <summary>
        /// BaseURL is read from the ServerURL setting once, when the type loads, and does not follow
        /// UserHomeServer, so UtilServiceURL always points at the configured server.
        /// </summary>
        public static readonly string BaseURL = Properties.Settings.Default.ServerURL;
        /// <summary>
        /// UserServices reaches this through the type, not through Instance, so it ignores any
        /// change made to UserHomeServer.
        /// </summary>
        public static readonly string UtilServiceURL = BaseURL + "/webinterface/UtilService.php";
        /// <summary>
        /// A public mutable field that starts equal to BaseURL and is prefixed onto every instance
        /// URL. If it holds S, LoginURL is S followed by /webinterface/Login.php.
        /// </summary>
        public string UserHomeServer = BaseURL;

        /// <summary>
        /// Every path begins with a slash, so a server root ending in a slash would yield a double
        /// slash in the joined URL.
        /// </summary>
        private readonly string LoginCall = "/webinterface/Login.php";        
        private readonly string UserServiceCall = "/webinterface/UserService.php";
        /// <summary>
        /// Most uploader paths already carry a query string naming the method. Any extra parameter
        /// a caller appends must therefore start with an ampersand, not a question mark.
        /// </summary>
        private readonly string UploaderServiceCall = "/webinterface/UploaderService.php?method=uploadChunk";
        private readonly string RegisterDeviceCall = "/webinterface/UploaderService.php?method=checkUnit";
        private readonly string DeviceUpdateAssociatedPlayerCall = "/webinterface/UploaderService.php?method=updateAssociatedPlayer";
        private readonly string DeviceHistoryCall = "/webinterface/UploaderService.php?method=getExistingUploadsForDevices";
        private readonly string ProcessRequestCall = "/webinterface/UploaderService.php?method=processData";
        private readonly string FriendlyNameRequestCall = "/webinterface/UploaderService.php?method=getFriendlyName";
        private readonly string GetFriendlyNamesRequestCall = "/webinterface/UploaderService.php?method=getFriendlyNames";
        private readonly string GetProcessingParametersCall = "/webinterface/UploaderService.php?method=getProcessingSettings";
        private readonly string SetFriendlyNameRequestCall = "/webinterface/UploaderService.php?method=setFriendlyName";
        private readonly string SaveSuspiciousFoldersRequestCall ="/webinterface/UploaderService.php?method=saveSuspiciousFolders";
        private readonly string CheckSyncStateCall = "/webinterface/UploaderService.php?method=checkSyncState";
        
        private readonly string UnitSettingsCall = "/webinterface/UnitService.php?method=getSettings";
        private readonly string GetFirmwareVersionCall = "/webinterface/UnitService.php?method=getFirmwareVersion";
        private readonly string GetFirmwareCall = "/webinterface/UnitService.php?method=getFirmware";
        /// <summary>
        /// The {0} placeholder is left in the string returned by ImageFormat, so callers fill in
        /// the player ID with string.Format themselves.
        /// </summary>
        private readonly string ImageFormatCall = "/webinterface/PlayerService.php?playerID={0}";
        private readonly string StatusURLCall = "/webinterface/Status.php";
      
        

        /// <summary>
        /// Static field initializers run in textual order, and BaseURL is declared above this line.
        /// BaseURL is therefore already set when the private constructor runs and UserHomeServer is
        /// initialized from it.
        /// </summary>
        private readonly static ServiceLocations instance = new  ServiceLocations();

        /// <summary>
        /// creates a service locations object
        /// </summary>
        private ServiceLocations()
        {

        }

        /// <summary>
        /// Returns the Singleton Instance of ServiceLocations
        /// </summary>
        public static ServiceLocations Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Both Login and LoginWithToken post here, so changing UserHomeServer changes where either
        /// login goes.
        /// </summary>
        public string LoginURL
        {
            get
            {
                return UserHomeServer + LoginCall;
            }
        }

        /// <summary>
        /// Unlike the other properties, the result is a format string, not a finished URL.
        /// </summary>
        public string ImageFormat
        {
            get
            {
                return UserHomeServer + ImageFormatCall;
            }
        }
        public string UserService
        {
            get
            {
                return UserHomeServer + UserServiceCall;
            }
        }

        public string RegisterDevice
        {
            get
            {
                return UserHomeServer + RegisterDeviceCall;
            }
        }

        public string GetFirmwareVersion
        {
            get
            {
                return UserHomeServer + GetFirmwareVersionCall;
            }
        }

        public string GetFirmware
        {
            get
            {
                return UserHomeServer + GetFirmwareCall;
            }
        }

        public string UpdateAssociatedPlayer
        {
            get
            {
                return UserHomeServer + DeviceUpdateAssociatedPlayerCall;
            }
        }


        public string UnitSettings
        {
            get
            {
                return UserHomeServer + UnitSettingsCall;
            }
        }

        public string DeviceHistory
        {
            get
            {
                return UserHomeServer + DeviceHistoryCall;
            }
        }

        public string FriendlyNameRequest
        {
            get
            {
                return UserHomeServer + FriendlyNameRequestCall;
            }
        }

        public string ProcessRequest
        {
            get
            {
                return UserHomeServer + ProcessRequestCall;
            }
        }

        public string GetProcessingParameters
        {
            get
            {
                return UserHomeServer + GetProcessingParametersCall;
            }
        }

        public string GetFriendlyNamesRequest
        {
            get
            {
                return UserHomeServer + GetFriendlyNamesRequestCall;
            }
        }

        public string SetFriendlyNameRequest
        {
            get
            {
                return UserHomeServer + SetFriendlyNameRequestCall;
            }
        }

        public string SaveSuspiciousFoldersRequest
        {
            get
            {
                return UserHomeServer + SaveSuspiciousFoldersRequestCall;
            }
        }
        
        public string UploaderServiceURL
        {
            get
            {
                return UserHomeServer + UploaderServiceCall;
            }
        }
        
        public string CheckSyncState
        {
            get
            {
                return UserHomeServer + CheckSyncStateCall;
            }
        }


        /// <summary>
        /// Returns a string representing the Address for
        /// making status check
        /// </summary>
        public string StatusURL
        {
            get
            {
                return UserHomeServer + StatusURLCall;
            }
        }
    }

    /// <summary>
    /// Each login attempt builds its own HttpClient and cookie container. The token file lives at a
    /// fixed path under the roaming application-data folder and is shared by all instances.
    /// </summary>
    public sealed class UserServices
    {
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        
        static readonly string TokenFileFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Device Uploader");
        /// <summary>
        /// StoreToken overwrites this file, RetrieveToken reads it whole, and ClearToken deletes
        /// it.
        /// </summary>
        static readonly string TokenFile = Path.Combine(TokenFileFolder, "user.ptu");
        /// <summary>
        /// Doubled braces are literal braces for String.Format. Values must pass through EscapeJson
        /// first, or a quote in a password would end the JSON string early.
        /// </summary>
        private static readonly string LoginRequestFormat = "{{\"userName\":\"{0}\", \"password\":\"{1}\"}}";
        /// <summary>
        /// The email is embedded in a nested parameters object, and the server's reply is expected
        /// to carry the address in its Data field.
        /// </summary>
        private static readonly string ServerRequestFormat = "{{\"method\":\"getUserServer\", \"parameters\":{{\"email\":\"{0}\"}}}}";

        /// <summary>
        /// The header name under which LoginWithToken sends the saved token instead of a credential
        /// body.
        /// </summary>
        private static readonly string TokenIdentifier = "X-XSRF-TOKEN";
        private static readonly string UploaderVersion = "UploaderVersion";
        /// <summary>
        /// Both login paths compare the server's Data text to this value to decide whether to show
        /// the wrong-version message.
        /// </summary>
        private static readonly string ServerErrorWrongVersion = "server.error.login.wrong.version";
        //this string is used at login to verify that fatal errors are being sent correctly.
        private const string TestFatalCheck = "email.error!";
        /// <summary>
        /// Runs once before any static member is used. It makes sure the folder exists so
        /// WriteAllText in StoreToken does not fail on a missing directory; CreateDirectory does
        /// nothing when the folder is already there.
        /// </summary>
        static UserServices()
        {
            Directory.CreateDirectory(TokenFileFolder);
        }

        /// <summary>
        /// JsonConvert.ToString yields a quoted JSON literal with escapes, and the substring drops
        /// the surrounding quotes. For example, a"b becomes the six characters "a\"b", and the
        /// result is a\"b.
        /// </summary>
        private static string EscapeJson(string value)
        {
            string quoted = JsonConvert.ToString(value);
            return quoted.Substring(1, quoted.Length - 2);
        }

        /// <summary>
        /// Writes the token, a newline, then the endpoint, replacing any earlier file. A null
        /// endpoint appends nothing, leaving a trailing newline. Any write error is swallowed and
        /// reported only as a false return.
        /// </summary>
        public bool StoreToken(string token, string endpoint)
        {
            if (token == null)
                throw new ArgumentNullException("token");

            // Null is rejected by the check above, so only the empty string gets here.
            if (string.IsNullOrEmpty(token))
                throw new ArgumentException("token empty");

            bool ret = false;
            try
            {
                StringBuilder tokenAndEndpoint = new StringBuilder(token);
                tokenAndEndpoint.Append("\n");
                tokenAndEndpoint.Append(endpoint);
                File.WriteAllText(TokenFile, tokenAndEndpoint.ToString());

                ret = true;
            }
            catch (Exception)
            {
            }

            return ret;
        }

        /// <summary>
        /// Returns the raw file text, token and endpoint lines together, so a caller must split on
        /// the newline itself. It returns null when the file is absent or reading fails, and the
        /// failure is logged.
        /// </summary>
        public string RetrieveToken()
        {
            string ret = null;
            try
            {
                if (File.Exists(TokenFile))
                {
                    using (StreamReader stream = new StreamReader(TokenFile))
                    {
                        ret = stream.ReadToEnd();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e.ToString());
            }

            return ret;
        }


        /// <summary>
        /// Posts a getUserServer request and answers through the callback. It passes the address
        /// when the status is 1 and the data parses, null and null for an empty reply or another
        /// status, and null plus the exception for any network or parse error. Because the method
        /// is async, the null-username exception faults the returned Task instead of reaching the
        /// callback.
        /// </summary>
        public async Task GetHostAddress(String username, Action<ServerAddress, Exception> callback)
        {
            if (username == null) {
                throw new ArgumentException("username");
            }

            using (var client = new HttpClient())
            {
                try {
                    HttpContent requestServer = new StringContent(String.Format(ServerRequestFormat, EscapeJson(username)));

                    HttpResponseMessage responseServer = await client.PostAsync(ServiceLocations.UtilServiceURL, requestServer);

                    string responseStringServer = await responseServer.Content.ReadAsStringAsync();

                    // The reply is parsed twice: first into the ServiceResponse envelope, then its
                    // Data is turned back into text with ToString and parsed into
                    // ServerAddressContainer.
                    var postResultServer = JsonConvert.DeserializeObject<ServiceResponse>(responseStringServer);

                    if (postResultServer != null) {
                        ServerAddressContainer serverAddress = null;
                        // Only status 1 counts as success; any other status leaves serverAddress
                        // null and falls through to the null/null callback.
                        if (postResultServer.Status == 1) {
                            serverAddress = JsonConvert.DeserializeObject<ServerAddressContainer>(postResultServer.Data.ToString());
                        }

                        if (serverAddress != null) {
                            callback.Invoke(serverAddress.UserHomeServer, null);
                            return;
                        }
                    }
                    callback.Invoke(null, null);
                    return;
                }
                catch (Exception e) {
                    callback.Invoke(null, e);
                    return;
                }
            }
        }

        /// <summary>
        /// Sends escaped credentials as JSON with a version header. The callback receives the
        /// parsed user only on status 1. A failed status, including a wrong version, arrives as
        /// null and null, and the only difference for the user is the message box.
        /// </summary>
        public async Task Login(String username, String password, Action<User, Exception> callback)
        {
            if (username == null)
                throw new ArgumentNullException("username");

            if (password == null)
                throw new ArgumentNullException("password");

            if (callback == null)
                throw new ArgumentNullException("callback");

            CookieContainer cookieJar = new CookieContainer();
            HttpClientHandler handler = new HttpClientHandler();
            handler.CookieContainer = cookieJar;

            // Passing false keeps the handler alive after the client is disposed. This matters
            // because on success the handler and its session cookies are handed to
            // ApplicationStateManager for later requests.
            using (var client = new HttpClient(handler, false))
            {
                try
                {
                    // This username writes a fatal log entry, and the login request then goes
                    // ahead as normal.
                    if (TestFatalCheck.Equals(username))
                    {
                        Log.Fatal("Testing remote reporting");
                    }

                    HttpContent requestContent = new StringContent(
                        String.Format(LoginRequestFormat, EscapeJson(username), EscapeJson(password))
                        );

                    // The server can compare this header with its own expectation and answer with
                    // ServerErrorWrongVersion.
                    client.DefaultRequestHeaders.Add(UploaderVersion, ApplicationStateManager.Instance.AppVersion);


                    HttpResponseMessage response = await client.PostAsync(ServiceLocations.Instance.LoginURL, requestContent);

                    string responseString = await response.Content.ReadAsStringAsync();

                    var postResult = JsonConvert.DeserializeObject<ServiceResponse>(responseString);

                    if (postResult != null)
                    {
                        User user = null;
                        if (postResult.Status == 1)
                        {
                            user = JsonConvert.DeserializeObject<User>(postResult.Data.ToString());
                            // The handler is stored only on success, so a failed login leaves any
                            // earlier handler in place.
                            ApplicationStateManager.Instance.Handler = handler;
                        }
                        else if (String.Equals(ServerErrorWrongVersion, postResult.Data.ToString()))
                        {
                            // The user is still null here, so the callback below reports failure
                            // after the box is dismissed.
                            MessageBox.Show(ObriNor.Properties.Resources.WrongVersion);
                        }

                        callback.Invoke(user, null);
                        return;
                    }
                    // Reached when the body deserializes to null, such as an empty reply.
                    callback.Invoke(null, null);
                    return;
                }
                catch (Exception e)
                {
                    // Network failures, a non-JSON body, and a Data value that will not parse as
                    // User all land here.
                    callback.Invoke(null, e);
                    return;
                }
            }
        }

        // attempt to log in using the token we have saved in the token file.
        public async Task LoginWithToken(string token, Action<User, Exception> callback)
        {
            // RetrieveToken returns token and endpoint in one string, and the value passed here
            // goes into the header unchanged.
            if (token == null)
                throw new ArgumentNullException("token");

            if (callback == null)
                throw new ArgumentNullException("callback");

            CookieContainer cookieJar = new CookieContainer();
            HttpClientHandler handler = new HttpClientHandler();
            handler.CookieContainer = cookieJar;

            // As in Login, the client does not dispose the handler, so it can outlive this block
            // once stored.
            using (var client = new HttpClient(handler, false))
            {
                // empty post data, the token is sent as a header.
                using (var formData = new MultipartFormDataContent())
                {
                    try
                    {
                        client.DefaultRequestHeaders.Add(TokenIdentifier, token);
                        client.DefaultRequestHeaders.Add(UploaderVersion, ApplicationStateManager.Instance.AppVersion);
                        

                        // The empty multipart body only satisfies PostAsync; the server reads the
                        // token from the header.
                        HttpResponseMessage response = await client.PostAsync(ServiceLocations.Instance.LoginURL, formData);

                        string responseString = await response.Content.ReadAsStringAsync();
                        // Parse failures are caught here and network failures by the outer catch,
                        // and both report to the callback the same way.
                        try
                        {
                            var postResult = JsonConvert.DeserializeObject<ServiceResponse>(responseString);

                            if (postResult != null)
                            {
                                // Unlike Login, success calls back from inside this branch and
                                // returns at once.
                                if (postResult.Status == 1)
                                {
                                    User user = JsonConvert.DeserializeObject<User>(postResult.Data.ToString());
                                    ApplicationStateManager.Instance.Handler = handler;

                                    callback.Invoke(user, null);
                                    return;
                                }
                                else if (String.Equals(ServerErrorWrongVersion, postResult.Data.ToString()))
                                {
                                    MessageBox.Show(ObriNor.Properties.Resources.WrongVersion);
                                }

                                callback.Invoke(null, null);
                                return;
                            }
                            // An empty reply is a rejected token too, so the caller always hears back.
                            callback.Invoke(null, null);
                            return;
                        }
                        catch (Exception e) {
                            callback.Invoke(null, e);
                            return;
                        }
                    }
                    catch (Exception e)
                    {
                        callback.Invoke(null, e);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Static, unlike StoreToken and RetrieveToken. File.Delete does not throw when the file is
        /// already gone, so calling this twice is harmless.
        /// </summary>
        public static void ClearToken()
        {
          File.Delete(TokenFile);
        }
    }
}
