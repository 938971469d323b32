using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DrameRex.Business;
using DrameRex.Business.Detectors;
using DrameRex.Business.Entities;
using DrameRex.Business.LocalMachineDeployment;
using DrameRex.Domain;
using EndpointAgentDeploymentTool.Tests.NebulaCommunication;
using Xunit;
using NebulaClient = DrameRex.Business.NebulaCommunication.NebulaCommunication;

namespace EndpointAgentDeploymentTool.Tests.Business
{
    /// <summary>
    /// J15 install / J16 uninstall through DeployTechniqueManager: installers fetched from the
    /// console stand-in after sign-in, the local technique on this machine, the SSH technique on the
    /// Mac stand-in (stubs/MacHost), and the results when a deployment cannot run.
    /// </summary>
    [Collection("MacHost")]
    public class DeploymentTests : IClassFixture<StandIns>
    {
        #region Helpers

        private readonly StandIns standIns;
        private readonly string record;

        public DeploymentTests(StandIns standIns)
        {
            this.standIns = standIns;
            DrameRex.Business.Common.RemotePushInstallDirectory = Path.Combine(standIns.Folder, "push");
            // The console serves a bootstrapper that records its arguments, and a Mac package.
            record = Path.Combine(standIns.Folder, "setup-args.txt");
            File.WriteAllText(Path.Combine(standIns.Folder, "inst", "win_full.exe"), $"#!/bin/sh\necho \"$@\" >> '{record}'\n");
            File.WriteAllText(Path.Combine(standIns.Folder, "inst", "mac_os.pkg"), "package");
        }

        private class Settings : IDnDSettings
        {
            public string MacInstallerVersion { get; set; }
            public string MsiInstallerVersion { get; set; }
            public string MsiInstallerXPVersion { get; set; }
            public string LastAccountId { get; set; }
        }

        private class MessageBox : IMessageBox
        {
            public string Shown { get; private set; }
            public void Alert(string message, string caption) => Shown = message;
            public bool OKCancel(string message, string caption) => true;
            public bool YesNo(string message, string caption) => true;
            public void OwnerlessAlert(string message, string caption) => Alert(message, caption);
        }

        /// <summary>Signs in to the console stand-in and waits until the manager has the installers.</summary>
        private async Task<DeployTechniqueManager> SignedIn(Settings settings)
        {
            var console = new NebulaClient(CancellationToken.None);
            var messageBox = new MessageBox();
            var manager = new DeployTechniqueManager(console, settings, messageBox, CancellationToken.None);
            var ready = new TaskCompletionSource<bool>();
            manager.PropertyChanged += (s, e) => { if (manager.IsReady) ready.TrySetResult(true); };
            await console.Login(new NebulaInformation { Uri = standIns.Console.ToString(), Username = StandIns.Admin, Password = StandIns.Secure("pw") }, null);
            await console.GetAccountInformation();
            Assert.True(ready.Task == await Task.WhenAny(ready.Task, Task.Delay(30000)), messageBox.Shown);
            return manager;
        }

        #endregion

        [Fact]
        public async Task J15_J16_InstallsAndRemovesOnThisMachine()
        {
            var settings = new Settings();
            var manager = await SignedIn(settings);
            // Linux: the downloaded bootstrapper must be executable, and the technique reads the
            // Windows temp folder layout under the profile.
            Process.Start("chmod", $"+x \"{Path.Combine(DrameRex.Business.Common.RemotePushInstallDirectory, GlobalStrings.BootStrapperFull)}\"").WaitForExit();
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData\\Local\\Temp"));
            var target = new TargetMachine(IPAddress.Loopback) { SiriusChannel = "release", GroupID = "g0" };

            var install = await manager.TryDeployToTarget(target, CancellationToken.None);
            var uninstall = await manager.TryUninstallFromTarget(target, CancellationToken.None);

            Assert.True(install.IsSuccess, install.ErrorMessage);
            Assert.True(uninstall.IsSuccess, uninstall.ErrorMessage);
            Assert.Equal(new[] { "NEBULA_SIRIUS_CHANNEL=release GROUP=g0 /quiet", "-uninstall /q" }, File.ReadAllLines(record));
            Assert.Equal(new[] { "4.1.2", "4.1.2", "acc-1" }, new[] { settings.MsiInstallerVersion, settings.MacInstallerVersion, settings.LastAccountId });
            foreach (var script in new[] { GlobalStrings.InstallBatchFile, GlobalStrings.UninstallBatchFile, GlobalStrings.MacInstalShell })
            {
                Assert.True(File.Exists(Path.Combine(DrameRex.Business.Common.RemotePushInstallDirectory, script)), script);
            }
        }

        [Fact]
        public async Task J15_J16_InstallsAndRemovesOnTheMacOverSsh()
        {
            var manager = await SignedIn(new Settings());
            var credentials = new NetworkCredential("eatest", "EaTest-Pass1");
            var mac = new TargetMachine((IPAddress)null)
            {
                IPAddress = "127.0.0.1:2222", OS = "macOS", SiriusChannel = "release",
                NebulaUri = standIns.Console.ToString(), AccountToken = "acct-token", RemoteAdminCredentials = credentials
            };

            var install = await manager.TryDeployToTarget(mac, CancellationToken.None);
            var detectedAfterInstall = new MacDetector().Detect(IPAddress.Loopback, credentials);
            var uninstall = await manager.TryUninstallFromTarget(mac, CancellationToken.None);

            Assert.True(install.IsSuccess, install.ErrorMessage + install.Output);
            Assert.True(detectedAfterInstall);
            Assert.True(uninstall.IsSuccess, uninstall.ErrorMessage + uninstall.Output);
            Assert.False(new MacDetector().Detect(IPAddress.Loopback, credentials));
        }

        [Fact]
        public async Task ProcessWait_CompletesForAProcessThatHasAlreadyEnded()
        {
            using (var process = new Process { StartInfo = new ProcessStartInfo("sh", "-c \"exit 3\"") { UseShellExecute = false }, EnableRaisingEvents = true })
            {
                var exited = new ManualResetEventSlim();
                process.Exited += (s, e) => exited.Set();
                process.Start();
                exited.Wait();
                var wait = new LocalMachineDeployTechnique().WaitForExitAsync(process, CancellationToken.None);
                Assert.Same(wait, await Task.WhenAny(wait, Task.Delay(5000)));
                Assert.Equal(3, await wait);
            }
        }

        [Fact]
        public async Task DeploymentFailsWithItsReason_WhenItCannotRun()
        {
            var manager = new DeployTechniqueManager(new NebulaClient(CancellationToken.None), new Settings(), new MessageBox(), CancellationToken.None);
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var closedPort = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            var notReady = await manager.TryDeployToTarget(new TargetMachine(IPAddress.Loopback) { SiriusChannel = "release" }, CancellationToken.None);
            var noCredentials = await manager.TryUninstallFromTarget(new TargetMachine((IPAddress)null) { IPAddress = "127.0.0.1:2222", OS = "macOS" }, CancellationToken.None);
            var unreachable = await manager.TryUninstallFromTarget(new TargetMachine((IPAddress)null)
            {
                IPAddress = $"127.0.0.1:{closedPort}", OS = "macOS", RemoteAdminCredentials = new NetworkCredential("eatest", "EaTest-Pass1")
            }, CancellationToken.None);

            Assert.False(notReady.IsSuccess);
            Assert.Contains("not downloaded", notReady.ErrorMessage);
            Assert.False(noCredentials.IsSuccess);
            Assert.Contains("No credentials", noCredentials.ErrorMessage);
            Assert.False(unreachable.IsSuccess);
            Assert.Contains("SshDeployTechnique", unreachable.ErrorMessage);
        }
    }
}
