using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace NebulaCommunication.Compression
{
    /// <summary>
    /// Gzips outgoing request bodies.
    /// </summary>
    public class GzipHttpHandler : DelegatingHandler
    {
        public GzipHttpHandler(HttpMessageHandler innerHandler) : base(innerHandler)
        {
            if (innerHandler == null)
            {
                throw new ArgumentNullException("An instance innerHandler is required");
            }
            InnerHandler = innerHandler;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Only POST and PUT bodies are compressed. Other methods, including GET and DELETE,
            // pass through unchanged, as do a request without a body and a body already gzipped
            // here (a request resent after a 401).
            if ((request.Method == HttpMethod.Post | request.Method == HttpMethod.Put) && request.Content != null && !(request.Content is GzipContent))
            {
                request.Content = new GzipContent(request.Content);
            }
            return base.SendAsync(request, cancellationToken);
        }
    }
}
