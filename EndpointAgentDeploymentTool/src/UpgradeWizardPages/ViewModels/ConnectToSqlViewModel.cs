/*
 * Runs the wizard page that picks a SQL Server, an authentication mode and a database, and saves
 * those choices to application settings. Most properties read and write straight through to the
 * shared ICommunicateWithSql object, so that object always holds the current server, catalog,
 * credentials and mode. Changing the server, credentials or mode sets _doPopulateDatabase, and the
 * database list is then reloaded the next time the dropdown opens. Validate checks the required
 * fields and then runs a connection test against the chosen database. Save writes the values back
 * to the settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Common.Logging;
using DrameRex.Domain;
using DrameRex.Migration.Data.Connectivity;
using EndpointAgentDeploymentTool.Properties;
using EndpointAgentDeploymentTool.UIHelpers;
using EndpointAgentDeploymentTool.UpgradeWizardPages.Interfaces;
using EndpointAgentDeploymentTool.ViewModels;

namespace EndpointAgentDeploymentTool.UpgradeWizardPages.ViewModels
{
    public class ConnectToSqlViewModel :  NotifyPropertyChangedBase, IWizardPageViewModel, INotifyPropertyChanged
    {

        public const string DefaultCatalogExternal = "scdb";

        public const string DefaultServer = ".\\SQLEXPRESS";
        /// <summary>
        /// The two mode flags are always opposites: each mode setter updates both of them together.
        /// </summary>
        private bool _useSqlServerAuthentication = false;
        private bool _useWindowsAuthentication = true;

        public bool CanShowBack { get; } = false;

        private bool canProceed = true;

        private bool canGoBack = false;

        private bool canCancel = true;
        /// <summary>
        /// Under Windows authentication the default catalog is this file path under the 32-bit
        /// Program Files folder, not a database name; under SQL authentication it is
        /// DefaultCatalogExternal.
        /// </summary>
        public readonly string DefaultCatalogEmbedded = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"DRABERIA MANAGEMENT SERVER\APP_DATA\SCDB.MDF");

        private ObservableCollection<string> _databases = new ObservableCollection<string>();

        /// <summary>
        /// Marks the database list as stale. It is set by server, credential and mode changes and
        /// by every failed connection or validation, and cleared only after GetDatabases loads a
        /// list. Opening the dropdown therefore reloads the list at most once per change.
        /// </summary>
        private bool _doPopulateDatabase;
        private readonly IDialogHost _dialogHost;

        private readonly IMessageBox _messageBox;
        private readonly ICommunicateWithSql _sqlConnectivity;
        private bool isIdle = true;

        public string ChangeWindowsAuthenticationUserButtonText { 
            get {
                    return "Change";
                }
        }

        private string GetWindowIdentityUser(bool returnCurrent)
        {
            Logger.Debug($"Enter GetWindowIdentityUser with returnCurrent: {returnCurrent}");

            string authenticationUser = null;
            if(_sqlConnectivity.ImpersonationCredential != null)
            {
                Logger.Debug("Sql impersonation present");
                StringBuilder domainAndUserName = new StringBuilder();
                if (!string.IsNullOrEmpty(_sqlConnectivity.ImpersonationCredential.Domain))
                {
                    domainAndUserName.Append(_sqlConnectivity.ImpersonationCredential.Domain + @"\");
                }
                domainAndUserName.Append(_sqlConnectivity.ImpersonationCredential.UserName);
                authenticationUser = domainAndUserName.ToString();
            }
            else if (returnCurrent)
            {
                authenticationUser = WindowsIdentity.GetCurrent().Name;
            }
            Logger.Debug($"Current identity user is {(authenticationUser ?? "none")}");
            return authenticationUser;
        }

        /// <summary>
        /// ProvideCredentials raises a change for this property so the label picks up the new
        /// impersonation user.
        /// </summary>
        public string AuthenticationUser
        {
            get
            {
                return "Authenticating As: " + GetWindowIdentityUser(true);
            }
        }

        /// <summary>
        /// Setting this also sets CanGoBack, CanProceed and CanCancel to the same value, which
        /// blocks all navigation while a connection test runs. After the first test, CanGoBack is
        /// left true even though its field starts false.
        /// </summary>
        public bool IsIdle
        {
            get { return isIdle; }
            set
            {
                if (isIdle != value)
                {
                    isIdle = value;
                    CanGoBack = value;
                    CanProceed = value;
                    CanCancel = value;
                    OnPropertyChanged("IsIdle");
                }
            }
        }

        /// <summary>
        /// The setter swaps in a whole new collection and notifies, whereas the mode setters clear
        /// and refill the existing one in place.
        /// </summary>
        public ObservableCollection<string> Databases
        {
            get { return _databases; }
            set
            {
                if (value != _databases)
                {
                    _databases = value;
                    FirePropertyChanged("Databases");
                }
            }
        }

        public ICommand CredentialsCommand { get; private set; }

        public ICommand RefreshDatabases { get; private set; }

        public ICommand TestConnection { get; private set; }


        /// <summary>
        /// Loads the list lazily, only when a change has marked it stale, so opening the dropdown
        /// does not hit the server every time.
        /// </summary>
        public void Database_DropDownOpened()
        {
            if (_doPopulateDatabase)
            {
                GetDatabases();
            }
        }

        /// <summary>
        /// The comparison ignores case, so changing only the case of a catalog name stores nothing.
        /// CanProceed is also raised because its getter depends on the catalog being non-empty.
        /// </summary>
        public string InitialCatalog
        {
            get { return _sqlConnectivity.InitialCatalog; }
            set
            {
                if (string.Compare(value, _sqlConnectivity.InitialCatalog, true) != 0)
                {
                    _sqlConnectivity.InitialCatalog = value;
                    FirePropertyChanged("InitialCatalog");
                    FirePropertyChanged("CanProceed");
                }
            }
        }

        /// <summary>
        /// SecureString equality compares instances, so assigning any new instance counts as a
        /// change and marks the list stale.
        /// </summary>
        public SecureString SqlPassword
        {
            get { return _sqlConnectivity.SqlAuthenticationPassword; }
            set
            {
                if (!Equals(value, _sqlConnectivity.SqlAuthenticationPassword))
                {
                    _sqlConnectivity.SqlAuthenticationPassword = value;
                    _doPopulateDatabase = true;
                    FirePropertyChanged("SqlPassword");
                    FirePropertyChanged("IsAuthenticationAvailable");
                }
            }
        }


        /// <summary>
        /// The comparison ignores case: "srv" and "SRV" count as the same server.
        /// </summary>
        public string SqlServerName
        {
            get { return _sqlConnectivity.DataSource; }
            set
            {
                if (string.Compare(value, _sqlConnectivity.DataSource, true) != 0)
                {
                    _doPopulateDatabase = true;
                    _sqlConnectivity.DataSource = value;
                    FirePropertyChanged("SqlServerName");
                }
            }
        }

        /// <summary>
        /// Unlike the server and catalog setters, this comparison is case-sensitive, so "sa" to
        /// "SA" counts as a change.
        /// </summary>
        public string SqlUsername
        {
            get { return _sqlConnectivity.SqlAuthenticationUserName; }
            set
            {
                if (string.Compare(value, _sqlConnectivity.SqlAuthenticationUserName) != 0)
                {
                    _doPopulateDatabase = true;
                    _sqlConnectivity.SqlAuthenticationUserName = value;
                    FirePropertyChanged("SqlUsername");
                    FirePropertyChanged("IsAuthenticationAvailable");
                }
            }
        }

        /// <summary>
        /// IntegratedSecurity is written before the change check, so even assigning the current
        /// value pushes the mode into the connectivity object; the constructor relies on this. A
        /// real change resets the list and catalog to the mode's default: true gives the embedded
        /// file path, false gives "scdb".
        /// </summary>
        public bool UseWindowsAuthentication
        {
            get { return _useWindowsAuthentication; }
            set
            {
                _sqlConnectivity.IntegratedSecurity = value;

                if (value != _useWindowsAuthentication)
                {
                    _useWindowsAuthentication = value;
                    _useSqlServerAuthentication = !value;
                    _doPopulateDatabase = true;
                    Databases.Clear();
                    Databases.Add(value ? DefaultCatalogEmbedded : DefaultCatalogExternal);
                    InitialCatalog = value ? DefaultCatalogEmbedded : DefaultCatalogExternal;
                    FirePropertyChanged("UseWindowsAuthentication");
                    FirePropertyChanged("UseSqlServerAuthentication");
                    FirePropertyChanged("IsAuthenticationAvailable");
                }
            }
        }

        /// <summary>
        /// Mirrors UseWindowsAuthentication, but IntegratedSecurity is written only on an actual
        /// change. Entering or leaving SQL authentication always resets the catalog to "scdb".
        /// </summary>
        public bool UseSqlServerAuthentication
        {
            get { return _useSqlServerAuthentication; }
            set
            {
                if (value != _useSqlServerAuthentication)
                {
                    _useWindowsAuthentication = !value;
                    _useSqlServerAuthentication = value;
                    _doPopulateDatabase = true;
                    Databases.Clear();
                    Databases.Add(DefaultCatalogExternal);
                    InitialCatalog = DefaultCatalogExternal;
                    _sqlConnectivity.IntegratedSecurity = !value;
                    FirePropertyChanged("UseWindowsAuthentication");
                    FirePropertyChanged("UseSqlServerAuthentication");
                    FirePropertyChanged("IsAuthenticationAvailable");
                }
            }
        }
        /// <summary>
        /// The stored flag is ANDed with a non-empty catalog. Setting this to true still reads
        /// false while InitialCatalog is blank.
        /// </summary>
        public bool CanProceed
        {
            get { return canProceed && !String.IsNullOrEmpty(_sqlConnectivity.InitialCatalog); }
            set
            {
                canProceed = value;
                OnPropertyChanged("CanProceed");
            }
        }

        public bool CanGoBack
        {
            get { return canGoBack; }
            set
            {
                canGoBack = value;
                OnPropertyChanged("CanGoBack");
            }
        }

        public bool CanCancel
        {
            get { return canCancel; }
            set
            {
                canCancel = value;
                OnPropertyChanged("CanCancel");
            }
        }

        public bool OverridesNext { get { return false; } }



        /// <summary>
        /// With no saved server, uses the local SQLEXPRESS instance and the current mode's default
        /// catalog. With a saved server, uses it, and replaces the catalog only when a saved
        /// catalog exists; otherwise the catalog set earlier by the mode setter stays. Assigning
        /// SqlServerName also marks the list stale.
        /// </summary>
        private void SetDefaultDatabase()
        {
            if (string.IsNullOrEmpty(Settings.Default.ZENLETIXSqlServer))
            {
                SqlServerName = DefaultServer;
                if (UseWindowsAuthentication)
                {

                    Databases = new ObservableCollection<string> { DefaultCatalogEmbedded };

                }
                else
                {
                    Databases = new ObservableCollection<string> { DefaultCatalogExternal };
                }
                InitialCatalog = UseWindowsAuthentication ? DefaultCatalogEmbedded : DefaultCatalogExternal;
            }
            else
            {
                SqlServerName = Settings.Default.ZENLETIXSqlServer;
                if (!string.IsNullOrEmpty(Settings.Default.ZENLETIXCatalog))
                {
                    Databases = new ObservableCollection<string> { Settings.Default.ZENLETIXCatalog };
                    InitialCatalog = Settings.Default.ZENLETIXCatalog;
                }
            }
        }

        /// <summary>
        /// The order matters. The mode is set first so SetDefaultDatabase picks the right default
        /// and can override it with the saved catalog. For example, with saved username "sa" and
        /// catalog "mydb": the mode switch sets "scdb", SetDefaultDatabase replaces it with "mydb",
        /// and the later UseSqlServerAuthentication = true finds no change and leaves "mydb" alone.
        /// </summary>
        public ConnectToSqlViewModel(IMessageBox messageBox, ICommunicateWithSql sqlConnectivity, IDialogHost dialogHost)
        {
            _dialogHost = dialogHost;
            _messageBox = messageBox;
            _sqlConnectivity = sqlConnectivity;

            RefreshDatabases = new ActionCommand { Action = GetDatabases };
            TestConnection = new ActionCommand { Action = DoTestConnection };
            CredentialsCommand = new ActionCommand { Action = ProvideCredentials };

            UseWindowsAuthentication = string.IsNullOrEmpty(Settings.Default.ZENLETIXSqlUsername);

            SetDefaultDatabase();

            SqlUsername = Settings.Default.ZENLETIXSqlUsername;
            if (!String.IsNullOrEmpty(SqlUsername))
            {
                UseSqlServerAuthentication = true;
            }

            // The password always starts empty, so SQL authentication needs the password typed
            // again on each run.
            SqlPassword = new SecureString();

            _doPopulateDatabase = true;
        }

        /// <summary>
        /// Handler for the Test Connection button. It reports both success and failure in a message
        /// box and tests the server without opening the chosen database.
        /// </summary>
        private async void DoTestConnection()
        {
            await DoTestConnection(true, true, false);
        }


        /// <summary>
        /// Returns a result instead of throwing. A SqlException contributes every error message,
        /// one per line, and any other exception contributes its message; both mark the list stale.
        /// The early return on silent success still runs the finally block, so IsIdle is always
        /// restored. A box is shown only for the outcome the caller asked to see.
        /// </summary>
        private async Task<SqlConnectionResult> DoTestConnection(bool showSuccessBox, bool showFailureBox, bool useDatabase)
        {
            IsIdle = false;
            SqlConnectionResult connectionResult = new SqlConnectionResult();
            try
            {
                connectionResult.IsSuccess = await _sqlConnectivity.TestConnection(useDatabase);
                if (connectionResult.IsSuccess)
                {
                    string currentUser = await _sqlConnectivity.GetCurrentUser();
                    Logger.Debug($@"Current user executing sql commands is {currentUser}");
                    connectionResult.Message = "Test connection completed successfully";
                    if (!showSuccessBox)
                    {
                        return connectionResult; // exit out of this method
                    }
                }

            }
            catch (SqlException sqlException)
            {
                StringBuilder errorMessages = new StringBuilder();
                for (int i = 0; i < sqlException.Errors.Count; i++)
                {
                    errorMessages.AppendLine(sqlException.Errors[i].Message);
                }
                Logger.Error($"Errors occurred {errorMessages.ToString()}");
                connectionResult.Message = errorMessages.ToString();
                _doPopulateDatabase = true;
            }
            catch (Exception ex)
            {
                connectionResult.Message = ex.Message;
                _doPopulateDatabase = true;
            }
            finally
            {
                IsIdle = true;
            }

            if ((showFailureBox && !connectionResult.IsSuccess) || (showSuccessBox && connectionResult.IsSuccess))
            {
                _messageBox.Alert(connectionResult.Message, "Test Sql Connection");
            }

            return connectionResult;
        }

        /// <summary>
        /// Builds a connection string from the current properties. The catalog is added only when
        /// it is non-empty, so a blank catalog leaves the server's default database in place.
        /// </summary>
        private SqlConnectionStringBuilder GetConnectionStringBuilder()
        {
            var builder = new SqlConnectionStringBuilder();

            builder.DataSource = SqlServerName;
            if (!string.IsNullOrEmpty(InitialCatalog))
            {
                builder.InitialCatalog = InitialCatalog;
            }

            builder.IntegratedSecurity = UseWindowsAuthentication;

            return builder;
        }

        /// <summary>
        /// First tests the server with only a failure box shown, so a bad server ends here. On
        /// success the loaded names replace the list and pick the catalog. With no saved catalog
        /// and a default name present, the first default is chosen, compared ignoring case:
        /// ["master","scdb"] gives "scdb". Otherwise the first name is chosen, and an empty list
        /// falls back to the saved catalog. Any error is shown, logged and marks the list stale.
        /// </summary>
        private async void GetDatabases()
        {
            try
            {
                SqlConnectionResult result = await DoTestConnection(false, true, false);
                if (!result.IsSuccess)
                    return;

                var databaseNames = await _sqlConnectivity.GetDatabases();
                Databases = new ObservableCollection<string>(databaseNames);
                _doPopulateDatabase = false;

                if (string.IsNullOrEmpty(Settings.Default.ZENLETIXCatalog)
                    &&
                    (databaseNames.Contains(DefaultCatalogEmbedded) || databaseNames.Contains(DefaultCatalogExternal)))
                {
                    InitialCatalog = databaseNames.Where(
                        w =>
                            string.Compare(w, DefaultCatalogEmbedded, true) == 0 ||
                            string.Compare(w, DefaultCatalogExternal, true) == 0).First();
                }
                else if (databaseNames.Any())
                {
                    InitialCatalog = databaseNames.First();
                }
                else
                {
                    InitialCatalog = Settings.Default.ZENLETIXCatalog;
                }
            }
            catch (Exception e)
            {
                _messageBox.Alert("Unable to load databases\n\n" + e.Message, "Get Databases");
                Logger.Error("Could not retrieve databases", e);
                _doPopulateDatabase = true;
            }
        }

        public void Cancel()
        {
        }

        /// <summary>
        /// Switches to SQL authentication whenever a username is present. If this changes the mode,
        /// the catalog is reset to "scdb".
        /// </summary>
        public Task Load()
        {
            if (!String.IsNullOrEmpty(SqlUsername))
            {
                UseSqlServerAuthentication = true;
            }
            return Task.FromResult(0);
        }

        /// <summary>
        /// Under Windows authentication the username is cleared before saving. The stored username
        /// is then empty, which makes the next constructor choose Windows authentication.
        /// </summary>
        public Task Save()
        {
            Settings.Default.ZENLETIXSqlServer = SqlServerName;
            Settings.Default.ZENLETIXCatalog = InitialCatalog;
            if (UseWindowsAuthentication)
            {
                SqlUsername = null;
            }
            Settings.Default.ZENLETIXSqlUsername =
                SqlUsername;
            Settings.Default.Save();
            return Task.FromResult(0);
        }

        /// <summary>
        /// Collects every failure as a tab-indented line. The connection test runs only if the
        /// field checks pass; it opens the chosen database and shows no box, so its message goes
        /// into ErrorMessage. Any failure marks the list stale.
        /// </summary>
        public async Task<ValidationResult> Validate()
        {
            var stringBuilder = new StringBuilder();
            var result = new ValidationResult()
            {
                IsValid = true
            };
            if (String.IsNullOrEmpty(SqlServerName))
            {
                stringBuilder.AppendLine("\t* Sql Server name is required and cannot be blank");
                result.IsValid = false;
            }

            if (string.IsNullOrEmpty(InitialCatalog))
            {
                stringBuilder.AppendLine("\t* Sql Server database is required and cannot be blank");
                result.IsValid = false;
            }

            if (UseSqlServerAuthentication)
            {
                string authMessage;
                if (!ValidateSqlAuthentication(out authMessage))
                {
                    result.IsValid = false;
                    stringBuilder.AppendLine(authMessage);
                }
            }
            try
            {
                if (result.IsValid)
                {
                    var connectionResult = await DoTestConnection(false, false, true);
                    if (!connectionResult.IsSuccess)
                    {
                        result.IsValid = false;
                        stringBuilder.AppendLine(connectionResult.Message);
                    }
                }
            }
            catch (Exception e)
            {
                stringBuilder.AppendLine($"Could not connect to SQL Server {e}");
                result.IsValid = false;
            }
            if (!result.IsValid)
            {
                _doPopulateDatabase = true;
            }

            result.ErrorMessage = stringBuilder.ToString();
            return result;
        }

        /// <summary>
        /// Both checks run independently, so a missing username and a missing password each add
        /// their own line.
        /// </summary>
        private bool ValidateSqlAuthentication(out string message)
        {
            bool result = true;
            StringBuilder errorMessage = new StringBuilder();
            if (String.IsNullOrEmpty(SqlUsername))
            {
                errorMessage.AppendLine("\t* A sql server username is required when using sql server authentication");
                result = false;
            }
            if (SqlPassword == null || SqlPassword.Length == 0)
            {
                errorMessage.AppendLine("\t* A sql server password is required when using sql server authentication");
                result = false;
            }
            message = errorMessage.ToString();
            return result;
        }


        /// <summary>
        /// Always true under Windows authentication. Under SQL authentication it needs a username
        /// and a non-empty password. It is re-raised by the username, password and mode setters.
        /// </summary>
        public bool IsAuthenticationAvailable
        {
            get
            {
                bool authenticationIsValid = true;
                if (_useSqlServerAuthentication)
                {
                    string failureMessage;
                    authenticationIsValid = ValidateSqlAuthentication(out failureMessage);
                }
                return authenticationIsValid;
            }
        }

        /// <summary>
        /// Prefills the dialog only with an existing impersonation user, not the process account,
        /// because false is passed. A cancelled dialog, a rejected name or missing dialog
        /// credentials all clear the impersonation, so connections fall back to the process's own
        /// identity. The password comes from the dialog's Credentials. Either way the list is
        /// marked stale and the label is refreshed.
        /// </summary>
        private void ProvideCredentials()
        {
            var viewModel = new NetworkCredViewModel
            {
                ShowUseProxy = false,
                UseProxy = false,
                Title = "Windows Authentication Credentials"
            };

            if (_sqlConnectivity.ImpersonationCredential != null)
            {
                viewModel.Username = GetWindowIdentityUser(false);
            }


            var credentials = new Credentials(viewModel); 

            var result = _dialogHost.ShowDialog(credentials);

            if (!result.GetValueOrDefault())
            {
                _sqlConnectivity.ImpersonationCredential = null;
            }
            else
            {
                string domain = null;
                NetworkCredential networkCredentials = new NetworkCredential();
                string username = null;
                ParseCombinedUsernameString(viewModel.Username, out domain, out username);
                if ((username != null || domain != null) && viewModel.Credentials != null)
                {
                    networkCredentials.Domain = domain;
                    networkCredentials.UserName = username;
                    networkCredentials.SecurePassword = viewModel.Password;
                    _sqlConnectivity.ImpersonationCredential =
                        new NetworkCredential(username, viewModel.Credentials.SecurePassword, domain);
                }
                else
                {
                    _sqlConnectivity.ImpersonationCredential = null;
                }
            }
            _doPopulateDatabase = true;
            OnPropertyChanged("AuthenticationUser");
        }

        /// <summary>
        /// ".\svc" gives the machine name and "svc"; "LAB\svc" gives "LAB" and "svc"; "svc" gives
        /// "" and "svc"; null gives "" and "". Both outputs stay null only for input such as
        /// "a\b\c", after an alert.
        /// </summary>
        public void ParseCombinedUsernameString(string input, out string domain, out string username)
        {
            domain = null;
            username = null;
            if(input?.Contains('\\') == true)
            {
                var parts = input.Split('\\');
                if (parts.Length != 2)
                {
                    _messageBox.Alert("Invalid domain and username: " + input, "Connect to SQL");
                    return;
                }
                domain = parts[0] == "." ? Environment.MachineName : parts[0];
                username = parts[1];
            }
            else
            {
                domain = String.Empty;
                username = String.IsNullOrEmpty(input) ? String.Empty : input;
            }
        }

     
    #region Logger property

        /// <summary>
        /// A static logger shared by every instance and used by both the debug traces and the error
        /// logs.
        /// </summary>
        private static ILog Logger = LogManager.GetLogger("ConnectToSqlViewModel");

        #endregion

    }
}
