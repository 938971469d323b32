/*
 * Wraps an HttpContent so that its bytes are gzip-compressed as they are written, copying the
 * inner headers and adding gzip to Content-Encoding once. The wrapper owns the inner content and
 * disposes it along with itself.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace NebulaCommunication.Compression
{
    public class GzipContent : HttpContent
    {
        private readonly HttpContent content;

        public GzipContent(HttpContent content)
        {
            this.content = content;

            foreach (var header in content.Headers)
            {
                Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            if (!Headers.ContentEncoding.Contains("gzip"))
            {
                Headers.ContentEncoding.Add("gzip");
            }
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            // leaveOpen is true, so disposing the GZipStream writes the gzip trailer without
            // closing the transport stream.
            using (GZipStream gzip = new GZipStream(stream, CompressionMode.Compress, true))
            {
                await content.CopyToAsync(gzip);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            // The compressed size is unknown until the bytes are written, so no length is
            // reported.
            length = -1;

            return false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                content.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
