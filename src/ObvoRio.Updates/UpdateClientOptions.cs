using System;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace ObvoRio.Updates
{
    /// <summary>
    /// Construction knobs for the signed registry update client. One host,
    /// one <see cref="BaseUrl"/>, per-product/channel directories.
    /// </summary>
    public sealed class UpdateClientOptions
    {
        /// <summary>Host root of the update registry.</summary>
        public string BaseUrl { get; set; } = "";

        /// <summary>Registry directory for this product.</summary>
        public string Product { get; set; } = "";
        public string Channel { get; set; } = "";

        /// <summary>Keys this build trusts. Embedded at release time; never
        /// fetched from the registry itself.</summary>
        public TrustedKeys Keys { get; set; } = new TrustedKeys();

        /// <summary>The local json state store.</summary>
        public UpdateStateStore State { get; set; }

        /// <summary>The app's install id; empty keeps per-install pins
        /// inert.</summary>
        public string InstallId { get; set; } = "";

        /// <summary>The running version. Optional; without it rollback_to
        /// and the rollout bucket fall back to the latest local
        /// release.</summary>
        public SemanticVersion CurrentVersion { get; set; }

        /// <summary>The locale input, with English as the default.</summary>
        public Func<string> Locale { get; set; } = () => "en";

        public IFileDownloader Downloader { get; set; }
        public Func<IUpdateSource, UpdateOptions, UpdateManager> ManagerFactory { get; set; } =
            (s, o) => new UpdateManager(s, o);
        public Action<string, Exception> Log { get; set; } = (_, __) => { };
        public Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;
        public TimeSpan RemindLaterDelay { get; set; } = TimeSpan.FromHours(24);
    }
}
