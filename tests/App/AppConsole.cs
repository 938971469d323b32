using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using DrameRex.Domain;
using EndpointAgentDeploymentTool.UIHelpers;
using EndpointAgentDeploymentTool.ViewModels;
using Xunit;

namespace EndpointAgentDeploymentTool.Tests.App
{
    /// <summary>
    /// The console stand-in (stubs/CloudConsole) with an account, a user, a Windows installer, an
    /// update of the application (file update.bin) and the telemetry endpoint, on a free loopback port.
    /// </summary>
    public sealed class AppConsole : IDisposable
    {
        public const string InstallerVersion = "7.1.5", UpdateVersion = "1.3.0";

        public readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        public readonly Uri Uri;
        private readonly Process process;

        public AppConsole()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "inst"));
            File.WriteAllBytes(Path.Combine(Folder, "inst", "win_full.exe"), new byte[4096]);
            File.WriteAllBytes(Path.Combine(Folder, "update.bin"), new byte[] { 1, 2, 3 });
            File.WriteAllText(Path.Combine(Folder, "data.json"), @"{
  ""account"": { ""id"": ""acc-7"", ""name"": ""Example"", ""account_token"": ""acct-token"" },
  ""users"": [ { ""email"": ""admin@example.com"", ""password"": ""pw"", ""role"": ""Admin"", ""display_name"": ""Admin"" } ],
  ""installers"": { ""folder"": ""inst"", ""version"": """ + InstallerVersion + @""" },
  ""updates"": [ { ""name"": ""epa.win.dnd"", ""channel"": ""release"", ""semver"": """ + UpdateVersion + @""", ""file"": ""update.bin"" } ]
}");
            var bin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            var root = bin;
            while (!Directory.Exists(Path.Combine(root.FullName, "stubs")))
            {
                root = root.Parent;
            }

            var exe = Path.Combine(root.FullName, "stubs", "CloudConsole", "bin", bin.Parent.Name, bin.Name, "CloudConsole.exe");
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            process = new Process { StartInfo = new ProcessStartInfo("mono", $"\"{exe}\" --port {port} --data \"{Path.Combine(Folder, "data.json")}\"") { UseShellExecute = false, RedirectStandardOutput = true } };
            var ready = new ManualResetEventSlim();
            process.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.StartsWith("listening")) ready.Set(); };
            process.Start();
            process.BeginOutputReadLine();
            Assert.True(ready.Wait(TimeSpan.FromSeconds(60)), "console stand-in did not start");
            Uri = new Uri($"http://127.0.0.1:{port}/");
        }

        /// <summary>Signs in to the console as the admin; raises AuthenticatedSuccessfully.</summary>
        public async Task SignIn(INebulaCommunication communication)
        {
            var password = new SecureString();
            foreach (var c in "pw")
            {
                password.AppendChar(c);
            }

            await communication.Login(new NebulaInformation { Uri = Uri.ToString(), Username = "admin@example.com", Password = password }, null);
            await communication.GetAccountInformation();
        }

        public void Dispose()
        {
            try { process.Kill(); } catch (InvalidOperationException) { }
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// Message box and window hosts of the application, answering Yes and recording what was shown.
    /// </summary>
    public sealed class Host : IMessageBox, IModalHost, IApplicationHost
    {
        public readonly ConcurrentQueue<string> Shown = new ConcurrentQueue<string>();
        public readonly TaskCompletionSource<string> Alerted = new TaskCompletionSource<string>();
        public Func<string, bool> Answer = m => true;
        public Action<InWindowModalDialogViewModel, string> OnDetails = (m, d) => { };

        public void Alert(string message, string caption) { Shown.Enqueue(message); Alerted.TrySetResult(message); }
        public bool OKCancel(string message, string caption) => YesNo(message, caption);
        public bool YesNo(string message, string caption) { Shown.Enqueue(message); return Answer(message); }
        public void OwnerlessAlert(string message, string caption) => Alert(message, caption);
        public void DismissModal() { }
        public void ShowModal(InWindowModalDialogViewModel viewModel)
        {
            viewModel.PropertyChanged += (s, e) => { if (e.PropertyName == "DetailsText") OnDetails(viewModel, viewModel.DetailsText); };
        }
        public void PrepForClose(bool cleanUpdater) { }
        public void Exit(bool force) { }
    }
}
