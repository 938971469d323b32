using System;
using System.Collections.Generic;
using System.Net;
using System.Security;
using System.Threading.Tasks;
using DrameRex.Migration.Dto;

namespace DrameRex.Migration.Data.Connectivity
{
    /// <summary>
    /// Reads the old console's SQL Server database: connection settings, connection test, the
    /// databases on the server, and the groups, clients and policies to migrate.
    /// </summary>
    public interface ICommunicateWithSql
    {
        #region Connection settings

        /// <summary>
        /// The SQL Server instance, e.g. "server\instance".
        /// </summary>
        string DataSource { get; set; }

        /// <summary>
        /// The database of the old console.
        /// </summary>
        string InitialCatalog { get; set; }

        /// <summary>
        /// True for Windows authentication, false for SQL Server authentication.
        /// </summary>
        bool IntegratedSecurity { get; set; }

        /// <summary>
        /// SQL Server authentication user name.
        /// </summary>
        string SqlAuthenticationUserName { get; set; }

        /// <summary>
        /// SQL Server authentication password.
        /// </summary>
        SecureString SqlAuthenticationPassword { get; set; }

        /// <summary>
        /// Windows account the Windows authentication runs as; null for the current user.
        /// </summary>
        NetworkCredential ImpersonationCredential { get; set; }

        #endregion

        #region Queries

        /// <summary>
        /// Opens a connection to the server, and to <see cref="InitialCatalog"/> when
        /// <paramref name="useDatabase"/> is true. A failure throws (SqlException).
        /// </summary>
        Task<bool> TestConnection(bool useDatabase);

        /// <summary>
        /// The login the SQL commands run as.
        /// </summary>
        Task<string> GetCurrentUser();

        /// <summary>
        /// The names of the databases on the server.
        /// </summary>
        Task<IEnumerable<string>> GetDatabases();

        /// <summary>
        /// Every client group, as a flat list (parents by PID).
        /// </summary>
        Task<IEnumerable<TBL_ClientGroup>> GetClientGroups();

        /// <summary>
        /// The clients of one group.
        /// </summary>
        Task<IEnumerable<TBL_Client>> GetClients(TBL_ClientGroup group);

        /// <summary>
        /// The policies with the given IDs.
        /// </summary>
        Task<IEnumerable<TBL_Policy>> GetPolicies(IEnumerable<Guid> policyIds);

        #endregion
    }
}
