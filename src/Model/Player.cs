/*
 * JSON-mapped player record; displayName maps onto the Name property.
 */
using Newtonsoft.Json;

namespace ObriNor.Model
{
    public sealed class Player
    {
        [JsonProperty("playerID")]
        public int PlayerID { get; set; }
        [JsonProperty("displayName")]
        public string Name { get; set; }
    }
}
