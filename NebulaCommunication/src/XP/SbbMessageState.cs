/*
 * Bundles a pending request with its completion source, cancellation token and lock object so they
 * travel together.
 */
namespace NebulaCommunication.XP
{
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;

    public class SbbMessageState
    {
        public TaskCompletionSource<HttpResponseMessage> Tcs { get; set; }

        public CancellationToken CancellationToken { get; set; }

        public HttpRequestMessage Request { get; set; }

        public object SyncObject { get; set; }
    }
}
