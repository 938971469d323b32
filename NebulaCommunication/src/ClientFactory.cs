/*
 * Builds and caches an authenticated client and an unauthenticated client that share one handler
 * chain, created lazily on first use. The chain is an HttpClientHandler with decompression and an
 * optional proxy, wrapped by GzipHttpHandler and, when logging is on, by
 * HttpMessageLoggingHandler. The authenticated client adds UnAuthenticatedHandler and
 * AuthTokenRefreshHandler on top, both given the token store and the authentication callback.
 * Changing the proxy, base URI or logging flag disposes both clients and drops the chain, so the
 * next Build call picks up the new settings.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using NebulaCommunication.Auth;
using NebulaCommunication.Compression;
using NebulaCommunication.Logging;

namespace NebulaCommunication
{
    using System.Threading.Tasks;
    using NebulaCommunication.Contract;

    public class ClientFactory : IClientFactory, IDisposable
    {
        /// <summary>
        /// Token store handed to both authentication handlers of the authenticated client.
        /// </summary>
        private readonly AuthTokenStore store;

        /// <summary>
        /// Lock for the logging flag setter and for building the shared handler chain.
        /// </summary>
        private readonly object sync = new object();

        private bool logRequests;

        /// <summary>
        /// Cached client; null until first built, and null again after a reset or Dispose.
        /// </summary>
        private MBWebClient authenticatedClient;

        private MBWebClient unAuthenticatedClient;

        private IWebProxy webProxy;

        private readonly Func<Task<APITokens>> authenticateMethod;

        /// <summary>
        /// Outermost handler of the shared chain, reused by both clients until a reset clears it.
        /// </summary>
        private HttpMessageHandler fullHandler;

        private Uri baseUri;

        /// <summary>
        /// Applied only to the authenticated client; null falls back to mb_default.
        /// </summary>
        private string userAgent;

        public ClientFactory(AuthTokenStore store, Func<Task<APITokens>> authenticateMethod, string userAgent)
        {
            this.store = store;
            this.authenticateMethod = authenticateMethod;
            this.userAgent = userAgent;
        }

        public IWebProxy WebProxy
        {
            set
            {
                // Compared by reference, so setting the same proxy object again keeps the cached
                // clients.
                if (this.webProxy != value)
                {
                    this.ResetClients();
                    this.webProxy = value;
                }
            }
        }

        public Uri BaseUri
        {
            get
            {
                return this.baseUri;
            }

            set
            {
                // Uri overloads != to compare by value, so assigning an equal but separate Uri
                // does not reset the clients. The base address is copied into each client when it
                // is built, which is why a change needs a rebuild.
                if (this.baseUri != value)
                {
                    ResetClients();
                    this.baseUri = value;
                }
            }
        }

        // Resets all the clients, setting them up for future use
        private void ResetClients()
        {
            if (this.authenticatedClient != null)
            {
                this.authenticatedClient.Dispose();
                this.authenticatedClient = null;
            }

            if (this.unAuthenticatedClient != null)
            {
                this.unAuthenticatedClient.Dispose();
                this.unAuthenticatedClient = null;
            }

            // Disposing an HttpClient built over a handler also disposes that handler, so the
            // shared chain is unusable after the disposals above and must be rebuilt.
            this.fullHandler = null;
        }

        public bool LogRequests
        {
            set
            {
                lock (this.sync)
                {
                    // The logging wrapper is only added when the chain is built, so a change takes
                    // effect only through this reset.
                    if (this.logRequests != value)
                    {
                        this.ResetClients();
                        this.logRequests = value;
                    }
                }
            }

            get
            {
                return this.logRequests;
            }
        }

        public IClient BuildAuthenticatedClient(HttpMessageHandler baseHandler)
        {
            // Once built, the cached client is returned and baseHandler is ignored.
            if (this.authenticatedClient != null)
            {
                return this.authenticatedClient;
            }

            // A request passes through AuthTokenRefreshHandler, then UnAuthenticatedHandler, then
            // baseHandler. BaseUri is read now, so later changes reach it only through the reset
            // in the BaseUri setter.
            var refreshHandler = new AuthTokenRefreshHandler(
                                    new UnAuthenticatedHandler(baseHandler, this.store, this.authenticateMethod),
                                    this.store,
                                    this.BaseUri,
                                    isUserAuth: true,
                                    factory: this);

            this.authenticatedClient = new MBWebClient(refreshHandler);
            this.authenticatedClient.DefaultRequestHeaders.UserAgent.ParseAdd(this.userAgent ?? "mb_default");

            this.authenticatedClient.BaseAddress = this.BaseUri;
            return this.authenticatedClient;
        }

        public IClient BuildAuthenticatedClient()
        {
            if (this.authenticatedClient != null)
            {
                return this.authenticatedClient;
            }

            HttpMessageHandler fullHandler = this.BuildBaseHandler();

            return this.BuildAuthenticatedClient(fullHandler);
        }

        private HttpMessageHandler BuildBaseHandler()
        {
            lock (this.sync)
            {
                if (this.fullHandler != null)
                {
                    return this.fullHandler;
                }

                // Wrapping order sets the chain: with logging on, a request goes through
                // HttpMessageLoggingHandler, then GzipHttpHandler, then HttpClientHandler.
                this.fullHandler = GetBaseHandler();
                this.fullHandler = new GzipHttpHandler(this.fullHandler);

                if (this.logRequests)
                {
                    this.fullHandler = new HttpMessageLoggingHandler(this.fullHandler);
                }
                
                return this.fullHandler;
            }
        }

        public HttpMessageHandler GetBaseHandler()
        {
            return this.GetBaseHandler(true);
        }

        public HttpMessageHandler GetBaseHandler(bool autoRedirect)
        {
            // A new handler on each call, not cached; callers can build their own chain from it
            // and pass it to BuildAuthenticatedClient(baseHandler).
            var handler = new HttpClientHandler();
            if (handler.SupportsAutomaticDecompression)
            {
                handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            }

            handler.AllowAutoRedirect = autoRedirect;

            if (this.webProxy != null)
            {
                handler.UseProxy = true;
                handler.Proxy = this.webProxy;
            }
            
            return handler;
        }

        public IClient BuildUnAuthenticatedClient()
        {
            if (this.unAuthenticatedClient != null)
            {
                return this.unAuthenticatedClient;
            }

            // Same handler instance as the authenticated client, but with no authentication
            // handlers and no user agent.
            HttpMessageHandler handler = this.BuildBaseHandler();

            this.unAuthenticatedClient = new MBWebClient(handler);
            this.unAuthenticatedClient.BaseAddress = this.BaseUri;
            return this.unAuthenticatedClient;
        }

        public void Dispose()
        {
            if (this.authenticatedClient != null)
            {
                this.authenticatedClient.Dispose();
                this.authenticatedClient = null;
            }

            if (this.unAuthenticatedClient != null)
            {
                this.unAuthenticatedClient.Dispose();
                this.unAuthenticatedClient = null;
            }
        }
    }
}
