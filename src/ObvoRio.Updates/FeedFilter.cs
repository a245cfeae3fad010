using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Velopack;

namespace ObvoRio.Updates
{
    /// <summary>
    /// Client side of rollout / rollback / blocklist / pin policy.
    /// Velopack itself always offers the newest release on a channel, so this
    /// re-filters an already *signed and verified* feed: the trust root is the
    /// signature, never this code.
    /// </summary>
    public static class FeedFilter
    {
        /// <summary>Stable bucket in [0, 100): SHA-256 over
        /// <c>install_id|version</c>. The version is part of the hash input so
        /// each new release re-rolls the buckets.</summary>
        public static int Bucket(string installId, SemanticVersion version)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(
                    Encoding.UTF8.GetBytes((installId ?? string.Empty).ToLowerInvariant() + "|" + version));
                return ((hash[0] << 8) | hash[1]) % 100;
            }
        }

        /// <summary>Whether the policy asks THIS installation to step back to
        /// an older release than the one currently installed. A per-install
        /// pin wins over the fleet-wide rollback_to.</summary>
        public static bool RequestsDowngrade(
            UpdatePolicy policy, string installId, SemanticVersion current)
        {
            if (policy == null || current == null) return false;
            var pinned = policy.PinnedFor(installId);
            if (pinned != null) return pinned < current;
            var floor = UpdatePolicy.ParseOrNull(policy.RollbackTo);
            return floor != null && floor < current;
        }

        /// <summary>The subset of an asset list the installation may be
        /// offered: with a pin, the releases up to the pin (blocked ones
        /// removed, the pin itself kept); below the fleet rollback floor, only
        /// the floor release; otherwise the unblocked releases not newer than
        /// the current one or within the rollout percentage for its
        /// <see cref="Bucket"/>.</summary>
        public static VelopackAsset[] Apply(
            VelopackAsset[] assets, UpdatePolicy policy, string installId, SemanticVersion current)
        {
            if (assets == null) return Array.Empty<VelopackAsset>();
            if (policy == null) throw new ArgumentNullException(nameof(policy));

            var pinned = policy.PinnedFor(installId);
            var floor = UpdatePolicy.ParseOrNull(policy.RollbackTo);
            var result = new List<VelopackAsset>(assets.Length);
            foreach (var asset in assets)
            {
                var version = asset?.Version;
                if (version == null) continue;
                bool include;
                if (pinned != null)
                {
                    include = version <= pinned && (version == pinned || !policy.IsBlocked(version));
                }
                else if (floor != null && current != null && floor < current)
                {
                    include = version == floor;
                }
                else
                {
                    include = !policy.IsBlocked(version)
                           && (current != null && version <= current
                               || Bucket(installId ?? string.Empty, version)
                                  < policy.RolloutPercent(version));
                }

                if (include) result.Add(asset);
            }
            return result.ToArray();
        }
    }
}
