using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Velopack;

namespace ObvoRio.Updates
{
    /// <summary>
    /// The signed fleet policy for one product/channel:
    /// <c>issued_at</c>, <c>rollback_to</c>, <c>rollout</c> (version →
    /// percent), <c>blocked</c> (versions) and <c>pins</c> (install id →
    /// version). Read only after <see cref="SignedEnvelope.Open"/> verified it.
    /// </summary>
    public sealed class UpdatePolicy
    {
        [JsonProperty("issued_at", Required = Required.Always)]
        public DateTimeOffset IssuedAt { get; private set; }

        /// <summary>The fleet rollback floor, a version or null.</summary>
        [JsonProperty("rollback_to")]
        public string RollbackTo { get; private set; }

        [JsonProperty("rollout")]
        private Dictionary<string, int> Rollout { get; set; }

        [JsonProperty("blocked")]
        private List<string> Blocked { get; set; }

        [JsonProperty("pins")]
        private Dictionary<string, string> Pins { get; set; }

        /// <summary>Reads the verified payload; malformed JSON is an
        /// <see cref="UpdateTrustException"/>.</summary>
        public static UpdatePolicy Parse(byte[] payload)
        {
            try
            {
                var policy = JsonConvert.DeserializeObject<UpdatePolicy>(Encoding.UTF8.GetString(payload ?? Array.Empty<byte>()));
                if (policy != null) return policy;
            }
            catch (JsonException ex)
            {
                throw new UpdateTrustException("The update policy is malformed.", ex);
            }
            throw new UpdateTrustException("The update policy is empty.");
        }

        /// <summary>A version, or null for empty or invalid text.</summary>
        public static SemanticVersion ParseOrNull(string text)
            => !string.IsNullOrWhiteSpace(text) && SemanticVersion.TryParse(text.Trim(), out var v) ? v : null;

        /// <summary>The version this installation is pinned to, or null.</summary>
        public SemanticVersion PinnedFor(string installId)
        {
            if (string.IsNullOrEmpty(installId) || Pins == null) return null;
            foreach (var pin in Pins)
            {
                if (string.Equals(pin.Key, installId, StringComparison.OrdinalIgnoreCase))
                    return ParseOrNull(pin.Value);
            }
            return null;
        }

        public bool IsBlocked(SemanticVersion version)
        {
            if (version == null || Blocked == null) return false;
            foreach (var blocked in Blocked)
            {
                if (ParseOrNull(blocked) == version) return true;
            }
            return false;
        }

        /// <summary>0..100; a version the policy does not name is fully
        /// rolled out.</summary>
        public int RolloutPercent(SemanticVersion version)
        {
            if (version != null && Rollout != null)
            {
                foreach (var entry in Rollout)
                {
                    if (ParseOrNull(entry.Key) == version) return Math.Max(0, Math.Min(100, entry.Value));
                }
            }
            return 100;
        }

        /// <summary>The language part of a locale, lower case ("uk-UA" →
        /// "uk"); "en" when empty.</summary>
        public static string NormalizeLocale(string locale)
        {
            var language = (locale ?? "").Trim().Split('-', '_')[0].ToLowerInvariant();
            return language.Length == 0 ? "en" : language;
        }
    }
}
