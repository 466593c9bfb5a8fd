/*
 * Drives the login page: it signs a user in either from a token that UserServices has kept or from
 * the username and the password box. On success it records the user in ApplicationStateManager and
 * raises ChangePage to move to the download page. IsBusy, IsError and ErrorMessage carry progress
 * and failure to the view, and AllowInteraction is always the inverse of IsBusy. Both login paths
 * get their results through callbacks passed to UserServices. The parent pushes connectivity
 * through Update, and AttemptLogin does nothing while disconnected.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using log4net;
using System;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using ObriNor.Model;
using ObriNor.Model.Services;
using ObriNor.Properties;

namespace ObriNor.ViewModel
{
    /// <summary>
    /// Implements IUploadPage for the ChangePage event, and IUpdateable so the main view model can
    /// pass connection changes to the page.
    /// </summary>
    internal sealed class LoginViewModel : ViewModelBase, IUploadPage, IUpdateable
    {
        /// <summary>
        /// The <see cref="IsBusy" /> property's name.
        /// </summary>
        private static readonly String IsBusyProperty = "IsBusy";

        /// <summary>
        /// The <see cref="IsError" /> property's name.
        /// </summary>
        private static readonly String IsErrorProperty = "IsError";

        /// <summary>
        /// The <see cref="AllowInteraction" /> property's name.
        /// </summary>
        private static readonly String AllowInteractionProperty = "AllowInteraction";

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly UserServices _loginService = new UserServices();
        private String _errorMessage = String.Empty;
        private Boolean _isBusy;
        /// <summary>
        /// Starts true so a login can be attempted before Update first reports connectivity.
        /// </summary>
        private Boolean _isConnected = true;
        private Boolean _isError = false;

        /// <summary>
        /// Initializes a new instance of the LoginViewModel class.
        /// </summary>
        public LoginViewModel()
        {
            // The command parameter is expected to be the PasswordBox control itself, so the
            // password is read from the control when the command runs.
            LoginCommand = new RelayCommand<Object>(AttemptLogin);
            // Design-time instances skip the token lookup and the network call.
            if (!IsInDesignMode)
            {
                var retrievedToken = _loginService.RetrieveToken();
                if (!String.IsNullOrEmpty(retrievedToken))
                {
                    IsBusy = true;
                    // The stored text holds the session token on its first line and, optionally,
                    // the user's home server address on the second.
                    var splitString = retrievedToken.Split('\n');
                    var token = splitString[0];
                    if (splitString.Length >= 2 && !String.IsNullOrEmpty(splitString[1]))
                    {
                        Uri source;
                        // Only an absolute URI replaces UserHomeServer; a relative or malformed
                        // second line leaves the current server unchanged.
                        if (Uri.TryCreate(splitString[1], UriKind.Absolute, out source))
                        {
                            ServiceLocations.Instance.UserHomeServer = source.ToString();
                        }
                    }

                    // The task is not awaited; a fault is reported by the continuation below once
                    // it ends.
                    var t = Task.Run(() => _loginService.LoginWithToken(token, (user, exp) =>
                    {
                        // Success needs both no exception and a non-null user; either failing
                        // falls through to clearing IsBusy.
                        if (exp == null && user != null)
                        {
                            ApplicationStateManager.Instance.UserID = user.UserID;
                            ApplicationStateManager.Instance.DisplayName = user.Email;
                            ApplicationStateManager.Instance.Token = user.SessionToken;
                            // If no ChangePage handler is attached yet, the user is still
                            // recorded, but the page stays and IsBusy is cleared below.
                            if (ChangePage != null)
                            {
                                ApplicationStateManager.Instance.IsCancelPending = false;
                                ChangePage(this, new PageEventArg(Pages.DownloadPage));
                                return;
                            }
                        }

                        // Reached on failure, or when nobody handles ChangePage, so the user gets
                        // control back.
                        IsBusy = false;
                    }));

                    // Runs only if the task faults, that is if LoginWithToken or its callback
                    // throws; an exception passed to the callback is handled inside the callback
                    // instead.
                    t.ContinueWith(f =>
                    {
                        Log.Error(f.Exception);
                        ErrorMessage = Resources.ConnectionError;
                        IsError = true;
                        IsBusy = false;
                    }, TaskContinuationOptions.OnlyOnFaulted);

                    // Set right after the background login starts, before it finishes; a
                    // successful callback then replaces it with the session token the server
                    // returned.
                    ApplicationStateManager.Instance.Token = token;
                }
            }
        }

        /// <summary>
        /// Raised with Pages.DownloadPage after a successful login.
        /// </summary>
        public event EventHandler<PageEventArg> ChangePage;

        public String Username { get; set; }

        public RelayCommand<Object> LoginCommand { get; private set; }

        /// <summary>
        /// When true, a successful password login stores the session token together with the
        /// current home server.
        /// </summary>
        public Boolean RememberMe { get; set; }

        public String ErrorMessage
        {
            get
            {
                return _errorMessage;
            }

            set
            {
                if (_errorMessage == value)
                {
                    return;
                }

                _errorMessage = value;
                RaisePropertyChanged(nameof(ErrorMessage));
            }
        }

        public Boolean IsError
        {
            get
            {
                return _isError;
            }

            set
            {
                if (_isError == value)
                {
                    return;
                }
                _isError = value;
                RaisePropertyChanged(IsErrorProperty);
            }
        }

        /// <summary>
        /// The setter also raises AllowInteraction because that property is computed from _isBusy.
        /// </summary>
        public Boolean IsBusy
        {
            get
            {
                return _isBusy;
            }

            set
            {
                if (_isBusy == value)
                {
                    return;
                }

                _isBusy = value;
                RaisePropertyChanged(IsBusyProperty);
                RaisePropertyChanged(AllowInteractionProperty);
            }
        }

        public Boolean AllowInteraction { get { return !_isBusy; } }

        /// <summary>
        /// Looks up the user's home server first, then logs in with the password. Because the
        /// method is async void, an exception thrown after an await is not returned to the command
        /// that invoked it.
        /// </summary>
        private async void AttemptLogin(Object param)
        {
            if (!_isConnected)
                return;
            IsBusy = true;

            var passwordBox = param as System.Windows.Controls.PasswordBox;
            if (passwordBox != null)
            {
                if (Username != null && passwordBox.Password != null)
                {
                    IsBusy = true;
                    IsError = false;

                    // Runs before Login so that a found domain and folder can set UserHomeServer
                    // first; a missing domain or a failed combination keeps the previous server,
                    // and the lookup's exception is ignored.
                    await _loginService.GetHostAddress(Username, (hostAddress, exp) =>
                    {
                        if (hostAddress != null && !String.IsNullOrEmpty(hostAddress.Domain))
                        {
                            Uri source;
                            // Folder is resolved relative to Domain, and a null folder resolves to
                            // the domain itself.
                            if (Uri.TryCreate(new Uri(hostAddress.Domain), hostAddress.Folder ?? String.Empty, out source))
                            {
                                ServiceLocations.Instance.UserHomeServer = source.ToString();
                            }
                        }
                    });

                    // The callback sets all result state; every path except a handled page change
                    // ends by clearing IsBusy.
                    await _loginService.Login(Username, passwordBox.Password, (user, exp) =>
                    {
                        if (exp == null && user != null)
                        {
                            if (RememberMe)
                            {
                                _loginService.StoreToken(user.SessionToken, ServiceLocations.Instance.UserHomeServer);
                            }

                            if (!String.IsNullOrEmpty(user.Message))
                            {
                                System.Windows.MessageBox.Show(user.Message);
                            }

                            ApplicationStateManager.Instance.UserID = user.UserID;
                            ApplicationStateManager.Instance.DisplayName = user.Email;
                            ApplicationStateManager.Instance.Token = user.SessionToken;
                            if (ChangePage != null)
                            {
                                ApplicationStateManager.Instance.IsCancelPending = false;
                                ChangePage(this, new PageEventArg(Pages.DownloadPage));
                                return;
                            }
                        }
                        else
                        {
                            // HttpRequestException is shown as a connection error; any other
                            // exception, or a null user with no exception, is shown as a bad
                            // username or password.
                            if (exp is HttpRequestException)
                            {
                                ErrorMessage = Resources.ConnectionError;
                            }
                            else
                            {
                                ErrorMessage = Resources.UnknownUserNamePassword;
                            }

                            IsError = true;
                        }
                        IsBusy = false;
                    });
                }
                else
                {
                    // Reached when Username or the password is null.
                    if (!_isConnected)
                    {
                        ErrorMessage = Resources.ConnectionError;
                    }
                    else
                    {
                        ErrorMessage = Resources.UnknownUserNamePassword;
                    }
                    IsError = true;
                    IsBusy = false;
                }

                // Clears the password after both awaited calls finish, whether the login succeeded
                // or not.
                passwordBox.Clear();
            }
        }

        /// <summary>
        /// Called by the main view model on connectivity changes; going offline clears IsError, and
        /// while offline AttemptLogin returns at once.
        /// </summary>
        public void Update(Boolean isConnected)
        {
            _isConnected = isConnected;
            if (!isConnected)
            {
                IsError = false;
            }
        }
    }
}
