using System;
using System.Threading;
using System.Threading.Tasks;

namespace ObvoRio.Updates
{
    /// <summary>
    /// Runs <paramref name="tick"/> shortly after start and then on a jittered
    /// interval (default 6 h ± 30 min). The jitter keeps a fleet that booted
    /// together from polling the host in lockstep. Failures of a tick are
    /// logged and never stop the loop. Not restartable.
    /// </summary>
    public sealed class PeriodicCheck : IDisposable
    {
        private readonly Func<CancellationToken, Task> _tick;
        private readonly Action<string, Exception> _log;
        private readonly Random _random;
        private int _started;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        public static readonly TimeSpan DefaultInitialDelay = TimeSpan.FromMinutes(2);
        public static readonly TimeSpan DefaultInterval = TimeSpan.FromHours(6);
        public static readonly TimeSpan DefaultJitter = TimeSpan.FromMinutes(30);

        public TimeSpan InitialDelay { get; set; } = DefaultInitialDelay;
        public TimeSpan Interval { get; set; } = DefaultInterval;
        public TimeSpan Jitter { get; set; } = DefaultJitter;

        public PeriodicCheck(
            Func<CancellationToken, Task> tick,
            Action<string, Exception> log = null,
            Random random = null)
        {
            _tick = tick ?? throw new ArgumentNullException(nameof(tick));
            _log = log ?? ((_, __) => { });
            _random = random ?? new Random();
        }

        /// <summary>Next delay: interval plus uniform jitter in
        /// [-jitter, +jitter], never below one minute.</summary>
        public static TimeSpan NextDelay(TimeSpan interval, TimeSpan jitter, Random random)
        {
            var jitterMs = (random.NextDouble() * 2 - 1) * jitter.TotalMilliseconds;
            return TimeSpan.FromMilliseconds(
                Math.Max(TimeSpan.FromMinutes(1).TotalMilliseconds, interval.TotalMilliseconds + jitterMs));
        }

        /// <summary>Idempotent: only the first call starts the loop.</summary>
        public void Start()
        {
            if (Interlocked.Exchange(ref _started, 1) == 1) return;
            Task.Run(() => LoopAsync(_cts.Token));
        }

        private async Task LoopAsync(CancellationToken ct)
        {
            try
            {
                await Task.Delay(InitialDelay, ct).ConfigureAwait(false);
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        await _tick(ct).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested))
                    {
                        _log("Periodic update check failed: " + ex.Message, ex);
                    }

                    TimeSpan delay;
                    lock (_random) delay = NextDelay(Interval, Jitter, _random);
                    await Task.Delay(delay, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { /* host requested close */ }
        }

        public void Dispose() => _cts.Cancel();
    }
}
