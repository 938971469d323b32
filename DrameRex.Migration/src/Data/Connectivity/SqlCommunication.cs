using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Threading.Tasks;
using Common.Logging;
using Dapper;
using DrameRex.Migration.Dto;
using Microsoft.Win32.SafeHandles;

namespace DrameRex.Migration.Data.Connectivity
{
    /// <summary>
    /// Reads the old console's tables (TBL_ClientGroup, TBL_Client, TBL_Policy) through
    /// System.Data.SqlClient and Dapper. Every value goes to the server as a parameter. Windows
    /// authentication runs as <see cref="ImpersonationCredential"/> when one is set, SQL Server
    /// authentication passes the password as a <see cref="SqlCredential"/>.
    /// </summary>
    public class SqlCommunication : ICommunicateWithSql
    {
        #region Fields

        private static readonly ILog Logger = LogManager.GetLogger("SqlCommunication");

        /// <summary>
        /// LOGON32_LOGON_NEW_CREDENTIALS: the credentials serve outbound connections only, as runas /netonly.
        /// </summary>
        private const int LogonNewCredentials = 9;

        /// <summary>
        /// LOGON32_PROVIDER_WINNT50, the provider that new-credentials logons need.
        /// </summary>
        private const int LogonProviderWinNT50 = 3;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="SqlCommunication"/> class.
        /// </summary>
        /// <param name="dataSource">The SQL Server instance; may be set later.</param>
        /// <param name="initialCatalog">The database; may be set later.</param>
        public SqlCommunication(string dataSource, string initialCatalog)
        {
            DataSource = dataSource;
            InitialCatalog = initialCatalog;
        }

        #endregion

        #region Properties

        /// <inheritdoc />
        public string DataSource { get; set; }

        /// <inheritdoc />
        public string InitialCatalog { get; set; }

        /// <inheritdoc />
        public bool IntegratedSecurity { get; set; }

        /// <inheritdoc />
        public string SqlAuthenticationUserName { get; set; }

        /// <inheritdoc />
        public SecureString SqlAuthenticationPassword { get; set; }

        /// <inheritdoc />
        public NetworkCredential ImpersonationCredential { get; set; }

        #endregion

        #region Queries

        /// <inheritdoc />
        public Task<bool> TestConnection(bool useDatabase)
        {
            return Run(connection => connection.State == System.Data.ConnectionState.Open, useDatabase);
        }

        /// <inheritdoc />
        public Task<string> GetCurrentUser()
        {
            return Run(connection => connection.ExecuteScalar<string>("SELECT SUSER_SNAME()"), false);
        }

        /// <inheritdoc />
        public Task<IEnumerable<string>> GetDatabases()
        {
            return Run(connection => connection.Query<string>("SELECT name FROM sys.databases ORDER BY name"), false);
        }

        /// <inheritdoc />
        public Task<IEnumerable<TBL_ClientGroup>> GetClientGroups()
        {
            return Run(connection => connection.Query<TBL_ClientGroup>(
                "SELECT ID, GroupName, PID, GroupType FROM TBL_ClientGroup"), true);
        }

        /// <inheritdoc />
        public Task<IEnumerable<TBL_Client>> GetClients(TBL_ClientGroup group)
        {
            return Run(connection => connection.Query<TBL_Client>(
                "SELECT ID, HostName, MacAddress, IPAddress, PolicyID, PolicyName, GroupID FROM TBL_Client WHERE GroupID = @GroupID",
                new { GroupID = group.ID }), true);
        }

        /// <inheritdoc />
        public Task<IEnumerable<TBL_Policy>> GetPolicies(IEnumerable<Guid> policyIds)
        {
            // Dapper expands the list into one parameter per ID.
            return Run(connection => connection.Query<TBL_Policy>(
                "SELECT ID, Content FROM TBL_Policy WHERE ID IN @PolicyIds",
                new { PolicyIds = policyIds.ToArray() }), true);
        }

        #endregion

        #region Connection

        /// <summary>
        /// Opens a connection on a worker thread (as the impersonated user when one is set) and
        /// runs <paramref name="work"/> on it. The results are read before the connection closes.
        /// </summary>
        private Task<T> Run<T>(Func<SqlConnection, T> work, bool useDatabase)
        {
            return Task.Run(() =>
            {
                if (!IntegratedSecurity || ImpersonationCredential == null)
                {
                    return Execute(work, useDatabase);
                }

                using (var token = LogOn(ImpersonationCredential))
                {
                    return WindowsIdentity.RunImpersonated(token, () => Execute(work, useDatabase));
                }
            });
        }

        private T Execute<T>(Func<SqlConnection, T> work, bool useDatabase)
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = DataSource ?? string.Empty,
                IntegratedSecurity = IntegratedSecurity
            };
            if (useDatabase && !string.IsNullOrEmpty(InitialCatalog))
            {
                builder.InitialCatalog = InitialCatalog;
            }

            SqlCredential credential = null;
            if (!IntegratedSecurity)
            {
                // SqlCredential takes only a read-only password, so the caller's one is copied.
                var password = SqlAuthenticationPassword?.Copy() ?? new SecureString();
                password.MakeReadOnly();
                credential = new SqlCredential(SqlAuthenticationUserName ?? string.Empty, password);
            }

            Logger.Debug($"Connecting to {builder.DataSource}, database \"{builder.InitialCatalog}\", integrated security {builder.IntegratedSecurity}");
            using (var connection = new SqlConnection(builder.ConnectionString, credential))
            {
                connection.Open();
                // Dapper's queries are buffered, so the rows are read before the connection closes.
                return work(connection);
            }
        }

        /// <summary>
        /// Logs the given Windows account on for outbound connections.
        /// </summary>
        private static SafeAccessTokenHandle LogOn(NetworkCredential credential)
        {
            if (!LogonUser(credential.UserName, credential.Domain, credential.Password, LogonNewCredentials, LogonProviderWinNT50, out var token))
            {
                var error = Marshal.GetLastWin32Error();
                Logger.Error($"LogonUser for {credential.Domain}\\{credential.UserName} failed with error code {error}");
                throw new InvalidOperationException($"Logon for user {credential.UserName} failed.");
            }
            return token;
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string userName, string domain, string password, int logonType, int logonProvider, out SafeAccessTokenHandle token);

        #endregion
    }
}
