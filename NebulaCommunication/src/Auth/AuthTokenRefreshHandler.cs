using System;
using System.Collections.Generic;
using Common.Logging;
using Newtonsoft.Json;
using NebulaCommunication.Contract;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace NebulaCommunication.Auth
{
    /// <summary>
    /// DelegatingHandler to ensure we have a valid authentication token
    /// When the tokens are invalid or about to expire => attempt to get a new set of tokens from refresh service
    /// </summary>
    public class AuthTokenRefreshHandler : BaseAuthHandler
    {
        private static readonly ILog logger = LogManager.GetLogger(nameof(AuthTokenRefreshHandler));
        /// <summary>
        /// Static, so every instance shares one lock, and token checks and refreshes across all
        /// clients run one at a time.
        /// </summary>
        private static object _sync = new object();

        private const string machineRefreshPath = "/api/v1/auth/refreshmachine";
        private const string userRefreshPath = "/api/v1/auth/refreshuser";

        private readonly bool isUserAuth;
        private Uri baseAddress;

        /// <summary>
        /// The factory used to build an HTTP client
        /// </summary>
        private IClientFactory httpFactory;

        public AuthTokenRefreshHandler(HttpMessageHandler innerHandler, AuthTokenStore store, Uri root, bool isUserAuth, IClientFactory factory)
            : base(innerHandler, store)
        {
            if (innerHandler == null)
            {
                throw new ArgumentNullException("An instance innerHandler is required");
            }
            InnerHandler = innerHandler;

            baseAddress = root;

            this.isUserAuth = isUserAuth;

            httpFactory = factory;
        }
        
        /// <summary>
        /// Tokens are checked, and refreshed if needed, before the request goes down the pipeline,
        /// so the header carries the newest token.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            ValidateAuthorizationHeader(request, cancellationToken);
            return base.SendAsync(request, cancellationToken);
        }


        /// <summary>
        /// Check tokens and refresh tokens if needed
        /// </summary>
        /// <param name="request"></param>
        /// <param name="cancellationToken"></param>
        private void ValidateAuthorizationHeader(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The refresh below is a blocking network call made while this lock is held; other
            // requests wait until it finishes.
            lock (_sync)
            {
                // If no tokens provided => just keep going, likely AuthNone
                if (store != null && store.AuthToken != null)
                {
                    // A refresh happens when the access token is valid but the refresh token
                    // isn't, or the refresh token expires soon. When both are invalid nothing is
                    // refreshed and the stale token is still sent.
                    if (store.AuthToken.IsValid())
                    {
                        // This happens at the beginning most of the time where we have been
                        // passed an auth token to use but not a refresh ... if we can't refresh
                        // we just continue with an auth token and hope it doesn't expire
                        // until it gets to a logged in state where we can get tokens
                        if (!store.RefreshToken.IsValid())
                        {
                            // Try and get a new refresh and auth token
                            RefreshTokens(cancellationToken);
                        }
                        // If we have a valid refresh token but it is about to expire get new ones
                        else if (store.RefreshToken.Expiration.Subtract(DateTime.Now).Days < 3)
                        {
                            // TimeSpan.Days truncates: 3 days 23 hours gives 3 and no refresh,
                            // while 2 days 23 hours gives 2 and refreshes.
                            RefreshTokens(cancellationToken);
                        }
                    }
                    // Auth token is invalid and refresh token is valid
                    else if (!store.AuthToken.IsValid() && store.RefreshToken.IsValid())
                    {
                        RefreshTokens(cancellationToken);
                    }
                    // Added after any refresh, so the request uses whatever token the store now
                    // holds.
                    AddAuthHeader(store.AuthToken, request);
                }
            }
        }

        private void RefreshTokens(CancellationToken cancellationToken)
        {
            try
            {
                // Access to the parent client is not made available in a 
                // DelegatingHandler, wil need to re-create a client for
                // making a refresh request
                IClient client = httpFactory.BuildUnAuthenticatedClient();
                
                // Determine which refreshing to do based on user or machine auth
                string path = isUserAuth ? userRefreshPath : machineRefreshPath;
                
                // Get put together the refresh header to use, i.e. `Authorization: Bearer <refreshtokenhere>`
                var headers = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>(authHeader, GetAuthValue(store.RefreshToken))
                };

                #region .Net framework 4.5 shim
                // Blocking waits; a failure surfaces as an AggregateException and lands in the
                // catch below.
                var requestTask = client.GetAsync(path, headers, cancellationToken);
                requestTask.Wait();
                var response = requestTask.Result;
                #endregion

                #region .Net framework 4.5 shim
                response.EnsureSuccessStatusCodeAndReadBody().Wait();
                var json = response.Content.ReadAsStringAsync();
                json.Wait();
                // A "null" body deserializes to null, and SetTokens then throws
                // ArgumentNullException, which is also caught below.
                var tokens = JsonConvert.DeserializeObject<APITokens>(json.Result);
                store.SetTokens(tokens);
                #endregion
            }
            catch (Exception ex)
            {
                // Failures are only logged at Debug level; the old tokens stay and the original
                // request still proceeds.
                logger.Debug("Could not refresh tokens", ex);
            }
        }
    }
}
