/*
 * Retries a request once after a 401 by calling the supplied authenticate function for fresh
 * tokens. New tokens go to the shared store, the Authorization header is rebuilt and the request
 * is sent again through the inner handler. If no tokens come back, the 401 is turned into a 503.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Common.Logging;
using NebulaCommunication.Contract;

namespace NebulaCommunication.Auth
{
    /// <summary>
    /// On 401 response => attempt to get a new set of tokens using the authenticate function and retry
    /// </summary>
    public class UnAuthenticatedHandler : BaseAuthHandler
    {
        private static readonly ILog logger = LogManager.GetLogger(nameof(UnAuthenticatedHandler));

        private readonly Func<Task<APITokens>> authenticate;

        public UnAuthenticatedHandler(HttpMessageHandler innerHandler, AuthTokenStore store, Func<Task<APITokens>> authenticate)
            : base(innerHandler, store)
        {
            this.authenticate = authenticate;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            HttpResponseMessage response = await base.SendAsync(request, cancellationToken);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                APITokens tokens = await authenticate();
                if (tokens != null)
                {
                    store.SetTokens(tokens);
                    AddAuthHeader(store.AuthToken, request);
                    response.Dispose();
                    // The retry goes through base.SendAsync, not this method, so a second 401 is
                    // returned as it is rather than looping.
                    return await base.SendAsync(request, cancellationToken);
                }
                // Callers see 503 here, which tells a failed authenticate call apart from a 401
                // returned by the retry.
                response.StatusCode = HttpStatusCode.ServiceUnavailable;
                logger.Info("Authenticate method returned null tokens");
            }
            return response;
        }
    }
}
