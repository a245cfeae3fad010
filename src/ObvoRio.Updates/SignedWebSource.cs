using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Velopack;
using Velopack.Logging;
using Velopack.Sources;

namespace ObvoRio.Updates
{
    /// <summary>
    /// Velopack web source over the signed registry layout: a signed
    /// <c>feed.signed.json</c> plus <c>policy.signed.json</c> per
    /// product and channel.
    /// <list type="bullet">
    /// <item>the policy is verified first and rejected when it is older than
    /// one already seen (its signed <c>issued_at</c>)</item>
    /// <item>the feed is verified, every listed package must belong to the
    /// requested app and be a plain file name</item>
    /// <item>the releases offered are filtered by <see cref="FeedFilter"/>:
    /// rollout percentages, pins, rollback floor and blocked versions</item>
    /// </list>
    /// Signature verification happens before deserialization; unknown keys
    /// and every tampered byte fail. Network errors propagate as a failed
    /// check.
    /// </summary>
    public sealed class SignedWebSource : SimpleWebSource
    {
        public const string FeedFileName = "feed.signed.json";
        public const string PolicyFileName = "policy.signed.json";

        private readonly string _product;
        private readonly string _channel;
        private readonly TrustedKeys _keys;
        private readonly string _installId;
        private readonly UpdateStateStore _state;
        private readonly SemanticVersion _currentVersion;

        /// <summary>
        /// The last verified fleet policy.
        /// </summary>
        public UpdatePolicy Policy { get; private set; }

        /// <param name="product">This product's registry directory.</param>
        /// <param name="currentVersion">The running build, for the
        /// walk-back-to-floor rule and the bucket input. When null, the
        /// latest local release's version is used.</param>
        public SignedWebSource(
            string baseUrl,
            string product,
            string channel,
            TrustedKeys keys,
            string installId,
            UpdateStateStore state,
            SemanticVersion currentVersion,
            IFileDownloader downloader = null,
            double timeout = 30)
            : base(EnsureSlash(baseUrl), downloader, timeout)
        {
            _product = product;
            _channel = channel;
            _keys = keys ?? throw new ArgumentNullException(nameof(keys));
            _installId = installId ?? throw new ArgumentNullException(nameof(installId));
            _state = state ?? throw new ArgumentNullException(nameof(state));
            _currentVersion = currentVersion;
        }

        /// <summary>
        /// Loads and verifies the fleet policy, enforcing anti-rollback via the
        /// signed <c>issued_at</c>, and keeps it as <see cref="Policy"/>.
        /// </summary>
        public async Task<UpdatePolicy> LoadPolicyAsync()
        {
            var bytes = await Downloader.DownloadBytes(
                Url(PolicyFileName), null, Timeout)
                .ConfigureAwait(false);
            var policy = UpdatePolicy.Parse(
                SignedEnvelope.Open(bytes, _product, _channel, "policy", _keys));

            var streamKey = _product + "/" + _channel;
            var existing = _state.Load();
            if (existing.PolicyIssuedAt.TryGetValue(streamKey, out var known)
                && policy.IssuedAt < known)
            {
                throw new UpdateTrustException(string.Format(
                    "The update policy for {0} is older than one already seen ({1:O} < {2:O}).",
                    streamKey, policy.IssuedAt, known));
            }

            if (!existing.PolicyIssuedAt.TryGetValue(streamKey, out known) || policy.IssuedAt > known)
            {
                existing.PolicyIssuedAt[streamKey] = policy.IssuedAt;
                _state.Save(existing);
            }
            Policy = policy;
            return policy;
        }

        public override async Task<VelopackAssetFeed> GetReleaseFeed(
            IVelopackLogger logger,
            string appId,
            string channel,
            Guid? stagingId = null,
            VelopackAsset latestLocalRelease = null)
        {
            if (!string.Equals(channel, _channel, StringComparison.Ordinal))
                throw new UpdateTrustException(
                    "Channel '" + channel + "' was requested from the '" + _channel + "' source.");

            var policy = Policy ?? await LoadPolicyAsync().ConfigureAwait(false);
            var bytes = await Downloader.DownloadBytes(
                Url(FeedFileName), null, Timeout)
                .ConfigureAwait(false);
            var payload = SignedEnvelope.Open(bytes, _product, _channel, "feed", _keys);

            VelopackAssetFeed feed;
            VelopackAsset[] offered;
            feed = VelopackAssetFeed.FromJson(Encoding.UTF8.GetString(payload));
            foreach (var asset in feed.Assets)
            {
                if (appId != null && !string.Equals(asset.PackageId, appId, StringComparison.Ordinal))
                    throw new UpdateTrustException(
                        "The feed lists package '" + asset.PackageId + "', not '" + appId + "'.");
                RequireLocalFileName(asset.FileName);
            }

            offered = FeedFilter.Apply(feed.Assets, policy, _installId, _currentVersion ?? latestLocalRelease?.Version);
            logger?.Info(string.Format(
                "Signed feed {0}/{1}: {2} release(s), {3} offered to this installation.",
                _product, _channel, feed.Assets.Length, offered.Length));
            return new VelopackAssetFeed
            {
                Assets = offered
            };
        }

        public override Task DownloadReleaseEntry(
            IVelopackLogger logger,
            VelopackAsset releaseEntry,
            string localFile,
            Action<int> progress,
            CancellationToken cancelToken)
        {
            RequireLocalFileName(releaseEntry?.FileName);
            return base.DownloadReleaseEntry(logger, releaseEntry, localFile, progress, cancelToken);
        }

        private string Url(string fileName) => new Uri(BaseUri, fileName).ToString();

        /// <summary>Package files are plain names; anything else is a hostile
        /// feed trying to write or read outside the update folder.</summary>
        private static void RequireLocalFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)
                || name.IndexOf("://", StringComparison.Ordinal) >= 0
                || name.IndexOf('/') >= 0
                || name.IndexOf('\\') >= 0
                || name.IndexOf("..", StringComparison.Ordinal) >= 0)
            {
                throw new UpdateTrustException(
                    "The feed references a package outside the update folder: '" + name + "'.");
            }
        }

        private static string EnsureSlash(string url)
            => url.EndsWith("/", StringComparison.Ordinal) ? url : url + "/";
    }
}
