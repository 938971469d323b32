/*
 * Declares a disposable factory contract that holds connection settings (proxy, base address,
 * request logging) and builds authenticated or unauthenticated clients, optionally over a base
 * handler the caller supplies.
 */
using System;
using System.Net;
using System.Net.Http;

namespace NebulaCommunication
{
    public interface IClientFactory : IDisposable
    {
        /// <summary>
        /// Write-only: the proxy can be set but not read back through this interface.
        /// </summary>
        IWebProxy WebProxy { set; }

        Uri BaseUri { get; set; }

        bool LogRequests { get; set; }

        IClient BuildAuthenticatedClient(HttpMessageHandler baseHandler);

        IClient BuildAuthenticatedClient();

        HttpMessageHandler GetBaseHandler();

        HttpMessageHandler GetBaseHandler(bool autoRedirect);

        /// <summary>
        /// AuthTokenRefreshHandler sends its refresh request through a client built here.
        /// </summary>
        IClient BuildUnAuthenticatedClient();
    }
}
