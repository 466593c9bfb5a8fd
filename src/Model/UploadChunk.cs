using Newtonsoft.Json;

namespace ObriNor.Model
{
    public sealed class UploadChunk
    {
        [JsonProperty("index")]
        public int Index { get; set; }

        [JsonProperty("size")]
        public int ChunkSize { get; set; }

        [JsonProperty("crc")]
        public string CRC { get; set; }
    }

    public class UploadDetails
    {
        public DeviceSession Session { get; set; }

        public string ZipFileName { get; set; }

        public long FileSize { get; set; }

        public long ChunkSize { get; set; }

        /// <summary>
        /// Gets or sets a Upload Model that can be used to resume incomplete uploads
        /// </summary>
        public Upload PartialUpload { get; set; }
    }
}
