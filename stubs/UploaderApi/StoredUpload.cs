// Stand-in of the home server: one session's upload as the stand-in keeps it in memory.
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace UploaderApi
{
    public sealed class StoredUpload
    {
        public string DeviceUUID { get; set; }
        public long SessionTime { get; set; }
        public string Format { get; set; }
        public string Folder { get; set; }
        public int NumChunks { get; set; }
        public bool Processed { get; set; }

        /// <summary>
        /// Chunks by their 1-based index, each {"index","size","crc"}; a chunk sent again replaces
        /// the earlier one.
        /// </summary>
        public SortedDictionary<int, JObject> Chunks { get; } = new SortedDictionary<int, JObject>();

        public JObject ToJson()
        {
            return new JObject
            {
                ["sessionTime"] = SessionTime,
                ["deviceUUID"] = DeviceUUID,
                ["format"] = Format,
                ["folder"] = Folder,
                ["chunks"] = new JArray(Chunks.Values)
            };
        }
    }
}
