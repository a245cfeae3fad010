/*
 * Keeps a consent-gated event queue in memory, mirrors it to a JSON file at QueuePath and posts it
 * to the endpoint in batches. Track and the heartbeat and install helpers append under _gate and
 * persist after each change. FlushAsync copies the head of the queue, posts it without holding the
 * lock, and removes those events only after a reply that is not deferred. Without a QueuePath the
 * queue lives only in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ObvoRio.Updates
{
    /// <summary>
    /// The opt-in statistics channel. Only when <see cref="Enabled"/> returns
    /// true is anything sent: without consent <see cref="TelemetryClient.Track"/>
    /// is a no-op and <see cref="TelemetryClient.FlushAsync"/> drops the
    /// queue without transmitting it.
    /// </summary>
    public sealed class TelemetryOptions
    {
        /// <summary>
        /// The default comes from the constant in ObvoRioReleaseKeys, so every client posts there
        /// unless a caller overrides it.
        /// </summary>
        public Uri Endpoint { get; set; } = new Uri(ObvoRioReleaseKeys.TelemetryEndpoint);
        public string Product { get; set; } = "";
        public string Channel { get; set; } = "";
        public string Version { get; set; } = "";
        public string InstallId { get; set; } = "";
        /// <summary>Optional license identifier sent with each batch.</summary>
        public Func<string> License { get; set; } = () => null;
        public Func<string> Locale { get; set; } = () => "en";
        /// <summary>
        /// Checked on every Track and FlushAsync call, not cached. With the default false nothing
        /// is ever queued or sent.
        /// </summary>
        public Func<bool> Enabled { get; set; } = () => false;
        /// <summary>
        /// Empty means no file: LoadQueue starts empty and SaveQueue returns at once.
        /// </summary>
        public string QueuePath { get; set; } = "";
        public HttpMessageHandler Handler { get; set; }
        public Action<string, Exception> Log { get; set; } = (_, __) => { };
        /// <summary>
        /// Supplies event timestamps and the heartbeat clock.
        /// </summary>
        public Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;
    }

    /// <inheritdoc cref="TelemetryOptions"/>
    public sealed class TelemetryClient : IDisposable
    {
        /// <summary>Bounded queue: a device that never gets online must not
        /// grow the file forever; oldest events go first.</summary>
        public const int MaxQueue = 500;
        public const int BatchSize = 50;

        private readonly TelemetryOptions _options;
        private readonly HttpClient _http;
        private readonly object _gate = new object();
        private List<TelemetryEvent> _queue;

        public TelemetryClient(TelemetryOptions options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
            // The false argument leaves disposal of a caller-supplied handler to the caller; only
            // the HttpClient is disposed here.
            _http = _options.Handler != null ? new HttpClient(_options.Handler, false) : new HttpClient();
            _http.Timeout = TimeSpan.FromSeconds(15);
            // Events persisted by an earlier run are reloaded here, so they are retried on the
            // next flush.
            _queue = LoadQueue();
        }

        public int Pending { get { lock (_gate) return _queue.Count; } }

        /// <summary>Queues one event of the given type. No-op without
        /// consent.</summary>
        public void Track(string type, string target = null, string code = null)
        {
            if (!_options.Enabled()) return;
            lock (_gate)
            {
                _queue.Add(new TelemetryEvent { Type = type, Ts = _options.Clock(), Target = target, Code = code });
                // Trims from the front. For example, a 501st event removes the single oldest,
                // leaving 500.
                if (_queue.Count > MaxQueue) _queue.RemoveRange(0, _queue.Count - MaxQueue);
                SaveQueue();
            }
        }

        /// <summary>At most one heartbeat per 24 hours.</summary>
        public void TrackHeartbeatIfDue(UpdateStateStore state)
        {
            var now = _options.Clock();
            var s = state.Load();
            // Example: last heartbeat 10:00 yesterday, now 09:00 today, so 23 h have passed and
            // nothing is tracked.
            if (s.LastHeartbeatUtc.HasValue && now - s.LastHeartbeatUtc.Value < TimeSpan.FromHours(24))
                return;
            Track("heartbeat");
            // The timestamp is written even when Track returned early without consent, so consent
            // turned on later waits out the remaining window.
            state.Update(x => x.LastHeartbeatUtc = now);
        }

        /// <summary>Resolves the pending install marker on the boot right
        /// after an update apply: version equals → install_ok, otherwise
        /// install_failed. The marker is cleared afterwards.</summary>
        public void TrackPendingInstall(UpdateStateStore state, string installedVersion, string failureCode)
        {
            var pending = state.Load().PendingInstall;
            if (pending == null) return;
            // The comparison ignores case, so "1.2.0-RC" matches "1.2.0-rc".
            if (string.Equals(pending, installedVersion, StringComparison.OrdinalIgnoreCase))
                Track("install_ok", pending);
            else
                Track("install_failed", pending, failureCode);
            // Cleared in both outcomes, so each marker yields at most one install event.
            state.Update(s => s.PendingInstall = null);
        }

        /// <summary>Sends the queue in batches of up to <see cref="BatchSize"/>
        /// events and dequeues a batch once the server has answered it.
        /// Without consent the queue is discarded unsent. Transport failures,
        /// server errors and throttling keep the queue for the next tick.</summary>
        public async Task FlushAsync(System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
        {
            if (!_options.Enabled())
            {
                // Clearing also rewrites the file, so events queued before consent was withdrawn
                // are not sent later.
                lock (_gate) { _queue.Clear(); SaveQueue(); }
                return;
            }
            while (true)
            {
                List<TelemetryEvent> batch;
                // GetRange copies the head, so the POST below runs without the lock and Track can
                // keep appending meanwhile.
                lock (_gate) batch = _queue.GetRange(0, Math.Min(BatchSize, _queue.Count));
                if (batch.Count == 0) return;

                var batchBody = new TelemetryBatch
                {
                    Product = _options.Product,
                    InstallId = _options.InstallId,
                    Version = _options.Version,
                    Channel = _options.Channel,
                    Os = RuntimeInformation.OSDescription.Trim(),
                    Arch = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
                    Locale = UpdatePolicy.NormalizeLocale(_options.Locale()),
                    License = _options.License(),
                    Events = batch
                };
                try
                {
                    using (var content = new StringContent(
                        JsonConvert.SerializeObject(batchBody), System.Text.Encoding.UTF8, "application/json"))
                    using (var response = await _http.PostAsync(_options.Endpoint, content, ct).ConfigureAwait(false))
                    {
                        var status = (int)response.StatusCode;
                        // Deferral covers 1xx/3xx, 5xx and 429. Any other 4xx, such as 400 or 413,
                        // falls through and the batch is dequeued unsent, so one rejected batch
                        // cannot block the queue forever.
                        if (!response.IsSuccessStatusCode && (status < 400 || status >= 500 || status == 429))
                        {
                            _options.Log(string.Format("Statistics upload deferred: HTTP {0}", status), null);
                            return;
                        }
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is System.Threading.Tasks.TaskCanceledException)
                {
                    // HttpClient reports its own 15 s timeout as TaskCanceledException too; only a
                    // cancelled ct is rethrown, and a timeout defers like a network error.
                    if (ct.IsCancellationRequested) throw;
                    _options.Log("Statistics upload deferred: " + ex.Message, ex);
                    return;
                }
                lock (_gate)
                {
                    // Math.Min keeps the range valid if the queue shrank while the request was in
                    // flight, for example when trimming at MaxQueue.
                    _queue.RemoveRange(0, Math.Min(batch.Count, _queue.Count));
                    SaveQueue();
                }
            }
        }

        private List<TelemetryEvent> LoadQueue()
        {
            try
            {
                // A missing, unreadable or malformed file yields an empty queue rather than a
                // constructor failure; a file holding JSON null also maps to an empty list.
                if (!string.IsNullOrEmpty(_options.QueuePath) && File.Exists(_options.QueuePath))
                    return JsonConvert.DeserializeObject<List<TelemetryEvent>>(
                        File.ReadAllText(_options.QueuePath, System.Text.Encoding.UTF8)) ?? new List<TelemetryEvent>();
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException) { }
            return new List<TelemetryEvent>();
        }

        private void SaveQueue()
        {
            if (string.IsNullOrEmpty(_options.QueuePath)) return;
            try
            {
                var dir = Path.GetDirectoryName(_options.QueuePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Every shown caller holds _gate, so the serialized list is not modified
                // mid-write. UTF8Encoding(false) writes no byte-order mark.
                File.WriteAllText(_options.QueuePath, JsonConvert.SerializeObject(_queue),
                    new System.Text.UTF8Encoding(false));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        }

        public void Dispose() => _http.Dispose();

        internal sealed class TelemetryEvent
        {
            [JsonProperty("type")] public string Type { get; set; } = "";
            [JsonProperty("ts")] public DateTimeOffset Ts { get; set; }
            /// <summary>
            /// Null target and code are left out of the JSON rather than sent as null.
            /// </summary>
            [JsonProperty("target", NullValueHandling = NullValueHandling.Ignore)] public string Target { get; set; }
            [JsonProperty("code", NullValueHandling = NullValueHandling.Ignore)] public string Code { get; set; }
        }

        internal sealed class TelemetryBatch
        {
            [JsonProperty("product")] public string Product { get; set; } = "";
            [JsonProperty("installId")] public string InstallId { get; set; } = "";
            [JsonProperty("version")] public string Version { get; set; } = "";
            [JsonProperty("channel")] public string Channel { get; set; } = "";
            [JsonProperty("os")] public string Os { get; set; } = "";
            [JsonProperty("arch")] public string Arch { get; set; } = "";
            [JsonProperty("locale")] public string Locale { get; set; } = "";
            /// <summary>
            /// Null when the License delegate returns null, and then omitted from the batch JSON.
            /// </summary>
            [JsonProperty("license", NullValueHandling = NullValueHandling.Ignore)] public string License { get; set; }
            [JsonProperty("events")] public List<TelemetryEvent> Events { get; set; } = new List<TelemetryEvent>();
        }
    }
}
