/*
 * Fetches a user's players from the user service and downloads images. GetPlayers posts a JSON
 * request with the token header, reads the reply as a ServiceResponse and turns its Data into
 * players sorted by name. The callback overload awaits that result and passes the list on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ObriNor.Model;
using Newtonsoft.Json.Linq;
using log4net;

namespace ObriNor.Model.Services
{
    public class PlayerService
    {
        /// <summary>
        /// Doubled braces are literal in string.Format, so userID 42 gives
        /// {"method":"getAbbreviatedUserPlayers", "parameters":{"userID":42}}.
        /// </summary>
        private readonly string PlayerRequestFormat = "{{\"method\":\"getAbbreviatedUserPlayers\", \"parameters\":{{\"userID\":{0}}}}}";
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public async Task GetPlayers(int userID, Action<List<Player>> callback)
        {
            List<Player> players = await GetPlayers(userID);
            callback(players);
        }

        public async Task<List<Player>> GetPlayers(int userID)
        {
            using (HttpClient client = new HttpClient())
            {
                try
                {
                    client.DefaultRequestHeaders.Add("X-XSRF-TOKEN", ApplicationStateManager.Instance.Token);
                    var content = new StringContent(string.Format(PlayerRequestFormat, userID));
                    HttpResponseMessage response = await client.PostAsync(ServiceLocations.Instance.UserService, content);
                    ServiceResponse obj = JsonConvert.DeserializeObject<ServiceResponse>(await response.Content.ReadAsStringAsync());

                    // Status 1 is the only success case. Data is serialized back to text and
                    // parsed as a player list.
                    if (obj != null && obj.Status == 1)
                    {
                        return JsonConvert.DeserializeObject<List<Player>>(obj.Data.ToString()).OrderBy(p => p.Name).ToList();
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and not rethrown.
                    Log.Error(ex.ToString());
                }
            }

            // Reached on any error or non-success status, so callers get an empty list, never
            // null.
            return new List<Player>();
        }

        /// <summary>
        /// Blocks on a synchronous request and lets request, network and image-format exceptions
        /// reach the caller.
        /// </summary>
        public static System.Drawing.Image GetImageFromURL(string url)
        {
            System.Drawing.Image img;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (System.IO.Stream stream = response.GetResponseStream())
            {
                // The image needs its stream open for as long as it lives, so it is built from a
                // copy in memory that is not closed with the response.
                var memory = new System.IO.MemoryStream();
                stream.CopyTo(memory);
                img = System.Drawing.Image.FromStream(memory);
            }

            return img;
        }
    }
}
