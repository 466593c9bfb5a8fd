/*
 * JSON wrapper exposing the userHomeServer object as a ServerAddress.
 */
using Newtonsoft.Json;

namespace ObriNor.Model
{
    public sealed class ServerAddressContainer
    {
        [JsonProperty("userHomeServer")]
        public ServerAddress UserHomeServer { get; set; }
    }
}
