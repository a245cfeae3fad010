namespace Lantanix.Prompter.Core.Models
{
    using System;

    /// <summary>
    /// Terms-of-use version, acceptance state and the terms links.  The app only
    /// holds the current version and links out, so a bump of
    /// <see cref="CurrentVersion"/> makes every user re-accept once.
    /// </summary>
    public static class LegalTerms
    {
        /// <summary>
        /// Current terms version (UTC date).  Bump it when the text changes materially.
        /// </summary>
        public const string CurrentVersion = "2026-11-01";

        private const string Site = "https://vendor.example/";

        /// <summary>Maps a UI language to the site language prefix (uk/ru/en).</summary>
        public static string SiteLanguage(string uiLanguage)
        {
            switch ((uiLanguage ?? "").Trim().ToLowerInvariant())
            {
                case "uk": return "uk";
                case "ru": return "ru";
                default: return "en";
            }
        }

        public static string TermsUrl(string uiLanguage)
            => Site + SiteLanguage(uiLanguage) + "/terms/";

        public static string PrivacyUrl(string uiLanguage)
            => Site + SiteLanguage(uiLanguage) + "/privacy/";

        /// <summary>
        /// URL of the third-party licences page.
        /// </summary>
        public static string ThirdPartyUrl(string uiLanguage)
            => Site + SiteLanguage(uiLanguage) + "/terms/third-party/";

        /// <summary>
        /// URL for a legal document by kind: <c>terms</c>, <c>privacy</c> or
        /// <c>third-party</c> (see <see cref="ThirdPartyUrl"/>), resolved in the given
        /// UI language.  An unrecognized <paramref name="kind"/> returns null.
        /// </summary>
        public static string UrlFor(string kind, string uiLanguage)
        {
            switch (kind)
            {
                case "terms": return TermsUrl(uiLanguage);
                case "privacy": return PrivacyUrl(uiLanguage);
                case "third-party": return ThirdPartyUrl(uiLanguage);
                default: return null;
            }
        }

        /// <summary>True when the stored record does not cover the current terms.</summary>
        public static bool NeedsNotice(LegalSettings legal)
            => legal == null
               || !string.Equals(legal.AcceptedTermsVersion, CurrentVersion, StringComparison.Ordinal);

        /// <summary>Records acceptance of the current terms.</summary>
        public static void Accept(LegalSettings legal, DateTime utcNow)
        {
            if (legal == null)
            {
                throw new ArgumentNullException(nameof(legal));
            }

            legal.AcceptedTermsVersion = CurrentVersion;
            legal.AcceptedTermsAtUtc = DateTime.SpecifyKind(utcNow, DateTimeKind.Utc);
        }
    }

    /// <summary>
    /// Record of terms-of-use acceptance.
    /// </summary>
    public class LegalSettings
    {
        /// <summary>Version (UTC date) of the terms the user accepted; null if never accepted.</summary>
        public string AcceptedTermsVersion { get; set; }

        /// <summary>When the user accepted the terms, in UTC; null if never accepted.</summary>
        public DateTime? AcceptedTermsAtUtc { get; set; }
    }
}
