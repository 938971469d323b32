using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using ADScan.Domain;
using ADScan.Domain.Interfaces;
using DrameRex.Business.Services;
using DrameRex.Domain;
using Xunit;

namespace EndpointAgentDeploymentTool.Tests.Business
{
    /// <summary>
    /// J12 / J19: ActiveDirectoryService over the scanner interface (LDAP cannot run under Mono).
    /// </summary>
    public class ActiveDirectoryServiceTests
    {
        #region Helpers

        /// <summary>
        /// Scanner double: hands out its objects of the asked type in pages; a bind with the
        /// wrong password is refused as the LDAP server refuses it (result code 49).
        /// </summary>
        private class DirectoryDouble : IActiveDirectoryScanner
        {
            public readonly List<IActiveDirectoryObject> Objects = new List<IActiveDirectoryObject>();
            public readonly List<int> PageSizes = new List<int>();

            public Task BeginGetObjectsInForestAsync<T>(CancellationToken token, Action<IList<T>> callback, int pageSize, NetworkCredential credentials = null)
                where T : IActiveDirectoryObject, new()
            {
                if (credentials != null && credentials.Password != "right")
                {
                    throw new LdapException(49, "The supplied credential is invalid.");
                }

                PageSizes.Add(pageSize);
                var all = Objects.OfType<T>().ToList();
                for (var i = 0; i < all.Count; i += pageSize)
                {
                    callback(all.Skip(i).Take(pageSize).ToList());
                }

                return Task.CompletedTask;
            }

            public IList<T> GetObjectsInForest<T>(int pageSize, NetworkCredential credentials = null)
                where T : IActiveDirectoryObject, new() => throw new NotSupportedException();
        }

        private static readonly Guid Corp = Guid.NewGuid(), Sales = Guid.NewGuid(), Computers = Guid.NewGuid();

        private static DirectoryDouble Directory()
        {
            var directory = new DirectoryDouble();
            directory.Objects.Add(new ActiveDirectoryContainer { Name = "Sales", DistinguishedName = "OU=Sales,OU=Corp,DC=corp,DC=test", ObjectGuid = Sales });
            directory.Objects.Add(new ActiveDirectoryContainer { Name = "Corp", DistinguishedName = "OU=Corp,DC=corp,DC=test", ObjectGuid = Corp });
            directory.Objects.Add(new ActiveDirectoryContainer { Name = "Computers", DistinguishedName = "CN=Computers,DC=corp,DC=test", ObjectGuid = Computers });
            directory.Objects.Add(new ActiveDirectoryDomain { NetBiosName = "CHILD", DnsRoot = "child.corp.test", NCName = "DC=child,DC=corp,DC=test" });
            directory.Objects.Add(new ActiveDirectoryDomain { NetBiosName = "CORP", DnsRoot = "corp.test", NCName = "DC=corp,DC=test" });
            for (var i = 1; i <= 4; i++)
            {
                directory.Objects.Add(new ActiveDirectoryComputer { Name = "PC" + i, DnsHostName = $"pc{i}.corp.test", DistinguishedName = $"CN=PC{i},OU=Sales,OU=Corp,DC=corp,DC=test", ObjectGuid = Guid.NewGuid() });
            }
            directory.Objects.Add(new ActiveDirectoryComputer { Name = "PC5", DistinguishedName = "CN=PC5,CN=Computers,DC=child,DC=corp,DC=test", ObjectGuid = Guid.NewGuid() });
            directory.Objects.Add(new ActiveDirectoryComputer { Name = "PC6", DistinguishedName = "CN=PC6,OU=Gone,DC=corp,DC=test", ObjectGuid = Guid.NewGuid() });
            return directory;
        }

        #endregion

        [Fact]
        public async Task OuTreeAndComputersCarryTheirParentOuAndDomain()
        {
            var service = new ActiveDirectoryService(Directory());

            var tree = await service.RetrieveOrganizationalUnits(CancellationToken.None);
            var computers = (await service.RetrieveComputers(CancellationToken.None)).ToDictionary(c => c.Name);

            Assert.Equal(new[] { "Corp", "Computers" }, tree.Select(o => o.Name));
            var sales = Assert.Single(tree[0].Children);
            Assert.Equal(Sales, sales.ObjectGuid);
            Assert.Equal(new[] { "Corp", "Sales" }, sales.FullPath);
            Assert.Equal(Sales, computers["PC1"].ParentObjectGuid);
            Assert.Equal("corp.test", computers["PC1"].Domain);
            Assert.Equal("child.corp.test", computers["PC5"].Domain);
            Assert.Equal(Guid.Empty, computers["PC6"].ParentObjectGuid);
            Assert.Equal("corp.test", await service.GetDomainName(CancellationToken.None));
        }

        [Fact]
        public async Task CollectMachinesHandsOnEveryComputerInChunks()
        {
            var directory = Directory();
            var service = new ActiveDirectoryService(directory);
            var machines = new List<ITargetMachine>();

            await service.CollectMachines(machines.Add, 2, CancellationToken.None);

            Assert.Equal(new[] { 2 }, directory.PageSizes);
            Assert.Equal(6, machines.Count);
            var pc1 = machines[0];
            Assert.Equal("PC1", pc1.HostName);
            Assert.Equal("pc1.corp.test", pc1.FQDN);
            Assert.Equal("corp.test", pc1.Domain);
            Assert.True(pc1.IsJoinedToDomain);
            Assert.Equal(new[] { "Sales", "Corp" }, pc1.OrganizationalUnits);
        }
    }
}
