/*
 * Connects a desktop uploader to its web service and to session-recording units mounted as drives.
 * The network methods each post an empty body with request headers, starting with the token from
 * ApplicationStateManager.Instance, and read a JSON envelope whose Status field decides success.
 * The drive methods find units by a marker file, read the firmware and device UID from their
 * files, and gather session folders into DeviceSession records. CompressSessionData turns one
 * session into a zip under ZipLocation, converting files through NativeMethods with
 * ProcessingParameters from the server, and SendFiles uploads such a zip in chunks.
 * RunDiskCleanupUntilThreshold deletes old, already uploaded session folders from a unit. Several
 * methods share the cancel flag, the shared HTTP handler and the SendMap and CompressionMap guards
 * on ApplicationStateManager.Instance.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ObriNor.Extensions;
using ObriNor.Utility;

namespace ObriNor.Model.Services
{
    /// <summary>
    /// Holds only static members, so every caller shares the same logger, zip folder and constants.
    /// </summary>
    public sealed class UnitService : BaseService
    {
        //--------------------------------------------------------------CONSTANTS
        #region CONSTANTS

        private const int HeaderSize = 256;
        private static readonly int MinNumFiles = 1;
        /// <summary>
        /// ParseDate returns int.MaxValue for any parsed time that is not later than this cutoff,
        /// so such files never set a session start.
        /// </summary>
        private static readonly DateTime MinDate = new DateTime(2013, 01, 01);

        /// <summary>
        /// GetDescriptor needs at least this many comma-separated fields in a file header before it
        /// reads the firmware and UID fields.
        /// </summary>
        private const int MinimumHeaderParts = 3;

        /// <summary>
        /// Position of the firmware field in the comma-split header that GetDescriptor reads.
        /// </summary>
        private const int FirmwareHeaderIndex = 1;
        /// <summary>
        /// Position of the device ID field in the same split header; GetDescriptor keeps only its
        /// first DeviceIDLength characters.
        /// </summary>
        private const int DeviceIDHeaderIndex = 2;

        /// <summary>
        /// If the device ID field is shorter than this, Substring throws and GetDescriptor returns
        /// null.
        /// </summary>
        private const int DeviceIDLength = 24;

        /// <summary>
        /// ScanPod keeps only file timestamps above this Unix-seconds value when it picks the
        /// earliest start of a Session folder.
        /// </summary>
        private const int ExcludeSessionDate = 1388534400; // 01/01/2014 00:00:00

        /// <summary>
        /// Added to the two-digit year in a file name, so "14" becomes 2014.
        /// </summary>
        private const int DateStartYear = 2000;
        /// <summary>
        /// Character offsets into the whole file name for the two-digit year, month and day used by
        /// ParseDate.
        /// </summary>
        private const int YearIndex = 4;
        private const int MonthIndex = 6;
        private const int DayIndex = 8;

        /// <summary>
        /// Character offsets into the part after the first underscore for the two-digit hour,
        /// minute and second.
        /// </summary>
        private const int HourIndex = 0;
        private const int MinuteIndex = 2;
        private const int SecondIndex = 4;

        /// <summary>
        /// WriteLogFile deletes the device's cleanup log before appending when the existing file is
        /// larger than this many bytes.
        /// </summary>
        private const int diskCleanupMaxLogFileSize = 800000;
        /// <summary>
        /// Default byteLimit of RunDiskCleanupUntilThreshold; once this many bytes have been
        /// removed, no further folder is deleted.
        /// </summary>
        private const long diskCleanupMaxDeletionThreshold = 2000000;

        private const bool diskCleanupWriteHiddenLogToDevice = true;

        /// <summary>
        /// FindUnits treats a ready drive as a unit only when this file sits in its root directory.
        /// </summary>
        private const string CounterFile = "counter.dat";

        /// <summary>
        /// Header names used by GetSettings; other methods write the same names as literals with
        /// different casing.
        /// </summary>
        private static string XSRF = "x-xsrf-token";
        private static string DeviceUID = "deviceuid";

        /// <summary>
        /// SendFiles reads the zip in blocks of this many bytes, so a 300000-byte file goes out as
        /// 128000, 128000 and 44000 bytes, three chunks.
        /// </summary>
        public static readonly int MaxChunkSize = 128000;


        /// <summary>
        /// The logger is named after the declaring type, found through reflection on the current
        /// method.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);



        #endregion//CONSTANTS

        //--------------------------------------------------------------MODEL
        #region MODEL

        //--------------------------------------------------------------

        public static string ZipLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Player Tek\PlayerData"); // temporary location of where the zip file are written.

        #endregion//MODEL

        //------------------------------------------------------------------COMMANDS
        #region COMMANDS

        #endregion//COMMANDS

        #region SERVICES


        static UnitService()
        {
            // Runs once before the class is first used, so ZipLocation exists before
            // CompressSessionData opens a file in it; nothing happens if the folder already
            // exists.
            Directory.CreateDirectory(ZipLocation);
        }


        /// <summary>
        /// Register device to unit
        /// </summary>
        /// <param name="deviceUUID"></param>
        /// <param name="firmwareVersion"></param>
        /// <returns></returns>
        public async static Task<UnitScanResponse> RegisterDevice(string deviceUUID, string firmwareVersion)
        {
            // Unlike most methods here, nothing is caught, so network and JSON errors reach the
            // caller.
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("X-XSRF-TOKEN", ApplicationStateManager.Instance.Token);
                client.DefaultRequestHeaders.Add("UserID", ApplicationStateManager.Instance.UserID.ToString());
                // The device UUID, firmware and app version all travel as headers, since the post
                // body is null.
                client.DefaultRequestHeaders.Add("DeviceID", deviceUUID);
                client.DefaultRequestHeaders.Add("FirmwareVersion", firmwareVersion);
                client.DefaultRequestHeaders.Add("AppVersion", ApplicationStateManager.Instance.AppVersion);

                var response = await client.PostAsync(ServiceLocations.Instance.RegisterDevice, null);
                string responseStr = await response.Content.ReadAsStringAsync();

                // GetServerResponse turns the raw text into the envelope; when it yields null the
                // method falls through to return null.
                var result = GetServerResponse(responseStr);

                if (result != null)
                {
                    // Status 0 is a refusal; the Data text then tells which exception to throw.
                    if (result.Status == 0)
                    {
                        // When Data matches ServerErrorRestrictedPod the caller gets
                        // PodLevelException; any other refusal becomes
                        // UnauthorizedAccessException.
                        if (string.Equals(ServerErrorRestrictedPod, result.Data.ToString()))
                        {
                            throw new PodLevelException();
                        }

                        throw new UnauthorizedAccessException();
                    }

                    // On any non-zero status, Data holds the JSON of a UnitScanResponse and is
                    // parsed a second time.
                    return JsonConvert.DeserializeObject<UnitScanResponse>(result.Data.ToString());
                }
            }

            return null;
        }

        /// <summary>
        /// Request Latest Firmware Version
        /// </summary>
        /// <returns></returns>
        public async static Task<string> GetLatestFirmwareVersion()
        {

            // Each request uses its own HttpClient, disposed when the using block ends.
            using (var client = new HttpClient())
            {
                try
                {
                    client.DefaultRequestHeaders.Add("x-xsrf-token", ApplicationStateManager.Instance.Token);
                    var response = await client.PostAsync(ServiceLocations.Instance.GetFirmwareVersion, null);
                    string resStr = await response.Content.ReadAsStringAsync();
                    ServiceResponse srvceResponse = JsonConvert.DeserializeObject<ServiceResponse>(resStr);
                    // Only Status 1 counts as success; Data comes back as its string form. Errors
                    // are logged and the method returns null.
                    if (srvceResponse != null && srvceResponse.Status == 1)
                    {
                        return srvceResponse.Data.ToString();
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e.ToString());
                }
            }
            return null;
        }


        /// <summary>
        /// Get Latest Firmware
        /// </summary>
        /// <returns></returns>
        public static async Task<object> GetLatestFirmware()
        {

            using (var client = new HttpClient())
            {
                try
                {
                    client.DefaultRequestHeaders.Add("x-xsrf-token", ApplicationStateManager.Instance.Token);
                    // Same envelope handling as GetLatestFirmwareVersion, but Data goes back as
                    // the raw deserialized object, not a string.
                    var response = await client.PostAsync(ServiceLocations.Instance.GetFirmware, null);
                    string resStr = await response.Content.ReadAsStringAsync();
                    ServiceResponse srvceResponse = JsonConvert.DeserializeObject<ServiceResponse>(resStr);
                    if (srvceResponse != null && srvceResponse.Status == 1)
                    {
                        return srvceResponse.Data;
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e.ToString());
                }
            }
            return null;
        }

        /// <summary>
        ///  Associate Player to Unit
        /// </summary>
        /// <param name="playerID">Player ID</param>
        /// <param name="deviceUID">Device UID</param>
        /// <returns>True if successful</returns>

        public async static Task<bool> UpdateAssociatedPlayer(int playerID, string deviceUID)
        {
            // Player and device are sent as headers; the result is true only when the envelope has
            // Status 1, and false on any other status, a null envelope or an exception.
            using (var client = new HttpClient())
            {
                try
                {
                    client.DefaultRequestHeaders.Add("X-XSRF-TOKEN", ApplicationStateManager.Instance.Token);
                    client.DefaultRequestHeaders.Add("DeviceUID", deviceUID);
                    client.DefaultRequestHeaders.Add("PlayerID", playerID.ToString());
                    var response = await client.PostAsync(ServiceLocations.Instance.UpdateAssociatedPlayer, null);
                    string resStr = await response.Content.ReadAsStringAsync();
                    ServiceResponse srvceResponse = JsonConvert.DeserializeObject<ServiceResponse>(resStr);
                    if (srvceResponse != null && srvceResponse.Status == 1)
                    {
                        return true;
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e.ToString());
                }
            }

            return false;
        }


        /// <summary>
        /// Get Device Settings
        /// </summary>
        /// <param name="uid">Device UID</param>
        /// <returns>Device Settings</returns>
        public async static Task<UnitSettings> GetSettings(string uid)
        {
            using (var client = new HttpClient())
            {
                try
                {
                    // Header names come from the XSRF and DeviceUID fields rather than literals.
                    client.DefaultRequestHeaders.Add(XSRF, ApplicationStateManager.Instance.Token);
                    client.DefaultRequestHeaders.Add(DeviceUID, uid);
                    var response = await client.PostAsync(ServiceLocations.Instance.UnitSettings, null);
                    string resStr = await response.Content.ReadAsStringAsync();
                    ServiceResponse srvceResponse = JsonConvert.DeserializeObject<ServiceResponse>(resStr);
                    if (srvceResponse != null && srvceResponse.Status == 1)
                    {
                        UnitSettings settings = JsonConvert.DeserializeObject<UnitSettings>(srvceResponse.Data.ToString());
                        // A missing settings object, or a Settings value equal to this fixed
                        // eight-character string, yields null, just like a failed request.
                        if (settings == null || settings.Settings.Equals("00000000"))
                        {
                            return null;
                        }
                        return settings;
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e.ToString());
                }
            }
            return null;
        }


        /// <summary>
        /// Get Device History
        /// </summary>
        /// <param name="deviceUUIDs">Unit IDs</param>
        /// <returns>Unit History</returns>
        public async static Task<UploadResponse> GetDeviceHistory(List<string> deviceUUIDs)
        {
            using (var client = new HttpClient())
            {
                try
                {
                    // The UUIDs are sent as one header joined by commas with no spaces, so
                    // ["A","B"] becomes "A,B".
                    string uuids = string.Join(",", deviceUUIDs.ToArray());
                    client.DefaultRequestHeaders.Add("X-XSRF-TOKEN", ApplicationStateManager.Instance.Token);
                    client.DefaultRequestHeaders.Add("DeviceUUIDS", uuids);
                    var response = await client.PostAsync(ServiceLocations.Instance.DeviceHistory, null);
                    string resStr = await response.Content.ReadAsStringAsync();

                    ServiceResponse srvceResponse = JsonConvert.DeserializeObject<ServiceResponse>(resStr);
                    if (srvceResponse != null && srvceResponse.Status == 1)
                    {
                        // On Status 1 the Data text is parsed as the UploadResponse; any failure
                        // logs the error and returns null.
                        return JsonConvert.DeserializeObject<UploadResponse>(srvceResponse.Data.ToString());
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e.ToString());
                }
            }
            return null;
        }

        /// <summary>
        /// Request a Friendly Name from server
        /// </summary>
        /// <param name="uuid">Device UID</param>
        /// <returns>Friendly Name if assigned</returns>
        public async static Task<FriendlyNameKey> RequestFriendlyName(string uuid)
        {
            using (var client = new HttpClient())
            {
                try
                {
                    client.DefaultRequestHeaders.Add("X-XSRF-TOKEN", ApplicationStateManager.Instance.Token);
                    client.DefaultRequestHeaders.Add("DeviceUUID", uuid);
                    var response = await client.PostAsync(ServiceLocations.Instance.FriendlyNameRequest, null);
                    string resStr = await response.Content.ReadAsStringAsync();

                    ServiceResponse srvceResponse = JsonConvert.DeserializeObject<ServiceResponse>(resStr);
                    // Status 1 with non-null Data gives the parsed key; Status 1 with null Data,
                    // any other status or a null envelope all end in null.
                    if (srvceResponse != null)
                    {
                        if (srvceResponse.Status == 1)
                        {
                            // Contains expected key json response
                            if (srvceResponse.Data != null)
                            {
                                return JsonConvert.DeserializeObject<FriendlyNameKey>(srvceResponse.Data.ToString());
                            }
                        }
                        // Request was invalid, either the uuid is not registered or is not associated with the account
                        else
                        {
                            return null;
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e.ToString());
                }
            }
            return null;
        }

        /// <summary>
        /// Send a processing request to server
        /// </summary>
        /// <param name="job">a job instance containing data for the server</param>
        /// <returns>true if successful</returns>
        public async static Task<bool> SendProcessRequest(UploadJob job)
        {
            // A null job returns false without contacting the server.
            if (job != null)
            {
                // Uses the shared handler from ApplicationStateManager; disposeHandler false keeps
                // that handler alive after this client is disposed.
                HttpClientHandler handler = ApplicationStateManager.Instance.Handler;

                using (var client = new HttpClient(handler, disposeHandler: false))
                {
                    try
                    {
                        // A pending cancel stops the request before any header is built.
                        if (ApplicationStateManager.Instance.IsCancelPending)
                            return false;

                        client.DefaultRequestHeaders.Add("X-XSRF-TOKEN", ApplicationStateManager.Instance.Token);
                        client.DefaultRequestHeaders.Add("DeviceUUID", job.DeviceUUID);
                        client.DefaultRequestHeaders.Add("PlayerID", job.PlayerID.ToString());
                        client.DefaultRequestHeaders.Add("SessionTime", job.SessionTime.ToString());
                        client.DefaultRequestHeaders.Add("Format", job.Parameters.Format);
                        // The Snapshot header is added only when the job carries a non-blank
                        // snapshot string.
                        if (!string.IsNullOrWhiteSpace(job.Snapshot))
                        {
                            client.DefaultRequestHeaders.Add("Snapshot", job.Snapshot);
                        }

                        var response = await client.PostAsync(ServiceLocations.Instance.ProcessRequest, null);
                        string resStr = await response.Content.ReadAsStringAsync();

                        ServiceResponse srvceResponse = JsonConvert.DeserializeObject<ServiceResponse>(resStr);

                        // True only for Status 1; any other status, a null envelope or a logged
                        // exception gives false.
                        if (srvceResponse != null && srvceResponse.Status == 1)
                        {
                            return true;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error(e.ToString());
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Get Processing paramters from server
        /// </summary>
        /// <returns>Processing Parameters</returns>
        public async static Task<ProcessingParameters> GetProcessingParameters()
        {
            // Exceptions are not caught here, so callers see network and parse errors.
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("X-XSRF-TOKEN", ApplicationStateManager.Instance.Token);
                var response = await client.PostAsync(ServiceLocations.Instance.GetProcessingParameters, null);
                string resStr = await response.Content.ReadAsStringAsync();

                var srvceResponse = GetServerResponse(resStr);

                // Unlike most methods here, any non-zero status is accepted, not just 1.
                if (srvceResponse != null && srvceResponse.Status != 0)
                {
                    return JsonConvert.DeserializeObject<ProcessingParameters>(srvceResponse.Data.ToString());
                }
            }
            return null;
        }

        /// <summary>
        /// Get From Server all friendly names list
        /// </summary>
        /// <returns></returns>
        public async static Task<List<string>> GetFriendlyNames()
        {
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("X-XSRF-TOKEN", ApplicationStateManager.Instance.Token);

                var response = await client.PostAsync(ServiceLocations.Instance.GetFriendlyNamesRequest, null);
                string resStr = await response.Content.ReadAsStringAsync();

                var result = GetServerResponse(resStr);
                if (result != null && result.Status != 0)
                {
                    // The Data text must be a JSON array of strings; empty and null names are then
                    // removed before the list is returned.
                    var list = JsonConvert.DeserializeObject<List<string>>(result.Data.ToString());

                    // Remove nulls
                    list.RemoveAll(item => String.IsNullOrEmpty(item));

                    return list;
                }
            }
            // Failure gives an empty list rather than null, so callers can enumerate the result
            // without a check.
            return new List<String>();
        }

        /// <summary>
        /// Save Friendly Name Assignment on Server
        /// </summary>
        /// <param name="uuid">Device UUID</param>
        /// <param name="friendlyName">Friendly Name</param>
        /// <returns>true if successful</returns>
        public async static Task<bool> SaveFriendlyNames(string uuid, string friendlyName)
        {
            using (var client = new HttpClient())
            {
                // Device and chosen name travel as headers; only Status 1 counts as success.
                client.DefaultRequestHeaders.Add("X-XSRF-TOKEN", ApplicationStateManager.Instance.Token);
                client.DefaultRequestHeaders.Add("DeviceUUID", uuid);
                client.DefaultRequestHeaders.Add("FriendlyName", friendlyName);

                var response = await client.PostAsync(ServiceLocations.Instance.SetFriendlyNameRequest, null);
                string resStr = await response.Content.ReadAsStringAsync();

                var result = GetServerResponse(resStr);
                if (result != null && result.Status == 1)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        ///  Save Suspecious Folders on Server
        /// </summary>
        /// <param name="uuid">Device UID</param>
        /// <param name="folders">List of suspesious folders</param>
        /// <returns>True if successful</returns>
        public async static Task<bool> SaveSuspiciousFolders(string uuid, List<string> folders)
        {
            using (var client = new HttpClient())
            {
                // Generate comma deliminated String to Pass to Backend
                var builder = new StringBuilder();
                // Joins the folder names with a comma and a space, so ["A","B"] becomes "A, B",
                // sent in the Sessions header.
                for (int i = 0; i < folders.Count; i++)
                {
                    if (i > 0) builder.Append(", ");
                    builder.Append(folders[i]);
                }

                client.DefaultRequestHeaders.Add("X-XSRF-TOKEN", ApplicationStateManager.Instance.Token);
                client.DefaultRequestHeaders.Add("DeviceUID", uuid);
                client.DefaultRequestHeaders.Add("Sessions", builder.ToString());

                var response = await client.PostAsync(ServiceLocations.Instance.SaveSuspiciousFoldersRequest, null);
                string resStr = await response.Content.ReadAsStringAsync();

                // A null envelope and any status other than 1 both return false.
                var result = GetServerResponse(resStr);
                if (result != null && result.Status == 1)
                {
                    return true;
                }
                return false;
            }
        }


        /// <summary>
        /// Sends the job's compressed file to server, broken in chunks that are sent one by one
        /// </summary>
        /// <param name="job">Upload job holding the file and session details</param>
        /// <param name="chunkSize"></param>
        /// <param name="progressCallback"></param>
        public static void SendFiles(UploadJob job, int chunkSize, Action<int, Exception> progressCallback)
        {
            // Runs synchronously; the call blocks the calling thread until the file is sent,
            // cancelled or refused.
            var stopWatch = Stopwatch.StartNew();

            // A missing zip ends the call at once with no callback.
            if (File.Exists(job.CompressedFile) == false)
            {
                return;
            }
            // SendMap is keyed by the zip path; when the key is already present the method returns
            // without sending.
            var didInsert = ApplicationStateManager.Instance.SendMap.TryAdd(job.CompressedFile, 0x00);
            if (didInsert == false)
            {
                return;
            }
            // Process Single File
            using (var md5 = MD5.Create())
            {
                // The zip is read front to back and each chunk is sent before the next is read, so
                // chunks arrive in order.
                using (var inputStream = new FileStream(job.CompressedFile, FileMode.Open, FileAccess.Read))
                {
                    // Break file into chunks and send each chunk
                    var chunkIndex = 0;
                    // The chunk count uses MaxChunkSize, the same size used for reading; the
                    // chunkSize argument only fills the MaxChunkSize header.
                    var numChunks = (int)Math.Ceiling(inputStream.Length / (double)MaxChunkSize);

                    // The outer loop checks the shared cancel flag before reading each chunk.
                    while (ApplicationStateManager.Instance.IsCancelPending == false)
                    {
                        // Read Chunk
                        var data = new byte[MaxChunkSize];
                        // A read of zero bytes means the end of the file and ends the upload.
                        int sizeRead = inputStream.Read(data, 0, MaxChunkSize);
                        if (sizeRead == 0)
                        {
                            break;
                        }
                        else
                        {
                            // Chunk indexes start at 1, so the first chunk is sent as ChunkIndex 1
                            // and in a file name ending ".part1".
                            chunkIndex++;

                            // Trim only when sizeRead is not MaxChunkSize
                            if (sizeRead != MaxChunkSize)
                            {
                                // Only the final, shorter block is copied into an array of its
                                // real length, so the posted part holds no trailing zeros.
                                var newData = new byte[sizeRead];
                                Array.Copy(data, newData, newData.Length);
                                data = newData;
                            }

                            var chunkAlreadyExists = false;
                            if (job.ExistingChunks != null)
                            {
                                foreach (var chunk in job.ExistingChunks)
                                {
                                    // A chunk counts as already on the server when an entry in
                                    // ExistingChunks has the same index and the same byte size.
                                    if ((chunk.Index == chunkIndex) && (chunk.ChunkSize == sizeRead))
                                    {
                                        chunkAlreadyExists = true;
                                        break;
                                    }
                                }

                                // The skip also needs the index to be below the number of existing
                                // entries; a skipped chunk is still reported to progressCallback
                                // with its size.
                                if (chunkAlreadyExists && chunkIndex < job.ExistingChunks.Count)
                                {
                                    progressCallback?.Invoke(sizeRead, null);
                                    Thread.Sleep(0);
                                    continue;
                                }
                            }

                            var submitted = false;
                            // Retries the same chunk until the server accepts it, the server
                            // refuses it or a cancel is pending.
                            while ((submitted == false) && (ApplicationStateManager.Instance.IsCancelPending == false))
                            {
                                try
                                {
                                    HttpClientHandler handler = ApplicationStateManager.Instance.Handler;
                                    using (var client = new HttpClient(handler, disposeHandler: false))
                                    {
                                        using (var content = new MultipartFormDataContent())
                                        {
                                            // The part name is the device UUID, the session time
                                            // and the chunk index, as in "uuid-time.part2".
                                            var fileName = string.Format("{0}-{1}.part{2}", job.DeviceUUID, job.SessionTime, chunkIndex);

                                            // All session and chunk details go in headers, while
                                            // the multipart body holds only the chunk bytes.
                                            client.DefaultRequestHeaders.Add("X-XSRF-TOKEN", ApplicationStateManager.Instance.Token);
                                            client.DefaultRequestHeaders.Add("DeviceUUID", job.DeviceUUID);
                                            client.DefaultRequestHeaders.Add("PlayerID", job.PlayerID.ToString());
                                            client.DefaultRequestHeaders.Add("SessionTime", job.SessionTime.ToString());
                                            client.DefaultRequestHeaders.Add("NumChunks", numChunks.ToString());
                                            client.DefaultRequestHeaders.Add("ChunkIndex", chunkIndex.ToString());
                                            client.DefaultRequestHeaders.Add("ChunkSize", sizeRead.ToString());
                                            client.DefaultRequestHeaders.Add("MaxChunkSize", chunkSize.ToString());
                                            client.DefaultRequestHeaders.Add("TotalSize", job.CompressedSize.ToString());
                                            client.DefaultRequestHeaders.Add("UncompressedSize", job.UnCompressedSize.ToString());
                                            client.DefaultRequestHeaders.Add("IssueCount", job.IssueCount.ToString());
                                            client.DefaultRequestHeaders.Add("UploaderVersion", ApplicationStateManager.Instance.AppVersion);
                                            client.DefaultRequestHeaders.Add("FirmwareVersion", job.DeviceFirmware);
                                            client.DefaultRequestHeaders.Add("Format", job.Parameters.Format);
                                            client.DefaultRequestHeaders.Add("TotalDiskSpace", job.TotalDiskSpace.ToString());
                                            client.DefaultRequestHeaders.Add("FreeDiskSpace", job.FreeDiskSpace.ToString());
                                            client.DefaultRequestHeaders.Add("folder", job.Folder);

                                            content.Add(new StreamContent(new MemoryStream(data)), fileName, fileName);
                                            ServiceResponse response = null;
                                            var cancelToken = new System.Threading.CancellationTokenSource();
                                            // The post starts without await; the loop below polls
                                            // it so that a cancel can abort it through the token.
                                            var result = client.PostAsync(ServiceLocations.Instance.UploaderServiceURL, content, cancelToken.Token);
                                            while (!result.IsCompleted)
                                            {
                                                // On a pending cancel the token is cancelled and the
                                                // method returns without a callback.
                                                if (ApplicationStateManager.Instance.IsCancelPending)
                                                {
                                                    cancelToken.Cancel();
                                                    return;
                                                }
                                                // Sleeps one millisecond between checks of the
                                                // request task.
                                                Thread.Sleep(1);
                                            }
                                            // Blocks on reading the response text and parses the
                                            // envelope.
                                            response = JsonConvert.DeserializeObject<ServiceResponse>(result.Result.Content.ReadAsStringAsync().Result);

                                            if (ApplicationStateManager.Instance.IsCancelPending)
                                            {
                                                return;
                                            }
                                            if (response != null)
                                            {
                                                // Status 1 accepts the chunk and reports its size;
                                                // any other status reports AccessDeniedException and
                                                // stops the whole upload.
                                                if (response.Status == 1)
                                                {
                                                    submitted = true;
                                                    progressCallback?.Invoke(sizeRead, null);
                                                }
                                                else
                                                {
                                                    progressCallback.Invoke(0, new AccessDeniedException());
                                                    return;
                                                }
                                            }
                                        }

                                    }
                                }
                                catch (InvalidDataException e)
                                {
                                    // An InvalidDataException reports the full file length as
                                    // progress and marks the chunk done, so the loop goes on to
                                    // the next chunk.
                                    progressCallback.Invoke((int)inputStream.Length, null);
                                    submitted = true;
                                }
                                catch (Exception ex)
                                {
                                    // Any other error is written to the console, and after a 100
                                    // ms pause the same chunk is tried again unless a cancel is
                                    // pending.
                                    Console.WriteLine(ex);
                                    if (ApplicationStateManager.Instance.IsCancelPending)
                                    {
                                        return;
                                    }
                                    Thread.Sleep(100);
                                    continue;
                                }
                            }
                        }
                    }
                }
            }

            return;
        }

        #endregion//SERVICES

        #region PAIR

        /// <summary>
        /// Builds an 8-character string, each character drawn from 26 capital letters and 10 digits
        /// with a new Random instance.
        /// </summary>
        private static string GenerateName()
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            var random = new Random();
            return new string(Enumerable.Repeat(chars, 8)
              .Select(s => s[random.Next(s.Length)]).ToArray());
        }

        /// <summary>
        /// Runs the blocking drive scan on a thread-pool thread so the awaiting caller does not
        /// block.
        /// </summary>
        public static async Task<List<string>> FindUnitWithRetryAsync()
        {
            return await Task.Run(() => FindUnitWithRetry());
        }

        public static List<string> FindUnitWithRetry()
        {
            // Hands FindUnits to Retry.Do with a 0.1-second interval and a retry count of 3.
            return Retry.Do(() => FindUnits(), TimeSpan.FromSeconds(0.1), retryCount: 3);
        }

        /// <summary>
        /// Returns the root paths of all drives that look like units; a run that finds none throws
        /// instead of returning an empty list.
        /// </summary>
        public static List<string> FindUnits()
        {
            var drives = new List<string>();

            try
            {
                var allDrives = DriveInfo.GetDrives();

                var eodDrives = new List<DriveInfo>();
                foreach (var d in allDrives)
                {
                    // Drives that are not ready are skipped before any file check, so empty card
                    // readers do not throw.
                    if (d.IsReady && File.Exists(Path.Combine(d.RootDirectory.FullName, CounterFile)))
                    {
                        eodDrives.Add(d);
                    }
                }

                if (eodDrives.Any())
                {
                    foreach (var drive in eodDrives)
                    {
                        drives.Add(drive.RootDirectory.FullName);
                    }
                }
            }
            catch (Exception exception)
            {
                // Errors while listing drives are wrapped in UnitNotFoundException, with the
                // original error kept as the inner exception.
                throw new UnitNotFoundException("A problem was encountered while scanning for the unit", exception);
            }

            if (drives.Count == 0)
            {
                // No matching drive also raises UnitNotFoundException, but without an inner
                // exception.
                throw new UnitNotFoundException();
            }

            return drives;
        }

        /// <summary>
        /// Looks through the subfolders of path for an info_*.conf file and returns the descriptor
        /// from the first one that has exactly three fields.
        /// </summary>
        public static DeviceDescriptor GetUnitDescriptor(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    var dirs = Directory.GetDirectories(path);
                    if (dirs.Any())
                    {
                        foreach (var subPath in dirs)
                        {
                            var name = Path.GetFileName(subPath);
                            // For a folder "Session12" the file tried first is "info_12.conf".
                            var currDescPath = Path.Combine(subPath, string.Format("info_{0}.conf", name.Replace("Session", "")));
                            // The second name strips "Ptek" instead, so "Ptek12" gives
                            // "info_12.conf"; it is used when the first name does not exist.
                            var legacyDescPath = Path.Combine(subPath, string.Format("info_{0}.conf", name.Replace("Ptek", "")));
                            var descPath = File.Exists(currDescPath) ? currDescPath : legacyDescPath;
                            if (File.Exists(descPath))
                            {
                                var text = File.ReadAllText(descPath);
                                if (!string.IsNullOrEmpty(text))
                                {
                                    var parts = text.Split(',');
                                    // Field 0 is taken as the firmware version and field 1 as the
                                    // device UID; the third field is not read.
                                    if (parts.Length == 3)
                                    {
                                        return new DeviceDescriptor() { DeviceUID = parts[1], FirmwareVersion = parts[0] };
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged and the method returns null, the same as when no folder has a
                // usable descriptor.
                Log.Error(e.ToString());
            }

            return null;
        }

        public static bool IsSyncComplete(string deviceUID, int sessionTime)
        {
            HttpClientHandler handler = ApplicationStateManager.Instance.Handler;

            using (var client = new HttpClient(handler, disposeHandler: false))
            {
                client.DefaultRequestHeaders.Add("X-XSRF-TOKEN", ApplicationStateManager.Instance.Token);
                client.DefaultRequestHeaders.Add("DeviceUUID", deviceUID);
                client.DefaultRequestHeaders.Add("SessionTime", Convert.ToString(sessionTime));

                var response = client.PostAsync(ServiceLocations.Instance.CheckSyncState, null).Result;
                string resStr = response.Content.ReadAsStringAsync().Result;
                ServiceResponse srvceResponse = JsonConvert.DeserializeObject<ServiceResponse>(resStr);
                if (srvceResponse.Status == 0)
                {
                    throw new System.IO.InvalidDataException("Invalid session id");
                }

                if (object.Equals(srvceResponse.Data, "sync.complete"))
                {
                    return true;
                }
                return false;
            }
        }

        #endregion//PAIR

        #region SCAN

        /// <summary>
        /// Scans every top-level Session or Ptek folder of a unit in parallel on a thread-pool
        /// thread and returns the sessions found plus the names of suspicious folders.
        /// </summary>
        public static async Task<PodData> ScanPod(string path, int userID)
        {
            return await Task.Run(() =>
            {
                var podData = new PodData();
                if (Directory.Exists(path))
                {
                    var driveInfo = new DriveInfo(path);
                    // Free and total space are divided by 1000 and later cast to int when stored
                    // on each session.
                    var freeDiskSpace = driveInfo.AvailableFreeSpace / 1000;
                    var totalDiskSpace = driveInfo.TotalSize / 1000;
                    var dirInfo = new DirectoryInfo(path);

                    var suspiciousFolders = new HashSet<string>();
                    // Folders are scanned in parallel, so every add to suspiciousFolders and
                    // podData.sessions is made under a lock on that collection.
                    Parallel.ForEach(Directory.GetDirectories(path), (directory, state) =>
                     {
                         // Folders starting with '.' or without a "Session" or "Ptek" prefix are
                         // ignored.
                         var folderName = Path.GetFileName(directory);
                         if (folderName[0] == '.' ||
                            (!folderName.StartsWith("Session") && !folderName.StartsWith("Ptek")))
                         {
                             return;
                         }

                         // skip folders marked with a .pt file
                         var hasExport = File.Exists(Path.Combine(directory, ".pt"));
                         // A folder holding a .pt file is skipped and never listed as a session or
                         // as suspicious.
                         if (hasExport) return;

                         string[] files = null;
                         try
                         {
                             // When this throws a general exception, files stays null; the folder
                             // is marked suspicious and scanning goes on without its files.
                             var numFiles = Directory.GetFiles(directory).Where(s => s.EndsWith("txt") == false).Count();
                             files = Directory.GetFiles(directory, "*.dat", SearchOption.AllDirectories)
                             .Where(s => s.Contains("rdat") || s.Contains("rdax") || s.Contains("Snapshot")).ToArray();

                             // The folder is flagged when the counts differ by anything but one
                             // extra file: 5 non-txt files with 4 matched .dat files passes, while
                             // 5 with 3 is flagged.
                             if (numFiles > 0 && numFiles != (files.Length + 1))
                             {
                                 lock (suspiciousFolders) suspiciousFolders.Add(folderName);
                             }
                         }
                         catch (DirectoryNotFoundException)
                         {
                             // A folder that vanished or could not be read ends its own task
                             // quietly and is not flagged.
                             return;
                         }
                         catch (IOException)
                         {
                             return;
                         }
                         catch (Exception e)
                         {
                             Console.WriteLine(e);
                             lock (suspiciousFolders) suspiciousFolders.Add(folderName);
                         }
                         // Each session gets the same drive space figures, truncated to int.
                         var sess = new DeviceSession();
                         sess.TotalDiskSpace = (int)totalDiskSpace;
                         sess.FreeDiskSpace = (int)freeDiskSpace;
                         // Ptek folders take their base64 snapshot from the first file whose path
                         // contains "snapshot", and their start from the native
                         // DetermineIdentifier over the folder's .dat files.
                         if (folderName.ToLower().StartsWith("ptek"))
                         {
                             var snapshotFile = files?.Where(re => re.ToLower().Contains("snapshot")).FirstOrDefault();
                             if (snapshotFile != null)
                             {
                                 var bytes = File.ReadAllBytes(snapshotFile);
                                 sess.Snapshot = Convert.ToBase64String(bytes);
                             }

                             sess.StartTimestamp = NativeMethods.DetermineIdentifier(directory + @"\*.dat");
                         }
                         else
                         {
                             // For Session folders the start is the smallest ParseDate value above
                             // ExcludeSessionDate; if none qualifies it stays int.MaxValue and the
                             // folder is not added.
                             sess.StartTimestamp = int.MaxValue;
                             if (files != null)
                                 foreach (var file in files)
                                 {
                                     var filename = Path.GetFileName(file);
                                     if (filename[0] != '.')
                                     {
                                         var fileTimestamp = ParseDate(filename);
                                         if (fileTimestamp > ExcludeSessionDate)
                                         {
                                             sess.StartTimestamp = Math.Min(sess.StartTimestamp, fileTimestamp);
                                         }
                                     }
                                 }
                         }

                         DeviceDescriptor descriptor = null;
                         // A session needs more than one matched file and a start strictly between
                         // 0 and int.MaxValue before its files are read.
                         if (files != null && files.Length > 1 && sess.StartTimestamp > 0 && sess.StartTimestamp < int.MaxValue)
                         {
                             foreach (var file in files)
                             {
                                 var filename = Path.GetFileName(file);
                                 if (filename[0] != '.')
                                 {
                                     try
                                     {
                                         if (descriptor == null)
                                         {
                                             // The descriptor comes from the first file whose
                                             // header parses; the rest only add their lengths to
                                             // TotalSize.
                                             descriptor = GetDescriptor(file);
                                         }

                                         sess.TotalSize += new FileInfo(file).Length;
                                     }
                                     catch (IOException e)
                                     {
                                         // An IOException whose message contains "corrupted" flags
                                         // the folder; other errors on a file are ignored and
                                         // scanning goes on.
                                         if (e.Message.Contains("corrupted"))
                                         {
                                             lock (suspiciousFolders) suspiciousFolders.Add(folderName);
                                         }
                                     }
                                     catch (Exception)
                                     {
                                     }
                                 }
                             }

                             // Only sessions with a descriptor are added, carrying the folder
                             // name, user, file list, device UID and firmware.
                             if (descriptor != null)
                             {
                                 sess.SessionFolder = folderName;
                                 sess.UserID = userID;
                                 sess.Files = files;
                                 sess.DeviceUID = descriptor.DeviceUID;
                                 sess.DeviceFirmware = descriptor.FirmwareVersion;
                                 lock (podData.sessions) podData.sessions.Add(sess);
                             }
                             else
                             {
                                 // Files with data but no readable descriptor mark the folder
                                 // suspicious; without data the folder is dropped silently.
                                 if (sess.TotalSize > 0)
                                 {
                                     lock (suspiciousFolders) suspiciousFolders.Add(folderName);
                                 }
                             }
                         }
                     });
                    // The set is copied to a list only after Parallel.ForEach has returned, when
                    // no task can still add to it.
                    podData.suspiciousFolders = suspiciousFolders.ToList();
                }
                return podData;
            });
        }

        /// <summary>
        /// Runs cleanup on a provided drive letter until the removed byte count reaches the limit.
        /// </summary>
        /// <param name="driveLetter">Drive letter (possibley more than C:) of device to clean, usually a POD.</param>
        /// <param name="sessions">Sessions that the current uploader is going to upload, so don't delete those.</param>
        /// <param name="sessionHistory">Array of history objects from the session history API, used to find which sessions to delete.</param>
        /// <param name="dateThreshold">Only uploaded sessions that started before this date are removed; defaults to one month ago.</param>
        /// <param name="byteLimit">Number of removed bytes after which cleanup stops.</param>
        /// <returns>Sessions that were neither previously synced nor removed.</returns>
        public static IEnumerable<DeviceSession> RunDiskCleanupUntilThreshold(string driveLetter, IEnumerable<DeviceSession> sessions, IEnumerable<Upload> sessionHistory, DateTime dateThreshold = new DateTime(), long byteLimit = diskCleanupMaxDeletionThreshold)
        {
            // Don't do anything if the sessions aren't passed in or are empty
            if (sessions is null || !sessions.Any())
            {
                // A null or empty session list is returned as given and nothing on the drive is
                // touched.
                return sessions;
            }

            // Early break: Let's ensure that we actually have some sessions to delete first
            if (sessionHistory is null || !sessionHistory.Any())
            {
                // Without upload history no folder can count as uploaded, so nothing is deleted.
                return sessions;
            }

            // The parameter defaults to DateTime's zero value, which here means one month before
            // the current UTC time.
            if (dateThreshold == new DateTime())
            {
                dateThreshold = DateTime.UtcNow.AddMonths(-1);
            }

            var logEntries = new List<string>();
            try
            {
                var driveInfo = new DriveInfo(driveLetter);

                // Failsafe: If someone just pulls the stick at just the right time, don't crash the uploader
                if (driveInfo.IsReady)
                {
                    // The early exits above return before this try, so only calls with sessions
                    // and history can delete anything.
                    var uploadedSessions = new List<DeviceSession>();
                    var bytesRemoved = 0L;

                    var allFolders = Directory.GetDirectories(driveLetter, "*", SearchOption.TopDirectoryOnly);

                    var removedSessions = new List<string>();
                    var cleanTimer = new Stopwatch();
                    var deleteTimer = new Stopwatch();
                    cleanTimer.Start();

                    // Folder names from the upload history; a session counts as uploaded when its
                    // folder, relative to the drive, is in this array.
                    var previousSyncs = sessionHistory.Select(s => s.Folder).ToArray();
                    // The date limit becomes Unix seconds so it can be compared with each
                    // session's StartTimestamp.
                    var thresholdSeconds = (int)dateThreshold.ToUnixTimestamp();

                    foreach (var directory in allFolders
                        .Where(dir => !dir.Replace(driveLetter, string.Empty).StartsWith("."))
                        .Where(dir => dir.Contains("Session") || dir.Contains("Ptek"))
                        .Select(dir => new
                        {
                            Directory = dir,
                            Created = Directory.GetCreationTimeUtc(dir),
                            Updated = Directory.GetLastWriteTimeUtc(dir)
                        })
                        .OrderBy(dir =>
                        {
                            // Folders are ordered by their last four characters read as hex, then
                            // by creation time; "Session001A" sorts as 26. A non-hex ending throws
                            // during the loop, which lands in the outer catch.
                            return Convert.ToInt32(dir.Directory.Substring(dir.Directory.Length - 4, 4), 16);
                        })
                        .ThenBy(dir => dir.Created))
                    {
                        // Checked before each folder, so the total removed can pass byteLimit by
                        // up to one folder's size; a byteLimit of zero or less disables the limit.
                        if (byteLimit > 0 && bytesRemoved >= byteLimit)
                            break;

                        try
                        {
                            // ALWAYS Check that the drive has files on it before processing
                            var allFiles = Directory.EnumerateFiles(directory.Directory, "*", SearchOption.AllDirectories).ToArray();
                            // Removing the drive letter gives names such as "Session001A" to match
                            // against SessionFolder and the history list when the argument is a
                            // root like "E:\".
                            var sessionFolder = directory.Directory.Replace(driveLetter, string.Empty);
                            // Check folder for .conf file and accompanying PtekData
                            var folderSize = allFiles.Sum(info => new FileInfo(info).Length);

                            // A folder with no files, or only one .conf file, is deleted whatever
                            // its age or upload state.
                            if (allFiles.Length == 0
                                || allFiles.Length == 1 && allFiles.Single().EndsWith(".conf"))
                            {
                                // The delete time and folder size go into the log entry for that
                                // folder.
                                deleteTimer.Restart();

                                // Delete the session folder
                                Directory.Delete(directory.Directory, true);

                                deleteTimer.Stop();

                                bytesRemoved += folderSize;
                                removedSessions.Add(sessionFolder);
                                WriteLog($"{directory.Directory} \t \t\t\t\t {deleteTimer.ToHumanReadable()} \t {folderSize}", ref logEntries);
                                continue;
                            }

                            // Make sure we have a DB Entry for this session, if not just ignore it as it needs upload
                            // OR if we do have a DB entry, need to make sure it is uploaded
                            if (previousSyncs.Contains(sessionFolder))
                            {
                                // Check our session timestamp against the passed (can be negative) threshold
                                var session = sessions.FirstOrDefault(s => s.SessionFolder == sessionFolder);

                                // A folder in the history is deleted only when a scanned session
                                // has that folder and started before the threshold.
                                if (session != null && session.StartTimestamp < thresholdSeconds)
                                {
                                    try
                                    {
                                        // The size is counted again just before the delete, so the
                                        // bytes added to the total match what was on disk.
                                        folderSize = Directory.EnumerateFiles(directory.Directory, "*", SearchOption.AllDirectories).Sum(s => new FileInfo(s).Length);
                                        deleteTimer.Restart();

                                        // Delete the session folder
                                        Directory.Delete(directory.Directory, true);

                                        deleteTimer.Stop();

                                        bytesRemoved += folderSize;
                                        removedSessions.Add(sessionFolder);
                                        WriteLog($"{directory.Directory} \t \t\t\t\t {deleteTimer.ToHumanReadable()} \t {folderSize}", ref logEntries);
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failed delete is logged for this folder only, and the
                                        // loop goes on with the next one.
                                        ExceptionHandler(ex, directory.Directory, ref logEntries);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors while listing or sizing a folder are also logged per folder
                            // without stopping the cleanup.
                            ExceptionHandler(ex, directory.Directory, ref logEntries);
                        }
                    }

                    cleanTimer.Stop();

                    // The removed byte count is cast to int for the log header.
                    WriteLogFile(driveLetter, removedSessions.Count, (int)bytesRemoved, cleanTimer, logEntries);

                    // Return sessions that weren't deleted
                    return sessions.Where(s => !previousSyncs.Contains(s.SessionFolder)).Where(s => !removedSessions.Contains(s.SessionFolder)).ToArray();
                }
            }
            catch (Exception ex)
            {
                // A drive error logs against the drive, and the method then returns the sessions
                // unchanged.
                ExceptionHandler(ex, driveLetter, ref logEntries);
            }

            return sessions;
        }

        /// <summary>
        /// Writes nothing when no session was removed; otherwise appends a dated block of entries
        /// to a hidden log file in the drive root.
        /// </summary>
        private static void WriteLogFile(string driveLetter, int sessionCount, int removedByteCount, Stopwatch timer, List<string> logEntries)
        {
            if (sessionCount > 0)
            {
                try
                {
                    // The log name begins with a dot, so ScanPod and the cleanup loop both skip
                    // it.
                    var logFile = Path.Combine(driveLetter, ".diskCleanup.log");
                    var resultHeader = $"RESULT: Removed {sessionCount} sessions, which has freed {removedByteCount} bytes\r\t\tand executed in {timer.ToHumanReadable()}";
                    var logHeaderTitle = $"\n## Directory\t\t\t\t\t mm:ss:ms \t Byte Count ##\n----------------------------------------------------------";
                    Log.Info("Disk Cleanup - " + resultHeader);



                    // The result line goes first and the column title second, ahead of the
                    // per-folder lines.
                    logEntries.Insert(0, resultHeader);
                    logEntries.Insert(1, logHeaderTitle);

                    if (File.Exists(logFile))
                    {
                        var logFileSize = new FileInfo(logFile);
                        // If the file size is > 800,000 bytes, delete the log, too large
                        if (logFileSize.Length > diskCleanupMaxLogFileSize)
                        {
                            // When the old log passes diskCleanupMaxLogFileSize it is deleted and
                            // a note is put at the very top, above the result line.
                            try
                            {
                                logFileSize.Delete();
                                Log.Info($"Disk Cleanup - The log file has been deleted as it's larger than the {diskCleanupMaxLogFileSize} byte limit.");
                                logEntries.Insert(0, $"NOTE: Previous log file deleted due to it's size, this log is missing some history.");
                            }
                            catch (Exception e)
                            {
                                Log.Info(e.Message);
                            }
                        }
                    }


                    // AppendText creates the file when it is missing, so the new block starts a
                    // fresh log after a delete.
                    using (StreamWriter sw = File.AppendText(logFile))
                    {
                        sw.WriteLine("==========================================================");
                        sw.WriteLine($"================== {DateTime.Now} ===================");
                        sw.WriteLine("==========================================================");
                        foreach (var entry in logEntries)
                        {
                            sw.WriteLine(entry);
                        }
                        sw.WriteLine(string.Empty);
                    }

                    // Setting Hidden replaces the file's other attribute flags.
                    File.SetAttributes(logFile, FileAttributes.Hidden);

                    Log.Info($"Disk Cleanup - Removed {sessionCount} sessions, see .diskCleanup log file for details.");
                }
                catch
                {
                    // Any write failure is logged as a lack of space on the drive and is not
                    // passed on to the caller.
                    Log.Error($"Disk Cleanup - Could not write cleanup log file to {driveLetter}, no space on disk ");
                }
            }
        }
        /// <summary>
        /// Adds the message to the entries bound for the device log and, unless writeToConsole is
        /// false, also logs it through log4net.
        /// </summary>
        private static void WriteLog(string message, ref List<string> logEntries, bool writeToConsole = true)
        {
            logEntries.Add(message);
            if (writeToConsole == true)
            {
                Log.Info($"Disk Cleanup - {message}");
            }
        }

        /// <summary>
        /// Turns missing folders, long paths and denied access into their own messages; any other
        /// exception logs its own message with the folder, always adding an ERROR line to the
        /// entries.
        /// </summary>
        private static void ExceptionHandler(Exception exception, string directory, ref List<string> logEntries)
        {
            if (exception is DirectoryNotFoundException)
            {
                Log.Error($"Disk Cleanup - Unable to delete {directory} as it could not be found, device may have disconnected.", exception);
                logEntries.Add($"ERROR: Unable to delete {directory} as it could not be found, device may have disconnected.");
            }
            else if (exception is PathTooLongException)
            {
                Log.Error($"Disk Cleanup - Unable to read {directory} as the path is too long.", exception);
                logEntries.Add($"ERROR: Unable to read {directory} as the path is too long.");
            }
            else if (exception is UnauthorizedAccessException)
            {
                Log.Error($"Disk Cleanup - Unable to delete {directory} due to permission level.", exception);
                logEntries.Add($"ERROR: Unable to delete {directory} due to permission level.");
            }
            else
            {
                Log.Error($"{exception.Message} @ {directory}", exception);
                logEntries.Add($"ERROR: {exception.Message} @ {directory}");
            }
        }

        /// <summary>
        /// Reads the first 512 bytes of a data file as UTF-8 text and splits it on commas to get
        /// the firmware and device UID.
        /// </summary>
        private static DeviceDescriptor GetDescriptor(string fileName)
        {
            if (File.Exists(fileName))
            {
                try
                {
                    using (FileStream fs = File.OpenRead(fileName))
                    {
                        byte[] header = new byte[512];
                        // A file shorter than 512 bytes leaves the rest of the buffer as zero
                        // bytes, which end up inside the last split field.
                        fs.Read(header, 0, header.Length);
                        string headerData = Encoding.UTF8.GetString(header);
                        if (!string.IsNullOrEmpty(headerData))
                        {
                            string[] headerInformation = headerData.Split(',');
                            // Fewer than three fields yields null; only the firmware and device ID
                            // fields are read.
                            if (headerInformation.Count() >= MinimumHeaderParts)
                            {
                                try
                                {
                                    return new DeviceDescriptor()
                                    {
                                        FirmwareVersion = headerInformation[FirmwareHeaderIndex],
                                        DeviceUID = headerInformation[DeviceIDHeaderIndex].Substring(0, DeviceIDLength)
                                    };
                                }
                                catch (Exception)
                                {
                                    // A device ID field shorter than DeviceIDLength makes
                                    // Substring throw, which gives null here.
                                    return null;
                                }
                            }
                        }
                    }
                }
                catch (FileNotFoundException) { }
            }

            // A missing file and a FileNotFoundException both end here with null; other IO errors
            // reach the caller, where ScanPod handles them.
            return null;
        }


        /// <summary>
        /// Turns a name such as "rdat140315_101530.dat" into Unix seconds: year 2000+14, month 03,
        /// day 15 from the whole name, then 10:15:30 from the text after the first underscore.
        /// </summary>
        public static int ParseDate(string filename)
        {
            if (string.IsNullOrEmpty(filename))
            {
                // Null or empty input is the one case that throws; every other bad name gives
                // int.MaxValue.
                throw new ArgumentNullException("filename");
            }

            try
            {
                var parts = filename.Split('_');
                if (parts.Length == 1)
                {
                    // A name with no underscore has no time part and gets int.MaxValue, which
                    // ScanPod's minimum search treats as no timestamp.
                    return int.MaxValue;
                }

                var year = DateStartYear + Convert.ToInt32(filename.Substring(YearIndex, 2));
                // Month and day are clamped rather than rejected: month "13" becomes 12, and day
                // "31" in a 2014 February becomes 28.
                var month = Math.Min(12, Convert.ToInt32(filename.Substring(MonthIndex, 2)));
                var day = Math.Min(DateTime.DaysInMonth(year, month), Convert.ToInt32(filename.Substring(DayIndex, 2)));

                // Hour, minute and second are clamped to 23, 59 and 59; a month of "00",
                // non-digits or a short name throw and are caught below.
                var hour = Math.Min(23, Convert.ToInt32(parts[1].Substring(HourIndex, 2)));
                var min = Math.Min(59, Convert.ToInt32(parts[1].Substring(MinuteIndex, 2)));
                var sec = Math.Min(59, Convert.ToInt32(parts[1].Substring(SecondIndex, 2)));

                var startTime = new DateTime(year, month, day, hour, min, sec);
                if (startTime > MinDate)
                {
                    // The span from midnight 1970-01-01 in seconds is cast to int; any DateTime
                    // kind is ignored.
                    return (int)startTime.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
                }
            }
            catch
            {
            }

            return int.MaxValue;
        }


        #endregion//SCAN

        #region COMPRESSION

        /// <summary>
        /// Converts and compresses the data in the provided session folder using the given conversion parameters
        /// </summary>
        /// <param name="deviceSession">Session on the device being processed</param>
        /// <param name="parameters">Conversion parameters retrieved from the server</param>
        /// <returns>Compressed session zip file location</returns>
        public static string CompressSessionData(DeviceSession deviceSession, ProcessingParameters parameters)
        {
            // The stopwatch only feeds the console line with elapsed milliseconds at the end.
            var watch = Stopwatch.StartNew();
            // Extract/Copy/Change these Files/Folders
            var timeStamp = (int)(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1))).TotalSeconds;
            // The zip is named from the device UID, the session start and the current Unix second,
            // as "u{uid}s{start}-{now}.zip".
            var zipFile = string.Format("u{0}s{1}-{2}.zip", deviceSession.DeviceUID, deviceSession.StartTimestamp, timeStamp);
            var outputZip = Path.Combine(ZipLocation, zipFile);

            // CompressionMap is keyed by zip name; when the name is already present the method
            // returns null and writes nothing.
            var didInsert = ApplicationStateManager.Instance.CompressionMap.TryAdd(zipFile, 0x01);
            if (didInsert == false)
            {
                return null;
            }
            Console.WriteLine("Added " + zipFile + " " + deviceSession.DeviceUID + " " + deviceSession.SessionFolder);
            // A leftover zip of the same name is deleted first, since FileMode.CreateNew below
            // fails on an existing file.
            if (File.Exists(outputZip))
            {
                File.Delete(outputZip);
            }

            // Scaling and shift are each multiplied by Moria; loadSteps is LoadMax over
            // LoadScaling, so 100 and 4 give 25 steps.
            var scaling = parameters.Scaling * parameters.Moria;
            var shift = parameters.Shift * parameters.Moria;
            var loadSteps = (int)(parameters.LoadMax / parameters.LoadScaling);
            // The conversion parameters are set in the native code before any ConvertData call in
            // the loop below.
            NativeMethods.SetParameters(shift, scaling, loadSteps, (int)parameters.LoadScaling);

            // Compression is slow
            using (Stream outputStream = new FileStream(outputZip, FileMode.CreateNew))
            {
                // Each session file becomes one zip entry named after the file without its
                // extension.
                using (ZipArchive zip = new ZipArchive(outputStream, ZipArchiveMode.Create))
                {
                    var files = deviceSession.GetFilePaths();
                    // Files are sorted so that nextFile, passed to each conversion, is the one
                    // that follows in that order.
                    Array.Sort(files);
                    for (var index = 0; index < files.Length; index++)
                    {
                        var filename = files[index];
                        var nextFile = index + 1 < files.Length ? files[index + 1] : null;
                        if (File.Exists(filename))
                        {
                            var entryName = Path.GetFileNameWithoutExtension(filename);
                            // Only the first character of Format counts, trimmed and lower-cased;
                            // an empty Format gives 'r', which copies files unchanged as .dat.
                            var format = string.IsNullOrEmpty(parameters.Format) ? 'r' : parameters.Format.Trim().ToLower()[0];
                            if (format == 'c')
                            {
                                entryName = string.Format("{0}.cdat", entryName);
                            }
                            else if (format == 'm')
                            {
                                entryName = string.Format("{0}.mdat", entryName);
                            }
                            else
                            {
                                entryName = string.Format("{0}.dat", entryName);
                            }

                            var zipEntry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
                            if (format == 'c' || format == 'm')
                            {
                                // The last file has no successor, so ConvertData gets an empty
                                // string instead of null.
                                if (string.IsNullOrEmpty(nextFile))
                                {
                                    nextFile = "";
                                }

                                // ConvertData returns the converted bytes in memory; null leaves
                                // the zip entry empty and only prints a console message.
                                var converted = NativeMethods.ConvertData(filename, nextFile, format, parameters.Equinox);
                                if (converted != null)
                                {
                                    using (Stream input = new MemoryStream(converted))
                                    {
                                        using (StreamWriter writer = new StreamWriter(zipEntry.Open()))
                                        {
                                            // Bytes are copied straight to the entry stream
                                            // underneath the writer, so no text encoding is
                                            // applied.
                                            input.CopyTo(writer.BaseStream);
                                        }
                                    }
                                }
                                else
                                {
                                    Console.WriteLine("Something failed");
                                }
                            }
                            else
                            {
                                using (Stream input = new FileStream(filename, FileMode.Open, FileAccess.Read))
                                {
                                    using (StreamWriter writer = new StreamWriter(zipEntry.Open()))
                                    {
                                        input.CopyTo(writer.BaseStream);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A listed file that no longer exists stops the method with null, and
                            // the zip created so far stays in ZipLocation.
                            return null;
                        }
                    }
                }
            }

            Console.WriteLine(deviceSession.SessionFolder + " " + watch.ElapsedMilliseconds);
            // Returns the full path of the finished zip in ZipLocation.
            return outputZip;
        }

        #endregion//COMPRESSION
    }
}
