/*
 * JSON data models for uploads: a unit scan reply, an uploaded session with its chunk list, a
 * queued upload job, the server's lists of completed and partial uploads, and a signed-in user.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ObriNor.Model
{
    public class UnitScanResponse
    {
        [JsonProperty("isValidUnit")]
        public bool IsValidUnit { get; set; }

        [JsonProperty("player")]
        public Player Player { get; set; }
    }

    public class Upload
    {
        [JsonProperty("sessionTime")]
        public int SessionTime { get; set; }

        [JsonProperty("deviceUUID")]
        public string DeviceUUID { get; set; }

        [JsonProperty("format")]
        public string Format { get; set; }

        [JsonProperty("folder")]
        public string Folder { get; set; }

        [JsonProperty("chunks")]
        public List<UploadChunk> Chunks { get; set; }
    }

    /// <summary>
    /// Unlike Upload, this has no JsonProperty names. It carries one session through the
    /// UploadManager queue.
    /// </summary>
    public class UploadJob
    {
        public int PlayerID { get; set; }

        public int IssueCount { get; set; }

        public string CompressedFile { get; set; }

        public long SessionTime { get; set; }

        public string DeviceUUID { get; set; }

        public long CompressedSize { get; set; }

        public long UnCompressedSize { get; set; }

        public string DeviceFirmware { get; set; }

        public string Folder { get; set; }

        public string Snapshot { get; set; }

        public int FreeDiskSpace { get; set; }

        public int TotalDiskSpace { get; set; }

        public List<UploadChunk> ExistingChunks { get; set; }

        public ProcessingParameters Parameters { get; set; }

        /// <summary>
        /// A public field that may stay null. UploadManager.Upload checks it for null, then passes
        /// the size that SendFiles reports on success, or -1 on failure.
        /// </summary>
        public System.Action<int> UpdateProgress;
    }

    public class UploadResponse
    {
        /// <summary>
        /// Both lists start empty, so a reply that leaves out "completed" or "partial" still gives
        /// lists to iterate.
        /// </summary>
        public UploadResponse()
        {
            Completed = new List<Upload>();
            Partial = new List<Upload>();
        }

        [JsonProperty("completed")]
        public List<Upload> Completed { get; set; }

        [JsonProperty("partial")]
        public List<Upload> Partial { get; set; }
    }

    public class User
    {
        public string Email { get; set; }

        public int PlayerID { get; set; }

        public int UserID { get; set; }

        public string SessionToken { get; set; }

        public string Message { get; set; }
    }
}
