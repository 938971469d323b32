using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using DrameRex.Migration.Data.Connectivity;
using DrameRex.Migration.Data.ZENLETIXPolicy;
using DrameRex.Migration.Data.ZENLETIXPolicy.Enums;
using DrameRex.Migration.Dto;
using EndpointAgentDeploymentTool.Properties;
using EndpointAgentDeploymentTool.Tests.NebulaCommunication;
using EndpointAgentDeploymentTool.UpgradeWizardPages.ViewModels;
using EndpointAgentDeploymentTool.ViewModels;
using Newtonsoft.Json;
using Xunit;

namespace EndpointAgentDeploymentTool.Tests.App
{
    /// <summary>
    /// J20 / J21 migration wizard. SQL Server cannot be had: the connection page runs with the real
    /// SqlCommunication against a closed port; the import runs with the old console's groups,
    /// clients and policies handed in through ICommunicateWithSql, and the console stand-in.
    /// </summary>
    public class MigrationTests : IClassFixture<StandIns>
    {
        #region Helpers

        private static readonly Guid Sales = Guid.NewGuid(), Emea = Guid.NewGuid(), Standard = Guid.NewGuid(), Strict = Guid.NewGuid();
        private readonly StandIns standIns;

        public MigrationTests(StandIns standIns)
        {
            this.standIns = standIns;
        }

        /// <summary>
        /// The old console: All endpoints { Sales { EMEA }, Ungrouped }, a client in each of
        /// Sales, EMEA and Ungrouped, two policies.
        /// </summary>
        private class OldConsole : ICommunicateWithSql
        {
            private readonly List<TBL_ClientGroup> groups = new List<TBL_ClientGroup>
            {
                new TBL_ClientGroup { ID = TBL_ClientGroup.AllClients, GroupName = "All endpoints" },
                new TBL_ClientGroup { ID = Sales, PID = TBL_ClientGroup.AllClients, GroupName = "Sales" },
                new TBL_ClientGroup { ID = Emea, PID = Sales, GroupName = "EMEA" },
                new TBL_ClientGroup { ID = TBL_ClientGroup.UngroupedClients, PID = TBL_ClientGroup.AllClients, GroupName = "Ungrouped" }
            };

            private readonly List<TBL_Client> clients = new List<TBL_Client>
            {
                new TBL_Client { HostName = "pc1", IPAddress = "10.0.0.1", GroupID = Sales, PolicyID = Standard },
                new TBL_Client { HostName = "pc2", IPAddress = "10.0.0.2", GroupID = Emea, PolicyID = Strict },
                new TBL_Client { HostName = "pc3", IPAddress = "10.0.0.3", GroupID = TBL_ClientGroup.UngroupedClients, PolicyID = Standard }
            };

            public string DataSource { get; set; }
            public string InitialCatalog { get; set; }
            public bool IntegratedSecurity { get; set; }
            public string SqlAuthenticationUserName { get; set; }
            public SecureString SqlAuthenticationPassword { get; set; }
            public NetworkCredential ImpersonationCredential { get; set; }
            public bool Lost { get; set; }
            public Task<bool> TestConnection(bool useDatabase) => Task.FromResult(true);
            public Task<string> GetCurrentUser() => Task.FromResult("sa");
            public Task<IEnumerable<string>> GetDatabases() => Task.FromResult<IEnumerable<string>>(new[] { "master", "scdb" });
            public Task<IEnumerable<TBL_ClientGroup>> GetClientGroups() => Task.FromResult<IEnumerable<TBL_ClientGroup>>(groups);
            public Task<IEnumerable<TBL_Client>> GetClients(TBL_ClientGroup group) => Task.FromResult(clients.Where(c => c.GroupID == group.ID));

            public Task<IEnumerable<TBL_Policy>> GetPolicies(IEnumerable<Guid> policyIds)
            {
                if (Lost)
                {
                    throw new InvalidOperationException("connection lost");
                }

                return Task.FromResult(policyIds.Select(id => new TBL_Policy { ID = id, Content = $"<ZENLETIXPolicy><Name>{(id == Standard ? "Standard" : "Strict")}</Name></ZENLETIXPolicy>" }));
            }
        }

        private static SelectObjectsToMigrateViewModel SelectPage(MigrationStatusWorker worker, string accountId, ImportHosts hosts)
        {
            return new SelectObjectsToMigrateViewModel(hosts, new OldConsole(), worker, SignedInUser.Of(accountId), hosts, hosts);
        }

        /// <summary>Removes the zip and the folder it was made from.</summary>
        private static void Clean(MigrationStatusWorker worker, string accountId)
        {
            File.Delete(worker.MigrationFile);
            Directory.Delete(Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(worker.MigrationFile).Substring(accountId.Length + 1)), true);
        }

        #endregion

        [Fact]
        public async Task SelectedGroupsMigrate_AndTheirMachinesAreProbedWithTheConsoleGroupId()
        {
            var hosts = new ImportHosts();
            var worker = new MigrationStatusWorker(await ImportHosts.SignIn(standIns), SignedInUser.Of("acc-1")) { StatusCheckInterval = 100 };
            var page = SelectPage(worker, "acc-1", hosts);
            await page.Load();
            var sales = page.Groups.Single(g => g.ID == Sales);
            sales.IsSelected = true;
            Assert.True((await page.Validate()).IsValid);

            await page.Save();
            var done = hosts.Modal("Operation completed successfully!");
            Clean(worker, "acc-1");
            Assert.Equal("Completed", worker.Status);
            Assert.Equal(new[] { "Standard", "Strict" }, worker.Policies.Select(p => p.Name).OrderBy(n => n));
            var salesId = worker.Groups.Single(g => g.FullPath == "Sales").NebulaId;
            var emeaId = worker.Groups.Single(g => g.FullPath == "Sales/EMEA").NebulaId;
            var console = (await (await ImportHosts.SignIn(standIns)).GetAllGroups()).ToList();
            Assert.Equal(salesId, console.Single(g => g.Id == emeaId).ParentId);
            done.OptionalAction.Command.Execute(null);
            Assert.Contains("last page", hosts.Calls);

            var finish = new FinishPageViewModel(worker, hosts, hosts, CancellationToken.None);
            await finish.Load();
            Assert.Equal(new[] { "Sales", "Sales/EMEA" }, finish.Groups.Select(g => g.FullPath));
            Assert.True(finish.OverridesNext);
            await finish.Save();
            var machines = await hosts.Probed;
            Assert.Equal(new[] { "pc1 10.0.0.1 " + salesId, "pc2 10.0.0.2 " + emeaId }, machines.Select(m => $"{m.HostName} {m.IPAddress} {m.GroupID}"));
            Assert.Contains("reset", hosts.Calls);
        }

        [Fact]
        public async Task NothingSelectedIsRefused_AndARefusedUploadEndsInError()
        {
            var hosts = new ImportHosts();
            var worker = new MigrationStatusWorker(await ImportHosts.SignIn(standIns), SignedInUser.Of("other-account")) { StatusCheckInterval = 100 };
            var page = SelectPage(worker, "other-account", hosts);
            await page.Load();
            Assert.Equal("Please select at least one group or set of endpoints", (await page.Validate()).ErrorMessage);

            page.Groups.Single(g => g.ID == Sales).IsSelected = true;
            await page.Save();
            var failed = hosts.Modal("Operation failed!");
            Clean(worker, "other-account");
            Assert.Equal("Error", worker.Status);
            failed.OptionalAction.Command.Execute(null);
            Assert.Contains("reset and home", hosts.Calls);
        }

        /// <summary>
        /// J21: the old console's SQL Server is lost while the selection is saved; the page says so
        /// and starts no import.
        /// </summary>
        [Fact]
        public async Task ASaveThatFailsIsShown()
        {
            var hosts = new ImportHosts();
            var oldConsole = new OldConsole();
            var page = new SelectObjectsToMigrateViewModel(hosts, oldConsole, new MigrationStatusWorker(null, SignedInUser.Of("acc-1")), SignedInUser.Of("acc-1"), hosts, hosts);
            await page.Load();
            page.Groups.Single(g => g.ID == Sales).IsSelected = true;
            oldConsole.Lost = true;
            var before = Directory.GetDirectories(Path.GetTempPath());

            await page.Save();

            foreach (var folder in Directory.GetDirectories(Path.GetTempPath()).Except(before).Where(f => File.Exists(Path.Combine(f, "groups.json"))))
            {
                Directory.Delete(folder, true);
            }
            Assert.Contains("Import: Unable to save the selected groups for import\n\nconnection lost", hosts.Calls);
            Assert.Empty(hosts.Modals);
        }

        /// <summary>
        /// J20: the wizard's first page goes through the real SqlCommunication; with no server at
        /// the address, Next shows the connection error and stays on the page.
        /// </summary>
        [Fact]
        public async Task ConnectPageNeedsSqlCredentials_AndReportsAServerThatCannotBeReached()
        {
            var hosts = new ImportHosts();
            var wizard = new UpgradeViewModel(null, hosts, CancellationToken.None, SignedInUser.Of("acc-1"), hosts, hosts, hosts, null);
            var connect = (ConnectToSqlViewModel)wizard.CurrentPageViewModel;
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            connect.SqlServerName = "127.0.0.1," + ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            connect.UseSqlServerAuthentication = true;
            Assert.Equal("scdb", connect.InitialCatalog);
            Assert.Contains("username is required", (await connect.Validate()).ErrorMessage);

            connect.SqlUsername = "sa";
            connect.SqlPassword = StandIns.Secure("pw");
            await ((AsyncCommand)wizard.Next).ExecuteAsync(null);
            Assert.Contains(hosts.Calls, c => c.StartsWith("Validation error: "));
            Assert.Same(connect, wizard.CurrentPageViewModel);
        }

        /// <summary>
        /// The wizard as the program builds it, on a start after a SQL-authentication migration
        /// (the user name is saved); Next on the finish page with endpoints probes them at their
        /// address and leaves the wizard on its first page.
        /// </summary>
        [Fact]
        public async Task WizardStartsWithASavedSqlUser_AndRestsOnItsFirstPageAfterTheProbe()
        {
            var hosts = new ImportHosts();
            UpgradeViewModel wizard;
            Settings.Default.ZENLETIXSqlUsername = "sa";
            try
            {
                wizard = new UpgradeViewModel(null, hosts, CancellationToken.None, SignedInUser.Of("acc-1"), hosts, hosts, hosts, null);
            }
            finally
            {
                Settings.Default.ZENLETIXSqlUsername = string.Empty;
            }
            var connect = (ConnectToSqlViewModel)wizard.CurrentPageViewModel;
            Assert.True(connect.UseSqlServerAuthentication);
            Assert.Equal(("scdb", "scdb"), (connect.Databases.Single(), connect.InitialCatalog));
            connect.UseWindowsAuthentication = true;
            connect.UseWindowsAuthentication = false;
            Assert.Equal(("scdb", "scdb"), (connect.Databases.Single(), connect.InitialCatalog));
            // The endpoints a migration hands the worker (its upload needs the old console's SQL Server).
            var worker = typeof(UpgradeViewModel).GetField("migrationStatusWorker", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(wizard);
            typeof(MigrationStatusWorker).GetField("clients", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(worker,
                new[] { new TBL_Client { HostName = "pc1", IPAddress = "127.0.0.1", Group = new TBL_ClientGroup { GroupName = "Sales", NebulaID = "g1" } } });

            wizard.DisplayLastPage();
            await ((AsyncCommand)wizard.Next).ExecuteAsync(null);

            Assert.Same(connect, wizard.CurrentPageViewModel);
            Assert.Equal(IPAddress.Loopback, (await hosts.Probed).Single().IPAddresses.Single());
        }

        [Theory]
        [InlineData("CORP\\sql", "CORP", "sql")]
        [InlineData("sql", "", "sql")]
        [InlineData("CORP\\sql\\x", null, null)]
        public void WindowsCredentialsNameSplitsIntoDomainAndUser(string input, string domain, string user)
        {
            var hosts = new ImportHosts();
            new ConnectToSqlViewModel(hosts, new OldConsole(), null).ParseCombinedUsernameString(input, out var parsedDomain, out var parsedUser);
            Assert.Equal(domain + "|" + user, parsedDomain + "|" + parsedUser);
            Assert.Equal(domain == null, hosts.Calls.Any(c => c.Contains("Invalid domain and username")));
        }

        /// <summary>
        /// A stored policy keeps its technique flags when loaded; a technique it lacks gets its defaults.
        /// </summary>
        [Fact]
        public void StoredTechniqueFlagsSurviveLoading()
        {
            var stored = new CYRETORTechniqueSettings(true);
            stored.Techniques.RemoveAll(t => t.Technique == CyretorTechnique.l3_javacmd);
            stored.Techniques.Single(t => t.Technique == CyretorTechnique.l0_dep).Browser = false;
            stored.Techniques.Single(t => t.Technique == CyretorTechnique.l3_dll).Other = true;

            var loaded = JsonConvert.DeserializeObject<CYRETORTechniqueSettings>(JsonConvert.SerializeObject(stored)).Techniques;

            Assert.Equal(new CYRETORTechniqueSettings(true).Techniques.Count, loaded.Count);
            Assert.False(loaded.Single(t => t.Technique == CyretorTechnique.l0_dep).Browser);
            Assert.True(loaded.Single(t => t.Technique == CyretorTechnique.l3_dll).Other);
            Assert.True(loaded.Single(t => t.Technique == CyretorTechnique.l3_javacmd).Other);
        }
    }
}
