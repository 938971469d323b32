/*
 * Base for delegating handlers that put a Bearer Authorization header on outgoing requests,
 * sharing one AuthTokenStore with its subclasses.
 */
using System.Net.Http;
using NebulaCommunication.Contract;

namespace NebulaCommunication.Auth
{
    /// <summary>
    /// Base handler that adds the bearer authorization header to requests
    /// </summary>
    public class BaseAuthHandler : DelegatingHandler
    {
        protected const string authHeader = "Authorization";

        protected readonly AuthTokenStore store;

        public BaseAuthHandler(HttpMessageHandler innerHandler, AuthTokenStore store) : base(innerHandler)
        {
            this.store = store;
        }

        protected virtual void AddAuthHeader(APIToken token, HttpRequestMessage request)
        {
            // Any existing Authorization header is dropped first, so a resent request carries a
            // single value.
            if (request.Headers.Contains(authHeader))
            {
                request.Headers.Remove(authHeader);
            }
            request.Headers.Add(authHeader, GetAuthValue(store.AuthToken));
        }

        protected virtual string GetAuthValue(APIToken token)
        {
            // A null token still yields a header: the value becomes "Bearer " with nothing after
            // it.
            return string.Format("Bearer {0}", token != null ? token.Token : "");
        }
    }
}
