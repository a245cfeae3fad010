using System;
using System.Threading;
using System.Threading.Tasks;
using Velopack;

namespace ObvoRio.Updates
{
    /// <summary>
    /// The signed registry update client: a <see cref="SignedWebSource"/>
    /// under a Velopack <see cref="UpdateManager"/>, plus the local state
    /// (last check, skipped version, remind-later).
    /// </summary>
    public sealed class UpdateClient
    {
        private readonly UpdateClientOptions _options;
        private readonly SignedWebSource _source;
        private readonly UpdateManager _manager;

        public UpdateClient(UpdateClientOptions options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
            if (_options.State == null) throw new ArgumentException("The options need a state store.", nameof(options));
            _source = new SignedWebSource(
                _options.BaseUrl, _options.Product, _options.Channel, _options.Keys, _options.InstallId ?? "", _options.State, _options.CurrentVersion, _options.Downloader);
            // Downgrades are allowed here; CheckAsync keeps one only when the
            // signed policy asks this installation to step back.
            _manager = _options.ManagerFactory(_source, new UpdateOptions
            {
                ExplicitChannel = _options.Channel,
                AllowVersionDowngrade = true
            });
        }

        /// <summary>The current local state, read from the store.</summary>
        public UpdateState State => _options.State.Load();

        /// <summary>Reloads the signed policy and asks the feed for a newer
        /// (or a rolled-back) release. Records the attempt; failures are
        /// logged and thrown.</summary>
        public async Task<UpdateOffer> CheckAsync(CancellationToken ct = default(CancellationToken))
        {
            var attempt = _options.Clock();
            try
            {
                ct.ThrowIfCancellationRequested();
                await _source.LoadPolicyAsync().ConfigureAwait(false);
                var info = await _manager.CheckForUpdatesAsync().ConfigureAwait(false);
                if (info != null && info.IsDowngrade
                    && !FeedFilter.RequestsDowngrade(_source.Policy, _options.InstallId, _options.CurrentVersion ?? _manager.CurrentVersion))
                    info = null;
                ct.ThrowIfCancellationRequested();
                _options.State.Update(s =>
                {
                    s.LastSuccessfulCheckUtc = _options.Clock();
                    s.FirstFailedCheckUtc = null;
                });
                return info == null ? null : new UpdateOffer(info, _manager);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                _options.State.Update(s => s.FirstFailedCheckUtc = s.FirstFailedCheckUtc ?? attempt);
                _options.Log("Update check failed: " + ex.Message, ex);
                throw;
            }
        }

        /// <summary>No prompt until <see cref="UpdateClientOptions.RemindLaterDelay"/> has passed.</summary>
        public void RemindLater()
            => _options.State.Update(s => s.RemindAfterUtc = _options.Clock() + _options.RemindLaterDelay);

        /// <summary>No prompt for this version again.</summary>
        public void SkipVersion(UpdateOffer offer)
        {
            if (offer == null) throw new ArgumentNullException(nameof(offer));
            _options.State.Update(s => s.SkippedVersion = offer.Version.ToString());
        }

        /// <summary>Downloads the offered release; progress 0-100.</summary>
        public Task DownloadAsync(UpdateOffer offer, Action<int> progress)
        {
            if (offer == null) throw new ArgumentNullException(nameof(offer));
            return offer.Manager.DownloadUpdatesAsync(offer.Info, progress);
        }

        /// <summary>True once checks have been tried and none got through
        /// for longer than <paramref name="span"/>.</summary>
        public bool IsChecksFailingFor(TimeSpan span)
        {
            var since = State.FirstFailedCheckUtc;
            return since.HasValue && _options.Clock() - since.Value > span;
        }
    }

    /// <summary>A release the feed offers this installation.</summary>
    public sealed class UpdateOffer
    {
        public UpdateOffer(UpdateInfo info, UpdateManager manager)
        {
            Info = info ?? throw new ArgumentNullException(nameof(info));
            Manager = manager;
        }

        public UpdateInfo Info { get; }

        /// <summary>The manager that found it (and downloads and applies it).</summary>
        public UpdateManager Manager { get; }

        public SemanticVersion Version => Info.TargetFullRelease.Version;
    }

    /// <summary>Whether to show the update prompt.</summary>
    public static class PromptRules
    {
        /// <summary>False for a skipped version or before the remind-later
        /// time, else true.</summary>
        public static bool ShouldPrompt(UpdateOffer offer, UpdateState state, DateTimeOffset now)
        {
            if (offer == null) return false;
            if (state == null) return true;
            if (string.Equals(state.SkippedVersion, offer.Version.ToString(), StringComparison.OrdinalIgnoreCase)) return false;
            return !(state.RemindAfterUtc.HasValue && now < state.RemindAfterUtc.Value);
        }
    }
}
