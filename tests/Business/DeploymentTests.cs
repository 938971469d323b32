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
    /// J15 install / J16 uninstall through DeployTechniqueManager: the results when a deployment
    /// cannot run (no installer offered, no credentials, the SSH licence refused, an unreachable
    /// Mac), the wait for a process that has already ended, and an SSH install into a remote folder
    /// given as an absolute path.
    /// </summary>
    [Collection("MacHost")]
    public class DeploymentTests : IClassFixture<StandIns>
    {
        #region Helpers

        private readonly StandIns standIns;

        public DeploymentTests(StandIns standIns)
        {
            this.standIns = standIns;
            DrameRex.Business.Common.RemotePushInstallDirectory = Path.Combine(standIns.Folder, "push");
        }

        /// <summary>The Mac installer's version is kept last in each pass over the installers.</summary>
        private class Settings : IDnDSettings
        {
            public readonly TaskCompletionSource<bool> PassEnded = new TaskCompletionSource<bool>();
            public string MacInstallerVersion { get => null; set => PassEnded.TrySetResult(true); }
            public string MsiInstallerVersion { get; set; }
            public string MsiInstallerXPVersion { get; set; }
            public string LastAccountId { get; set; }
        }

        private class MessageBox : IMessageBox
        {
            public void Alert(string message, string caption) { }
            public bool OKCancel(string message, string caption) => true;
            public bool YesNo(string message, string caption) => true;
            public void OwnerlessAlert(string message, string caption) => Alert(message, caption);
        }

        #endregion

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
        public async Task SshInstall_IntoAnAbsoluteRemoteFolder()
        {
            var push = Directory.CreateDirectory(DrameRex.Business.Common.RemotePushInstallDirectory).FullName;
            File.WriteAllText(Path.Combine(push, GlobalStrings.BootstrapperMac), "package");
            using (var script = typeof(SshDeployTechnique).Assembly.GetManifestResourceStream("DrameRex.Business.Scripts." + GlobalStrings.MacInstalShell))
            using (var file = File.Create(Path.Combine(push, GlobalStrings.MacInstalShell)))
            {
                script.CopyTo(file);
            }
            var mac = new TargetMachine((IPAddress)null) { IPAddress = "127.0.0.1:2222", SiriusChannel = "release", AccountToken = "abc", RemoteAdminCredentials = new NetworkCredential("eatest", "EaTest-Pass1") };
            var technique = new SshDeployTechnique { CurrentRemotePath = "/tmp" };

            using (new LicensedSsh())
            {
                Assert.True(await technique.InstallToSingleTarget(mac, CancellationToken.None, new StringWriter(), new StringWriter()));
                Assert.True(await technique.UninstallFromSingleTarget(mac, CancellationToken.None, new StringWriter(), new StringWriter()));
            }
        }

        [Fact]
        public async Task DeploymentFailsWithItsReason_WhenItCannotRun()
        {
            var settings = new Settings();
            var console = new NebulaClient(CancellationToken.None);
            var manager = new DeployTechniqueManager(console, settings, new MessageBox(), CancellationToken.None);
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var closedPort = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var credentials = new NetworkCredential("eatest", "EaTest-Pass1");
            TargetMachine Mac(int port) => new TargetMachine((IPAddress)null) { IPAddress = $"127.0.0.1:{port}", OS = "macOS", RemoteAdminCredentials = credentials };

            // The console offers no installer.
            var installers = Path.Combine(standIns.Folder, "inst");
            Directory.Move(installers, installers + "-off");
            try
            {
                await console.Login(new NebulaInformation { Uri = standIns.Console.ToString(), Username = StandIns.Admin, Password = StandIns.Secure("pw") }, null);
                await console.GetAccountInformation();
                Assert.Same(settings.PassEnded.Task, await Task.WhenAny(settings.PassEnded.Task, Task.Delay(30000)));
                await Task.Delay(1000);
            }
            finally
            {
                Directory.Move(installers + "-off", installers);
            }

            var notReady = await manager.TryDeployToTarget(new TargetMachine(IPAddress.Loopback) { SiriusChannel = "release" }, CancellationToken.None);
            var noCredentials = await manager.TryUninstallFromTarget(new TargetMachine((IPAddress)null) { IPAddress = "127.0.0.1:2222", OS = "macOS" }, CancellationToken.None);
            var unlicensed = await manager.TryUninstallFromTarget(Mac(2222), CancellationToken.None);
            var unlicensedDetection = new MacDetector().Detect(IPAddress.Loopback, credentials);
            RemoteTechniqueResult unreachable;
            using (new LicensedSsh())
            {
                unreachable = await manager.TryUninstallFromTarget(Mac(closedPort), CancellationToken.None);
            }

            Assert.False(manager.IsReady);
            Assert.False(notReady.IsSuccess);
            Assert.Contains("not downloaded", notReady.ErrorMessage);
            Assert.False(noCredentials.IsSuccess);
            Assert.Contains("No credentials", noCredentials.ErrorMessage);
            Assert.False(unlicensed.IsSuccess);
            Assert.Contains("licence key is not valid", unlicensed.ErrorMessage);
            Assert.Null(unlicensedDetection);
            Assert.False(unreachable.IsSuccess);
            Assert.Contains("SshDeployTechnique", unreachable.ErrorMessage);
        }
    }
}
