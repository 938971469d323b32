using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using ADScan.Domain;
using ADScan.Domain.Interfaces;
using DrameRex.Business.Services;
using DrameRex.Domain;
using EndpointAgentDeploymentTool.Tests.NebulaCommunication;
using EndpointAgentDeploymentTool.ViewModels;
using NebulaCommunication.Auth;
using Newtonsoft.Json.Linq;
using Xunit;
using Nebula = DrameRex.Business.NebulaCommunication.NebulaCommunication;

namespace EndpointAgentDeploymentTool.Tests.App
{
    /// <summary>
    /// J19 AD import from ActiveDirectoryViewModel: the real ActiveDirectoryService over a scanner
    /// double (LDAP cannot run under Mono) and the program's console client against the stand-in.
    /// The view model runs as far as it loads here; the credentials dialog (a WPF window) is left
    /// out and the credentials it returns are set on the action panel.
    /// </summary>
    public class ADImportTests : IClassFixture<StandIns>
    {
        #region Helpers

        private static readonly Guid Corp = Guid.NewGuid(), Sales = Guid.NewGuid(), Emea = Guid.NewGuid(), Devices = Guid.NewGuid(), Finance = Guid.NewGuid();
        private static readonly Guid Pc1 = Guid.NewGuid(), Pc2 = Guid.NewGuid();
        private readonly StandIns standIns;

        public ADImportTests(StandIns standIns)
        {
            this.standIns = standIns;
        }

        /// <summary>
        /// Corp { Sales { EMEA } }, Devices, Finance with a computer in Sales, EMEA and Devices;
        /// credentials other than the current user's need the password "right" (LDAP code 49).
        /// The password "slow" holds the calling thread until the search is cancelled, and the
        /// search fails a moment later.
        /// </summary>
        private class Directory : IActiveDirectoryScanner
        {
            public readonly ManualResetEventSlim Waiting = new ManualResetEventSlim();

            private readonly List<IActiveDirectoryObject> objects = new List<IActiveDirectoryObject>
            {
                new ActiveDirectoryDomain { NetBiosName = "CORP", DnsRoot = "corp.test", NCName = "DC=corp,DC=test" },
                new ActiveDirectoryContainer { Name = "Corp", DistinguishedName = "OU=Corp,DC=corp,DC=test", ObjectGuid = Corp },
                new ActiveDirectoryContainer { Name = "Sales", DistinguishedName = "OU=Sales,OU=Corp,DC=corp,DC=test", ObjectGuid = Sales },
                new ActiveDirectoryContainer { Name = "EMEA", DistinguishedName = "OU=EMEA,OU=Sales,OU=Corp,DC=corp,DC=test", ObjectGuid = Emea },
                new ActiveDirectoryContainer { Name = "Devices", DistinguishedName = "OU=Devices,DC=corp,DC=test", ObjectGuid = Devices },
                new ActiveDirectoryContainer { Name = "Finance", DistinguishedName = "OU=Finance,DC=corp,DC=test", ObjectGuid = Finance },
                new ActiveDirectoryComputer { Name = "PC1", DistinguishedName = "CN=PC1,OU=Sales,OU=Corp,DC=corp,DC=test", ObjectGuid = Pc1 },
                new ActiveDirectoryComputer { Name = "PC2", DistinguishedName = "CN=PC2,OU=EMEA,OU=Sales,OU=Corp,DC=corp,DC=test", ObjectGuid = Pc2 },
                new ActiveDirectoryComputer { Name = "PC3", DistinguishedName = "CN=PC3,OU=Devices,DC=corp,DC=test", ObjectGuid = Guid.NewGuid() }
            };

            public Task BeginGetObjectsInForestAsync<T>(CancellationToken token, Action<IList<T>> callback, int pageSize, NetworkCredential credentials = null)
                where T : IActiveDirectoryObject, new()
            {
                if (credentials?.Password == "slow")
                {
                    Waiting.Set();
                    token.WaitHandle.WaitOne();
                    return Task.Delay(50).ContinueWith(t => token.ThrowIfCancellationRequested());
                }

                if (credentials != null && credentials.Password != "right")
                {
                    throw new LdapException(49, "The supplied credential is invalid.");
                }

                callback(objects.OfType<T>().ToList());
                return Task.CompletedTask;
            }

            public IList<T> GetObjectsInForest<T>(int pageSize, NetworkCredential credentials = null)
                where T : IActiveDirectoryObject, new() => throw new NotSupportedException();
        }

        private static ActiveDirectoryViewModel Screen(INebulaCommunication nebula, ImportHosts hosts, Directory directory = null, UiThread ui = null)
        {
            return new ActiveDirectoryViewModel(new ActiveDirectoryService(directory ?? new Directory()), ui ?? new UiThread(), hosts, null, nebula, hosts, hosts, hosts, CancellationToken.None) { IsActiveView = true };
        }

        private async Task<ActiveDirectoryViewModel> Loaded(ImportHosts hosts)
        {
            var screen = Screen(await ImportHosts.SignIn(standIns), hosts);
            screen.Initialize();
            await ImportHosts.Until(() => screen.IsReady);
            return screen;
        }

        private static OrganizationalUnit Ou(ActiveDirectoryViewModel screen, Guid id)
        {
            return screen.OUs.Concat(screen.OUs.SelectMany(o => o.Children)).Concat(screen.OUs.SelectMany(o => o.Children).SelectMany(o => o.Children)).Single(o => o.ObjectGuid == id);
        }

        private static void Click(ADActionPanelViewModel panel, string text)
        {
            var item = panel.MenuItems.Concat(new[] { panel.CancelPreviewCommand }).Single(m => m.Text == text);
            Assert.True(item.IsVisible && item.IsEnabled, text);
            item.Command.Execute(item.Parameter);
        }

        #endregion

        [Fact]
        public async Task ApplyCreatesTheGroups_UploadsTheMapping_AndDeployHandsOnTheGroupId()
        {
            var hosts = new ImportHosts();
            var screen = await Loaded(hosts);
            Assert.Equal("corp.test", screen.DomainName);
            Ou(screen, Sales).IsSelected = true;
            Ou(screen, Emea).IsSelected = true;

            Click(screen.ADActionPanelViewModel, "Preview");
            Assert.Equal("Sales/EMEA", screen.NebulaGroups[0].Name + "/" + screen.NebulaGroups[0].Children.Single().Name);
            Click(screen.ADActionPanelViewModel, "Apply");
            var done = hosts.Modal("SUCCESSFUL IMPORT");

            var nebula = await ImportHosts.SignIn(standIns);
            var groups = (await nebula.GetAllGroups()).ToList();
            var sales = groups.Single(g => g.OuObjectId == Sales.ToString());
            var emea = groups.Single(g => g.OuObjectId == Emea.ToString());
            Assert.Equal(sales.Id, emea.ParentId);
            Assert.Equal(sales.Id, Ou(screen, Sales).NebulaGroup.Id);
            var store = new AuthTokenStore(false);
            store.SetTokens(await standIns.SignIn());
            var mapping = await (await standIns.Factory(store).BuildAuthenticatedClient().GetAsync("api/v1/account/ad/machines", CancellationToken.None)).Content.ReadAsStringAsync();
            Assert.Contains(JArray.Parse(mapping), m => (string)m["machine_object_id"] == Pc2.ToString() && (string)m["ou_object_id"] == Emea.ToString());

            done.OptionalAction.Command.Execute(null);
            var machines = await hosts.Probed;
            Assert.Equal(new[] { "PC1 " + sales.Id, "PC2 " + emea.Id }, machines.Select(m => m.HostName + " " + m.GroupID).OrderBy(m => m));
        }

        [Fact]
        public async Task PreviewLinksSameNameGroups_FlagsConflicts_CancelRestores_ApplySendsTheLink()
        {
            var nebula = await ImportHosts.SignIn(standIns);
            var finance = await nebula.CreateGroup("Finance", null, null, null);
            await nebula.CreateGroup("Devices", null, null, Guid.NewGuid().ToString());
            var hosts = new ImportHosts();
            var screen = await Loaded(hosts);
            var panel = screen.ADActionPanelViewModel;
            Ou(screen, Devices).IsSelected = true;
            Ou(screen, Finance).IsSelected = true;

            Click(panel, "Preview");
            Assert.Equal(Finance.ToString(), screen.NebulaGroups.Single(g => g.Id == finance.Id).OuObjectId);
            Assert.Equal(2, screen.NebulaGroups.Count(g => g.Name == "Devices" && g.IsSiblingConflict));
            Assert.False(panel.CanApply);
            Click(panel, "Cancel");
            Assert.False(panel.IsPreviewing);
            Assert.Single(screen.NebulaGroups, g => g.Name == "Devices");
            Assert.True(string.IsNullOrEmpty(screen.NebulaGroups.Single(g => g.Id == finance.Id).OuObjectId));

            Ou(screen, Devices).IsSelected = false;
            Click(panel, "Preview");
            Assert.True(panel.CanApply);
            Click(panel, "Apply");
            hosts.Modal("SUCCESSFUL IMPORT");
            Assert.Equal(Finance.ToString(), (await nebula.GetGroup(finance.Id)).OuObjectId);
        }

        [Theory]
        [InlineData("wrong", true, "Error with active directory access")]
        [InlineData("right", false, "Error Communicating with Draberia Nebula platform")]
        public async Task LoadErrorsAreShown_AndRetryLoadsAgain(string password, bool signedIn, string header)
        {
            var nebula = new Nebula(CancellationToken.None);
            if (signedIn)
            {
                await ImportHosts.SignIn(standIns, nebula);
            }

            var screen = Screen(nebula, new ImportHosts());
            var credentials = new NetworkCredViewModel { Username = "CORP\\admin", Password = StandIns.Secure(password) };
            screen.ADActionPanelViewModel.Creds = credentials;
            await ImportHosts.Until(() => screen.IsInitializationError);
            Assert.Equal(header, screen.ErrorHeader);
            Assert.False(screen.IsReady);

            credentials.Password = StandIns.Secure("right");
            await ImportHosts.SignIn(standIns, nebula);
            Click(screen.ADActionPanelViewModel, "Retry");
            await ImportHosts.Until(() => screen.IsReady);
            Assert.Equal(new[] { "Corp", "Devices", "Finance" }, screen.OUs.Select(o => o.Name));
            Assert.False(screen.ADActionPanelViewModel.MenuItems.Single(m => m.Text == "Retry").IsVisible);
        }

        [Fact]
        public async Task InitializeDuringALoadDropsThatLoad_NoErrorNoDuplicateGroups()
        {
            var directory = new Directory();
            var ui = new UiThread();
            var screen = Screen(await ImportHosts.SignIn(standIns), new ImportHosts(), directory, ui);
            screen.ADActionPanelViewModel.Creds = new NetworkCredViewModel { Username = "CORP\\admin", Password = StandIns.Secure("slow") };
            directory.Waiting.Wait();

            // The user changes the credentials while the first load still waits for the directory.
            screen.ADActionPanelViewModel.Creds = new NetworkCredViewModel { Username = "CORP\\admin", Password = StandIns.Secure("right") };
            await ImportHosts.Until(() => !ui.Errors.IsEmpty);
            await ImportHosts.Until(() => screen.IsReady);
            Assert.Equal(new[] { "Corp", "Devices", "Finance" }, screen.OUs.Select(o => o.Name));
            Assert.Equal(screen.NebulaGroups.Count, screen.NebulaGroups.Select(g => g.Id).Distinct().Count());
        }

        [Fact]
        public async Task OuSearchStepsThroughMatchesDepthFirstAndWraps()
        {
            var screen = await Loaded(new ImportHosts());
            var search = screen.ADSearchViewModel;

            search.SearchOU = "e";
            Assert.Equal(string.Empty, search.SearchIndexCounter);
            search.SearchOU = "es";
            await ImportHosts.Until(() => search.SearchIndexCounter == "1/2");
            Assert.Same(Ou(screen, Sales), search.CurrentSearchItem);
            Assert.True(Ou(screen, Sales).IsExpanded);
            screen.ExecuteNextSearch();
            await ImportHosts.Until(() => search.SearchIndexCounter == "2/2");
            Assert.Same(Ou(screen, Devices), search.CurrentSearchItem);
            screen.ExecuteNextSearch();
            await ImportHosts.Until(() => search.SearchIndexCounter == "1/2");
            screen.ExecutePrevSearch();
            await ImportHosts.Until(() => search.SearchIndexCounter == "2/2");
            search.SearchOU = "zz";
            await ImportHosts.Until(() => search.SearchIndexCounter == "0/0");
            Assert.False(search.SearchNextCommand.CanExecute(null));
        }

        [Fact]
        public async Task OuSearchTextShortenedWhileAStepRunsLeavesNoMatchSelected()
        {
            var screen = await Loaded(new ImportHosts());
            var search = screen.ADSearchViewModel;
            var sales = Ou(screen, Sales);
            var stepping = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            var selected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The step for "es" pauses after expanding Sales, before it makes Sales the current match.
            sales.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(OrganizationalUnit.IsExpanded)) { stepping.Set(); release.Wait(); }
            };
            search.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(search.CurrentSearchItem) && search.CurrentSearchItem == sales) selected.TrySetResult(true);
            };

            search.SearchOU = "es";
            stepping.Wait();
            var deleting = Task.Run(() => search.SearchOU = "e");
            await Task.WhenAny(deleting, Task.Delay(500));
            release.Set();
            await selected.Task;
            await deleting;

            Assert.Null(search.CurrentSearchItem);
            Assert.False(sales.IsSearchSelection);
        }
    }
}
