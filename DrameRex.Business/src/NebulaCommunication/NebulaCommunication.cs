/*
 * Wraps the Nebula web API: logging in, reading account and installer details, downloading
 * installers, paging through machines, reading, creating and updating groups, and uploading
 * machine mappings and migration files. A single ClientFactory, built in the constructor over a
 * shared AuthTokenStore, makes the API clients. Its BaseUri is assigned here only by Authenticate,
 * ForgotPassword and SetNebulaUri. Tokens reach the store through Login or SetAuthTokens, and the
 * factory can call back into AuthenticateFunc, which depends on CredentialFetcher. Most calls log
 * failures and rethrow; DownloadInstaller and LinkGroup mostly report failure as false,
 * GetAllMachines returns what it gathered, and SetAuthTokens only logs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Common.Logging;
using DrameRex.Domain;
using DrameRex.Domain.DataContract;
using DrameRex.Domain.Enums;
using Newtonsoft.Json;
using NebulaCommunication;
using NebulaCommunication.Auth;
using NebulaCommunication.Contract;
using NebulaCommunication.Contract.User;
using APITokens = NebulaCommunication.Contract.APITokens;
using Group = DrameRex.Domain.DataContract.Group;

namespace DrameRex.Business.NebulaCommunication
{
    public class NebulaCommunication : INebulaCommunication
    {
        private readonly AuthTokenStore store;
        private readonly IClientFactory clientFactory;
        private readonly CancellationToken cancelToken;
        /// <summary>
        /// Copy of the last value given to Proxy. TestDownloadServerConnection builds its
        /// HttpWebRequest outside the client factory, so it reads this field. ForgotPassword
        /// changes the factory's proxy but leaves this field as it was.
        /// </summary>
        private IWebProxy proxy;
        private static readonly ILog Logger = LogManager.GetLogger("NebulaCommunication");
        public event EventHandler<AccountInfoEventArgs> AuthenticatedSuccessfully;
        /// <summary>
        /// Batch size for UploadADMachineMapping: each POST carries at most this many mappings.
        /// </summary>
        private int machineUploadLimit = 500;

        public NebulaCommunication(CancellationToken cancelToken)
        {
            store = new AuthTokenStore(false, null);
            clientFactory = new ClientFactory(store, AuthenticateFunc, "DraberiaDiscoveryAndDeployment/1.0");
            this.cancelToken = cancelToken;
        }

        public Uri ClientFactoryUri => clientFactory?.BaseUri;

        /// <summary>
        /// Read only by AuthenticateFunc. If it is unset when the factory calls back, invoking the
        /// null delegate throws NullReferenceException.
        /// </summary>
        public Func<NebulaInformation> CredentialFetcher { get; set; }

        /// <summary>
        /// Write-only property. The value goes both to the factory and to the proxy field, so API
        /// clients and the connection test use the same proxy.
        /// </summary>
        public IWebProxy Proxy
        {
            set
            {
                clientFactory.WebProxy = value;
                proxy = value;
            }
        }

        public HttpMessageHandler BaseHandler => clientFactory.GetBaseHandler();

        /// <summary>
        /// Timeout of the communication, 2 minutes by default
        /// </summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Logs in without a two-factor code and returns only the tokens from the response. It does
        /// not write them to the store itself.
        /// </summary>
        private async Task<APITokens> AuthenticateFunc()
        {
            return (await Authenticate(CredentialFetcher())).Tokens;
        }

        /// <summary>
        /// Points the factory at nebulaInformation.Uri before logging in, so the URI used for a
        /// login also becomes the base for every client built afterwards. The overload that sends a
        /// code is used only when twoFACode is non-empty.
        /// </summary>
        private async Task<LoginResponse> Authenticate(NebulaInformation nebulaInformation,
            string twoFACode = null)
        {
            clientFactory.BaseUri = new Uri(nebulaInformation.Uri);
            var client = clientFactory.BuildUnAuthenticatedClient();
            LoginResponse response;
            if (string.IsNullOrEmpty(twoFACode))
            {
                response = await client.UserLogin(nebulaInformation.Username,
                nebulaInformation.Password, cancelToken);
            }
            else
            {
                response = await client.UserLogin(nebulaInformation.Username,
                    nebulaInformation.Password, twoFACode, null, cancelToken);
            }

            return response;

        }

        /// <summary>
        /// Returns null, without storing any tokens, whenever the response reports two-factor
        /// authentication as enabled. Otherwise the tokens are saved and the user details are
        /// returned.
        /// </summary>
        public async Task<NebulaLoginInformation> Login(NebulaInformation nebulaInformation, string twoFACode)
        {
            try
            {
                var response = await Authenticate(nebulaInformation, twoFACode);

                if (response.IsTwoFAEnabled)
                {
                    return null;
                }

                var token = response.Tokens;
                store.SetTokens(token);

                // Enum.TryParse is case-sensitive here, so a role string that differs from a
                // UserRoles name, even only in letter case, falls back to Admin.
                if (!Enum.TryParse(response.Role, out UserRoles role))
                {
                    role = UserRoles.Admin;
                    Logger.Info("Unable to parse role from nebula, defaulting to Admin");
                }
                return new NebulaLoginInformation
                {
                    DisplayName = response.DisplayName,
                    Email = response.Email,
                    Role = role
                };
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Also switches the factory to the system proxy, replacing any value set through Proxy,
        /// and retargets it to the given URI. The username is sent as the e-mail address. The
        /// result is true whenever the call returns at all.
        /// </summary>
        public async Task<bool> ForgotPassword(NebulaInformation nebulaInformation)
        {
            clientFactory.BaseUri = new Uri(nebulaInformation.Uri);
            clientFactory.WebProxy = WebRequest.GetSystemWebProxy();
            var client = clientFactory.BuildUnAuthenticatedClient();

            var content = JsonConvert.SerializeObject(new ResetPasswordRequest{Email = nebulaInformation.Username});
            await (await client.PostJsonAsync("api/v1/auth/initpasswordreset", content, cancelToken))
                .EnsureSuccessStatusCodeAndReadBody();
            //We will always return true as user will receive reset email if their account is valid
            //No information will be disclosed if the account is not valid
            return true;

        }

        public void SetNebulaUri(string nebulaUri)
        {
            clientFactory.BaseUri = new Uri(nebulaUri);
        }

        /// <summary>
        /// The AuthenticatedSuccessfully event is raised synchronously after the account is read
        /// and before the result is returned. An exception thrown by a handler therefore lands in
        /// the catch below and is rethrown to the caller.
        /// </summary>
        public async Task<NebulaAccountInformation> GetAccountInformation()
        {
            try
            {
                var client = clientFactory.BuildAuthenticatedClient();
                var response = await client.GetAsync("api/v1/account", cancelToken);
                await response.EnsureSuccessStatusCodeAndReadBody();
                var account = await response.DeserializeResponse<AccountResponse>();

                var accountInfo = new NebulaAccountInformation
                {
                    AccountToken = account.AccountToken,
                    Name = account.Name,
                    Id = account.Id
                };

                AuthenticatedSuccessfully?.Invoke(this, new AccountInfoEventArgs(accountInfo));

                return accountInfo;
            }
            catch (Exception e)
            {
                Logger.Error($"Error retrieving account information from nebula {e}");
                throw;
            }
        }

        public async Task<InstallerStatusResponse> GetAccountInstallerInformation()
        {
            try
            {
                return await clientFactory.BuildAuthenticatedClient().GetInstallerStatus(cancelToken);
            }
            catch (Exception e)
            {
                Logger.Error($"Error retrieving installer information {e}");
                throw;
            }
        }

        /// <summary>
        /// Only an installer whose Status equals InstallerState.Ok is fetched. The download URL
        /// comes from the API, and its host is probed with TestDownloadServerConnection. The file
        /// is then written to Common.RemotePushInstallDirectory under localFilename.
        /// </summary>
        public async Task<bool> DownloadInstaller(InstallerStatus installer, string localFilename)
        {
            if (installer.Status != (int)InstallerState.Ok)
            {
                Logger.Warn($"{installer.InstallerType} is missing");
                return false;
            }

            string installerUrl;
            try
            {
                installerUrl = await clientFactory.BuildAuthenticatedClient()
                    .GetInstallerDownloadUrl(installer.InstallerType, cancelToken);
            }
            catch (Exception e)
            {
                Logger.Error($"Error downloading file {installer.InstallerType}: {e}");
                return false;
            }

            var downloadPath = Path.Combine(Common.RemotePushInstallDirectory, localFilename);
            var destinationUri = new Uri(installerUrl);
            var test = await TestDownloadServerConnection(destinationUri);
            // When the host cannot be reached but a copy from an earlier run already sits at
            // downloadPath, that copy is kept and the method reports success.
            if (!test.Success)
            {
                if (File.Exists(downloadPath))
                {
                    return true;
                }
                // This throw is outside the try blocks below, so it reaches the caller instead of
                // being turned into false.
                throw new Exception(test.Message ?? "");
            }

            try
            {
                // Example: localFilename "agent.msi" gives the target agent.msi in the install
                // directory and the backup agent.msi.old next to it.
                var oldFile = downloadPath + ".old";
                using (var client = new HttpClient(clientFactory.GetBaseHandler()))
                {
                    // Timeout bounds the whole GET. When it expires, HttpClient throws a
                    // TaskCanceledException, which the OperationCanceledException handler below
                    // reports as a timeout.
                    client.Timeout = Timeout;
                    if (!Uri.TryCreate(installerUrl, UriKind.Absolute, out var url))
                    {
                        Logger.Error($"Could not resolve installer url to a valid url {installerUrl}");
                        return false;
                    }
                    var response = await client.GetAsync(url, cancelToken);
                    // The request and status check happen before the existing file is moved. A
                    // failed request therefore leaves the current installer untouched.
                    response.EnsureSuccessStatusCode();

                    //Move file to a temp file
                    if (File.Exists(downloadPath))
                    {
                        // A stale backup is removed first because File.Move fails when the
                        // destination already exists.
                        if (File.Exists(oldFile))
                        {
                            File.Delete(oldFile);
                        }
                        File.Move(downloadPath, oldFile);
                    }
                    try
                    {
                        using (var outStream = File.Create(downloadPath))
                        {
                            cancelToken.ThrowIfCancellationRequested();
                            await response.CopyToStream(outStream);
                        }
                    }
                    catch (Exception e)
                    {
                        // The partial file is deleted before the restore because the backup cannot
                        // be moved onto an existing path.
                        Logger.Error(e);
                        if (File.Exists(downloadPath))
                        {
                            File.Delete(downloadPath);
                        }
                        // The installer that was there before is put back.
                        if (File.Exists(oldFile))
                        {
                            File.Move(oldFile, downloadPath);
                        }
                        throw;
                    }
                }

                // The backup is deleted only after the new file has been fully written and its
                // stream closed.
                if (File.Exists(oldFile))
                {
                    File.Delete(oldFile);
                }
                return true;
            }
            catch (OperationCanceledException e)
            {
                // Separates the caller's cancellation from an HttpClient timeout, which raises the
                // same exception type without setting cancelToken.
                if (cancelToken.IsCancellationRequested)
                {
                    Logger.Info("Download cancelled");
                }
                else
                {
                    Logger.Error($"Downloading file timed out({Timeout})", e);
                }
                return false;
            }
            catch (Exception e)
            {
                Logger.Error($"Error downloading file {installer.InstallerType}: {e}");
                return false;
            }
        }

        /// <summary>
        /// Reads pages of 100 until a page comes back with fewer than 100 entries. Example: 250
        /// machines come back as pages at 0, 100 and 200 holding 100, 100 and 50, and the loop
        /// stops at 250. With exactly 200 machines, a third, empty page is fetched to find the end.
        /// Any error is logged and the machines gathered so far are returned, so a failure midway
        /// yields a partial list instead of an exception.
        /// </summary>
        public async Task<IEnumerable<MachineNetworkInfo>> GetAllMachines()
        {
            var allMachines = new List<MachineNetworkInfo>();
            try
            {
                var keepFetching = true;
                const uint pageSize = 100;
                uint startIndex = 0;
                var client = clientFactory.BuildAuthenticatedClient();
                while (keepFetching)
                {
                    var request = new PagingParamsQuery
                    {
                        PageSize = pageSize,
                        StartIndex = startIndex
                    };
                    var response = await client.GetPagedDataAsync("/api/v1/machines_network_info", cancelToken, request);

                    var allNetworkInfo = await response.DeserializeResponse<IEnumerable<MachineNetworkInfo>>();
                    if (allNetworkInfo.Count() != pageSize)
                    {
                        keepFetching = false;
                    }
                    startIndex += pageSize;
                    allMachines.AddRange(allNetworkInfo);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            return allMachines;
        }

        /// <summary>
        /// All groups are wrapped before any are placed, so a child can be attached to its parent's
        /// NebulaGroup even when the child comes first in the list. The roots and parents are the
        /// same instances, so children added later still show up under the returned roots.
        /// Cancellation during placement returns null, not a partial tree.
        /// </summary>
        public async Task<IEnumerable<NebulaGroup>> GetNebulaGroupTree()
        {
            try
            {
                var nebulaGroups = new List<NebulaGroup>();
                var allGroups = await GetAllGroups();
                var allNebulaGroups = allGroups.Select(g => new NebulaGroup(g)).ToList();

                foreach (var nebulaGroup in allNebulaGroups)
                {
                    if (cancelToken.IsCancellationRequested)
                    {
                        Logger.Info("Cancellation requested");
                        return null;
                    }
                    BuildNebulaGroup(nebulaGroups, allNebulaGroups, nebulaGroup);
                }
                return nebulaGroups;
            }
            catch (Exception e)
            {
                Logger.Error($"Error creating Nebula group tree {e}");
                throw;
            }
        }

        /// <summary>
        /// Creates a parent - child tree structure of all the Nebula groups
        /// </summary>
        /// <param name="rootGroups">All Nebula groups that are independent (no parent groups)</param>
        /// <param name="allGroups">A list of all groups currently created</param>
        /// <param name="toPlace">The group to find a home for</param>
        private static void BuildNebulaGroup(IList<NebulaGroup> rootGroups, IList<NebulaGroup> allGroups, NebulaGroup toPlace)
        {
            // Groups with a null or empty ParentId become roots. Any other group is added to the
            // Children of its parent instance.
            if (string.IsNullOrEmpty(toPlace.ParentId))
            {
                rootGroups.Add(toPlace);
                return;
            }

            var foundParent = FindParent(allGroups, toPlace.ParentId);

            // A group whose ParentId matches no Id is attached nowhere and so does not appear in
            // the tree.
            foundParent?.Children.Add(toPlace);
        }

        private static NebulaGroup FindParent(IList<NebulaGroup> groups, string parentId)
        {
            // Linear search, so placing n groups costs about n×n comparisons. The first group with
            // a matching Id wins.
            foreach (var group in groups.ToList())
            {
                if (group.Id == parentId)
                {
                    return group;
                }
            }
            return null;
        }

        public async Task<IEnumerable<Group>> GetAllGroups()
        {
            try
            {
                var client = clientFactory.BuildAuthenticatedClient();
                var response = await client.GetAsync("api/v1/groups", cancelToken);
                await response.EnsureSuccessStatusCodeAndReadBody();
                var groupsResponse = await response.DeserializeResponse<GroupsResponse>();

                return groupsResponse.Groups;
            }
            catch (Exception e)
            {
                Logger.Error($"Error retrieving groups information from nebula {e}");
                throw;
            }
        }

        public async Task<Group> GetGroup(string groupId)
        {
            try
            {
                // The check sits inside the try, so a null id is logged the same way as a server
                // error before the ArgumentNullException is rethrown.
                if (groupId == null)
                {
                    throw new ArgumentNullException(nameof(groupId));
                }
                var client = clientFactory.BuildAuthenticatedClient();
                var response = await client.GetAsync($"api/v1/groups/{groupId}", cancelToken);
                await response.EnsureSuccessStatusCodeAndReadBody();
                return await response.DeserializeResponse<Group>();
            }
            catch (Exception e)
            {
                Logger.Error($"Error retrieving group information for group id {groupId} from nebula {e}");
                throw;
            }
        }

        /// <summary>
        /// Copies name, parent, policy and OU object id into the string overload. The group's Id is
        /// not sent.
        /// </summary>
        public async Task<Group> CreateGroup(Group group)
        {
            if (group == null)
            {
                throw new ArgumentNullException(nameof(group));
            }

            return await CreateGroup(group.Name, group.ParentId, group.PolicyId, group.OuObjectId);
        }

        /// <summary>
        /// Sends the group's fields with PUT to the path for its own Id. Unlike CreateGroup, a
        /// failure is logged and returned as false instead of being thrown.
        /// </summary>
        public async Task<bool> LinkGroup(Group toLink)
        {
            try
            {

                var client = clientFactory.BuildAuthenticatedClient();
                var content = JsonConvert.SerializeObject(new UpdateGroupRequest
                {
                    Id = toLink.Id,
                    Name = toLink.Name,
                    ParentId = toLink.ParentId,
                    PolicyId = toLink.PolicyId,
                    OuObjectId = toLink.OuObjectId
                });
                var response = await client.PutJsonAsync($"api/v1/groups/{toLink.Id}", content, cancelToken);
                await response.EnsureSuccessStatusCodeAndReadBody();
            }
            catch (Exception e)
            {
                Logger.Error("Could not update group", e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// A null or empty name throws inside the try, where it is logged and rethrown. The Group
        /// returned is deserialized from the server's reply, not built from the arguments.
        /// </summary>
        public async Task<Group> CreateGroup(string name, string parentId, string policyId, string ouObjectId)
        {
            try
            {
                if (string.IsNullOrEmpty(name))
                {
                    throw new ArgumentNullException(nameof(name));
                }

                var client = clientFactory.BuildAuthenticatedClient();
                var content = JsonConvert.SerializeObject(new NewGroupRequest
                {
                    Name = name,
                    ParentId = parentId,
                    PolicyId = policyId,
                    OuObjectId = ouObjectId
                });
                var response = await client.PostJsonAsync("api/v1/groups", content, cancelToken);
                await response.EnsureSuccessStatusCodeAndReadBody();

                return await response.DeserializeResponse<Group>();
            }
            catch (Exception e)
            {
                Logger.Error($"Error creating group in nebula {e}");
                throw;
            }
        }

        /// <summary>
        /// Sends mappings in batches of machineUploadLimit, one POST per batch through
        /// UploadMachines, and stops at the first batch that fails. Example: 1200 mappings go out
        /// as 500, 500 and 200. Because the loop is a do-while, an empty sequence still sends one
        /// POST with an empty list. mapping is enumerated again by Count and by each Skip/Take, so
        /// a lazily built sequence is evaluated several times.
        /// </summary>
        public async Task UploadADMachineMapping(IEnumerable<NebulaMachineGroupMapping> mapping)
        {
            try
            {
                if (mapping == null)
                {
                    throw new ArgumentNullException(nameof(mapping));
                }

                var client = clientFactory.BuildAuthenticatedClient();
                //Take 500 machines at a time
                var count = mapping.Count();
                int sentCount = 0;
                do
                {
                    var result = mapping.Skip(sentCount).Take(machineUploadLimit).ToList();
                    count -= result.Count();
                    sentCount += result.Count();
                    await UploadMachines(result, client);

                } while (count > 0);
            }
            catch (Exception e)
            {
                Logger.Error($"Error creating group in nebula {e}");
                throw;
            }
        }

        private async Task UploadMachines(IEnumerable<NebulaMachineGroupMapping> mapping, IClient client)
        {
            var content = JsonConvert.SerializeObject(mapping);
            var response = await client.PostJsonAsync("/api/v1/account/ad/machines", content, cancelToken);
            await response.EnsureSuccessStatusCodeAndReadBody();
        }

        /// <summary>
        /// Both arguments must be non-empty. The file is streamed as the raw PUT body, with the
        /// account id in a custom header and the file name in a Content-Disposition header. The Id
        /// from the response is returned.
        /// </summary>
        public async Task<string> UploadZenletixMigration(string accountId, string zenletixFilepath)
        {
            try
            {
                if (string.IsNullOrEmpty(accountId))
                {
                    throw new ArgumentNullException(nameof(accountId));
                }

                if (string.IsNullOrEmpty(zenletixFilepath))
                {
                    throw new ArgumentNullException(nameof(zenletixFilepath));
                }

                var client = clientFactory.BuildAuthenticatedClient();

                using (var fsZenletixMigration = File.OpenRead(zenletixFilepath))
                using (var content = new StreamContent(fsZenletixMigration))
                {
                    var fileName = Path.GetFileName(zenletixFilepath);
                    content.Headers.Add("X-ZALDALIO-AccountId", accountId);
                    content.Headers.Add("Content-Type", "application/zip");
                    content.Headers.Add("Content-Disposition", "form-data; name=\"ZENLETIXMigrationFile\"; filename=\"" + fileName + "\"");

                    var response = await client.PutAsync("/api/v1/migrate", content, cancelToken);
                    await response.EnsureSuccessStatusCodeAndReadBody();

                    var migratePutResponse = await response.DeserializeResponse<MigratePutResponse>();

                    return migratePutResponse.Id;
                }
            }
            catch (Exception e)
            {
                Logger.Error($"Error upload zenletix migration file {e}");
                throw;
            }
        }

        /// <summary>
        /// The account id travels in the same custom header that the upload uses. The job id is
        /// appended to the query string as given.
        /// </summary>
        public async Task<MigrateGetResponse> GetZenletixMigrationStatus(string accountId, string zenletixJobId)
        {
            try
            {
                if (string.IsNullOrEmpty(accountId))
                {
                    throw new ArgumentNullException(nameof(accountId));
                }

                if (string.IsNullOrEmpty(zenletixJobId))
                {
                    throw new ArgumentNullException(nameof(zenletixJobId));
                }

                var client = clientFactory.BuildAuthenticatedClient();

                var headers = new Dictionary<string, string>();
                headers.Add("X-ZALDALIO-AccountId", accountId);

                var response = await client.GetAsync("/api/v1/migrate?id=" + zenletixJobId, headers, cancelToken);
                await response.EnsureSuccessStatusCodeAndReadBody();
                return await response.DeserializeResponse<MigrateGetResponse>();
            }
            catch (Exception e)
            {
                Logger.Error($"Error get zenletix migration status {e}");
                throw;
            }
        }

        /// <summary>
        /// Writes to the same store that Login fills. Errors from the store are logged and not
        /// rethrown.
        /// </summary>
        public void SetAuthTokens(APITokens tokens)
        {
            try
            {
                store.SetTokens(tokens);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        /// <summary>
        /// Checks to make sure we can access using the credentials that we have. If not, return the error as a string in the boolean pair. If the test was a success,
        /// returns the message as and empty string, in the boolean pair.
        /// </summary>
        /// <param name="uriToTest"></param>
        /// <returns></returns>
        public async Task<ConnectionTestResult> TestDownloadServerConnection(Uri uriToTest)
        {
            // Makes one request to the full URI with a 30-second timeout, using the proxy field
            // when it is set. Success requires a 200 OK. Any other outcome leaves Success false
            // and puts a message naming the host in Message. On success, Message holds the
            // completion text rather than an empty string.
            const int cSN_TIMEOUT = 30000; // 30 seconds

            string testMsg = string.Empty;
            var result = new ConnectionTestResult();

            var testConRequest = System.Net.WebRequest.Create(uriToTest) as HttpWebRequest;
            if(proxy != null)
            {
                testConRequest.Proxy = proxy;
            }
            testConRequest.Timeout = cSN_TIMEOUT;
            try
            {
                using (var testConResponse = await testConRequest.GetResponseAsync() as HttpWebResponse)
                {
                    if (testConResponse.StatusCode != HttpStatusCode.OK)
                    {
                        throw new Exception($"Http response code {testConResponse.StatusCode} received");
                    }
                }

                testMsg = "Connection test completed successfully";
                result.Success = true;
            }
            catch (TimeoutException timeoutEx)
            {
                testMsg = "Failed to connect to " + uriToTest.Host + " in the time allotted.";
                Logger.Error("A timeout occurred while testing connectivity to " + uriToTest.Host, timeoutEx);
            }
            catch (Exception ex)
            {
                testMsg = "Cannot reach \"" + uriToTest.Host +
                    "\" to download the installation packages.\r\nPlease check your internet connection and firewall settings.";

                Logger.Error(testMsg, ex);
            }

            result.Message = testMsg;
            return result;
        }
    }
}
