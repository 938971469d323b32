using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ADScan.Domain;
using ADScan.Domain.Interfaces;
using Common.Logging;
using DrameRex.Domain;

namespace DrameRex.Business.Services
{
    #region Active Directory service =================================================================================
    /// <summary>
    /// Reads the forest through the AD scanner: the domain name, the tree of OUs and containers,
    /// and the computers with the container that holds them. Bad credentials throw
    /// <see cref="AuthenticationException"/>.
    /// </summary>
    public class ActiveDirectoryService : IActiveDirectoryService
    {
        private static readonly ILog Logger = LogManager.GetLogger("ActiveDirectoryService");

        /// <summary>
        /// Page size of the searches that read everything at once.
        /// </summary>
        private const int PageSize = 500;

        /// <summary>
        /// LDAP result code of a bind with a wrong user name or password.
        /// </summary>
        private const int LdapInvalidCredentials = 49;

        private readonly IActiveDirectoryScanner scanner;

        #region Constructor
        /// <summary>
        /// Creates the service over scanner.
        /// </summary>
        public ActiveDirectoryService(IActiveDirectoryScanner scanner)
        {
            this.scanner = scanner;
        }
        #endregion

        #region IActiveDirectoryService
        /// <summary>
        /// Credentials for the directory; null uses the current user.
        /// </summary>
        public NetworkCredential NetworkCredentialsToUse { get; set; }

        /// <summary>
        /// Hands on every computer of the forest as a machine, read chunkSize at a time.
        /// </summary>
        public Task CollectMachines(Action<ITargetMachine> machineFound, int chunkSize, CancellationToken cancelToken)
        {
            return Search<ActiveDirectoryComputer>(page =>
            {
                foreach (var computer in page)
                {
                    machineFound(ToTargetMachine(computer));
                }
            }, chunkSize, cancelToken);
        }

        /// <summary>
        /// DNS name of the forest root domain (the domain whose naming context is shortest);
        /// null when the directory names none.
        /// </summary>
        public async Task<string> GetDomainName(CancellationToken cancelToken)
        {
            var domains = await SearchAll<ActiveDirectoryDomain>(cancelToken);
            var domain = domains
                .Where(d => !string.IsNullOrEmpty(d.NetBiosName) && !string.IsNullOrEmpty(d.NCName))
                .OrderBy(d => SplitDistinguishedName(d.NCName).Count)
                .FirstOrDefault();
            return string.IsNullOrEmpty(domain?.DnsRoot) ? domain?.NetBiosName : domain.DnsRoot;
        }

        /// <summary>
        /// The OUs and containers as a tree: each one under the one its distinguished name
        /// names as parent; those without a parent found are the top-level units.
        /// </summary>
        public async Task<List<OrganizationalUnit>> RetrieveOrganizationalUnits(CancellationToken cancelToken)
        {
            var containers = await SearchAll<ActiveDirectoryContainer>(cancelToken);
            var units = new Dictionary<string, OrganizationalUnit>(StringComparer.OrdinalIgnoreCase);
            foreach (var container in containers)
            {
                units[NormalizedDistinguishedName(container.DistinguishedName)] = new OrganizationalUnit(container.Name, container.ObjectGuid ?? Guid.Empty);
            }

            var topLevel = new List<OrganizationalUnit>();
            foreach (var container in containers)
            {
                var unit = units[NormalizedDistinguishedName(container.DistinguishedName)];
                OrganizationalUnit parent;
                if (units.TryGetValue(ParentDistinguishedName(container.DistinguishedName), out parent))
                {
                    parent.Children.Add(unit);
                }
                else
                {
                    topLevel.Add(unit);
                }
            }

            Logger.Debug($"Retrieved {units.Count} organizational units, {topLevel.Count} at the top level");
            return topLevel;
        }

        /// <summary>
        /// Every computer of the forest with the GUID of the OU or container that holds it
        /// (Guid.Empty when that one is not found) and the domain its distinguished name names.
        /// </summary>
        public async Task<IEnumerable<ADComputer>> RetrieveComputers(CancellationToken cancelToken)
        {
            var containers = await SearchAll<ActiveDirectoryContainer>(cancelToken);
            var containerGuids = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
            foreach (var container in containers)
            {
                containerGuids[NormalizedDistinguishedName(container.DistinguishedName)] = container.ObjectGuid ?? Guid.Empty;
            }

            var computers = await SearchAll<ActiveDirectoryComputer>(cancelToken);
            return computers.Select(c =>
            {
                Guid parentGuid;
                containerGuids.TryGetValue(ParentDistinguishedName(c.DistinguishedName), out parentGuid);
                return new ADComputer
                {
                    Name = c.Name,
                    ObjectGuid = c.ObjectGuid ?? Guid.Empty,
                    ParentObjectGuid = parentGuid,
                    Domain = DomainOf(c.DistinguishedName)
                };
            }).ToList();
        }
        #endregion

        #region Searches
        /// <summary>
        /// Runs the scanner's search for T with the credentials to use, page by page. A bind
        /// refused for bad credentials becomes an <see cref="AuthenticationException"/>.
        /// </summary>
        private async Task Search<T>(Action<IList<T>> pageFound, int pageSize, CancellationToken cancelToken)
            where T : IActiveDirectoryObject, new()
        {
            try
            {
                await scanner.BeginGetObjectsInForestAsync(cancelToken, pageFound, pageSize, NetworkCredentialsToUse);
            }
            catch (LdapException ex) when (ex.ErrorCode == LdapInvalidCredentials)
            {
                Logger.Warn($"Active Directory refused the credentials: {ex.Message}");
                throw new AuthenticationException("The Active Directory credentials are invalid.", ex);
            }
        }

        /// <summary>
        /// Every object of type T in the forest.
        /// </summary>
        private async Task<List<T>> SearchAll<T>(CancellationToken cancelToken)
            where T : IActiveDirectoryObject, new()
        {
            var result = new List<T>();
            await Search<T>(page => result.AddRange(page), PageSize, cancelToken);
            return result;
        }
        #endregion

        #region Machines
        /// <summary>
        /// The machine for a computer: its names, OS, GUID, domain, and the names of the OUs and
        /// containers above it.
        /// </summary>
        private static ITargetMachine ToTargetMachine(ActiveDirectoryComputer computer)
        {
            return new TargetMachine(computer.Name, computer.DnsHostName, null)
            {
                OS = computer.OperatingSystem,
                ObjectGuid = computer.ObjectGuid,
                Domain = DomainOf(computer.DistinguishedName),
                IsJoinedToDomain = true,
                OrganizationalUnits = SplitDistinguishedName(computer.DistinguishedName)
                    .Skip(1)
                    .Where(p => IsAttribute(p, "OU") || IsAttribute(p, "CN"))
                    .Select(ValueOf)
                    .ToList()
            };
        }
        #endregion

        #region Distinguished names
        /// <summary>
        /// The components of a distinguished name ("CN=PC1,OU=Sales,DC=corp" gives "CN=PC1",
        /// "OU=Sales", "DC=corp"); escaped commas stay inside their component.
        /// </summary>
        private static List<string> SplitDistinguishedName(string distinguishedName)
        {
            var parts = new List<string>();
            if (string.IsNullOrEmpty(distinguishedName))
            {
                return parts;
            }

            var part = new StringBuilder();
            for (var i = 0; i < distinguishedName.Length; i++)
            {
                var c = distinguishedName[i];
                if (c == '\\' && i + 1 < distinguishedName.Length)
                {
                    part.Append(c).Append(distinguishedName[++i]);
                }
                else if (c == ',')
                {
                    parts.Add(part.ToString().Trim());
                    part.Clear();
                }
                else
                {
                    part.Append(c);
                }
            }

            parts.Add(part.ToString().Trim());
            return parts;
        }

        private static string NormalizedDistinguishedName(string distinguishedName)
        {
            return string.Join(",", SplitDistinguishedName(distinguishedName));
        }

        private static string ParentDistinguishedName(string distinguishedName)
        {
            return string.Join(",", SplitDistinguishedName(distinguishedName).Skip(1));
        }

        /// <summary>
        /// The DNS domain of a distinguished name: its DC components joined by dots.
        /// </summary>
        private static string DomainOf(string distinguishedName)
        {
            return string.Join(".", SplitDistinguishedName(distinguishedName).Where(p => IsAttribute(p, "DC")).Select(ValueOf));
        }

        private static bool IsAttribute(string component, string attribute)
        {
            return component.StartsWith(attribute + "=", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The value of a component with its escapes removed ("OU=A\,B" gives "A,B").
        /// </summary>
        private static string ValueOf(string component)
        {
            var value = component.Substring(component.IndexOf('=') + 1);
            var result = new StringBuilder();
            for (var i = 0; i < value.Length; i++)
            {
                if (value[i] == '\\' && i + 1 < value.Length)
                {
                    i++;
                }

                result.Append(value[i]);
            }

            return result.ToString();
        }
        #endregion
    }
    #endregion
}
