/*
 * Contract for a client that sends HTTP requests by path and returns the raw HttpResponseMessage,
 * plus typed calls for user login and installer lookups. Most operations come in pairs, and one of
 * each pair also takes extra headers as key-value pairs. AuthTokenRefreshHandler uses that
 * GetAsync form to send a refresh token in the Authorization header. Every method takes a
 * CancellationToken and returns a Task.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using NebulaCommunication.Contract;
using NebulaCommunication.Contract.User;

namespace NebulaCommunication
{
    public interface IClient
    {
        Task<HttpResponseMessage> PostAsync(string requestUri, HttpContent content, CancellationToken cancellationToken);

        Task<HttpResponseMessage> PostAsync(string requestUri, HttpContent content, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken);

        /// <summary>
        /// The JSON overloads take an already serialized string rather than HttpContent.
        /// </summary>
        Task<HttpResponseMessage> PostJsonAsync(string requestUri, string json, CancellationToken cancellationToken);

        Task<HttpResponseMessage> PostJsonAsync(string requestUri, string json, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken);

        Task<HttpResponseMessage> PutJsonAsync(string requestUri, string json, CancellationToken cancellationToken);

        Task<HttpResponseMessage> PutJsonAsync(string requestUri, string json, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken);

        Task<HttpResponseMessage> PutAsync(string requestUri, HttpContent content, CancellationToken cancellationToken);

        Task<HttpResponseMessage> PutAsync(string requestUri, HttpContent content, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken);

        Task<HttpResponseMessage> DeleteAsync(string requestUri, CancellationToken cancellationToken);

        Task<HttpResponseMessage> DeleteAsync(string requestUri, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken);

        Task<HttpResponseMessage> GetAsync(string requestUri, CancellationToken cancellationToken);

        Task<HttpResponseMessage> GetAsync(string requestUri, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken);

        /// <summary>
        /// Unlike the other overloads, the CancellationToken comes before the extra paging argument
        /// here.
        /// </summary>
        Task<HttpResponseMessage> GetPagedDataAsync(string requestUri, CancellationToken cancellationToken, PagingParamsQuery pagingParams);

        Task<HttpResponseMessage> GetPagedDataAsync(string requestUri, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken, PagingParamsQuery pagingParams);

        /// <summary>
        /// The password arrives as a SecureString rather than a plain string.
        /// </summary>
        Task<LoginResponse> UserLogin(string user, SecureString password, CancellationToken cancellationToken);

        Task<LoginResponse> UserLogin(string user, SecureString password, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken);

        /// <summary>
        /// This overload adds a two-factor code alongside the credentials.
        /// </summary>
        Task<LoginResponse> UserLogin(string user, SecureString password, string twoFACode, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken);

        Task<InstallerStatusResponse> GetInstallerStatus(CancellationToken cancellationToken);

        Task<InstallerStatusResponse> GetInstallerStatus(IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken);

        /// <summary>
        /// Returns the URL as a string for the chosen installer type rather than as a response
        /// object.
        /// </summary>
        Task<string> GetInstallerDownloadUrl(InstallerStatusTypeEnum installerType, CancellationToken cancellationToken);

        Task<string> GetInstallerDownloadUrl(InstallerStatusTypeEnum installerType, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken);
    }
}
