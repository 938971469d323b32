using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Common.Logging.Simple;
using NebulaCommunication.Auth;
using NebulaCommunication.Compression;
using NebulaCommunication.Contract;
using NebulaCommunication.Logging;
using Xunit;

namespace EndpointAgentDeploymentTool.Tests.NebulaCommunication
{
    /// <summary>
    /// Host-free J9/J27 handlers: gzip of request bodies, the resend after a 401 and masked request logging.
    /// </summary>
    public class HandlerTests
    {
        /// <summary>
        /// Last handler of the chain: keeps what it was sent, body unzipped.
        /// </summary>
        private class Capture : HttpMessageHandler
        {
            public string Body;
            public bool Gzipped;
            public HttpStatusCode Status = HttpStatusCode.OK;

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                Gzipped = request.Content?.Headers.ContentEncoding.Contains("gzip") == true;
                var body = new MemoryStream();
                await (request.Content?.CopyToAsync(body) ?? Task.CompletedTask);
                body.Position = 0;
                Body = new StreamReader(Gzipped ? new GZipStream(body, CompressionMode.Decompress) : (Stream)body).ReadToEnd();
                return new HttpResponseMessage(Status);
            }
        }

        [Theory]
        [InlineData("POST", "{\"a\":1}", true)]
        [InlineData("DELETE", "{\"a\":1}", false)]
        [InlineData("PUT", null, false)]
        public async Task GzipHttpHandler_GzipsPostAndPutBodies(string method, string body, bool gzipped)
        {
            var capture = new Capture();

            await new HttpClient(new GzipHttpHandler(capture)).SendAsync(new HttpRequestMessage(new HttpMethod(method), "http://127.0.0.1/x") { Content = body == null ? null : new StringContent(body) });

            Assert.Equal((gzipped, body ?? ""), (capture.Gzipped, capture.Body));
        }

        /// <summary>
        /// A 401 makes the handler sign in again and resend the request; its body stays gzipped once.
        /// </summary>
        [Fact]
        public async Task UnAuthenticatedHandler_ResendsThePostBodyGzippedOnce()
        {
            var capture = new Capture { Status = HttpStatusCode.Unauthorized };
            var handler = new UnAuthenticatedHandler(new GzipHttpHandler(capture), new AuthTokenStore(false), () =>
            {
                capture.Status = HttpStatusCode.OK;
                return Task.FromResult(new APITokens { AuthToken = new APIToken { Token = "new", Expiration = DateTime.UtcNow.AddHours(1) } });
            });

            var response = await new HttpClient(handler).PostAsync("http://127.0.0.1/x", new StringContent("{\"a\":1}"));

            Assert.Equal((HttpStatusCode.OK, true, "{\"a\":1}"), (response.StatusCode, capture.Gzipped, capture.Body));
        }

        [Theory]
        [InlineData("Bearer abc12345", "{\"email\":\"a\",\"password\":\"p\"}", "Authorization=*****1234", "Request content *****")]
        [InlineData("abc", "{\"name\":\"g\"}", "Authorization=*****", "Request content {\"name\":\"g\"}")]
        public async Task HttpMessageLoggingHandler_MasksTheAuthorizationAndPasswordBodies(string authorization, string body, string loggedHeader, string loggedBody)
        {
            var field = typeof(HttpMessageLoggingHandler).GetField("logger", BindingFlags.NonPublic | BindingFlags.Static);
            var original = field.GetValue(null);
            var logger = new CapturingLogger(new CapturingLoggerFactoryAdapter(), "test");
            field.SetValue(null, logger);
            var capture = new Capture();
            var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1/x") { Content = new StringContent(body) };
            request.Headers.TryAddWithoutValidation("Authorization", authorization);
            try
            {
                await new HttpClient(new HttpMessageLoggingHandler(capture)).SendAsync(request);
            }
            finally
            {
                field.SetValue(null, original);
            }

            var log = string.Join("\n", logger.LoggerEvents.Select(e => e.RenderedMessage));
            Assert.Contains(loggedHeader, log);
            Assert.Contains(loggedBody, log);
            Assert.DoesNotContain(authorization, log);
            Assert.Equal(body, capture.Body);
        }
    }
}
