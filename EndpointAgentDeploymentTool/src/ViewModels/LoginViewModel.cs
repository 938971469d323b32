using System.Dynamic;
using CommonLog = Common.Logging;

namespace EndpointAgentDeploymentTool.ViewModels
{
    using System;
    using System.ComponentModel;
    using System.Linq;
    using System.Net;
    using System.Runtime.CompilerServices;
    using System.Security;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web;
    using System.Windows.Input;
    using DrameRex.Domain;
    using DrameRex.Domain.Enums;
    using log4net;
    using Properties;
    using Services;
    using UIHelpers;

    /// <summary>
    /// Login view model 
    /// </summary>
    public class LoginViewModel :  NotifyPropertyChangedBase , ILoginViewModel
    {
        /// <summary>
        /// Log
        /// </summary>
        private static CommonLog.ILog Logger = CommonLog.LogManager.GetLogger("LoginViewModel");

        /// <summary>
        /// Application host
        /// </summary>
        public IApplicationHost ApplicationHost { get; set; }

        /// <summary>
        /// Two-factor authentication code
        /// </summary>
        private string twoFACode = string.Empty;

        /// <summary>
        /// Nebula account token
        /// </summary>
        private string accountToken;

        /// <summary>
        /// Whether the proxy settings screen is shown
        /// </summary>
        private bool doSetProxy;

        /// <summary>
        /// User role
        /// </summary>
        private UserRoles role = UserRoles.Admin;

        /// <summary>
        /// Default Nebula URL.
        /// </summary>
        private const string DefaultNebulaUrl = @"https://cloud.draberia.com";

        /// <summary>
        /// OneView forgot password URL
        /// </summary>
        private const string OneViewForgotPasswordUrl = @"https://oneview.draberia.com/#/auth/forgot";

        /// <summary>
        /// Nebula URI
        /// </summary>

        private string nebulaUri;

        /// <summary>
        /// User we are logging on
        /// </summary>
        private string user;

        /// <summary>
        /// The Is Authenticated flag
        /// </summary>
        private bool isAuthenticated;

        /// <summary>
        /// The Is Authenticated flag 
        /// </summary>
        private bool isOneViewAuthenticated;

        /// <summary>
        /// Property if the OneView/Nebula login is activated
        /// </summary>
        private bool isOneViewSignIn;

        /// <summary>
        /// Differentiate between 2FA error and wrong password
        /// </summary>
        private bool is2faRequired;

        /// <summary>
        /// Welcome name
        /// </summary>
        private string displayName;

        /// <summary>
        /// Authentication error message
        /// </summary>
        private string authError;

        /// <summary>
        /// Messagebox service
        /// </summary>
        private readonly IMessageBox messageBox;

        /// <summary>
        /// CancellationToken
        /// </summary>
        private readonly CancellationToken cancelToken;

        /// <summary>
        /// Nebula communication
        /// </summary>
        private readonly INebulaCommunication nebulaCommunication;

        /// <summary>
        /// OneViewService
        /// </summary>
        private readonly IOneViewService oneViewService;
        
        private SecureString proxyPassword;

        /// <summary>
        /// The proxy port.
        /// </summary>
        private string proxyPort;

        /// <summary>
        /// The proxy URL.
        /// </summary>
        private string proxyUrl;

        /// <summary>
        /// The proxy user.
        /// </summary>
        private string proxyUser;

        /// <summary>
        /// The proxy error.
        /// </summary>
        private string proxyError;

        /// <summary>
        /// Whether the proxy password field should be cleared
        /// </summary>
        private bool clearProxyPassword;

        private bool useProxy;

        /// <summary>
        /// Initializes a new instance of the <see cref="LoginViewModel" /> class.
        /// </summary>
        /// <param name="messageBox">The message box.</param>
        /// <param name="nebulaCommunication">Nebula communication </param>
        /// <param name="oneViewService">OneView service</param>
        /// <param name="cancelToken">Cancellation Token</param>

        public LoginViewModel(IMessageBox messageBox, INebulaCommunication nebulaCommunication, IOneViewService oneViewService, CancellationToken cancelToken)
        {
            // restore these values for recommunications
            User = Settings.Default.NebulaUser;
            // Restores the sign-in mode saved at the last successful login, which also raises
            // LoginTitle.
            IsOneViewSignIn = Settings.Default.OneViewLogin;
            // The console URL is not restored from settings; every start uses the default.
            NebulaUri = DefaultNebulaUrl;

            // injected
            this.messageBox = messageBox;
            // Both services must be assigned before ReadProxySettings runs, because it hands the
            // proxy to them.
            this.nebulaCommunication = nebulaCommunication;
            this.oneViewService = oneViewService;

            // retrieve
            this.ReadProxySettings();
            // A method group, not a snapshot: each fetch reads NebulaUri, User and Password as
            // they are at that moment.
            this.nebulaCommunication.CredentialFetcher = this.GetNebulaCredentials;

            // Commands
            this.ForgotPasswordCommand = new AsyncCommand { Action = this.ExecuteForgotPasswordCommand };
            this.LoginCommand = new AsyncCommand { Action = this.ExecuteLoginCommand };
            this.CancelCommand = new ActionCommand { Action = this.ExecuteCancelCommand };
            this.ProxyCancelCommand = new ActionCommand { Action = this.ExecuteProxyCancelCommand };
            this.ProxyOKCommand = new ActionCommand { Action = this.ExecuteProxyOKCommand };

            // set the cancel token
            this.cancelToken = cancelToken;
        }

        /// <summary>
        /// Gets the forgot password command
        /// </summary>
        public ICommand ForgotPasswordCommand { get; private set; }

        /// <summary>
        /// Gets the login command
        /// </summary>
        public ICommand LoginCommand { get; private set; }

        /// <summary>
        /// Gets the Cancel command
        /// </summary>
        public ICommand CancelCommand { get; private set; }

        /// <summary>
        /// Gets the proxy Cancel command
        /// </summary>
        public ICommand ProxyCancelCommand { get; private set; }

        /// <summary>
        /// Gets the proxy OK command
        /// </summary>
        public ICommand ProxyOKCommand { get; private set; }

        /// <summary>
        /// ReadProxySettings(true) replaces this instance; everywhere else it is changed in place.
        /// Both services hold a reference to it, so changes to its fields reach both.
        /// </summary>
        public WebProxy ProxySettings { get; set; }

        #region Properties for proxy login


        /// <summary>
        /// Gets or sets whether a proxy is used.
        /// </summary>
        public bool UseProxy
        {
            get { return this.useProxy; }
            set
            {
                this.useProxy = value;
                this.FirePropertyChanged("UseProxy");
            }
        }

        /// <summary>
        /// Gets or sets the proxy URL.
        /// </summary>
        public string ProxyUrl
        {
            get { return this.proxyUrl; }
            set { this.proxyUrl = value; this.FirePropertyChanged("ProxyUrl"); }
        }

        /// <summary>
        /// Gets or sets the proxy port.
        /// </summary>
        public string ProxyPort
        {
            get { return this.proxyPort; }
            set { this.proxyPort = value; this.FirePropertyChanged("ProxyPort"); }
        }

        /// <summary>
        /// Gets or sets the proxy user.
        /// </summary>
        public string ProxyUser
        {
            get { return this.proxyUser; }
            set { this.proxyUser = value; this.FirePropertyChanged("ProxyUser"); }
        }

        /// <summary>
        /// Gets or sets the proxy password.
        /// </summary>
        public SecureString ProxyPassword
        {
            get { return this.proxyPassword; }
            set { this.proxyPassword = value; this.FirePropertyChanged("ProxyPassword"); }
        }

        /// <summary>
        /// Gets or sets the boolean for bypass on local
        /// </summary>
        public bool ProxyBypassOnLocal
        {
            // Alias of BypassProxyOnLocal, so both names read and write the same value.
            get
            {
                return this.BypassProxyOnLocal;
            }

            set
            {
                this.BypassProxyOnLocal = value;
            }
        }

        /// <summary>
        /// Gets or sets the proxy setting ok boolean
        /// </summary>
        public bool DoSetProxy
        {
            get
            {
                return this.doSetProxy;
            }
            set
            {
                this.doSetProxy = value;
                this.FirePropertyChanged("DoSetProxy");
            }
        }

        #endregion
        // Properties!!

        /// <summary>
        /// Gets or sets a value indicating whether the user is logged on
        /// </summary>
        public bool IsAuthenticated
        {
            get
            {
                // In OneView mode a successful OneView login counts as authenticated whatever the
                // Nebula flag holds; otherwise only the Nebula flag counts.
                if (IsOneViewSignIn && IsOneViewAuthenticated)
                    return true;

                return this.isAuthenticated;
            }
            set
            {
                // Compares against the Nebula field only, not the combined value the getter
                // returns.
                if (value != this.isAuthenticated)
                {
                    this.isAuthenticated = value;
                    this.FirePropertyChanged("IsAuthenticated");
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the user is successful with OneView login
        /// </summary>
        public bool IsOneViewAuthenticated
        {
            get
            {
                return this.isOneViewAuthenticated;
            }
            set
            {
                if (value != this.isOneViewAuthenticated)
                {
                    this.isOneViewAuthenticated = value;
                    this.FirePropertyChanged("IsOneViewAuthenticated");
                }
            }
        }

        /// <summary>
        /// Gets or sets if 2FA is required.
        /// </summary>
        public bool Is2FARequired
        {
            get
            {
                return this.is2faRequired;
            }
            set
            {
                this.is2faRequired = value;
                this.FirePropertyChanged("Is2FARequired");
            }
        }
        /// <summary>
        /// Nebula account token
        /// </summary>
        public string AccountToken
        {
            get
            {
                return this.accountToken;
            }
            set
            {
                this.accountToken = value;
                this.FirePropertyChanged("AccountToken");
            }
        }

        /// <summary>
        /// Set only when the account lookup after a Nebula login succeeds.
        /// </summary>
        public string AccountId { get; set; }

        /// <summary>
        /// Gets or sets the Nebula Uri
        /// </summary>
        public string NebulaUri
        {
            get
            {
                return this.nebulaUri;
            }
            set
            {
                this.nebulaUri = value;
                this.FirePropertyChanged("NebulaUri");
            }
        }

        /// <summary>
        /// Gets or sets the Dp User.
        /// </summary>
        public string User
        {
            get
            {
                return this.user;
            }
            set
            {
                this.user = value;
                this.FirePropertyChanged("User");
            }
        }

        /// <summary>
        /// Gets or sets the 2FA code
        /// </summary>
        public string TwoFACode
        {
            get
            {
                return this.twoFACode;
            }
            set
            {
                this.twoFACode = value;               
                this.FirePropertyChanged("TwoFACode");
                // IsSubmitAllowed is derived from the code, so the view must be told to re-read it
                // too.
                this.FirePropertyChanged("IsSubmitAllowed");
            }
        }

        /// <summary>
        /// Gets a value indicating whether the code allows sending the request
        /// </summary>
        public bool IsSubmitAllowed
        {
            get
            {
                // Exactly six characters enables submit: "12345" gives false and "123456" gives
                // true.
                return this.twoFACode.Length == 6;
            }
        }
        
        /// <summary>
        /// Getter and Setter for the OneView sign in boolean
        /// </summary>
        public bool IsOneViewSignIn
        {
            get
            {
                return this.isOneViewSignIn;
            }
            set
            {
                this.isOneViewSignIn = value;
                OnPropertyChanged(nameof(IsOneViewSignIn));
                // LoginTitle depends on this flag and has no setter of its own to raise the
                // change.
                OnPropertyChanged(nameof(LoginTitle));
            }
        }

        /// <summary>
        /// Title of the Window
        /// </summary>
        public string LoginTitle
        {
            get
            {
                return this.isOneViewSignIn ? TranslationService.GetValue("LoginTitleOneView") : TranslationService.GetValue("LoginTitle");
            }
        }

        /// <summary>
        /// Boolean
        /// </summary>
        public bool UserFocused
        {
            get
            {
                // True whenever no user name was restored or entered.
                return string.IsNullOrEmpty(this.user);
            }
        }

        /// <summary>
        /// Password
        /// </summary>
        public SecureString Password { get; set; }

        /// <summary>
        /// Gets or sets a value indicating the welcome name 
        /// </summary>
        public string DisplayName
        {
            get
            {
                return this.displayName;
            }
            set
            {
                this.displayName = value;
                this.FirePropertyChanged("DisplayName");
                // Greeting is built from DisplayName, so it is raised here as well.
                this.FirePropertyChanged("Greeting");
            }
        }

        /// <summary>
        /// Gets greeting to allow databinding manipulation
        /// </summary>
        public string Greeting
        {
            get
            {
                // With a null DisplayName this gives "Welcome, ".
                return "Welcome, " + this.DisplayName;
            }
        }

        /// <summary>
        /// Gets or sets the user role (Admin or Read Only).
        /// </summary>
        public UserRoles Role
        {
            get
            {
                return this.role;
            }
            set
            {
                this.role = value;
                this.FirePropertyChanged("Role");
            }
        }
                
        /// <summary>
        /// Gets or sets the auth error.
        /// </summary>
        public string AuthError
        {
            get
            {
                return this.authError;
            }
            set
            {
                this.authError = value;
                this.FirePropertyChanged("AuthError");
            }
        }

        /// <summary>
        /// Gets or sets the proxy login error.
        /// </summary>
        public string ProxyError
        {
            get
            {
                return this.proxyError;
            }
            set
            {
                this.proxyError = value;
                this.FirePropertyChanged("ProxyError");
            }
        }
               
        /// <summary>
        /// Gets the nebula credentials
        /// </summary>
        /// <returns>The <see cref="NebulaInformation"/></returns>
        public NebulaInformation GetNebulaCredentials()
        {
            // Built fresh on every call, so it carries the current field values.
            return new NebulaInformation { Uri = this.NebulaUri, Username = this.User, Password = this.Password };
        }

        /// <summary>
        /// Gets if password needs to be cleared.
        /// </summary>
        public bool ClearProxyPassword
        {
            get
            {
                return this.clearProxyPassword;
            }
        }

        /// <summary>
        /// Gets or sets if bypass on local should be true
        /// </summary>
        public bool BypassProxyOnLocal
        {
            get;set;
        }

        /// <summary>
        /// Execute the login command
        /// </summary>
        public async Task ExecuteLoginCommand()
        {
            try
            {
                this.AuthError = string.Empty;

                // The checks run in order and stop at the first failure. AuthError is cleared
                // above so an earlier message does not linger.
                if (string.IsNullOrWhiteSpace(this.NebulaUri))
                {
                    this.AuthError = TranslationService.GetValue("LoginNebulaUrlRequired");
                    return;
                }

                Uri uri = null;
                // RelativeOrAbsolute accepts relative strings, so this turns away only text that
                // is not a URI in either form.
                if (!Uri.TryCreate(this.NebulaUri, UriKind.RelativeOrAbsolute, out uri))
                {
                    this.AuthError = TranslationService.GetValue("LoginNebulaUrlInvalid");
                    return;
                }

                // Missing credentials get the same generic text as wrong ones.
                if (string.IsNullOrWhiteSpace(this.User) || this.Password.Length == 0)
                {
                    this.AuthError = TranslationService.GetValue("LoginFailed");
                    return;
                }
                                
                // Each handled status returns. Any other OneViewLoginStatus value leaves the
                // switch and continues into the Nebula login below.
                if (IsOneViewSignIn)
                {
                    //Login with OneView                   
                    OneViewLoginStatus result = await this.oneViewService.GenerateToken(this.User, this.Password, this.TwoFACode);
                    switch(result)
                    {
                        case OneViewLoginStatus.Complete:
                            Is2FARequired = false;
                            DisplayName = oneViewService.GetLoggedInUser();
                            //Bind customer data to OneView object 
                            var customersDownloaded = await this.oneViewService.DownloadCustomersData();
                            if (customersDownloaded)
                            {
                                //A customer is required for future communication
                                this.nebulaCommunication.SetNebulaUri(NebulaUri);

                                // Sign-in mode and user are saved only after a complete OneView
                                // login.
                                IsOneViewAuthenticated = true;
                                Settings.Default.NebulaUser = this.User;
                                Settings.Default.OneViewLogin = IsOneViewSignIn;
                                Settings.Default.Save();
                            }
                            else
                                this.AuthError = TranslationService.GetValue("LoginFailed");
                            return;
                        // Clearing the code makes the user enter a fresh one after a failure.
                        case OneViewLoginStatus.Error:
                            this.AuthError = TranslationService.GetValue("LoginFailed");
                            Is2FARequired = false;
                            TwoFACode = string.Empty;
                            return;
                        case OneViewLoginStatus.Require2FA:
                            // The code field is left as is; the next LoginCommand sends TwoFACode
                            // with the same user and password.
                            Is2FARequired = true;
                            return;
                    }
                }

                NebulaLoginInformation nebulaLogin;
                try
                {
                    nebulaLogin = await this.nebulaCommunication.Login(this.GetNebulaCredentials(), this.TwoFACode);

                    // Nebula returns null when user needs to enter 2FA
                    if (nebulaLogin == null)
                    {
                        Is2FARequired = true;
                        return;
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e);

                    // We have to assume the username or password is wrong as we do not get status codes from Nebula 
                    this.AuthError = TranslationService.GetValue("LoginFailed");
                    // Resetting both returns the view to the password step with an empty code.
                    Is2FARequired = false;
                    TwoFACode = string.Empty;
                    return;
                }

                try
                {
                    // If the account lookup fails, only a warning is shown and the login still
                    // goes ahead.
                    var nebulaAccountInfo = await this.nebulaCommunication.GetAccountInformation();
                    this.AccountToken = nebulaAccountInfo.AccountToken;

                    // These are copied only after the lookup succeeds. A failed lookup leaves
                    // DisplayName, Role and AccountId as they were, but the read-only check below
                    // reads nebulaLogin directly, so it still applies.
                    this.DisplayName = nebulaLogin.DisplayName;
                    this.Role = nebulaLogin.Role;
                    this.AccountId = nebulaAccountInfo.Id;

                }
                catch (Exception e)
                {
                    this.messageBox.Alert(TranslationService.GetValue("LoginErrorNebulaAccountInfo") + " " + Environment.NewLine + e.Message, TranslationService.GetValue("Warning"));
                }

                // Display an error for users with ReadOnly roles
                // and give them no access at all since we do not support this yet
                if (nebulaLogin.Role == UserRoles.ReadOnlyUser)
                {
                    this.messageBox.Alert(TranslationService.GetValue("LoginErrorPermissions"), TranslationService.GetValue("Warning"));

                    // Read-only users end the whole application instead of going back to the login
                    // screen.
                    this.ApplicationHost.Exit(true);
                    return;
                }

                // User and sign-in mode are saved only after a full Nebula login by a user who is
                // not read-only.
                this.IsAuthenticated = true;
                Settings.Default.NebulaUser = this.User;
                Settings.Default.OneViewLogin = IsOneViewSignIn;
                Logger.Info("NebulaUri=" + nebulaUri);
                Settings.Default.Save();
            }
            catch (UnauthorizedAccessException)
            {
                // Not sure if we ever get here
                this.AuthError = TranslationService.GetValue("LoginFailed");
            }
            catch (HttpException httpException)
            {
                Logger.Error(httpException);

                // HTTP failures are shown in a dialog with their status code. Any other failure
                // only sets AuthError.
                this.messageBox.Alert(string.Format("{0} {1} {2}", TranslationService.GetValue("LoginFailedLogin"), httpException.ErrorCode, httpException.Message), TranslationService.GetValue("Warning"));
            }
            catch (Exception e)
            {
                Logger.Error(e);

                this.AuthError = TranslationService.GetValue("LoginFailedLogin");
            }
        }

        /// <summary>
        /// Execute the cacnel command
        /// </summary>
        public void ExecuteCancelCommand()
        {
            Is2FARequired = false;
            TwoFACode = string.Empty;
        }

        public void ExecuteForgotPasswordOneViewCommand()
        {
            System.Diagnostics.Process.Start(OneViewForgotPasswordUrl);
        }

        /// <summary>
        /// Execute the forgot password command
        /// </summary>
        public async Task ExecuteForgotPasswordCommand()
        {
            if (IsOneViewSignIn)
            {
                // In OneView mode the reset goes through the web page in the default browser; no
                // API is called.
                ExecuteForgotPasswordOneViewCommand();
                return;
            }
           
            this.AuthError = string.Empty;

            try
            {
                // The reset request needs both the user and the console URL, so either one missing
                // gives the same message.
                if (string.IsNullOrWhiteSpace(this.User) || string.IsNullOrWhiteSpace(this.NebulaUri))
                {
                    this.AuthError = TranslationService.GetValue("LoginEmailRequired");
                    return;
                }

                // Call API - email will be sent automatically by Nebula
                var result = await this.nebulaCommunication.ForgotPassword(this.GetNebulaCredentials());

                // A false result shows nothing to the user.
                if (result)
                {
                    // email address is correct
                    this.messageBox.Alert(TranslationService.GetValue("LoginEmailSent"), TranslationService.GetValue("Success"));
                }
            }
            catch (UriFormatException)
            {
                // A console URL that cannot be parsed is reported with the URL-required text.
                this.AuthError = TranslationService.GetValue("LoginNebulaUrlRequired");
                return;
            }
            catch (HttpException http)
            {
                // A 404 gets its own warning; every other HTTP code goes through the generic reset
                // error.
                if (http.GetHttpCode() == (int)HttpStatusCode.NotFound)
                {
                    this.messageBox.Alert(TranslationService.GetValue("LoginErrorNotFound"), TranslationService.GetValue("Warning"));
                }
                else
                {
                    this.NotifyResetPasswordGenericError(http);
                }
            }
            catch (Exception e)
            {
                this.NotifyResetPasswordGenericError(e);
            }
        }

        /// <summary>
        /// Display error from service to the user.
        /// </summary>
        /// <param name="e">The error thrown by the service.</param>
        private void NotifyResetPasswordGenericError(Exception e)
        {
            Logger.Error(string.Format("Error resetting password with Nebula {0}", e));

            this.messageBox.Alert(TranslationService.GetValue("LoginErrorNebula") + Environment.NewLine + e.Message, TranslationService.GetValue("Warning"));
        }

        /// <summary>
        /// Execute the cancel command for the proxy screen.
        /// </summary>
        public void ExecuteProxyCancelCommand()
        {
            // Erase any errors
            this.ProxyError = string.Empty;
            // Read the original proxy settings
            this.ReadProxySettings(false);
            // Clear the password
            clearProxyPassword = false;
            // Raising false and then true gives the view a change each time, even when the flag
            // was already true from an earlier cancel.
            FirePropertyChanged("ClearProxyPassword");
            clearProxyPassword = true;
            FirePropertyChanged("ClearProxyPassword");
            // Toggle back false
            this.DoSetProxy = false;
        }

        /// <summary>
        /// Apply the proxy settings
        /// </summary>
        public void ApplyProxySettings()
        {
            Logger.Info("Applying proxy settings");

            this.ProxyError = string.Empty;

            // An address is required only when the proxy is turned on; with it off, the rest still
            // runs.
            if (UseProxy && string.IsNullOrEmpty(this.ProxyUrl))
            {                
                this.ProxyError = TranslationService.GetValue("ProxyAddressRequired");
                return;
            }

            UriBuilder builder = new UriBuilder();

            Logger.Debug("Setting credentials");
            // SaveProxySettings reads the user name back from these credentials, so this must run
            // before saving. They are written even when the proxy is off.
            this.ProxySettings.Credentials = new NetworkCredential(this.ProxyUser, this.ProxyPassword);
            Logger.Debug("Set bypass on local");
            this.ProxySettings.BypassProxyOnLocal = this.ProxyBypassOnLocal;

            builder.Scheme = "http";
            Logger.Debug("Set host");
            builder.Host = this.ProxyUrl;
            Logger.Debug("Set port");
            if (!string.IsNullOrEmpty(this.ProxyPort))
            {
                int proxyPort;
                // A port that does not parse is ignored, and the address uses the default port for
                // http, 80.
                if (int.TryParse(this.ProxyPort, out proxyPort))
                {
                    builder.Port = proxyPort;
                }
            }

            Logger.Debug("Set proxy address");
            // An empty host leaves any earlier address in place.
            if (!string.IsNullOrEmpty(builder.Host))
            {
                this.ProxySettings.Address = builder.Uri;
            }
            
            // The same WebProxy instance goes to both services; null switches the proxy off for
            // both.
            if (UseProxy)
            {
                this.nebulaCommunication.Proxy = ProxySettings;
                this.oneViewService.ProxySettings = ProxySettings;
            }
            else
            {
                this.nebulaCommunication.Proxy = null;
                this.oneViewService.ProxySettings = null;
            }

            Logger.Debug("Proxy settings applied");
            return;
        }

        /// <summary>
        /// Execute login OK commands
        /// </summary>
        public void ExecuteProxyOKCommand()
        {
            // Apply must come before save, because saving reads the credentials that apply writes.
            Logger.Debug(string.Format("In Proxy OK - {0}", this.UseProxy));

            // Apply proxy settings
            this.ApplyProxySettings();

            // A validation error keeps the proxy screen open and nothing is saved.
            if (!string.IsNullOrEmpty(this.ProxyError))
            {
                return;
            }

            // Save
            this.SaveProxySettings();

            // Toggle back false
            this.DoSetProxy = false;
        }

        /// <summary>
        /// Read proxy settings from the user configuration file and populate the proxy fields.
        /// </summary>
        private bool ReadProxySettings(bool setupProxy = true)
        {
            Logger.Info("Reading proxy settings from user configuration file");

            var returnResult = false;

            if (setupProxy)
            {
                // With false, the existing instance is kept, so the services go on pointing at it.
                // Cancel relies on this.
                ProxySettings = new WebProxy();
            }

            try
            {
                // Pull the required settings from the configuration file.
                this.UseProxy = Settings.Default.UseProxy;

                var port = Settings.Default.ProxyPort;

                var proxyUrl = Settings.Default.ProxyServer;
                if (!string.IsNullOrWhiteSpace(proxyUrl))
                {
                    // The stored server text is parsed as a URI, and then its scheme is forced to
                    // http.
                    UriBuilder builder = new UriBuilder(proxyUrl);
                    builder.Scheme = "http";
                    
                    int proxyPort;
                    // An empty or non-numeric port leaves the port taken from the parsed server
                    // text.
                    if (int.TryParse(port, out proxyPort))
                    {
                        builder.Port = proxyPort;
                    }

                    // Set the proxy settings                
                    this.ProxySettings.Address = builder.Uri;

                    // The fields show the raw stored text, not the address built from it.
                    this.ProxyUrl = proxyUrl;
                    this.ProxyPort = port;
                }
                else
                {
                    // A blank server clears the fields. With a new WebProxy the address stays
                    // unset.
                    this.ProxyUrl = string.Empty;
                    this.ProxyPort = string.Empty;
                }

                // If there is a username, store it in the proxy object
                if (!string.IsNullOrEmpty(Settings.Default.ProxyUser) && setupProxy)                
                {
                    // Settings never hold a proxy password, so only the user name is restored.
                    // With setupProxy false, the credentials from the last apply are kept.
                    this.ProxySettings.Credentials = new NetworkCredential
                    {
                        UserName = Settings.Default.ProxyUser                        
                    };
                }

                ProxyUser = Settings.Default.ProxyUser;
                
                this.ProxySettings.BypassProxyOnLocal = Settings.Default.ProxyBypassOnLocal;
                // Keeps the bound property in step with the value just loaded.
                ProxyBypassOnLocal = ProxySettings.BypassProxyOnLocal;

                // Stays false if reading throws, for example when the stored server text cannot be
                // parsed.
                returnResult = true;
                // Wires the services at startup, so the saved proxy choice applies before any
                // login request.
                if(UseProxy)
                {
                    this.nebulaCommunication.Proxy = ProxySettings;
                    this.oneViewService.ProxySettings = ProxySettings;
                }
                else
                {
                    this.nebulaCommunication.Proxy = null;
                    this.oneViewService.ProxySettings = null;
                }
            }
            catch (Exception e)
            {
                Logger.Error(string.Format("Unable to determine proxy settings. {0}", e));
            }

            return returnResult;
        }

        /// <summary>
        /// Save the values input from proxy form into the user configuration file.
        /// </summary>
        private void SaveProxySettings()
        {
            // Null when no credentials were ever set, for example with no saved user and no apply
            // yet. In that case the saved user is cleared.
            var credentials = this.ProxySettings.Credentials as System.Net.NetworkCredential;

            Logger.Debug(string.Format("Use proxy {0}", this.UseProxy));
            Settings.Default.UseProxy = this.UseProxy;

            Logger.Debug(string.Format("Bypass on local {0}", this.ProxyBypassOnLocal));
            Settings.Default.ProxyBypassOnLocal = this.ProxyBypassOnLocal;

            if (credentials != null)
            {
                Logger.Debug("Credentials populated " + credentials.UserName);
                Settings.Default.ProxyUser = credentials.UserName;
            }
            else
            {
                Settings.Default.ProxyUser = string.Empty;                
            }

            Logger.Debug("Proxy URL " + this.ProxyUrl);
            // The raw host and port text is saved, the same form ReadProxySettings parses.
            Settings.Default.ProxyServer = this.ProxyUrl;

            Logger.Debug("Proxy port " + this.ProxyPort);
            Settings.Default.ProxyPort = this.ProxyPort;

            Logger.Debug("Call Save");
            Settings.Default.Save();
        }
    }
}
