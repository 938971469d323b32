using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DrameRex.Business;
using DrameRex.Business.Detectors;
using DrameRex.Business.LocalMachineDeployment;
using DrameRex.Business.Services;
using DrameRex.Domain;
using EndpointAgentDeploymentTool.Tests.Business;
using EndpointAgentDeploymentTool.Tests.NebulaCommunication;
using EndpointAgentDeploymentTool.ViewModels;
using Xunit;
using Console = DrameRex.Business.NebulaCommunication.NebulaCommunication;

namespace EndpointAgentDeploymentTool.Tests.App.ViewModels
{
    /// <summary>
    /// J15-J17 from the Tasks screen's view model: MachineTasksViewModel.Deploy / Uninstall ->
    /// RemoteTaskViewModel -> DeployTechniqueManager, after a sign-in through LoginViewModel against
    /// the console stand-in. This machine is installed with the local technique, the Mac stand-in
    /// (stubs/MacHost) over SSH behind the licence check; a Mac target that never answers holds its
    /// batch. (EndpointsViewModel's Install / Uninstall commands open the WPF Credentials dialog
    /// first, so they start here.) J24: the About screen opened once the installers are there.
    /// </summary>
    [Collection("MacHost")]
    public class DeployTests : IClassFixture<StandIns>, IDisposable
    {
        private readonly StandIns standIns;
        private readonly string record;
        private readonly Ui ui = new Ui();
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private readonly LoginViewModel login;
        private readonly MachineTasksViewModel tasks;
        private readonly DeployTechniqueManager manager;
        private readonly Versions versions = new Versions();
        private readonly NetworkCredViewModel credentials = new NetworkCredViewModel { Username = "eatest", Password = StandIns.Secure("EaTest-Pass1") };

        public DeployTests(StandIns standIns)
        {
            this.standIns = standIns;
            // A folder that outlives this class: other tests' managers may still write to it.
            DrameRex.Business.Common.RemotePushInstallDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "EndpointAgentDeploymentTool.Tests.push")).FullName;
            // The console serves a bootstrapper that records its arguments.
            record = Path.Combine(standIns.Folder, "setup-args.txt");
            File.Delete(record);
            File.WriteAllText(Path.Combine(standIns.Folder, "inst", "win_full.exe"), $"#!/bin/sh\necho \"$@\" >> '{record}'\n");
            File.WriteAllText(Path.Combine(standIns.Folder, "inst", "mac_os.pkg"), "package");
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData\\Local\\Temp"));

            var console = new Console(cancel.Token);
            login = new LoginViewModel(ui, console, new OneViewService(cancel.Token, console), cancel.Token) { ApplicationHost = ui, NebulaUri = standIns.Console.ToString(), IsOneViewSignIn = false };
            manager = new DeployTechniqueManager(console, versions, ui, cancel.Token);
            tasks = new MachineTasksViewModel(login, ui, manager, ui, cancel.Token);
        }

        public void Dispose() => cancel.Cancel();

        /// <summary>No installer kept from an earlier run: the installers are fetched at each sign-in.</summary>
        private sealed class Versions : IDnDSettings
        {
            public string MacInstallerVersion { get; set; }
            public string MsiInstallerVersion { get; set; }
            public string MsiInstallerXPVersion { get; set; }
            public string LastAccountId { get; set; }
        }

        /// <summary>Signs in; the Tasks view model tells its hosts when the installers are there.</summary>
        private async Task SignIn()
        {
            Task signIn = null;
            login.User = StandIns.Admin;
            login.Password = StandIns.Secure("pw");
            await Ui.Raised(tasks, nameof(tasks.IsReady), () => signIn = ((AsyncCommand)login.LoginCommand).ExecuteAsync(null));
            await signIn;
            Assert.True(tasks.IsReady);
            Process.Start("chmod", $"+x \"{Path.Combine(DrameRex.Business.Common.RemotePushInstallDirectory, GlobalStrings.BootStrapperFull)}\"").WaitForExit();
        }

        private static EndpointMachineViewModel Mac(int port) => new EndpointMachineViewModel
        {
            Machine = new TargetMachine((IPAddress)null) { IPAddress = "127.0.0.1:" + port, OS = "macOS" }
        };

        [Fact]
        public async Task J15_J16_DeployAndUninstallReportEachMachine()
        {
            var batchesDone = 0;
            tasks.AllBatchesCompleted += (s, e) => batchesDone++;
            var here = new EndpointMachineViewModel { Machine = new TargetMachine(IPAddress.Loopback) { GroupID = "g0" }, IsSelected = true };
            var mac = Mac(2222);
            var account = new NetworkCredential(credentials.Username, "EaTest-Pass1");
            await SignIn();

            using (new LicensedSsh())
            {
                await tasks.Deploy(credentials, new[] { here, mac });

                Assert.Equal(new[] { "Complete", "Complete" }, tasks.FilteredEndpoints.Select(t => t.DeploymentStatus));
                Assert.Equal("Successfully performed Install", Assert.Single(here.Deployments).DeploymentMessage);
                Assert.True(new MacDetector().Detect(IPAddress.Loopback, account));
                Assert.Equal((2, 0, 0, 0, false), (tasks.SuccessCount, tasks.FailCount, tasks.QueuedCount, tasks.RunningCount, here.IsSelected));
                Assert.True(batchesDone > 0);

                await tasks.Uninstall(credentials, new[] { here, mac });

                Assert.Equal("Successfully performed Uninstall", mac.Deployments.Last().DeploymentMessage);
                Assert.Equal("UnInstall", here.Deployments.Last().CurrentAction);
                Assert.False(new MacDetector().Detect(IPAddress.Loopback, account));
            }

            Assert.Equal(new[] { "NEBULA_SIRIUS_CHANNEL=release GROUP=g0 /quiet", "-uninstall /q" }, File.ReadAllLines(record));
            Assert.Equal(new[] { "4.1.2", "4.1.2", "acc-1" }, new[] { versions.MsiInstallerVersion, versions.MacInstallerVersion, versions.LastAccountId });
            foreach (var script in new[] { GlobalStrings.InstallBatchFile, GlobalStrings.UninstallBatchFile, GlobalStrings.MacInstalShell })
            {
                Assert.True(File.Exists(Path.Combine(DrameRex.Business.Common.RemotePushInstallDirectory, script)), script);
            }
        }

        [Fact]
        public async Task J17_MachinesQueuedBehindARunningBatchCanBeCancelled()
        {
            await SignIn();
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            Task first, second;
            using (new LicensedSsh())
            {
                first = tasks.Deploy(credentials, new[] { Mac(((IPEndPoint)silent.LocalEndpoint).Port) });
                using (await silent.AcceptTcpClientAsync())
                {
                    // The first batch waits for the Mac's SSH greeting; the next one stays queued.
                    second = tasks.Deploy(credentials, new[] { new EndpointMachineViewModel { Machine = new TargetMachine(IPAddress.Loopback) } });
                    Assert.Equal((1, 1, true), (tasks.RunningCount, tasks.QueuedCount, tasks.HasUnfinished));
                    var queued = tasks.FilteredEndpoints.Last();
                    queued.IsSelected = true;

                    tasks.CancelMachines.Execute(null);

                    Assert.Equal(("Canceled", 1, 0), (queued.DeploymentStatus, tasks.CancelCount, tasks.QueuedCount));
                    // A machine already installing is not cancelled.
                    var running = tasks.FilteredEndpoints.First();
                    running.CancelDeployment();
                    Assert.Equal((true, 1), (running.IsInstalling, tasks.CancelCount));
                    silent.Stop();
                }
            }

            await first;
            await second;
            Assert.False(tasks.HasUnfinished);
            Assert.Equal(new[] { "Failed", "Canceled" }, tasks.FilteredEndpoints.Select(t => t.DeploymentStatus));
            Assert.False(File.Exists(record));
        }

        [Fact]
        public async Task J15_ABatchStoppedByTheApplicationEndsCancelled()
        {
            await SignIn();
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            using (new LicensedSsh())
            {
                var batch = tasks.Deploy(credentials, new[] { Mac(((IPEndPoint)silent.LocalEndpoint).Port) });
                using (await silent.AcceptTcpClientAsync())
                {
                    // The program closes while the batch waits for the Mac.
                    cancel.Cancel();
                    silent.Stop();
                }

                await Assert.ThrowsAsync<TaskCanceledException>(() => batch);
            }
        }

        [Fact]
        public async Task J24_AboutOpenedAfterTheInstallersArrivedShowsTheirVersion()
        {
            await SignIn();
            // Where the program's DnDSettings keeps the version the manager fetched.
            Properties.Settings.Default.MsiInstallerVersion = versions.MsiInstallerVersion;

            Assert.Equal("4.1.2", new AboutViewModel(manager).WinInstallerVersion);
        }
    }
}
