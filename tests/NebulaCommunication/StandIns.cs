using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using NebulaCommunication;
using NebulaCommunication.Auth;
using NebulaCommunication.Contract;
using Xunit;

namespace EndpointAgentDeploymentTool.Tests.NebulaCommunication
{
    /// <summary>
    /// Starts the console stand-in (stubs/CloudConsole) on a free loopback port with a data file of
    /// its own, and the socket.io stand-in (stubs/SocketIoServer) when first asked for; ends both.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        public const string Admin = "admin@example.com", TwoFA = "two@example.com", Otp = "123456", ReadOnly = "ro@example.com";

        /// <summary>Access tokens of <see cref="ShortLived"/> live this many seconds.</summary>
        public const int TokenLifetime = 2;

        public readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        public readonly byte[] Installer = new byte[1300000];
        public readonly Uri Console;
        private readonly string root;
        private readonly List<Process> processes = new List<Process>();
        private readonly Lazy<Uri> socketIo;
        private readonly Lazy<Uri> shortLived;

        public StandIns()
        {
            new Random(7).NextBytes(Installer);
            Directory.CreateDirectory(Path.Combine(Folder, "inst"));
            File.WriteAllBytes(Path.Combine(Folder, "inst", "win_msi.msi"), Installer);
            // Machine m4 is this machine as the console knows it (by the name 127.0.0.1 resolves to);
            // m3 is a machine the console knows without network cards.
            File.WriteAllText(Path.Combine(Folder, "data.json"), @"{
  ""account"": { ""id"": ""acc-1"", ""name"": ""Example"", ""account_token"": ""acct-token"" },
  ""users"": [ { ""email"": ""admin@example.com"", ""password"": ""pw"", ""role"": ""Admin"", ""display_name"": ""Admin"" },
             { ""email"": ""two@example.com"", ""password"": ""pw2"", ""role"": ""Admin"", ""display_name"": ""Two"", ""otp"": ""123456"" },
             { ""email"": ""ro@example.com"", ""password"": ""pw3"", ""role"": ""ReadOnlyUser"", ""display_name"": ""Reader"" } ],
  ""installers"": { ""folder"": ""inst"", ""version"": ""4.1.2"" },
  ""machines"": [ { ""id"": ""m0"" }, { ""id"": ""m1"" }, { ""id"": ""m2"" }, { ""id"": ""m3"", ""host_name"": ""nonics"", ""os_release_name"": ""NoNics"" }, { ""id"": ""m4"", ""host_name"": """ + Dns.GetHostEntry(IPAddress.Loopback).HostName + @""", ""fully_qualified_host_name"": """ + Dns.GetHostEntry(IPAddress.Loopback).HostName + @""",
      ""domain_name"": ""example.com"", ""os_release_name"": ""Debian"", ""last_seen_at"": """ + DateTime.UtcNow.ToString("o") + @""", ""nics"": [ { ""ips"": [ ""127.0.0.1"", ""::1"" ] } ] } ],
  ""groups"": [ { ""id"": ""g0"", ""name"": ""Default Group"" } ],
  ""customers"": [ { ""id"": ""c1"", ""company_name"": ""Acme"", ""nebula_user"": ""admin@example.com"" } ]
}");
            var bin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            var dir = bin;
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            {
                dir = dir.Parent;
            }

            root = dir.FullName;
            var exe = Path.Combine(root, "stubs", "CloudConsole", "bin", bin.Parent.Name, bin.Name, "CloudConsole.exe");
            var arguments = $"\"{exe}\" --port {{0}} --data \"{Path.Combine(Folder, "data.json")}\"";
            Console = Start("mono", arguments, null);
            shortLived = new Lazy<Uri>(() => Start("mono", arguments + " --token-lifetime " + TokenLifetime, null));
            socketIo = new Lazy<Uri>(() =>
            {
                var server = Path.Combine(root, "stubs", "SocketIoServer");
                if (!Directory.Exists(Path.Combine(server, "node_modules")))
                {
                    Process.Start(new ProcessStartInfo("npm", "ci --no-audit --no-fund") { WorkingDirectory = server, UseShellExecute = false }).WaitForExit();
                }

                var uri = Start("node", $"server.js --port {{0}} --console {Console}", server);

                // Under Mono the socket.io client's finished polling requests keep their
                // connections; with the default two per host its websocket upgrade stalls.
                ServicePointManager.FindServicePoint(uri).ConnectionLimit = 16;
                return uri;
            });
        }

        /// <summary>The socket.io stand-in; it accepts tokens that the console accepts.</summary>
        public Uri SocketIo => socketIo.Value;

        /// <summary>A second console whose access tokens expire after <see cref="TokenLifetime"/> seconds.</summary>
        public Uri ShortLived => shortLived.Value;

        /// <summary>
        /// Runs a stand-in on a free port (put in for {0}) and waits for its "listening" line.
        /// </summary>
        private Uri Start(string program, string arguments, string workingDirectory)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var info = new ProcessStartInfo(program, string.Format(arguments, port))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = workingDirectory ?? Folder
            };
            var ready = new ManualResetEventSlim();
            var process = new Process { StartInfo = info };
            process.OutputDataReceived += (s, e) =>
            {
                if (e.Data != null && e.Data.StartsWith("listening"))
                {
                    ready.Set();
                }
            };
            process.Start();
            process.BeginOutputReadLine();
            processes.Add(process);
            Assert.True(ready.Wait(TimeSpan.FromSeconds(60)), program + " stand-in did not start");
            return new Uri($"http://127.0.0.1:{port}/");
        }

        public static SecureString Secure(string text)
        {
            var secure = new SecureString();
            foreach (var c in text)
            {
                secure.AppendChar(c);
            }

            return secure;
        }

        /// <summary>The program's client factory pointed at the console stand-in.</summary>
        public ClientFactory Factory(AuthTokenStore store, Func<Task<APITokens>> authenticate = null, Uri console = null)
        {
            return new ClientFactory(store, authenticate ?? (() => SignIn(console)), "tests") { BaseUri = console ?? Console };
        }

        public async Task<APITokens> SignIn(Uri console = null, string user = Admin, string password = "pw")
        {
            var client = Factory(new AuthTokenStore(false), null, console).BuildUnAuthenticatedClient();
            return (await client.UserLogin(user, Secure(password), CancellationToken.None)).Tokens;
        }

        public void Dispose()
        {
            foreach (var process in processes)
            {
                process.Kill();
                process.WaitForExit();
            }

            Directory.Delete(Folder, true);
        }
    }

    [CollectionDefinition(nameof(StandIns))]
    public class StandInsCollection : ICollectionFixture<StandIns>
    {
    }
}
