/*
 * Scans a pod mounted at a drive letter, compresses its new sessions and tracks upload progress,
 * exposing all of it as bindable properties for the UI. The constructor starts ScanUnit, which
 * reads the pod's descriptor, syncs its settings, fetches its friendly name and processing
 * parameters, registers it, and drops sessions the server's history shows as already uploaded. The
 * outcome is left in State, which an owner watches through StateChanged. From ReadyForCompression,
 * CompressData turns the remaining sessions into upload jobs whose progress callbacks feed
 * UpdateDataSent until Progress reaches 100. Stop and Dispose share one cancellation source.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using log4net;
using ObriNor.Extensions;
using ObriNor.Model;
using ObriNor.Model.Services;
using ObriNor.Properties;
using ObriNor.Utility;

namespace ObriNor.ViewModel
{
    class DeviceViewModel: ViewModelBase,IDisposable
    {
        /// <summary>
        /// One logger for the class, keyed by the declaring type found through reflection.
        /// </summary>
        private readonly static ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        const bool displayTimingData = false;

        /// <summary>
        /// Raised after every real change of State, following the PropertyChanged notification for
        /// it.
        /// </summary>
        public event EventHandler<DeviceStateChangedEventArgs> StateChanged;
        public event EventHandler ChangePlayerRequested;

        private string _driveLetter = string.Empty;
        private string _friendlyName = string.Empty;
        private string _firmware = string.Empty;
        private string _message = string.Empty;
        private readonly long _minDate = 1388534400L;
        private DeviceState _state;
        /// <summary>
        /// Sessions found on the pod by ScanUnit, trimmed against the server's upload history;
        /// CompressData reads it, and it stays null until a scan gets that far.
        /// </summary>
        private List<DeviceSession> _sessions;
        /// <summary>
        /// Cancelled by Stop and checked by CompressData before each session; Dispose releases it
        /// and leaves the field null.
        /// </summary>
        private CancellationTokenSource _cancelToken = new CancellationTokenSource();
        /// <summary>
        /// Players the user may assign to this unit; ScanUnit picks one by the registered player ID
        /// or falls back to the first.
        /// </summary>
        private List<PlayerViewModel> _userPlayers;
        private PlayerViewModel _player;
        private string _deviceUID;
        private int _progress;
        /// <summary>
        /// Sum of the compressed file sizes across this device's jobs; the denominator for Progress
        /// in UpdateDataSent.
        /// </summary>
        private long _totalData;
        /// <summary>
        /// Fetched from the server during the scan and handed to compression and every upload job;
        /// partial uploads are matched only when their format equals this one's.
        /// </summary>
        private ProcessingParameters _processingParameters;
        /// <summary>
        /// Bytes reported as sent so far, summed across every job of this device.
        /// </summary>
        private long _current;

        public DeviceViewModel(string driveLetter, List<PlayerViewModel> userPlayers)
        {
            
            _driveLetter = driveLetter;

            _userPlayers = userPlayers;

            // The command only raises ChangePlayerRequested; the owner handles the actual change.
            RequestChangePlayerCommand = new RelayCommand(RequestChangePlayer);

            // The scan runs on a pool thread, so State, Message and the other change notifications
            // are raised off the UI thread. A scan that fails, e.g. on a failed server request, is
            // logged once it ends and leaves the pod in an error state rather than Scanning.
            var task = Task.Run(() => ScanUnit());
            // Task.Run given an async lambda returns a proxy task, so an exception thrown after
            // ScanUnit's first await still reaches this continuation.
            task.ContinueWith(t =>
            {
                Log.Error("Exception raised when preparing a device");
                Log.Error(t.Exception);
                State = DeviceState.ErrorDeviceAccess;
            }, TaskContinuationOptions.OnlyOnFaulted);
       
        }

        public int Progress
        {
            get { return _progress; }
            set
            {
                if (_progress == value)
                    return;
                _progress = value;
                RaisePropertyChanged("Progress");
            }
        }


        public int IssueCount { get; set; }

        public RelayCommand RequestChangePlayerCommand { get; private set; }

        public string FriendlyName
        {
            get { return _friendlyName; }
            set
            {
                if (_friendlyName == value)
                    return;
                _friendlyName = value;
                RaisePropertyChanged("FriendlyName");
            }
        }

        public string DeviceUID
        {
            get { return _deviceUID; }
            private set
            {
                if (Equals(_deviceUID, value))
                    return;
                _deviceUID = value;
                RaisePropertyChanged("DeviceUID");
            }
        }

        public string Firmware
        {
            get { return _firmware; }
            private set
            {
                if (Equals(_firmware, value))
                    return;
                _firmware = value;
                RaisePropertyChanged("Firmware");
            }
        }

        public string DriveLetter { get { return _driveLetter; } }

        public DeviceState State
        {
            get { return _state; }
            set
            {
                if (_state == value)
                    return;
                _state = value;
                RaisePropertyChanged("State");
                RaiseStateChanged();
            }
        }

        public string Message
        {
            get { return _message; }
            set
            {
                if (_message == value)
                    return;
                _message = value;
                RaisePropertyChanged("Message");
            }
        }

        public PlayerViewModel Player
        {
            get { return _player; }
            set
            {
                // PlayerName is copied only for a non-null player, so setting null keeps the
                // previous name.
                if (_player == value)
                    return;
                _player = value;
                RaisePropertyChanged("Player");
                if (_player != null)
                {
                    PlayerName = _player.Name;
                    RaisePropertyChanged("PlayerName");
                }
            }
        }

        public string PlayerName { get; private set; }

        /// <summary>
        /// Lets the owner change the player only once a scan has settled into Ready or
        /// NoNewSessions; in any other state, or with no subscriber, the request is dropped. The
        /// event is raised with null arguments.
        /// </summary>
        private void RequestChangePlayer()
        {
            if (ChangePlayerRequested != null)
            {
                switch (State)
                {
                    case DeviceState.Ready:
                    case DeviceState.NoNewSessions:
                        ChangePlayerRequested(this, null);
                        break;
                }
            }
        }

        public void RaiseStateChanged()
        {
            if (StateChanged != null)
                StateChanged(this, new DeviceStateChangedEventArgs(State));
        }


        /// <summary>
        /// Runs once per device from the constructor and ends with State set to Error,
        /// ErrorDeviceAccess, Ready or NoNewSessions, or with an escaped exception that the
        /// constructor's continuation turns into ErrorDeviceAccess.
        /// </summary>
        public async Task ScanUnit()
        {
            Stopwatch watch = Stopwatch.StartNew();

            State = DeviceState.Scanning;
            Progress = 0;
            // A null descriptor means the pod could not be read; no server calls are made in that
            // case.
            DeviceDescriptor descriptor = UnitService.GetUnitDescriptor(DriveLetter);

            // If we could not read the pod notify, and return out of this method. 
            if (descriptor == null)
            {
                FriendlyName = Resources.Error;
                Message = Resources.PodReadError;
                State = DeviceState.Error;
                return;
            }


            DeviceUID = descriptor.DeviceUID;
            Firmware = descriptor.FirmwareVersion;
            


            // Retrieve settings first.
            UnitSettings settings = await UnitService.GetSettings(_deviceUID);
            // Server settings are written to the drive only when they differ from those already on
            // it, and a failed write is ignored so the scan carries on.
            if (settings != null)
            {
                var currentSettings = UnitSettings.ReadSettings(_driveLetter);
                if (!settings.Equals(currentSettings))
                {
                    try
                    {
                        settings.SaveSettings(_driveLetter);
                        Console.WriteLine("Settings Saved: "  + watch.ElapsedMilliseconds);
                    }
                    catch
                    {
                        
                    }
                }
            }
            
            // Request the friendly name for this unit.
            FriendlyNameKey friendlyKey = await UnitService.RequestFriendlyName(_deviceUID);
    
            // Get Processing Parameters from the server.
           _processingParameters = null;
            // Retries until the server returns parameters, because compression and partial-upload
            // matching both depend on them; the scan does not move on while this keeps returning
            // null.
            while (_processingParameters == null)
            {
                _processingParameters = await UnitService.GetProcessingParameters();
                if (_processingParameters == null)
                {
                    Thread.Sleep(0);
                }
            }

            // Both a missing key and an empty name show the unit as NEW.
            if (friendlyKey == null)
            {
                FriendlyName = "NEW";
            }
            else if (!string.IsNullOrEmpty(friendlyKey.FriendlyName))
            {
                FriendlyName = friendlyKey.FriendlyName;
            }
            else
            {
                FriendlyName = "NEW";
            }

            // Counts the "*_e.conf" files in the drive's root folder. If the listing throws,
            // IssueCount keeps its earlier value, and each upload job carries this count.
            try
            {
                string[] issues = Directory.GetFiles(_driveLetter, "*_e.conf", SearchOption.TopDirectoryOnly);
                IssueCount = issues.Length;
            }
            catch (Exception)
            {
                
            }

            try
            {
                // Announce and get the registered player for this unit for now.
                UnitScanResponse registerResponse =
                    await UnitService.RegisterDevice(descriptor.DeviceUID, descriptor.FirmwareVersion);

                // Find Valid Sessions - Can throw UnauthorizedAccessException
                PodData results = await UnitService.ScanPod(DriveLetter, 1);

                // ScanPod's results hold both the valid sessions and any folders it flagged, which
                // are reported to the server under the unit's own UID.
                _sessions = results.sessions;

                if (results.suspiciousFolders.Count > 0)
                {
                    await UnitService.SaveSuspiciousFolders(descriptor.DeviceUID, results.suspiciousFolders);
                }


                if (_sessions.Any())
                {
                    try
                    {
                        // Sessions can belong to other unit UIDs, so the history request covers
                        // the unit's own UID first, followed by each distinct session UID, with
                        // duplicates skipped.
                        List<string> deviceUUIDs = new List<string>();
                        deviceUUIDs.Add(_deviceUID);
                        foreach (DeviceSession session in _sessions)
                        {
                            if (!deviceUUIDs.Contains(session.DeviceUID)) deviceUUIDs.Add(session.DeviceUID);
                        }

                        bool found = false;
                        // Player selection, history matching and the Ready/NoNewSessions outcome
                        // happen only for a unit the server accepted; otherwise the pod ends in
                        // ErrorDeviceAccess with its sessions left unfiltered.
                        if (registerResponse != null && registerResponse.IsValidUnit)
                        {
                            // Check to see if this corresponds to a user's player ID if this device belongs to this user.
                            if (registerResponse.Player != null)
                            {
                                foreach (PlayerViewModel vm in _userPlayers)
                                {
                                    if (vm.PlayerID == registerResponse.Player.PlayerID)
                                    {
                                        Player = vm;
                                        found = true;
                                        break;
                                    }
                                }
                            }

                            // Assume the first player if no player is given. 
                            if (!found)
                            {
                                if (_userPlayers != null && _userPlayers.Any())
                                    Player = _userPlayers.First();
                            }


                            //Get getDevice History
                            Task<UploadResponse> taskresponse = UnitService.GetDeviceHistory(deviceUUIDs);
                            // Blocks this thread until the history request finishes.
                            UploadResponse response = taskresponse.Result;


                            double now = (DateTime.Now).ToUnixTimestamp();
                            if (response != null)
                            {
                                // Foreach Upload remove the same sessions
                                foreach (Upload upload in response.Completed)
                                {
                                    // Walks backwards so that RemoveAt does not shift the entries
                                    // still to be checked. Per upload, at most one session is
                                    // removed through the timestamp checks, but a file-name match
                                    // can remove further sessions.
                                    for (int index = _sessions.Count - 1; index >= 0; index--)
                                    {
                                        if (string.Equals(upload.DeviceUUID, _sessions[index].DeviceUID))
                                        {
                                            // A matching start time is enough when the upload time
                                            // is earlier than now; otherwise the session folder
                                            // must also match before the session is dropped.
                                            if (upload.SessionTime == _sessions[index].StartTimestamp)
                                            {
                                                if (upload.SessionTime < now)
                                                {
                                                    // Already uploaded in the past.
                                                    _sessions.RemoveAt(index);
                                                    break;
                                                }
                                                else
                                                {
                                                    if (string.Equals(upload.Folder, _sessions[index].SessionFolder))
                                                    {
                                                        _sessions.RemoveAt(index);
                                                        break;
                                                    }
                                                }
                                            }

                                            //Extract out the time stamp based on the file names contained in this session.
                                            string[] files = _sessions[index].GetFilePaths();
                                            // Builds the file-name prefix for the upload's UTC
                                            // start time. For SessionTime 1500000000 (2017-07-14
                                            // 02:40:00 UTC) it gives "rdat170714_024000"; the year
                                            // is written minus 2000 with no padding.
                                            DateTime start =
                                                new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(upload.SessionTime);
                                            string polarPreFix = string.Format("rdat{0}{1:00}{2:00}_{3:00}{4:00}{5:00}", (start.Year - 2000), start.Month, start.Day, start.Hour, start.Minute, start.Second);

                                            foreach (string file in files)
                                            {
                                                // Any file path containing the prefix marks this
                                                // session as already uploaded. The break leaves only
                                                // the file loop, and the index loop carries on
                                                // downward.
                                                if (file.Contains(polarPreFix))
                                                {
                                                    _sessions.RemoveAt(index);
                                                    break;
                                                }
                                            }


                                        }
                                    }
                                }

                                // Foreach partial check to see if they match up.
                                foreach (Upload upload in response.Partial)
                                {
                                    foreach (DeviceSession session in _sessions)
                                    {

                                        // Chunks already on the server are attached only when UID,
                                        // start time and processing format all match; CompressData
                                        // passes them on to the job so they can be resumed.
                                        if (string.Equals(upload.DeviceUUID, session.DeviceUID) && session.StartTimestamp == upload.SessionTime && upload.Format == _processingParameters.Format)
                                        {
                                            session.ExistingChunks = upload.Chunks;
                                        }
                                    }
                                }
                            }

                            foreach (DeviceSession session in _sessions)
                            {
                                Console.WriteLine(_deviceUID + " - " + session.SessionFolder);
                            }

                            // Handle Exception.
                            if (taskresponse.Exception != null)
                            {
                                // A failed history request leaves the pod in ErrorDeviceAccess,
                                // and the message is set only when the inner cause is an HTTP
                                // request failure.
                                State = DeviceState.ErrorDeviceAccess;

                                if (taskresponse.Exception.InnerException is HttpRequestException)
                                {
                                    Message = Resources.ConnectionError;
                                    return;
                                }
                                return;
                            }
                            else
                            {

                                // Check to see if we still have sessions left.
                                if (_sessions.Any())
                                {
                                    State = DeviceState.Ready;
                                }
                                else
                                {
                                    State = DeviceState.NoNewSessions;
                                }

                            }


                        }
                        else
                        {
                            // Not a Valid Unit.
                            State = DeviceState.ErrorDeviceAccess;
                        }


                    }
                    catch (UnauthorizedAccessException)
                    {
                        State = DeviceState.ErrorDeviceAccess;
                        // Catches the access failure raised while matching and filtering sessions,
                        // so it ends with the same state and message as one raised by ScanPod.
                        Message = Resources.InvalidUser;
                    }

                }
                else
                {
                    // No results to process. 
                    State = DeviceState.NoNewSessions;
                }

            }
            catch (UnauthorizedAccessException)
            {
                // Something we don't have permission ot in this device. 
                State = DeviceState.ErrorDeviceAccess;
                Message = Resources.InvalidUser;
            }
            catch (PodLevelException)
            {
                State = DeviceState.ErrorDeviceAccess;
                Message = Resources.PodLevel;
            }

        }


        /// <summary>
        /// Acts only when a scan has produced sessions and the owner has moved State to
        /// ReadyForCompression; in any other case it returns an empty list and leaves State alone.
        /// Sessions are compressed in parallel, and State becomes ReadyForUpload once the loop
        /// returns.
        /// </summary>
        public async Task<List<UploadJob>> CompressData()
        {

            List<UploadJob> results = new List<UploadJob>();

            if (_sessions != null && State == DeviceState.ReadyForCompression)
            {
                State = DeviceState.Compressing;

                Console.WriteLine(string.Format("{0}\t{1}\t{2}", DateTime.Now.ToLongTimeString(), _deviceUID, "Compressing"));
                ParallelOptions options = new ParallelOptions() { CancellationToken = _cancelToken.Token };
                Parallel.ForEach(_sessions, options, (session,state) =>
                {
                    // Checked again at the start of each body, so once Stop is called any sessions
                    // not yet started are skipped.
                    if (_cancelToken.IsCancellationRequested)
                        return;

                    Console.WriteLine(string.Format("{0}: Compressing Session: {1}", _deviceUID, session.SessionFolder));
                    string file = UnitService.CompressSessionData(session, _processingParameters);

                    // We need to also add the relevant player ID and then send this up to be processed. 
                    if (!string.IsNullOrEmpty(file) && File.Exists(file) && Player != null)
                    {
                        FileInfo info = new FileInfo(file);
                        var job = new UploadJob()
                        {
                            PlayerID = Player.PlayerID,
                            CompressedFile = file,
                            CompressedSize = info.Length,
                            UnCompressedSize = session.TotalSize,
                            SessionTime = session.StartTimestamp,
                            DeviceFirmware = session.DeviceFirmware,
                            DeviceUUID = session.DeviceUID,
                            Parameters = _processingParameters,
                            IssueCount = IssueCount,
                            Folder = session.SessionFolder,
                            TotalDiskSpace = session.TotalDiskSpace,
                            FreeDiskSpace = session.FreeDiskSpace,
                            Snapshot = session.Snapshot,                            

                        };

                        if (session.ExistingChunks != null)
                        {
                            job.ExistingChunks = session.ExistingChunks;

                        }
                        else
                        {
                            // Jobs with no partial upload get an empty chunk list rather than
                            // null.
                            job.ExistingChunks = new List<UploadChunk>();
                        }

                        // Bodies run concurrently, so the total is summed atomically and the
                        // results list is filled under a lock.
                        Interlocked.Add(ref _totalData, info.Length);

                        // Every job of this device reports into the same UpdateDataSent, so
                        // Progress covers all of them together.
                        job.UpdateProgress = UpdateDataSent;

                        lock (results)
                        {
                            results.Add(job);
                        }
                    }
                    else
                    {
                        Console.WriteLine(string.Format("{0}\t{1}", DateTime.Now.ToLongTimeString(), "WTF"));
                    }


                });


                // Mark it as done if we get to this point. 
                State = DeviceState.ReadyForUpload;


            }

            return results;
        }

        /// <summary>
        /// Passing false means every registered callback runs even if one throws.
        /// </summary>
        public void Stop()
        {
            _cancelToken.Cancel(false);
        }


        /// <summary>
        /// Takes a byte count per call, or -1 to signal a failure, which resets Progress and sets
        /// ErrorAccessConnection. Otherwise the count is added to the running total and Progress is
        /// recomputed; for _totalData 2000 and four calls of 500 it goes 25, 50, 75, 100, and the
        /// last call sets Complete.
        /// </summary>
        public void UpdateDataSent(int progress)
        {
            if (progress == -1)
            {
                // Then we need to report this as an error.
                Progress = 0;
                State = DeviceState.ErrorAccessConnection;
                return;
            }
            _current += progress;

            // The percentage is truncated by the int cast, so Complete needs the reported bytes to
            // reach the full total.
            Progress = (int)(((double) _current / _totalData) *100.0);
            if (Progress >= 100)
            {
                State = DeviceState.Complete;
            }
        }

        /// <summary>
        /// Two devices count as equal when they share a drive letter and a UID. Before a scan has
        /// read the UID, it is null on both sides and string.Equals treats them as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (obj == this)
                return true;

            if (obj is DeviceViewModel)
            {
                var input = (obj as DeviceViewModel);
                if (_driveLetter.Equals(input._driveLetter) && string.Equals(_deviceUID, input._deviceUID))
                    return true;
            }
   
            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the same two values that Equals compares, so equal devices always hash alike;
            // Tuple also accepts a null UID.
            var hashCode = Tuple.Create(_driveLetter, _deviceUID).GetHashCode();
            return hashCode;
        }

        public void Dispose()
        {
            // Later calls to Stop or CompressData expect the token source to still be present.
            _cancelToken.Dispose();
            _cancelToken = null;
        }
    }
}
