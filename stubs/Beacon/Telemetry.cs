// Stand-in for the maker's Beacon telemetry library (no registry serves it): a queue that posts
// each item's payload to the telemetry URI. Only what the application calls is here.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Beacon.Enums;

namespace Beacon.Enums
{
    /// <summary>
    /// Where a telemetry item is in its delivery.
    /// </summary>
    public enum TelemetryItemStatus
    {
        Queued,
        Sent,
        Failed
    }
}

namespace Beacon
{
    /// <summary>
    /// One telemetry record: a JSON payload and its delivery state.
    /// </summary>
    public interface ITelemetryItem
    {
        string Payload { get; set; }
        TelemetryItemStatus Status { get; set; }
        Exception Error { get; set; }
        bool ValidatePayload();
    }

    /// <summary>
    /// Queues telemetry items and delivers them in the background once started.
    /// </summary>
    public interface ITelemetryController : IDisposable
    {
        void AddItemToQueue(ITelemetryItem item);
        void Start();
    }

    /// <summary>
    /// Posts each queued item's payload (application/json) to one URI, through the proxy when one
    /// is given. Items whose payload does not validate are marked failed and not sent.
    /// </summary>
    public class NebulaTelemetryController : ITelemetryController
    {
        #region Fields
        private readonly Uri uri;
        private readonly HttpClient client;
        private readonly ConcurrentQueue<ITelemetryItem> queue = new ConcurrentQueue<ITelemetryItem>();
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private readonly object sync = new object();
        private Task worker;
        #endregion

        #region Constructors
        /// <summary>
        /// Creates the controller for the telemetry URI; proxy may be null.
        /// </summary>
        public NebulaTelemetryController(Uri uri, WebProxy proxy)
        {
            this.uri = uri;
            client = new HttpClient(new HttpClientHandler { Proxy = proxy, UseProxy = proxy != null });
        }
        #endregion

        #region Methods
        /// <summary>
        /// Adds an item; it is sent by the next (or the running) delivery pass.
        /// </summary>
        public void AddItemToQueue(ITelemetryItem item)
        {
            item.Status = TelemetryItemStatus.Queued;
            queue.Enqueue(item);
        }

        /// <summary>
        /// Starts a delivery pass unless one is running; the pass ends when the queue is empty.
        /// </summary>
        public void Start()
        {
            lock (sync)
            {
                if (worker == null || worker.IsCompleted)
                {
                    worker = Task.Run(SendQueued);
                }
            }
        }

        private async Task SendQueued()
        {
            while (!cancel.IsCancellationRequested && queue.TryDequeue(out var item))
            {
                try
                {
                    if (!item.ValidatePayload())
                    {
                        throw new InvalidOperationException("Payload did not validate");
                    }
                    using (var content = new StringContent(item.Payload ?? string.Empty, Encoding.UTF8, "application/json"))
                    using (var response = await client.PostAsync(uri, content, cancel.Token).ConfigureAwait(false))
                    {
                        response.EnsureSuccessStatusCode();
                    }
                    item.Status = TelemetryItemStatus.Sent;
                }
                catch (Exception ex)
                {
                    item.Error = ex;
                    item.Status = TelemetryItemStatus.Failed;
                }
            }
            lock (sync)
            {
                // An item queued after the loop ended but before this point would otherwise wait for the next Start.
                if (!queue.IsEmpty && !cancel.IsCancellationRequested)
                {
                    worker = Task.Run(SendQueued);
                }
            }
        }

        /// <summary>
        /// Stops delivery; items still queued are not sent.
        /// </summary>
        public void Dispose()
        {
            cancel.Cancel();
            client.Dispose();
        }
        #endregion
    }
}
