using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using DrameRex.Domain.DataContract;
using NebulaCommunication.Contract;
using NebulaCommunication.Contract.User;

namespace DrameRex.Domain
{
    /// <summary>
    /// Client of the cloud console API.
    /// </summary>
    public interface INebulaCommunication
    {
        /// <summary>Raised after the account was read following a sign-in.</summary>
        event EventHandler<AccountInfoEventArgs> AuthenticatedSuccessfully;

        /// <summary>Gives the credentials for a new sign-in when tokens run out.</summary>
        Func<NebulaInformation> CredentialFetcher { get; set; }

        /// <summary>Proxy for every console call.</summary>
        IWebProxy Proxy { set; }

        /// <summary>Handler that carries the proxy settings.</summary>
        HttpMessageHandler BaseHandler { get; }

        /// <summary>Timeout of downloads.</summary>
        TimeSpan Timeout { get; set; }

        /// <summary>Signs in; null when a two-factor code is needed.</summary>
        Task<NebulaLoginInformation> Login(NebulaInformation nebulaInformation, string twoFACode);

        /// <summary>Asks the console to send a password reset mail.</summary>
        Task<bool> ForgotPassword(NebulaInformation nebulaInformation);

        /// <summary>Sets the console address.</summary>
        void SetNebulaUri(string nebulaUri);

        /// <summary>Reads the signed-in account.</summary>
        Task<NebulaAccountInformation> GetAccountInformation();

        /// <summary>Reads the installer states of the account.</summary>
        Task<InstallerStatusResponse> GetAccountInstallerInformation();

        /// <summary>Downloads an installer into the push install directory.</summary>
        Task<bool> DownloadInstaller(InstallerStatus installer, string localFilename);

        /// <summary>Reads the network data of every machine the console knows.</summary>
        Task<IEnumerable<MachineNetworkInfo>> GetAllMachines();

        /// <summary>Reads the group tree (root groups with their children).</summary>
        Task<IEnumerable<NebulaGroup>> GetNebulaGroupTree();

        /// <summary>Updates a group (links it to an OU); false on failure.</summary>
        Task<bool> LinkGroup(Group toLink);

        /// <summary>Creates a group.</summary>
        Task<Group> CreateGroup(string name, string parentId, string policyId, string ouObjectId);

        /// <summary>Uploads which OU each directory machine sits in.</summary>
        Task UploadADMachineMapping(IEnumerable<NebulaMachineGroupMapping> mapping);

        /// <summary>Uploads a migration file; returns the job id.</summary>
        Task<string> UploadZenletixMigration(string accountId, string zenletixFilepath);

        /// <summary>Reads the state of a migration job.</summary>
        Task<MigrateGetResponse> GetZenletixMigrationStatus(string accountId, string zenletixJobId);

        /// <summary>Stores tokens got elsewhere (OneView).</summary>
        void SetAuthTokens(APITokens tokens);
    }
}
