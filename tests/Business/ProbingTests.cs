using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using DrameRex.Business;
using DrameRex.Business.Detectors;
using DrameRex.Business.Probing;
using DrameRex.Business.Sources;
using DrameRex.Business.UserLogin;
using DrameRex.Business.Wrappers;
using DrameRex.Domain;
using EndpointAgentDeploymentTool.Tests.NebulaCommunication;
using Xunit;
using NebulaClient = DrameRex.Business.NebulaCommunication.NebulaCommunication;

namespace EndpointAgentDeploymentTool.Tests.Business
{
    /// <summary>
    /// J10 probing through ProbingTechniqueManager as the view model joins it (console data from the
    /// stand-in), and J14 agent detection on a target that has no Windows host.
    /// </summary>
    [Collection(nameof(StandIns))]
    public class ProbingTests
    {
        private readonly StandIns standIns;

        public ProbingTests(StandIns standIns)
        {
            this.standIns = standIns;
        }

        [Fact]
        public async Task J10_BeginProbing_FindsThisMachineOnline_WithTheConsoleData()
        {
            var console = new NebulaClient(CancellationToken.None);
            var manager = new ProbingTechniqueManager(new int[0], console, CancellationToken.None);
            await console.Login(new NebulaInformation { Uri = standIns.Console.ToString(), Username = StandIns.Admin, Password = StandIns.Secure("pw") }, null);
            await console.GetAccountInformation();
            // Sign-in starts the data probe's read of the console; this later read ends after it.
            await console.GetAllMachines();
            var found = new List<ITargetMachine>();

            await manager.BeginProbing(new SingleMachineSource(IPAddress.Loopback), found.Add);
            // The probe's task ends once the source has handed on its machines.
            Assert.Single(found);
            for (var i = 0; i < 300 && (manager.IsProbing || found[0].IsProbing || found[0].KnownToBeOnline == null); i++)
            {
                await Task.Delay(100);
            }

            var machine = Assert.Single(found);
            Assert.False(manager.IsProbing);
            Assert.Equal((true, true, "Debian", "example.com"), (machine.KnownToBeOnline, machine.IsEndpointAgentDeployed, machine.OS, machine.Domain));
            Assert.Equal(Dns.GetHostEntry(IPAddress.Loopback).HostName, machine.FQDN);
            Assert.Contains(IPAddress.IPv6Loopback, machine.IPAddresses);
        }

        [Fact]
        public async Task J10_ConsoleDataProbe_MatchesAMachineTheConsoleKnowsWithoutNetworkCards()
        {
            var console = new NebulaClient(CancellationToken.None);
            // A manager built on a token already cancelled starts as well.
            Assert.False(new ProbingTechniqueManager(new int[0], console, new CancellationToken(true)).IsProbing);
            var probe = new NebulaDataProbe(console, CancellationToken.None);
            await console.Login(new NebulaInformation { Uri = standIns.Console.ToString(), Username = StandIns.Admin, Password = StandIns.Secure("pw") }, null);
            await console.GetAccountInformation();
            await probe.RefreshDataFromNebula();
            var machine = new TargetMachine("nonics", null, null);

            Assert.True(await probe.Probe(machine, CancellationToken.None));
            Assert.Equal("NoNics", machine.OS);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task J10_TcpProbe_WhereNoPortAccepts_AnswersOffline_AlsoWhenCancelled(bool cancelled)
        {
            // Nothing listens on 127.0.0.2.
            var machine = new TargetMachine(IPAddress.Parse("127.0.0.2"));

            Assert.False(await new TcpMachineProbingTechnique().Probe(machine, new CancellationToken(cancelled)));
            Assert.Null(machine.KnownToBeOnline);
        }

        [Theory]
        [InlineData("scm", null)]
        [InlineData("registry", null)]
        [InlineData("adminshare", false)]
        public void J14_WindowsDetectors_WithoutAWindowsHost_AnswerUnknownOrNotFound(string kind, bool? expected)
        {
            var detectors = new Dictionary<string, IDetector>
            {
                ["scm"] = new ServiceControllerDetector(new[] { GlobalStrings.ServiceName }, new ServiceControllerWrapper(), new UserLoginFactory()),
                ["registry"] = new RemoteRegistryDetector(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + GlobalStrings.ProductUninstallID),
                ["adminshare"] = new DirectoryDetector(new List<string> { @"C:\Program Files" }, GlobalStrings.InstalledProductName)
            };

            Assert.Equal(expected, detectors[kind].Detect(IPAddress.Loopback, null));
        }
    }
}
