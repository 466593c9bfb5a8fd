/*
 * Hosts the application shell: it owns the current page view model and swaps between the login and
 * sync pages when the page raises ChangePage. It also polls a status URL on a timer thread every
 * five seconds. The poll tracks connectivity and compares the server's version text with the app's
 * own to set IsUpdateAvailable. Connectivity changes are raised through the UI dispatcher, and
 * this class catches its own PropertyChanged to pass the state to the current page through
 * IUpdateable. Window commands minimise, maximise, close and cancel a sync, and Close shuts down
 * uploads before the window closes.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Windows;
using ObriNor.Model;
using System.Threading;
using System.Net;
using System.IO;
using System.ComponentModel;
using System.Windows.Threading;
using ObriNor.Properties;
using System.Diagnostics;
using ObriNor.Model.Services;

namespace ObriNor.ViewModel
{
    /// <summary>
    /// Starts on the login page, which the field initializer creates before the constructor body
    /// runs.
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        public MainViewModel()
        {
            FileService.ClearCache();
            // Must have the same three dot-separated parts that ParseVersion expects and that the
            // status text is compared against.
            ApplicationStateManager.Instance.AppVersion = "5.69.0000";
            System.Windows.Application.Current.MainWindow.Closing += MainWindow_Closing;
            // Captured on the constructing thread so timer callbacks can raise notifications back
            // on that thread.
            _dispatcher = Dispatcher.CurrentDispatcher;
            // A due time of 0 runs the first check immediately, then once every PollingTime (5000
            // ms) on a thread-pool thread.
            _internetCheckTimer = new Timer(CheckConnection, null, PollingStart, PollingTime);

            DisplayName = ApplicationStateManager.Instance.DisplayName;
            Version = String.Format(Resources.Version, ApplicationStateManager.Instance.AppVersion);

            CloseCommand = new RelayCommand(Close);
            ToggleScreenCommand = new RelayCommand(ToggleScreen);
            DownloadNewCommand = new RelayCommand(DownloadNew);
            MinimiseCommand = new RelayCommand(Minimise);
            CancelCommand = new RelayCommand(Cancel);
            // Subscribes to the login page from the field initializer; ChangePage moves this
            // subscription to each new page.
            _currentViewModel.ChangePage += ChangePage;
            // Listening to its own PropertyChanged lets connectivity changes raised on the
            // dispatcher reach the child page.
            PropertyChanged += MainPropertyChanged;
        }

        #region Constants

        private const String CurrentViewModelProperty = "CurrentViewModel";

        private const String IsConnectedProperty = "IsConnected";

        private const Int32 PollingTime = 5000;

        private const Int32 PollingStart = 0;

        #endregion

        #region Data Members

        private Timer _internetCheckTimer;

        private Dispatcher _dispatcher;

        private Boolean _isUpdateAvailable = false;

        private IUploadPage _currentViewModel = new LoginViewModel();

        private Boolean _isConnected = true;

        private String _displayName = String.Empty;

        #endregion

        private void MainPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals(IsConnectedProperty))
            {
                UpdateChildConnectionState();
            }
            else if (e.PropertyName.Equals(nameof(DisplayName)))
            {
                // DisplayName's setter raises no notification, so this assignment does not
                // re-enter the handler.
                DisplayName = ApplicationStateManager.Instance.DisplayName;
            }
        }

        private void Cancel()
        {
            // Only a sync page can be cancelled; on the login page the command does nothing.
            if (_currentViewModel is SyncViewModel)
            {
                ((SyncViewModel)_currentViewModel).Cancel();
            }
        }

        /// <summary>
        /// Written only by CheckConnection.
        /// </summary>
        public Boolean IsConnected { get { return _isConnected; } }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            if (_internetCheckTimer != null)
            {
                // Stops further timer callbacks when the window closes.
                _internetCheckTimer.Dispose();
            }
        }

        public Boolean IsUpdateAvailable
        {
            get
            {
                return _isUpdateAvailable;
            }

            set
            {
                if (_isUpdateAvailable == value)
                {
                    return;
                }

                _isUpdateAvailable = value;
                RaisePropertyChanged(nameof(IsUpdateAvailable));
            }
        }

        /// <summary>
        /// True when the base URL is the live one.
        /// </summary>
        public Boolean IsLive { get { return ServiceLocations.BaseURL.Equals(ServiceLocations.LiveURL); } }

        public String URL { get { return ServiceLocations.BaseURL; } }

        // This method is called by the Timer object
        private void CheckConnection(object state)
        {
            try
            {
                using (var client = new WebClient())
                {
                    // Any failure to open or read the status URL, network errors included, lands
                    // in the catch and marks the app offline.
                    using (var stream = client.OpenRead(ServiceLocations.Instance.StatusURL))
                    {
                        // Notifies only on a change of state, and always through the dispatcher
                        // because this runs on the timer thread.
                        if (!_isConnected)
                        {
                            _isConnected = true;
                            _dispatcher.BeginInvoke((Action)(() =>
                            {
                                RaisePropertyChanged(IsConnectedProperty);
                            }));
                        }

                        using (var sr = new StreamReader(stream))
                        {
                            // The whole response, trimmed, is taken as the latest version string.
                            ApplicationStateManager.Instance.UpdateVersion = sr.ReadToEnd().Trim();

                            // Numbers are compared only when the strings differ. Each parsed value
                            // is cached while nonzero, so later polls reuse the first parse.
                            if (!ApplicationStateManager.Instance.UpdateVersion.Equals(ApplicationStateManager.Instance.AppVersion))
                            {
                                if (ApplicationStateManager.Instance.UpdateVersionInt == 0)
                                {
                                    ApplicationStateManager.Instance.UpdateVersionInt = ParseVersion(ApplicationStateManager.Instance.UpdateVersion);
                                }

                                if (ApplicationStateManager.Instance.AppVersionInt == 0)
                                {
                                    ApplicationStateManager.Instance.AppVersionInt = ParseVersion(ApplicationStateManager.Instance.AppVersion);
                                }

                                // Flags an update only when the server version is higher;
                                // IsUpdateAvailable is never cleared here once set.
                                if (ApplicationStateManager.Instance.UpdateVersionInt > ApplicationStateManager.Instance.AppVersionInt)
                                {
                                    IsUpdateAvailable = true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                if (_isConnected)
                {
                    _isConnected = false;

                    _dispatcher.BeginInvoke((Action)(() =>
                    {
                        RaisePropertyChanged(IsConnectedProperty);
                    }));
                }
            }
        }

        private void UpdateChildConnectionState()
        {
            // Pages that do not implement IUpdateable get no connectivity updates.
            if (CurrentViewModel is IUpdateable)
            {
                ((IUpdateable)CurrentViewModel).Update(_isConnected);
            }
        }

        /// <summary>
        /// DownloadPage opens a new sync page, and any other page opens a new login page. The old
        /// page is unsubscribed before it is replaced, so a discarded page can no longer switch
        /// pages.
        /// </summary>
        private void ChangePage(object sender, PageEventArg e)
        {
            if (e.Page == Pages.DownloadPage)
            {
                if (_currentViewModel != null)
                {
                    _currentViewModel.ChangePage -= ChangePage;
                }

                CurrentViewModel = new SyncViewModel();
                // Raising DisplayName makes MainPropertyChanged copy the name that the login
                // stored in ApplicationStateManager.
                RaisePropertyChanged(nameof(DisplayName));
                _currentViewModel.ChangePage += ChangePage;
            }
            else
            {
                if (_currentViewModel != null)
                {
                    _currentViewModel.ChangePage -= ChangePage;
                }

                CurrentViewModel = new LoginViewModel();
                _currentViewModel.ChangePage += ChangePage;
            }

            // The new page receives the current connectivity straight away instead of waiting for
            // the next change.
            UpdateChildConnectionState();
        }

        /// <summary>
        /// Converts the version number to an integer for comparison
        /// </summary>
        public Int32 ParseVersion(String strVersion)
        {
            // Weights the first part by 1,000,000 and the second by 10,000, so "2.3.4" gives
            // 2,000,000 + 30,000 + 4 = 2,030,004. A string without exactly three dot-separated
            // parts returns 0, and a part that fails to parse counts as 0.
            Int32 iVersion = 0;
            if (!String.IsNullOrEmpty(strVersion))
            {
                var arrVersion = strVersion.Split('.');
                if (arrVersion != null && arrVersion.Length == 3)
                {
                    Int32 i = 0;
                    Int32 temp = 0;
                    for (i = (arrVersion.Length - 1); i >= 0; i--)
                    {
                        Int32.TryParse(arrVersion[i], out temp);
                        if (i == 0)
                        {
                            temp = temp * 1000000;
                        }
                        else if (i == 1)
                        {
                            temp = temp * 10000;
                        }
                        iVersion = iVersion + temp;
                    }
                }
            }
            return iVersion;
        }

        #region Properties

        public IUploadPage CurrentViewModel
        {
            get
            {
                return _currentViewModel;
            }

            set
            {
                // Compares by reference, so only a different instance raises CurrentViewModel.
                if (_currentViewModel == value)
                {
                    return;
                }

                _currentViewModel = value;
                RaisePropertyChanged(CurrentViewModelProperty);
            }
        }

        #endregion

        #region Commands

        public RelayCommand CloseCommand
        {
            get;
            private set;
        }

        public RelayCommand MinimiseCommand
        {
            get;
            private set;
        }

        public RelayCommand DownloadNewCommand
        {
            get;
            private set;
        }

        public RelayCommand ToggleScreenCommand
        {
            get;
            private set;
        }

        public RelayCommand CancelCommand
        {
            get;
            private set;
        }

        #endregion

        #region Methods

        public void Minimise()
        {
            System.Windows.Application.Current.MainWindow.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Cleans up a sync page and flags cancellation and termination for running work. It then
        /// clears and stops uploads and closes the window, which fires MainWindow_Closing to
        /// dispose the timer.
        /// </summary>
        public void Close()
        {
            if (CurrentViewModel is SyncViewModel)
            {
                ((SyncViewModel)CurrentViewModel).Cleanup();
            }

            ApplicationStateManager.Instance.IsCancelPending = true;
            ApplicationStateManager.Instance.IsTerminating = true;
            UploadManager.Instance.Clear();
            UploadManager.Instance.Stop();
            System.Windows.Application.Current.MainWindow.Close();
        }

        public void DownloadNew()
        {
            // Opens the download page through the shell, which uses the default browser.
            Process.Start("https://downloads.example/download/");
        }

        public void ToggleScreen()
        {
            if (System.Windows.Application.Current.MainWindow.WindowState == WindowState.Maximized)
            {
                System.Windows.Application.Current.MainWindow.WindowState = WindowState.Normal;
            }
            else
            {
                System.Windows.Application.Current.MainWindow.WindowState = WindowState.Maximized;
            }
        }

        public String Version { get; set; }

        /// <summary>
        /// The setter raises no change notification; the view learns of a new name only through the
        /// DisplayName notification raised in ChangePage.
        /// </summary>
        public String DisplayName { get { return _displayName; } set { _displayName = value; } }
        #endregion
    }
}
