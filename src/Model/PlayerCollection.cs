/*
 * JSON-mapped player list, plus the ID stored as lastStoredPlayerID and exposed as LastUsedPlayer.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ObriNor.Model
{
    public sealed class PlayerCollection
    {
        [JsonProperty("players")]
        public List<Player> Players { get; set; }
        [JsonProperty("lastStoredPlayerID")]
        public int LastUsedPlayer { get; set; }
    }
}
