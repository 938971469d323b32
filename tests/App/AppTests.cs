using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Beacon;
using Beacon.Enums;
using DrameRex.Business;
using DrameRex.Business.LocalMachineDeployment;
using EndpointAgentDeploymentTool.AutoUpdate;
using EndpointAgentDeploymentTool.Properties;
using EndpointAgentDeploymentTool.Services;
using EndpointAgentDeploymentTool.Telemetry;
using EndpointAgentDeploymentTool.ViewModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using Console = DrameRex.Business.NebulaCommunication.NebulaCommunication;

namespace EndpointAgentDeploymentTool.Tests.App
{
    /// <summary>
    /// The application's own jobs as far as they load under Mono (its WPF types do not):
    /// self-update (J22), telemetry (J23), About (J24), translation (J25) and the
    /// shipped MBRemoteExec files (J26).
    /// </summary>
    [Collection("MacHost")]
    public class AppTests : IClassFixture<AppConsole>
    {
        private readonly AppConsole console;

        public AppTests(AppConsole console)
        {
            this.console = console;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task UpdaterDownloadsTheNewerVersionAndRefusesABadMd5(bool corrupt)
        {
            var file = Path.Combine(console.Folder, "update.bin");
            var bytes = Encoding.ASCII.GetBytes("version " + AppConsole.UpdateVersion);
            File.WriteAllBytes(file, bytes);
            Settings.Default.SiriusUrl = console.Uri.ToString();
            var moving = false;
            var host = new Host();
            host.Answer = m =>
            {
                if (corrupt)
                {
                    // The file changes after the update check gave its MD5.
                    File.WriteAllBytes(file, new byte[] { 9 });
                }
                return m.StartsWith("New version available");
            };
            host.OnDetails = (m, d) =>
            {
                // Reached only after the MD5 matched; the test host stops here, before the exe swap.
                if (d == "Moving existing application")
                {
                    moving = true;
                    throw new IOException("the test keeps its runner");
                }
            };

            using (var cancel = new CancellationTokenSource())
            {
                var communication = new Console(cancel.Token);
                using (new SiriusUpdater(communication, host, host, host, cancel))
                {
                    await console.SignIn(communication);
                    Assert.Same(host.Alerted.Task, await Task.WhenAny(host.Alerted.Task, Task.Delay(60000)));
                }
            }

            var download = Path.Combine(Environment.CurrentDirectory, "update.tmp");
            var downloaded = File.ReadAllBytes(download);
            File.Delete(download);
            Assert.Contains(host.Shown, m => m.StartsWith($"New version available ({AppConsole.UpdateVersion})"));
            Assert.Equal(!corrupt, moving);
            Assert.Equal(corrupt, host.Shown.Any(m => m.Contains("md5 hash mismatch")));
            Assert.Equal(corrupt ? new byte[] { 9 } : bytes, downloaded);
        }

        [Fact]
        public async Task TelemetryReachesTheConsole()
        {
            // new ClientInfo() reads the Windows registry, WMI and kernel32: its other sections are
            // filled as its constructor and ViewModel.SendStartupTelemetry fill them.
            var info = (ClientInfo)FormatterServices.GetUninitializedObject(typeof(ClientInfo));
            info.Header = new Header { time = DateTime.UtcNow };
            info.License = new License { license_state = "licensed" };
            info.Nebula = new Nebula { nebula_account_id = "acc-7" };
            var item = new ClientTelemetryItem { Payload = JsonConvert.SerializeObject(info) };
            // Mono's settings provider saves string settings it did not change as empty: the path is
            // written out (TelemetryProdUrl + TelemetryClientApi below "/api").
            var records = console.Uri + "api/v2/streams/client/record";
            using (var controller = new NebulaTelemetryController(new Uri(records), null))
            {
                controller.AddItemToQueue(item);
                controller.Start();
                for (var i = 0; i < 600 && item.Status == TelemetryItemStatus.Queued; i++)
                {
                    await Task.Delay(100);
                }
            }

            Assert.Equal(TelemetryItemStatus.Sent, item.Status);
            using (var client = new HttpClient())
            {
                var received = JArray.Parse(await client.GetStringAsync(records));
                Assert.Contains(received, r => (string)r["nebula"]["nebula_account_id"] == "acc-7" && (string)r["license"]["license_state"] == "licensed");
            }
        }

        [Fact]
        public async Task AboutShowsTheInstallerVersionOnceTheInstallersAreReady()
        {
            using (var cancel = new CancellationTokenSource())
            {
                // The installer folder is shared by every deployment test of this collection.
                DrameRex.Business.Common.RemotePushInstallDirectory = Path.Combine(console.Folder, "push");
                var communication = new Console(cancel.Token);
                var manager = new DeployTechniqueManager(communication, new DnDSettings(), new Host(), cancel.Token);
                var about = new AboutViewModel(manager);
                var shown = new TaskCompletionSource<string>();
                about.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(AboutViewModel.WinInstallerVersion))
                        shown.TrySetResult(about.WinInstallerVersion);
                };
                Assert.Equal(string.Empty, about.WinInstallerVersion);
                Assert.Equal("1.2.0.0", about.Version);

                await console.SignIn(communication);

                Assert.Same(shown.Task, await Task.WhenAny(shown.Task, Task.Delay(60000)));
                Assert.Equal(AppConsole.InstallerVersion, shown.Task.Result);
                cancel.Cancel();
            }
        }

        [Theory]
        [InlineData("OK", "OK")]
        [InlineData("NoSuchKey", null)]
        [InlineData(" ", null)]
        public void TranslationGivesTheTextOfAKey(string key, string text)
        {
            Assert.Equal(text, TranslationService.GetValue(key));
        }

        [Fact]
        public void MBRemoteExecShipsInTheExe()
        {
            // ViewModel.LoadMBRemoteFiles shows its errors in a WPF message box, so it does not load
            // under Mono: its resources are written out and loaded here as it does.
            const string prefix = "EndpointAgentDeploymentTool.MBRemoteExecFiles.";
            var exe = typeof(ViewModel).Assembly;
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            foreach (var name in exe.GetManifestResourceNames().Where(n => n.StartsWith(prefix)))
            {
                using (var s = exe.GetManifestResourceStream(name))
                using (var f = File.Create(Path.Combine(folder, name.Substring(prefix.Length))))
                {
                    s.CopyTo(f);
                }
            }

            var loaded = Assembly.LoadFile(Path.Combine(folder, GlobalStrings.MBRemoteExec));
            Assert.NotNull(loaded.GetType("MBRemoteExec.MBPAExec"));
        }
    }
}
