using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace DrameRex.Domain
{
    /// <summary>
    /// Reads the directory: domain, OU tree and computers. Bad credentials throw
    /// System.Security.Authentication.AuthenticationException.
    /// </summary>
    public interface IActiveDirectoryService
    {
        /// <summary>Credentials for the directory; null uses the current user.</summary>
        NetworkCredential NetworkCredentialsToUse { get; set; }

        /// <summary>Hands on the directory's computers as machines, in chunks.</summary>
        Task CollectMachines(Action<ITargetMachine> machineFound, int chunkSize, CancellationToken cancelToken);

        /// <summary>Name of the domain.</summary>
        Task<string> GetDomainName(CancellationToken cancelToken);

        /// <summary>Top-level OUs, each with its children.</summary>
        Task<List<OrganizationalUnit>> RetrieveOrganizationalUnits(CancellationToken cancelToken);

        /// <summary>Every computer with the GUID of the OU holding it.</summary>
        Task<IEnumerable<ADComputer>> RetrieveComputers(CancellationToken cancelToken);
    }
}
