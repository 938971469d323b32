using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using NebulaCommunication.Auth;
using NebulaCommunication.Contract;
using NebulaCommunication.Download;
using NebulaCommunication.WebSocket;
using Xunit;

namespace EndpointAgentDeploymentTool.Tests.NebulaCommunication
{
    /// <summary>
    /// J27: ranged download, the socket.io push channel and persisted tokens.
    /// </summary>
    [Collection(nameof(StandIns))]
    public class LibraryTests
    {
        private readonly StandIns standIns;

        public LibraryTests(StandIns standIns)
        {
            this.standIns = standIns;
        }

        private class RangeCounter : DelegatingHandler
        {
            public int Ranges;

            public RangeCounter() : base(new HttpClientHandler())
            {
            }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                Ranges += request.Headers.Range != null ? 1 : 0;
                return base.SendAsync(request, cancellationToken);
            }
        }

        /// <summary>
        /// Serves one file in process, with or without an ETag, a HEAD length and Range support.
        /// </summary>
        private class FileServer : HttpMessageHandler
        {
            public readonly byte[] Bytes = new byte[3000];
            public bool ETag, Length, Ranges;

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var range = Ranges ? request.Headers.Range?.Ranges.Single() : null;
                var from = (int)(range?.From ?? 0);
                var to = (int)Math.Min(range?.To ?? int.MaxValue, Bytes.Length - 1);
                var response = new HttpResponseMessage(range == null ? HttpStatusCode.OK : from > to ? HttpStatusCode.RequestedRangeNotSatisfiable : HttpStatusCode.PartialContent)
                {
                    Content = new ByteArrayContent(request.Method == HttpMethod.Head || from > to ? new byte[0] : Bytes.Skip(from).Take(to - from + 1).ToArray())
                };
                if (response.StatusCode == HttpStatusCode.PartialContent)
                {
                    response.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, to, Bytes.Length);
                }

                if (request.Method == HttpMethod.Head && Length)
                {
                    response.Content.Headers.ContentLength = Bytes.Length;
                }

                if (ETag)
                {
                    response.Headers.ETag = new EntityTagHeaderValue("\"v1\"");
                }

                return Task.FromResult(response);
            }
        }

        private static async Task<T> Within<T>(Task<T> task, string what)
        {
            Assert.True(task == await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(20))), what);
            return task.Result;
        }

        [Fact]
        public async Task PartialDownloader_FetchesTheFileInRanges_UnderItsServedName()
        {
            var dir = Directory.CreateDirectory(Path.Combine(standIns.Folder, "download")).FullName;
            var counter = new RangeCounter();
            var downloader = new PartialDownloader(new HttpClient(counter), dir, 256);
            var url = standIns.Console + "files/win_msi.msi";

            var first = await downloader.DownloadFile(url, CancellationToken.None, null);
            var second = await downloader.DownloadFile(url, CancellationToken.None, null);

            Assert.Equal(standIns.Installer, File.ReadAllBytes(first));
            Assert.Equal(new[] { "win_msi.msi", "win_msi(1).msi" }, new[] { Path.GetFileName(first), Path.GetFileName(second) });
            Assert.True(counter.Ranges >= 10, counter.Ranges + " ranges");
        }

        /// <summary>
        /// A server without ETags, one that ignores Range and answers the whole file, and one whose
        /// HEAD carries no length.
        /// </summary>
        [Theory]
        [InlineData(false, true, true)]
        [InlineData(true, true, false)]
        [InlineData(true, false, true)]
        public async Task PartialDownloader_FetchesTheWholeFile_FromPlainServers(bool eTag, bool length, bool ranges)
        {
            var server = new FileServer { ETag = eTag, Length = length, Ranges = ranges };
            new Random(3).NextBytes(server.Bytes);
            var downloader = new PartialDownloader(new HttpClient(server), standIns.Folder, 1);

            var file = await downloader.DownloadFile($"http://127.0.0.1/plain-{eTag}-{length}-{ranges}.bin", new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token, null);

            Assert.Equal(server.Bytes, File.ReadAllBytes(file));
            File.Delete(file);
        }

        [Fact]
        public async Task IOSocketWrapper_ConnectsWithTheToken_EmitsReceivesAndDisconnects()
        {
            var server = standIns.SocketIo;
            var store = new AuthTokenStore(false);
            store.SetTokens(await standIns.SignIn());
            var socket = new IOSocketWrapper(store);
            var states = new TaskCompletionSource<bool>[] { new TaskCompletionSource<bool>(), new TaskCompletionSource<bool>() };
            socket.ConnectionStateChanged += (s, e) => states[e.IsConnectionAvailable ? 0 : 1].TrySetResult(true);
            var echoed = new TaskCompletionSource<object>();

            socket.Connect(server);
            socket.On("job", data => echoed.TrySetResult(data));
            await Within(states[0].Task, "connected");
            socket.Emit("job", "{\"id\":7}");

            Assert.Equal("{\"id\":7}", (await Within(echoed.Task, "echoed")).ToString());
            socket.Disconnect();
            Assert.True(await Within(states[1].Task, "disconnected"));
            Assert.False(socket.IsReady() || socket.IsConnected);
        }

        /// <summary>
        /// The first attempt finds no server; with AutoReconnect the socket keeps trying and
        /// connects once the server is up (a forwarder to the socket.io stand-in on that port).
        /// </summary>
        [Fact]
        public async Task IOSocketWrapper_WithAutoReconnect_ConnectsOnceTheServerIsUp()
        {
            var server = standIns.SocketIo;
            var store = new AuthTokenStore(false);
            store.SetTokens(await standIns.SignIn());
            var socket = new IOSocketWrapper(store) { AutoReconnect = true, AutoReconnectDelayInSeconds = 1 };
            var connected = new TaskCompletionSource<bool>();
            socket.ConnectionStateChanged += (s, e) => connected.TrySetResult(e.IsConnectionAvailable);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var listener = new TcpListener(IPAddress.Loopback, ((IPEndPoint)probe.LocalEndpoint).Port);
            probe.Stop();
            var endpoint = new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/");
            ServicePointManager.FindServicePoint(endpoint).ConnectionLimit = 16;

            socket.Connect(endpoint);
            await Task.Delay(TimeSpan.FromSeconds(2));
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    var upstream = new TcpClient();
                    await upstream.ConnectAsync(server.Host, server.Port);
                    _ = client.GetStream().CopyToAsync(upstream.GetStream());
                    _ = upstream.GetStream().CopyToAsync(client.GetStream());
                }
            });
            try
            {
                Assert.True(await Within(connected.Task, "connected"));
            }
            finally
            {
                socket.Disconnect();
                listener.Stop();
            }
        }

        [Fact]
        public void AuthTokenStore_SavesTokensInTheAppConfig_AndLoadsThemBack()
        {
            var configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath;
            var original = File.ReadAllText(configFile);
            var expires = new DateTime(2031, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            try
            {
                new AuthTokenStore(true, new AppConfigAuthTokenSettingsStore()).SetTokens(new APITokens
                {
                    AuthToken = new APIToken { Token = "access-1", Expiration = expires },
                    RefreshToken = new APIToken { Token = "refresh-1", Expiration = expires.AddDays(30) }
                });

                var loaded = new AuthTokenStore(true, new AppConfigAuthTokenSettingsStore());
                loaded.Init();

                Assert.Equal(("access-1", expires, "refresh-1", expires.AddDays(30)), (loaded.AuthToken.Token, loaded.AuthToken.Expiration, loaded.RefreshToken.Token, loaded.RefreshToken.Expiration));
            }
            finally
            {
                File.WriteAllText(configFile, original);
            }
        }
    }
}
