// Stand-in for the maker's Sirius update client (no registry serves it): asks the update service
// over HTTP for newer packages and downloads a package file. Only what the application calls is here.
//   POST {Host}/sirius/v1/updates   header X-Consumer-Api-Token, JSON body UpdateRequest
//        -> 200 JSON UpdateResponse {"manifest":{"packages":[{"name","available_packages":[{"semver","md5","file_hash":{"url"}}]}]}}
//   GET  {url of file_hash}         -> the package file
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Sirius
{
    /// <summary>
    /// Receives the client's log lines.
    /// </summary>
    public interface ISiriusLogger
    {
        void LogError(string message, HttpStatusCode? statusCode, Exception exception);
        void LogInfo(string message);
    }

    /// <summary>
    /// Update check and file download against the update service at Host.
    /// </summary>
    public class SiriusClient
    {
        #region Fields
        private const string UpdatesPath = "sirius/v1/updates";
        private readonly ISiriusLogger logger;
        private HttpMessageHandler handler;
        #endregion

        #region Constructors
        /// <summary>
        /// Creates a client that logs through logger.
        /// </summary>
        public SiriusClient(ISiriusLogger logger)
        {
            this.logger = logger;
        }
        #endregion

        #region Properties
        /// <summary>Token sent with each update check.</summary>
        public string ConsumerApiToken { get; set; }

        /// <summary>Address of the update service.</summary>
        public Uri Host { get; set; }

        /// <summary>Time allowed for one request.</summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(1);
        #endregion

        #region Methods
        /// <summary>
        /// Sends requests through handler (proxy settings of the caller); the caller keeps it.
        /// </summary>
        public void SetBaseHttpHandler(HttpMessageHandler handler)
        {
            this.handler = handler;
        }

        /// <summary>
        /// Sends the installed packages and returns the service's manifest of newer ones.
        /// </summary>
        public async Task<UpdateResponse> CheckForUpdates(UpdateRequest request, CancellationToken cancelToken)
        {
            var uri = new Uri(Host, UpdatesPath);
            logger.LogInfo($"Checking for updates at {uri}");
            using (var client = CreateClient())
            using (var message = new HttpRequestMessage(HttpMethod.Post, uri))
            {
                message.Headers.Add("X-Consumer-Api-Token", ConsumerApiToken ?? string.Empty);
                message.Content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
                using (var response = await client.SendAsync(message, cancelToken).ConfigureAwait(false))
                {
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        var error = new HttpRequestException($"Update check failed: {(int)response.StatusCode} {body}");
                        logger.LogError("Update check failed", response.StatusCode, error);
                        throw error;
                    }
                    return JsonConvert.DeserializeObject<UpdateResponse>(body);
                }
            }
        }

        /// <summary>
        /// Copies the file at url into destination.
        /// </summary>
        public async Task DownloadFile(Uri url, Stream destination, CancellationToken cancelToken)
        {
            logger.LogInfo($"Downloading {url}");
            using (var client = CreateClient())
            using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancelToken).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                {
                    var error = new HttpRequestException($"Download failed: {(int)response.StatusCode}");
                    logger.LogError("Download failed", response.StatusCode, error);
                    throw error;
                }
                await response.Content.CopyToAsync(destination).ConfigureAwait(false);
            }
        }

        private HttpClient CreateClient()
        {
            var client = handler == null ? new HttpClient() : new HttpClient(handler, false);
            client.Timeout = Timeout;
            return client;
        }
        #endregion
    }

    /// <summary>
    /// What the caller has installed.
    /// </summary>
    public class UpdateRequest
    {
        public string product { get; set; }
        public string semver { get; set; }
        public string build { get; set; }
        public string installation_token { get; set; }
        public string os_version { get; set; }
        public InstalledPackage[] installed_packages { get; set; }
    }

    /// <summary>
    /// One installed package and the channel it follows.
    /// </summary>
    public class InstalledPackage
    {
        public string name { get; set; }
        public string semver { get; set; }
        public string channel { get; set; }
    }

    /// <summary>
    /// The service's answer to an update check.
    /// </summary>
    public class UpdateResponse
    {
        [JsonProperty("manifest")]
        public Manifest Manifest { get; set; }
    }

    /// <summary>
    /// Packages that have newer versions.
    /// </summary>
    public class Manifest
    {
        [JsonProperty("packages")]
        public Package[] Packages { get; set; }
    }

    /// <summary>
    /// One package and its newer versions.
    /// </summary>
    public class Package
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("available_packages")]
        public AvailablePackage[] AvailablePackages { get; set; } = new AvailablePackage[0];
    }

    /// <summary>
    /// A version that can be downloaded.
    /// </summary>
    public class AvailablePackage
    {
        [JsonProperty("semver")]
        public string Semver { get; set; }

        [JsonProperty("md5")]
        public string Md5 { get; set; }

        [JsonProperty("file_hash")]
        public FileHash FileHash { get; set; }
    }

    /// <summary>
    /// Where the file of a version lies (host and path, without scheme).
    /// </summary>
    public class FileHash
    {
        [JsonProperty("url")]
        public string Url { get; set; }
    }
}
