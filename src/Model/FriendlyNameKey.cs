/*
 * JSON-mapped pair of a device UUID and its friendly name.
 */
using Newtonsoft.Json;

namespace ObriNor.Model
{
    public class FriendlyNameKey
    {
        [JsonProperty("uuid")]
        public string DeviceUUID { get; set; }
        [JsonProperty("friendlyName")]
        public string FriendlyName { get; set; }
    }
}
