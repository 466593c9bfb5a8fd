/*
 * Drives the sync page: it loads the user's players, watches volume arrival and removal through
 * WMI, and keeps Devices in step with the units found on each scan. Each scan diffs the found
 * drive list against _connectDevices under _lock and adds or removes DeviceViewModel entries on
 * the UI thread. It then sets State from the device count, unless a firmware update is running.
 * Processing takes Ready devices, marks them ReadyForCompression, compresses each one and hands
 * non-empty job lists to UploadManager; DeviceStateChanged ends the sync once no device is still
 * working. Window closing or Cleanup stop the watcher, and LogOut also empties the upload queue
 * and asks for the login page.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;

using System.Windows;
using System.ComponentModel;
using System.Management;
using log4net;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.ObjectModel;
using ObriNor.Model.Services;
using ObriNor.Model;
using ObriNor.Extensions;
using ObriNor.Utility;
using System.Text.RegularExpressions;
using System;
using System.Net.Sockets;
using ObriNor.Properties;

namespace ObriNor.ViewModel
{
    internal sealed class SyncViewModel : ViewModelBase, System.ComponentModel.IDataErrorInfo, IUploadPage, IUpdateable
    {
        static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);        

        /// <summary>
        /// Upper bound for a pod's friendly name in the validation indexer: "12345" passes, while
        /// "123456" and the empty string fail.
        /// </summary>
        const int MaximumNameLength = 5;
        SyncViewState _state;
        /// <summary>
        /// The device that the player-select dialog acts on; it is set by
        /// DeviceChangePlayerRequested or when exactly one device is found, and cleared when it
        /// leaves Devices.
        /// </summary>
        DeviceViewModel _currentDevice;
        /// <summary>
        /// Bound list of connected pods; it is changed only through the dispatcher, and OrderUnits
        /// replaces the instance, so readers must go through Devices.
        /// </summary>
        ObservableCollection<DeviceViewModel> _devices = new ObservableCollection<DeviceViewModel>();
        /// <summary>
        /// WMI watcher for volume events; RegisterForUSBEvents starts it, and both OnWindowClosing
        /// and Cleanup stop and dispose it.
        /// </summary>
        readonly System.Management.ManagementEventWatcher _watcher = new System.Management.ManagementEventWatcher();

        /// <summary>
        /// Null until the player service calls back into PlayersLoaded; every DeviceViewModel is
        /// built with this list.
        /// </summary>
        public List<PlayerViewModel> Players { get; set; }
        public string ServerName
        {
            get { return _serverName; }
            set
            {
                if (string.Equals(_serverName, value))
                    return;

                _serverName = value;
                RaisePropertyChanged("ServerName");
            }
        }

        bool _showPlayerSelect;

        bool _isDeviceSettingsVisible;

        

        public bool IsSyncing
        {
            get { return _isSyncing; }
            set
            {
                if (_isSyncing == value)
                    return;

                _isSyncing = value;
                RaisePropertyChanged("IsSyncing");
            }
        }
        
        public bool IsComplete
        {
            get { return _isComplete; }
            set
            {
                if (_isComplete == value)
                    return;

                _isComplete = value;
                RaisePropertyChanged("IsComplete");
            }
        }

        /// <summary>
        /// Mirrors Devices.Count after each scan that is not skipped because of a firmware update.
        /// </summary>
        public int ConnectPods
        {
            get { return _connectedPods; }
            set
            {
                if (_connectedPods == value)
                    return;

                _connectedPods = value;
                RaisePropertyChanged("ConnectPods");
            }
        }

        /// <summary>
        /// Drive identifiers found on the last completed scan; each new scan diffs against this
        /// list under _lock and then replaces it.
        /// </summary>
        List<string> _connectDevices = new List<string>();
              
        /// <summary>
        /// Read live from FirmwareManager; nothing stores it, so the firmware add and remove
        /// handlers raise its change notification by hand.
        /// </summary>
        public int DFUConnected { get { return FirmwareManager.Instance.Devices.Count; } }
        
        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                if (_isBusy == value)
                    return;

                _isBusy = value;
                RaisePropertyChanged("IsBusy");
            }
        }           

        public bool IsDeviceSettingsVisible
        {
            get { return _isDeviceSettingsVisible; }
            set
            {
                if (_isDeviceSettingsVisible == value)
                    return;

                _isDeviceSettingsVisible = value;
                RaisePropertyChanged("IsDeviceSettingsVisible");
            }
        }

        public bool HasManyPlayers
        {
            get { return _hasManyPlayers; }
            set
            {
                if (_hasManyPlayers == value)
                    return;

                _hasManyPlayers = value;
                RaisePropertyChanged("HasManyPlayers");
            }
        }
        
        public string FirstDeviceName
        {
            get { return _firstDeviceName; }
            set
            {
                if (_firstDeviceName == value)
                    return;

                _firstDeviceName = value;

                RaisePropertyChanged("FirstDeviceName");
            }
        }

        public bool IsConnected
        {
            get { return _isConnected; }
            set
            {
                if (_isConnected == value)
                    return;

                _isConnected = value;
                RaisePropertyChanged("IsConnected");
            }
        }

        public bool ShowPlayerSelect
        {
            get { return _showPlayerSelect; }
            set
            {
                if (_showPlayerSelect == value)
                    return;

                _showPlayerSelect = value;
                RaisePropertyChanged("ShowPlayerSelect");
            }
        }

        public SyncViewState State
        {
            get { return _state; }
            set
            {
                if (_state == value)
                    return;

                _state = value;
                Console.WriteLine("State:" + State);
                RaisePropertyChanged("State");
            }
        }
        
        public SyncViewModel()
        {

            // Players load asynchronously, and USB watching and the first scan only start in
            // PlayersLoaded, so no device is built before Players is set.
            var playerService = new PlayerService();
            TaskExtension.FireAndForget(playerService.GetPlayers(ApplicationStateManager.Instance.UserID, PlayersLoaded));

            
            LogOutCommand = new RelayCommand(LogOut);
            // StartProcessingCommand runs the processing check on the calling thread, while
            // SyncCommand runs the same check on the thread pool through RunCheck.
            StartProcessingCommand = new RelayCommand(CheckProcessing);
            SelectPlayerCommand = new RelayCommand<PlayerViewModel>(SelectPlayer);
            ShowRenameCommand = new RelayCommand(ShowRenameDialog);
            SaveDeviceSettingsCommand = new RelayCommand(SaveDevice);
            ScanUnitsCommand = new RelayCommand(CheckUnits);
            OrderUnitsCommand = new RelayCommand(OrderUnits);
            SyncCommand = new RelayCommand(RunCheck);
            DismissPlayerWarningCommand = new RelayCommand(DismissPlayerWarning);
            DismissPlayerSelectCommand = new RelayCommand(DismissPlayerSelect);
            DismissDeviceSettingsCommand = new RelayCommand(DismissDeviceSettings);
            DismissReconnectCommand = new RelayCommand(DismissReconnect);
            UpgradePodsCommand = new RelayCommand(UpgradePods);
            DismissCompleteCommand = new RelayCommand(DismissComplete);
            ForceSyncCommand = new RelayCommand(ForceProcessing);
            

            FirmwareManager.Instance.OnDeviceAdded += FirmwareManager_OnDeviceAdded;
            FirmwareManager.Instance.OnDeviceRemoved += FirmwareManager_OnDeviceRemoved;
            // Closing the window from the system raises only Closing; the page may be built off the
            // UI thread, so the handler is registered through the dispatcher.
            Application.Current.Dispatcher.Invoke(() => { Application.Current.MainWindow.Closing += OnWindowClosing; });
            // Task.Run returns at once, so a fault is logged once the task ends.
            Task task = Task.Run(() => GetFriendlyNames());

            task.ContinueWith(t =>
            {
                Log.Error("Exception raised attempting to get friendly names");
                Log.Error(t.Exception);
            }, TaskContinuationOptions.OnlyOnFaulted);

            if (!string.IsNullOrEmpty(ServiceLocations.Instance.UserHomeServer))
            {
                var splitServer = ServiceLocations.Instance.UserHomeServer.Split('.');
                if (splitServer.Length > 0)
                {
                    var splitHostName = Regex.Split(splitServer[0], @"//");
                    if (splitHostName.Length > 1)
                    {
                        if (string.Equals(splitHostName[1], "go"))
                        {
                            ServerName = "eu";
                        }
                        else 
                        {
                            ServerName = splitHostName[1];
                        }
                    }
                }                
            }

            // Starts valid, so SaveDeviceName is not blocked before the name is first validated.
            IsError = false;
        }

        /// <summary>
        /// When the last DFU-mode device is gone, the page returns to Loading and rescans, because
        /// CheckUnitsAsync skips the State update while FirmwareManager still lists devices.
        /// </summary>
        private void FirmwareManager_OnDeviceRemoved(object sender, System.Collections.Generic.List<string> e)
        {
            RaisePropertyChanged("DFUConnected");

            if (FirmwareManager.Instance.Devices.Count == 0)
            {
                State = SyncViewState.Loading;
                CheckUnits();
            }
        }

        /// <summary>
        /// Any newly listed DFU-mode device switches the page to Upgrade, and later scans leave
        /// State alone until the list empties again.
        /// </summary>
        private void FirmwareManager_OnDeviceAdded(object sender, System.Collections.Generic.List<string> e)
        {
            RaisePropertyChanged("DFUConnected");

            if (e.Count > 0)
                State = SyncViewState.Upgrade;
        }

        /// <summary>
        /// First pod in Devices, or null when the list is empty; the rename dialog and the
        /// single-device view work on it.
        /// </summary>
        public DeviceViewModel FirstDevice
        {
            get
            {
                if (Devices.Any())
                    return Devices.First();
                return null;
            }
        }

        private void RegisterForUSBEvents()
        {
            // WMI volume events of type 2 and 3 are device arrival and removal, so the watcher
            // fires when a volume is mounted or removed. The CheckUnits call afterwards picks up
            // pods that were already plugged in.
            var query = new WqlEventQuery("SELECT * FROM Win32_VolumeChangeEvent WHERE EventType = 2 OR EventType = 3");
            _watcher.EventArrived += USBEventArrived;
            _watcher.Query = query;
            _watcher.Start();

            CheckUnits();
        }

        private void ErrorStateChanged(object sender, EventArgs e)
        {
            IsReconnectVisible = true;
        }

        /// <summary>
        /// Guards _connectDevices, the Devices diff and the State update in CheckUnitsAsync, and
        /// the reorder in OrderUnits.
        /// </summary>
        object _lock = new object();

        private void SaveDevice()
        {
            // The save runs on the thread pool so the command returns at once; a fault is only
            // logged.
            Task task = Task.Run(() => SaveDeviceName());
            task.ContinueWith(t =>
            {
                Log.Error("Failed to save device settings");
                Log.Error(t.Exception);
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Closes both overlays without saving; a typed name stays in FirstDeviceName until
        /// DismissDeviceSettings resets it.
        /// </summary>
        public void Cancel()
        {
            ShowPlayerSelect = false;
            IsDeviceSettingsVisible = false;
        }

        private void RunCheck()
        {
            Task task = Task.Run(() => CheckProcessing());

            task.ContinueWith(t =>
            {
                Log.Error("Failed to start processing request");
                Log.Error(t.Exception);
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Raised on a WMI thread for each volume arrival or removal; every event triggers a full
        /// rescan and a DFU search.
        /// </summary>
        private void USBEventArrived(object sender, System.Management.EventArrivedEventArgs e)
        {
            CheckUnits();
            FirmwareManager.Instance.SearchForDFU();
        }

        private void CheckUnits()
        {
            // CompressionMap is emptied before each scan. The RefreshScan continuation below has
            // no options, so it runs after the scan whether the scan finished, returned early or
            // faulted.
            ApplicationStateManager.Instance.CompressionMap.Clear();

            Task asyncTask = Task.Run(() => CheckUnitsAsync());

            asyncTask.ContinueWith((t) => RefreshScan(Devices));

            asyncTask.FireAndForget();
        }

        #region Commands
        public RelayCommand LogOutCommand { get; private set; }
        public RelayCommand LoadedCommand { get; private set; }
        public RelayCommand ShowRenameCommand { get; private set; }
        public RelayCommand UpgradePodsCommand { get; private set; }
        public RelayCommand SaveDeviceSettingsCommand { get; private set; }
        public RelayCommand StartProcessingCommand { get; private set; }
        public RelayCommand OrderUnitsCommand { get; private set; }
        public RelayCommand<PlayerViewModel> SelectPlayerCommand { get; private set; }
        public RelayCommand ScanUnitsCommand { get; private set; }
        public RelayCommand ForceSyncCommand { get; private set; }

        public RelayCommand DismissCompleteCommand { get; private set; }
        private void DismissComplete()
        {
            IsComplete = false;
        }

        private void RefreshPlayer()
        {
            Players.Clear();
        }

        /// <summary>
        /// Starts ScanUnit on every device that is idle, finished, ready or in an error state, and
        /// leaves devices in any other state, such as Uploading, alone. If the collection changes
        /// during the loop, the whole pass restarts, up to five passes in all: count reaches 5 on
        /// the fifth failure and ends the loop. Devices reached before a failure are scanned again
        /// on the next pass.
        /// </summary>
        private static void RefreshScan(ICollection<DeviceViewModel> devices)
        {
            int count = 0;
            bool rerun = false;
            do
            {
                rerun = false;
                try
                {
                    foreach (var device in devices)
                    {
                        switch (device.State)
                        {
                            case DeviceState.Ready:
                            case DeviceState.Complete:
                            case DeviceState.NoNewSessions:
                            case DeviceState.ErrorDeviceAccess:
                            case DeviceState.Error:
                            case DeviceState.ErrorAccessConnection:
                            case DeviceState.ReadyForUpload:
                            case DeviceState.ReadyForCompression:
                                device.ScanUnit().FireAndForget();
                                break;
                        }
                    }
                }
                catch (InvalidOperationException)
                {
                    count++;
                    if (count < 5)
                        rerun = true;

                    continue;
                }

            } while (rerun);
        }

        /// <summary>
        /// Processing starts only when each Ready device belongs to a different player; otherwise
        /// the player warning is shown and ForceSyncCommand is left to go ahead. For Ready devices
        /// with players 7, 7 and 9, count is 3 but the set holds 2, so the warning appears. Nothing
        /// happens when disconnected or when no device is Ready.
        /// </summary>
        private void CheckProcessing()
        {
            if (_isConnected)
            {
                int count = 0;
                var playerCount = new HashSet<int>();

                foreach (DeviceViewModel device in Devices)
                {
                    if (device.State == DeviceState.Ready)
                    {
                        playerCount.Add(device.Player.PlayerID);
                        count++;
                    }
                }

                if (count > 0)
                {
                    if (count == playerCount.Count)
                        ForceProcessing();
                    else
                        IsPlayerWarningVisible = true;

                }
            }
           
        }

        private void ForceProcessing()
        { 
            if (IsConnected)
            {
                try
                {
                    var devices = new List<DeviceViewModel>();

                    foreach (DeviceViewModel device in Devices)
                    {
                        if (device.State == DeviceState.Ready)
                        {
                            devices.Add(device);
                            // Moving Ready devices to ReadyForCompression before the work starts
                            // means a second call does not pick them up again.
                            device.State = DeviceState.ReadyForCompression;
                        }
                    }

                    if (devices.Any())
                    {
                        IsSyncing = true;
                        // StartNew runs CompressAndUpload on the thread pool, so exceptions inside
                        // it do not reach the surrounding catch.
                        Task.Factory.StartNew(() => CompressAndUpload(devices));
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Each device's CompressData continuation sets its next state: a non-empty job list is
        /// queued with UploadManager and the device becomes Uploading; otherwise the device becomes
        /// Complete. IsCancelPending is reset first, undoing a cancel set by DismissReconnect or
        /// LogOut.
        /// </summary>
        private void CompressAndUpload(IList<DeviceViewModel> devices)
        {
            ApplicationStateManager.Instance.IsCancelPending = false;
            IsPlayerWarningVisible = false;

            foreach (var device in devices)
            {
                device.CompressData().ContinueWith((result) =>
                {
                    var jobs = result.Result;
                    if (jobs != null && jobs.Count > 0)
                    {
                        device.State = DeviceState.Uploading;
                        UploadManager.Instance.AddJobs(jobs);
                    }
                    else
                    {
                        device.State = DeviceState.Complete;
                    }
                }); 
            }
        }

        /// <summary>
        /// Callback from the player service. HasManyPlayers is set when there is more than one
        /// player and is never cleared here. USB registration happens here, so every device built
        /// by a scan gets the loaded Players list.
        /// </summary>
        private void PlayersLoaded(List<Player> players)
        {
            Players = new List<PlayerViewModel>();

            foreach (var player in players)
            {
                Players.Add(new PlayerViewModel(player));
            }

            if (Players.Count > 1)
                HasManyPlayers = true;

            RegisterForUSBEvents();
            RaisePropertyChanged("Players");
        }
        #endregion

        public ObservableCollection<DeviceViewModel> Devices
        { get { return _devices; } }

        public RelayCommand DismissPlayerSelectCommand { get; private set; }
        public void DismissPlayerSelect()
        {
            ShowPlayerSelect = false;
        }

        public RelayCommand DismissDeviceSettingsCommand { get; private set; }
        public void DismissDeviceSettings()
        {            
            IsDeviceSettingsVisible = false;

            // Closing the rename dialog discards an unsaved name by resetting FirstDeviceName from
            // the first device.
            if (FirstDevice != null)
                FirstDeviceName = FirstDevice.FriendlyName;
        }

        bool _isReconnectVisible;
        public bool IsReconnectVisible
        {
            get { return _isReconnectVisible; }
            set
            {
                if (_isReconnectVisible == value)
                    return;
                _isReconnectVisible = value;
                RaisePropertyChanged("IsReconnectVisible");
            }
        }

        public RelayCommand DismissReconnectCommand { get; private set; }
        /// <summary>
        /// Cancels pending work and empties the upload queue, then rescans the devices that already
        /// show Complete.
        /// </summary>
        private void DismissReconnect()
        {
            ApplicationStateManager.Instance.IsCancelPending = true;
            UploadManager.Instance.Clear();
            IsReconnectVisible = false;
            foreach (var item in Devices)
            {
                if (item.State == DeviceState.Complete)
                {
                    item.ScanUnit().FireAndForget();
                }
            }
        }

        bool _isPlayerWarningVisible;
        public RelayCommand DismissPlayerWarningCommand { get; private set; }
        public RelayCommand SyncCommand { get; private set; }
        public bool IsPlayerWarningVisible { 
            get
            {            
                return _isPlayerWarningVisible;
            }
            set
            {            
                if (value == _isPlayerWarningVisible)
                    return;

                _isPlayerWarningVisible = value;
                RaisePropertyChanged("IsPlayerWarningVisible");
            }
        }

        private void DismissPlayerWarning()
        {
            IsPlayerWarningVisible = false;
        }

        #region private helpers 


        private async Task CheckUnitsAsync()
        {
            try
            {
                // A scan that starts while another is between setting and clearing _ignore returns
                // without doing anything.
                if (_ignore)
                    return;

                // Runs before the first await, so it blocks the calling pool thread for 250 ms.
                System.Threading.Thread.Sleep(250);
                var currentUnits = await UnitService.FindUnitWithRetryAsync();

                // A null result leaves Devices and State untouched.
                if (currentUnits == null)
                    return;

                var addConnect = new List<string>();
                var removeConnect = new List<string>();

                lock (_lock)
                {
                    _ignore = true;
                    // Set differences against the last scan: with {E, F} before and {F, G} now, G
                    // is added and E is removed.
                    addConnect.AddRange(currentUnits.Except(_connectDevices));
                    removeConnect.AddRange(_connectDevices.Except(currentUnits));

                    //removed devices
                    for (int index = Devices.Count - 1; index >= 0; index--)
                    {
                        if (removeConnect.Contains(Devices[index].DriveLetter))
                        {
                            Devices[index].Stop();
                            // Handlers are detached so that a removed device no longer calls back
                            // into this page.
                            Devices[index].ChangePlayerRequested -= DeviceChangePlayerRequested;
                            Devices[index].StateChanged -= DeviceStateChanged;
                            var temp = index;
                            // Devices is bound to the UI, so WPF requires the change on the
                            // dispatcher thread; Invoke waits for it, which keeps the removal
                            // inside the lock.
                            Application.Current.Dispatcher.Invoke(() => Devices.RemoveAt(temp));
                        }
                    }

                    //added devices
                    foreach (var device in addConnect)
                    {
                        var viewDevice = new DeviceViewModel(device, Players);
                        viewDevice.StateChanged += DeviceStateChanged;
                        viewDevice.ChangePlayerRequested += DeviceChangePlayerRequested;
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Skips adding a device that the list already holds an equal entry
                            // for.
                            if (!Devices.Contains(viewDevice))
                            {
                                Devices.Add(viewDevice);
                            }
                        });
                    }
                    
                    _connectDevices = currentUnits;
                }
            }
            catch (AggregateException)
            {
                // A failed lookup drops every device and forgets the known drive list, so the next
                // successful scan adds them all again.
                lock (_lock)
                {
                    _connectDevices = new List<string>();
                    foreach (var device in Devices)
                    {
                        device.ChangePlayerRequested -= DeviceChangePlayerRequested;
                        device.StateChanged -= DeviceStateChanged;
                        device.Stop();
                    }

                    Application.Current.Dispatcher.Invoke(() => Devices.Clear());
                }
            }


            lock (_lock)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // FirstDevice is computed, so its change is raised by hand whenever the list
                    // is non-empty.
                    if (Devices.Any())
                    {
                        FirstDeviceName = Devices.First<DeviceViewModel>().FriendlyName;
                        RaisePropertyChanged("FirstDevice");
                    }
                });

                //if doing a firmware update we don't need to update the GUI to prevent flickering
                if (FirmwareManager.Instance.Devices.Count > 0)
                {
                    _ignore = false;
                    return;
                }

                ConnectPods = Devices.Count;
                // Zero devices shows NoUnit; one shows Single and makes that device
                // _currentDevice; more shows Multi, where _currentDevice keeps the device last
                // picked for player selection.
                switch (Devices.Count)
                {
                    case 0:
                        _currentDevice = null;
                        State = SyncViewState.NoUnit;
                        break;
                    case 1:
                        _currentDevice = FirstDevice;
                        State = SyncViewState.Single;
                        break;
                    default:
                        State = SyncViewState.Multi;
                        break;
                }

                // If the device the dialogs were opened for has been unplugged, both dialogs
                // close; this also happens when _currentDevice is null.
                if (!Devices.Contains(_currentDevice))
                {
                    _currentDevice = null;
                    IsDeviceSettingsVisible = false;
                    ShowPlayerSelect = false;

                }

                // The early returns before the lock leave _ignore as it was; once set, it is
                // cleared on every way out of this lock.
                _ignore = false;
            }
        }

        /// <summary>
        /// The requesting device becomes _currentDevice, so SelectPlayer knows which unit to
        /// update.
        /// </summary>
        private void DeviceChangePlayerRequested(object sender, EventArgs e)
        {
            if (sender is DeviceViewModel)
            {
                _currentDevice = sender as DeviceViewModel;
                ShowPlayerSelect = true;
            }
        }




        private void DeviceStateChanged(object sender, DeviceStateChangedEventArgs e)
        {
            // With a single device, any state other than Empty refreshes FirstDeviceName; each
            // Complete state checks whether the whole sync has ended.
            if (Devices.Count == 1 && e.State != DeviceState.Empty)
                FirstDeviceName = Devices.First().FriendlyName;

            if (e.State == DeviceState.Complete)
                CheckForCompletion();
        }

        /// <summary>
        /// Sync is complete once every pod has finished (Complete or NoNewSessions), is idle or is in
        /// an error state; any other state means work is still running.
        /// </summary>
        private void CheckForCompletion()
        {
            // Only a running sync can complete: with one device Complete and another Uploading,
            // the loop returns at Uploading and IsSyncing stays true.
            if (IsSyncing && Devices.Any())
            {

                foreach (var device in Devices)
                {
                    switch (device.State)
                    {
                        case DeviceState.Empty:
                        case DeviceState.Complete:
                        case DeviceState.NoNewSessions:
                        case DeviceState.UnableToConnect:
                        case DeviceState.AwaitingData:
                        case DeviceState.Error:
                        case DeviceState.ErrorAccessConnection:
                        case DeviceState.ErrorDeviceAccess:
                            break;
                        default:
                            return;
                    }
                }

                IsSyncing = false;
                IsComplete = true;
            }
        }


        #endregion
        /// <summary>
        /// The server is updated first, and the local Player is set only after that call returns.
        /// The dialog closes even when no player or device is given, but an exception from
        /// UpdateAssociatedPlayer leaves it open.
        /// </summary>
        private async void SelectPlayer(PlayerViewModel player)
        {

            if (player != null && _currentDevice != null)
            {
                await UnitService.UpdateAssociatedPlayer(player.PlayerID, _currentDevice.DeviceUID);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _currentDevice.Player = player;
                });
            }

            Application.Current.Dispatcher.Invoke(() => { ShowPlayerSelect = false; });
        }

        #region IDisposable
        /// <summary>
        /// Stops WMI events and the upload manager when the main window closes; the constructor
        /// subscribes this handler and Cleanup removes it.
        /// </summary>
        public void OnWindowClosing(object sender, CancelEventArgs e)
        {
            if (_watcher != null)
            {
                _watcher.Stop();
                _watcher.Dispose();
                UploadManager.Instance.Stop();
            }
        }

        #endregion

        public void Update(bool isConnected)
        {
            // Connectivity callback: a lost connection shows the reconnect overlay, and a restored
            // one hides it.
            IsReconnectVisible = !isConnected;
        }

        public void OrderUnits()
        {
            // A scan holds the lock while it waits for the UI thread, so the lock is taken off the
            // UI thread and the copy is made on it.
            Task.Run(() =>
            {
                lock (_lock)
                {
                    // Non-numeric names sort as 0, and orderby is stable, so the names "3", "1"
                    // and "A" end up as "A", "1", "3". The new collection replaces _devices, which
                    // is why Devices is raised afterwards.
                    Application.Current.Dispatcher.Invoke(() => _devices = new ObservableCollection<DeviceViewModel>(from i in Devices orderby ((IsNumeric(i.FriendlyName) ? int.Parse(i.FriendlyName) : 0)) select i));
                }
                RaisePropertyChanged("Devices");
            });
        }

        public bool IsNumeric(string val)
        {
            int n;
            // Uses int.TryParse, so "007" counts as numeric and sorts as 7, while "1.5" does not.
            return int.TryParse(val, out n);
        }

        /// <summary>
        /// Clears the stored token, cancels and empties uploads, and swaps in a fresh
        /// HttpClientHandler. It then detaches this page through Cleanup and only after that raises
        /// ChangePage for the login page.
        /// </summary>
        public void LogOut()
        {
            Model.Services.UserServices.ClearToken();
            ApplicationStateManager.Instance.Token = string.Empty;

            ApplicationStateManager.Instance.IsCancelPending = true;
            ApplicationStateManager.Instance.Handler = new System.Net.Http.HttpClientHandler();           

            UploadManager.Instance.Clear();
            Cleanup();
            if (ChangePage != null)
                ChangePage(this, new PageEventArg(Pages.LoginPage));

        }

        /// <summary>
        /// Detaches from the FirmwareManager singleton, the main window and the WMI watcher so they
        /// stop calling into this page; the watcher is stopped and disposed here as well as in
        /// OnWindowClosing.
        /// </summary>
        public override void Cleanup()
        {
            base.Cleanup();

            FirmwareManager.Instance.OnDeviceAdded -= FirmwareManager_OnDeviceAdded;
            FirmwareManager.Instance.OnDeviceRemoved -= FirmwareManager_OnDeviceRemoved;
            Application.Current.Dispatcher.Invoke(() => { Application.Current.MainWindow.Closing -= OnWindowClosing; });
            if (_watcher != null)
            {
                _watcher.EventArrived -= USBEventArrived;
                _watcher.Stop();
                _watcher.Dispose();                
            }          
                     
        }

        public void ShowRenameDialog()
        {
            IsDeviceSettingsVisible = true;
        }

        /// <summary>
        /// Skipped while the name fails validation. The server is called only when the name has
        /// changed, and the local FriendlyName is updated only if the call reports success; the
        /// dialog closes either way.
        /// </summary>
        public async Task SaveDeviceName()
        {
            if (!IsError)
            {
                var firstDevice = FirstDevice;
                if (firstDevice != null)
                {
                    if (!firstDevice.FriendlyName.Equals(FirstDeviceName))
                    {
                        var result = await UnitService.SaveFriendlyNames(firstDevice.DeviceUID, FirstDeviceName);
                        if (result)
                        {
                            firstDevice.FriendlyName = FirstDeviceName;
                        }
                    }
                }
                IsDeviceSettingsVisible = false;
            }
            
        }

        public async Task GetFriendlyNames()
        {
            await UnitService.GetFriendlyNames();
        }

        #region Page Change

        public event System.EventHandler<PageEventArg> ChangePage;
        #endregion
        #region IDataErrorInfo

        /// <summary>
        /// Calls the indexer with null, which matches no column, so it returns an empty string and
        /// resets IsError to false.
        /// </summary>
        public string Error
        {
            get
            {
                return this[null];
            }
        }

        /// <summary>
        /// Set by the indexer each time a property is validated, and read by SaveDeviceName.
        /// </summary>
        public bool IsError
        {
            get;
            set;
        }

        /// <summary>
        /// Only FirstDeviceName is validated; every call first clears IsError, so IsError reflects
        /// the last property checked.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                string result = string.Empty;

                IsError = false;
                if (columnName != null && columnName == "FirstDeviceName")
                {
                    if (string.IsNullOrEmpty(FirstDeviceName) || FirstDeviceName.Length > MaximumNameLength)
                    {
                        IsError = true;
                        result = Resources.NameValidation;
                    }
                }
                return result;
            }
        }
        #endregion


        /// <summary>
        /// Starts true; CheckProcessing and ForceProcessing act only while it is true.
        /// </summary>
        bool _isConnected = true;
        string _firstDeviceName = string.Empty;

        /// <summary>
        /// Kept when UserHomeServer is empty or has no "//" in its first dot-separated part.
        /// </summary>
        string _serverName = "eu";


        bool _isBusy = true;
        bool _hasManyPlayers;
        bool _isSyncing;
        bool _isComplete;
        int _connectedPods;

        /// <summary>
        /// Only starts the download; the switch to the Upgrade state comes through
        /// FirmwareManager_OnDeviceAdded.
        /// </summary>
        public void UpgradePods()
        {
            FirmwareManager.Instance.DownloadLatestFirmware();
        }

        #region static checker methods

        /// <summary>
        /// Set while a scan applies its results, and read and cleared only in CheckUnitsAsync.
        /// </summary>
        private bool _ignore;

        #endregion
    }
}
