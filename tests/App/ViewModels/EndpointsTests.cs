using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using DrameRex.Domain;
using EndpointAgentDeploymentTool.ViewModels;
using Xunit;

namespace EndpointAgentDeploymentTool.Tests.App.ViewModels
{
    /// <summary>
    /// J13, the Endpoints screen's machine list: duplicate merge, CSV export (also the command
    /// line's -results file) and the status and text filters.
    /// </summary>
    public class EndpointsTests
    {
        private readonly Ui ui = new Ui();

        /// <summary>
        /// MachinesViewModel's constructor builds a WPF CollectionViewSource, which Mono lacks: its
        /// list methods run on an instance made without the constructor, holding the list and the
        /// message box the constructor would set.
        /// </summary>
        private MachinesViewModel Grid()
        {
            var grid = (MachinesViewModel)FormatterServices.GetUninitializedObject(typeof(MachinesViewModel));
            typeof(MachinesViewModel).GetProperty(nameof(grid.Machines)).SetValue(grid, new ObservableCollection<EndpointMachineViewModel>());
            typeof(MachinesViewModel).GetField("messageBox", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(grid, ui);
            return grid;
        }

        private static TargetMachine Machine(string host, string address) => new TargetMachine(IPAddress.Parse(address)) { HostName = host };

        [Fact]
        public void J13_DuplicatesAreMergedAndTheListIsExportedAsCsv()
        {
            var grid = Grid();
            var web = Machine("web01", "127.0.0.1");
            web.KnownToBeOnline = true;
            web.IsEndpointAgentDeployed = true;
            var db = Machine("db \"main\"", "127.0.0.3");
            db.KnownToBeOnline = false;
            grid.AddMachine(web);
            grid.AddMachine(Machine("WEB01", "127.0.0.2"));
            grid.AddMachine(db);

            grid.RemoveDuplicates();

            Assert.Equal("Merged 1 duplicate machines.", ui.Alerts.Single());
            Assert.Equal(new[] { web, db }, grid.Machines.Select(m => m.Machine));
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.2" }, web.IPAddresses.Select(a => a.ToString()));

            grid.Machines[0].Deployments.Add(new TargetMachineViewModel(ui) { Machine = web, IsComplete = true, DeploymentMessage = "Successfully performed Install" });
            var file = Path.GetTempFileName();
            Assert.True(grid.Export(file));
            Assert.False(grid.Export(string.Empty));

            Assert.Equal(new[]
            {
                "Host Name, IP address, Status, Installed,\"Full Message\"",
                "\"web01\",\"127.0.0.1\",\"Online\",\"Installed\",\"Complete:Successfully performed Install\"",
                "\"db \"\"main\"\"\",\"127.0.0.3\",\"Offline\",\"Unknown\""
            }, File.ReadAllLines(file));
            File.Delete(file);
        }

        [Theory]
        [InlineData(EndpointStatus.All, "", "online,offline,probing,queued,cancelled")]
        [InlineData(EndpointStatus.Online, "", "online")]
        [InlineData(EndpointStatus.Offline, "", "offline")]
        [InlineData(EndpointStatus.Probing, "", "probing")]
        [InlineData(EndpointStatus.QueuedForProbing, "", "queued")]
        [InlineData(EndpointStatus.Cancelled, "", "cancelled")]
        [InlineData(EndpointStatus.All, "LINE", "online,offline")]
        [InlineData(EndpointStatus.All, "127.0.0.4", "queued")]
        [InlineData(EndpointStatus.Online, "off", "")]
        public void J13_StatusAndTextFiltersKeepTheMatchingMachines(EndpointStatus status, string text, string kept)
        {
            var rows = new[] { "online", "offline", "probing", "queued", "cancelled" }
                .Select((host, i) => new EndpointMachineViewModel { Machine = Machine(host, "127.0.0." + (i + 1)) })
                .ToList();
            rows[0].Machine.KnownToBeOnline = true;
            rows[1].Machine.KnownToBeOnline = false;
            rows[2].Machine.IsProbing = true;
            rows[4].IsCancelled = true;
            var statusFilter = new EndpointStatusFilterViewModel();
            statusFilter.SelectedFilter = statusFilter.Options.Single(o => o.Value == status);
            var textFilter = new TextSearchViewModel { FilterText = text };

            var shown = rows.Where(r => textFilter.Filter(r) && statusFilter.Filter(r)).Select(r => r.Machine.HostName);

            Assert.Equal(kept, string.Join(",", shown));
        }
    }
}
