/*
 * Extends HttpClient with the IClient operations: GET, POST, PUT and DELETE calls that can carry
 * extra per-request headers, paged GETs, and typed calls for login and installer data. Every call
 * that takes headers builds an HttpRequestMessage in ConvertToSendAsync and sends it through
 * HttpClient.SendAsync, so the handler chain and DefaultRequestHeaders still apply. Typed calls
 * post or fetch JSON, then hand the response to the HttpResponseMessageExtensions helpers, which
 * throw HttpException on failure and deserialize the body with Newtonsoft.Json.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NebulaCommunication.Contract;
using NebulaCommunication.Contract.User;

namespace NebulaCommunication
{
    public class MBWebClient : HttpClient, IClient
    {
        /// <summary>
        /// Relative paths resolve beneath the BaseAddress path; with a base path of /svc/, login
        /// goes to /svc/api/v1/auth/login.
        /// </summary>
        private const string UserLoginUrl = "api/v1/auth/login";
        private const string InstallerStatusUrl = "api/v1/installer_status";

        public MBWebClient()
            : base()
        {

        }

        public MBWebClient(HttpMessageHandler handler)
            : base(handler)
        {
            
        }

        public Task<HttpResponseMessage> GetAsync(string requestUri, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken)
        {
            // Sent with no content; headers may be null, in which case only the default headers go
            // out.
            return this.ConvertToSendAsync(HttpMethod.Get, null, requestUri, headers, cancellationToken);
        }

        /// <summary>
        /// Used for GET calls that normally return too much data to be used efficiently.  The method will add query
        /// params to the URL to manage the start index and page size of the data set.  The server will then only return
        /// the data between those two points
        /// </summary>
        /// <param name="requestUri">URL for the get request</param>
        /// <param name="pagingParams">Paging Params which determine what the paging range is</param>
        public Task<HttpResponseMessage> GetPagedDataAsync(string requestUri, CancellationToken cancellationToken, PagingParamsQuery pagingParams)
        {
            // Paging values are appended to the URL first; this overload takes no extra headers
            // and calls HttpClient.GetAsync directly.
            requestUri = MBWebClient.ProcessPagingParams(requestUri, pagingParams);

            return base.GetAsync(requestUri, cancellationToken);
        }

        public Task<HttpResponseMessage> GetPagedDataAsync(string requestUri, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken, PagingParamsQuery pagingParams)
        {
            requestUri = MBWebClient.ProcessPagingParams(requestUri, pagingParams);

            return this.ConvertToSendAsync(HttpMethod.Get, null, requestUri, headers, cancellationToken);
        }

        /// <summary>
        /// Returns requestUri unchanged when pagingParams is null. Otherwise start_index is always
        /// added, even when zero, after ? or &amp; depending on whether the URL already has a
        /// query. page_size is added only when positive, and since only when set, in its default
        /// string form. Example: items?type=a with StartIndex 20, PageSize 50 and no Since becomes
        /// items?type=a&amp;start_index=20&amp;page_size=50.
        /// </summary>
        private static string ProcessPagingParams(string requestUri, PagingParamsQuery pagingParams)
        {
            if (pagingParams != null)
            {
                var separator = "?";

                if (requestUri.Contains("?"))
                {
                    separator = "&";
                }

                requestUri = requestUri + string.Format("{0}start_index={1}", separator, pagingParams.StartIndex);

                if (pagingParams.PageSize > 0)
                {
                    requestUri = requestUri + string.Format("&page_size={0}", pagingParams.PageSize);
                }

                if (pagingParams.Since.HasValue)
                {
                    requestUri = requestUri + string.Format("&since={0}", pagingParams.Since);
                }
            }

            return requestUri;
        }

        public Task<HttpResponseMessage> PostAsync(string requestUri, HttpContent content, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken)
        {
            return this.ConvertToSendAsync(HttpMethod.Post, content, requestUri, headers, cancellationToken);
        }

        public Task<HttpResponseMessage> PostJsonAsync(string requestUri, string json, CancellationToken cancellationToken)
        {
            // Body is sent as UTF-8 with media type application/json; the overload without headers
            // goes to HttpClient.PostAsync.
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            return this.PostAsync(requestUri, content, cancellationToken);
        }

        public Task<HttpResponseMessage> PostJsonAsync(string requestUri, string json, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken)
        {
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            return this.PostAsync(requestUri, content, headers, cancellationToken);
        }

        public Task<HttpResponseMessage> PutAsync(string requestUri, HttpContent content, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken)
        {
            return this.ConvertToSendAsync(HttpMethod.Put, content, requestUri, headers, cancellationToken);
        }

        public Task<HttpResponseMessage> PutJsonAsync(string requestUri, string json, CancellationToken cancellationToken)
        {
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            return this.PutAsync(requestUri, content, cancellationToken);
        }

        public Task<HttpResponseMessage> PutJsonAsync(string requestUri, string json, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken)
        {
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            return this.PutAsync(requestUri, content, headers, cancellationToken);
        }

        public Task<HttpResponseMessage> DeleteAsync(string requestUri, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken)
        {
            return this.ConvertToSendAsync(HttpMethod.Delete, null, requestUri, headers, cancellationToken);
        }

        public Task<LoginResponse> UserLogin(string user, SecureString password, CancellationToken cancellationToken)
        {
            return this.UserLogin(user, password, null, cancellationToken);
        }

        public async Task<LoginResponse> UserLogin(string user, SecureString password, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken)
        {
            // The credentials are serialized to JSON and posted to the login path; headers may be
            // null.
            var response = await this.PostJsonAsync(UserLoginUrl, PrepUserCreds(user, password), headers, cancellationToken);
            return await ProcessUserLoginResult(response);
        }

        /// <summary>
        /// Same login, with a second-factor code added to the request body.
        /// </summary>
        public async Task<LoginResponse> UserLogin(string user, SecureString password, string twoFACode, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken)
        {
            var response = await this.PostJsonAsync(UserLoginUrl, PrepUserCreds(user, password, twoFACode), headers, cancellationToken);
            return await ProcessUserLoginResult(response);
        }

        private static async Task<LoginResponse> ProcessUserLoginResult(HttpResponseMessage response)
        {
            // 401 is checked first so that a rejected login surfaces as
            // UnauthorizedAccessException rather than the HttpException that other failures raise
            // below.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // If we got an unauthorized response, there is a good chance we just used the wrong username or password
                // So return that info
                throw new UnauthorizedAccessException();
            }

            await response.EnsureSuccessStatusCodeAndReadBody();
            // DeserializeResponse repeats the status check, which passes here because failures
            // have already thrown.
            return await response.DeserializeResponse<LoginResponse>();
        }

        private static string PrepUserCreds(string user, SecureString password, string twoFACode = null)
        {
            // NetworkCredential turns the SecureString into a plain string so it can be placed in
            // the JSON request; the user name passed to it is not used.
            NetworkCredential credentials = new NetworkCredential(string.Empty, password);
            return  JsonConvert.SerializeObject(new UserLoginRequest() { Email = user, Password = credentials.Password, TwoFACode = twoFACode });
        }

        public async Task<InstallerStatusResponse> GetInstallerStatus(CancellationToken cancellationToken)
        {
            var response = await this.GetAsync(InstallerStatusUrl, cancellationToken);
            
            // will throw an exception if the content wasn't parseable
            return await response.DeserializeResponse<InstallerStatusResponse>();
        }

        public async Task<InstallerStatusResponse> GetInstallerStatus(IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken)
        {
            var response = await this.GetAsync(InstallerStatusUrl, headers, cancellationToken);
            
            // will throw an exception if the content wasn't parseable
            return await response.DeserializeResponse<InstallerStatusResponse>();
        }
        
        /// <summary>
        /// The leading slash makes this path absolute, so it resolves from the host root and
        /// ignores any path in BaseAddress. Enum.GetName gives the member name, or null for an
        /// undefined value, which leaves the path ending in /installer/.
        /// </summary>
        public async Task<string> GetInstallerDownloadUrl(InstallerStatusTypeEnum installerType, CancellationToken cancellationToken)
        {
            var response = await this.GetAsync(string.Format("/api/v1/installer/{0}", Enum.GetName(typeof(InstallerStatusTypeEnum), installerType)), cancellationToken);
            
            // will throw an exception if the content wasn't parseable
            var result = await response.DeserializeResponse<NebulaCommunication.Contract.Installers.InstallerDownloadUrlResponse>();
            // A non-success status has already thrown HttpException inside DeserializeResponse
            // before Url is read.
            return result.Url;
        }
        
        public async Task<string> GetInstallerDownloadUrl(InstallerStatusTypeEnum installerType, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken)
        {
            var response = await this.GetAsync(string.Format("/api/v1/installer/{0}", Enum.GetName(typeof(InstallerStatusTypeEnum), installerType)), headers, cancellationToken);
            
            // will throw an exception if the content wasn't parseable
            var result = await response.DeserializeResponse<NebulaCommunication.Contract.Installers.InstallerDownloadUrlResponse>();
            return result.Url;
        }

        private Task<HttpResponseMessage> ConvertToSendAsync(HttpMethod method, HttpContent content, string requestUri, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken)
        {
            // Each header is added with HttpRequestHeaders.Add, so a repeated key appends another
            // value, and a content header name such as Content-Type throws
            // InvalidOperationException.
            var message = new HttpRequestMessage(method, requestUri);
            message.Content = content;
            if (headers != null)
            {
                foreach (var header in headers)
                {
                    message.Headers.Add(header.Key, header.Value);
                }
            }

            // Going through SendAsync keeps BaseAddress resolution, DefaultRequestHeaders and the
            // handler chain for these requests.
            return base.SendAsync(message, cancellationToken);
        }

        /// <summary>
        /// When called through the interface, the explicit IClient members without headers forward
        /// to HttpClient's own methods.
        /// </summary>
        Task<HttpResponseMessage> IClient.PostAsync(string requestUri, HttpContent content, CancellationToken cancellationToken)
        {
            return base.PostAsync(requestUri, content, cancellationToken);
        }

        Task<HttpResponseMessage> IClient.PutAsync(string requestUri, HttpContent content, CancellationToken cancellationToken)
        {
            return base.PutAsync(requestUri, content, cancellationToken);
        }

        Task<HttpResponseMessage> IClient.DeleteAsync(string requestUri, CancellationToken cancellationToken)
        {
            return base.DeleteAsync(requestUri, cancellationToken);
        }

        Task<HttpResponseMessage> IClient.GetAsync(string requestUri, CancellationToken cancellationToken)
        {
            return base.GetAsync(requestUri, cancellationToken);
        }
    }
}
