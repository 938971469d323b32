/*
 * Logs each outgoing request's URI, headers and body at Info level, then passes the request on to
 * the inner handler; responses are not logged. Authorization values and any body mentioning a
 * password are masked.
 */
namespace NebulaCommunication.Logging
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Threading.Tasks;
    using Common.Logging;

    public class HttpMessageLoggingHandler : DelegatingHandler
    {
        private static readonly ILog logger = LogManager.GetLogger("HttpMessageLoggingHandler"); 

        public HttpMessageLoggingHandler(HttpMessageHandler innerHandler)
            : base(innerHandler)
        {
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken cancellationToken)
        {
            // log the request details
            logger.Info(string.Format("Sending request to {0}", request.RequestUri));

            // log the headers
            if (request.Headers != null)
            {
                List<string> headerList = new List<string>();
                headerList.Add("Headers");
                foreach (var header in request.Headers)
                {
                    string headerValue = null;

                    // Header names compare case-insensitively. For a value of length 15, the log
                    // shows five asterisks plus the four characters starting five from the end, so
                    // the final character never appears; a value of five or fewer characters shows
                    // only the asterisks.
                    if (string.Equals(header.Key, "Authorization", StringComparison.OrdinalIgnoreCase))
                    {
                        string fullValue = string.Join(",", header.Value.ToArray());
                        headerValue = "*****";
                        if (fullValue.Length > 5)
                        {
                            headerValue += fullValue.Substring(fullValue.Length - 5, 4);
                        }
                    }
                    else if (header.Value != null)
                    {
                        headerValue = string.Join(",", header.Value.ToArray());
                    }

                    
                    headerList.Add(string.Format("{0}={1}", header.Key, headerValue));
                }
                
                logger.Info(string.Join(Environment.NewLine, headerList));
            }

            // log the content
            if (request.Content != null)
            {
                // Blocks on the read, so the whole body is buffered before the request is sent.
                var streamTask = request.Content.ReadAsStreamAsync();
                streamTask.Wait();
                var stream = streamTask.Result;
                // The reader is left undisposed, since disposing it would close the stream the
                // send still needs.
                var reader = new StreamReader(stream);
                string contentValue = reader.ReadToEnd();
                // Any case of the word anywhere in the body hides the entire body.
                if (contentValue.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    contentValue = "*****";
                }

                logger.Info(string.Format("Request content {0}", contentValue));

                // Rewinds so the inner handler sends the body from its start; this requires the
                // content stream to support seeking.
                stream.Seek(0, SeekOrigin.Begin);
            }

            return base.SendAsync(request, cancellationToken);
        }
    }
}
