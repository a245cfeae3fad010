namespace Lantanix.Prompter.Core.Models
{
    using System.Collections.Generic;

    /// <summary>
    /// Represents the advertising configuration loaded from source URL.
    /// </summary>
    public class AdvertisingConfig
    {
        /// <summary>
        /// Ticker messages that scroll across the output.
        /// </summary>
        public List<TickerMessage> Ticker { get; set; } = new List<TickerMessage>();

        /// <summary>
        /// Banner images that rotate in the output.
        /// </summary>
        public List<BannerItem> Banners { get; set; } = new List<BannerItem>();
    }

    /// <summary>
    /// Single ticker message.
    /// </summary>
    public class TickerMessage
    {
        /// <summary>
        /// Text to display in the ticker.
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Hyperlink URL when clicked.
        /// </summary>
        public string Href { get; set; }

        /// <summary>
        /// Background color in hex format (без #).
        /// </summary>
        public string Background { get; set; } = "000000";

        /// <summary>
        /// Text color in hex format (без #).
        /// </summary>
        public string TextColor { get; set; } = "FFFFFF";

        /// <summary>
        /// Display duration in milliseconds.
        /// </summary>
        public int Timer { get; set; } = 5000;
    }

    /// <summary>
    /// Single banner item.
    /// </summary>
    public class BannerItem
    {
        /// <summary>
        /// URL of the banner image.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Hyperlink URL when clicked.
        /// </summary>
        public string Href { get; set; }

        /// <summary>
        /// Display duration in milliseconds.
        /// </summary>
        public int Timer { get; set; } = 5000;
    }

    /// <summary>
    /// Advertising sources for redundancy.
    /// </summary>
    public static class AdvertisingSources
    {
        /// <summary>
        /// Advertising sources in priority order, each paired with its own image base.
        /// </summary>
        public static readonly AdvertisingSource[] All = new AdvertisingSource[]
        {
            new AdvertisingSource(
                "http://vendor.example/conf/lite.json",
                "http://vendor.example"),
            new AdvertisingSource(
                "http://ads-mirror.example/ads/lite.json",
                "http://ads-mirror.example/ads"),
        };

        /// <summary>
        /// Matches the retired legacy host, which is replaced with the current host.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex LegacyHost =
            new System.Text.RegularExpressions.Regex(
                @"legacy-ads\.example",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant
                | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>
        /// Rewrites the legacy host in a banner URL/href to the current host.
        /// Returns the input unchanged when it is null or empty.
        /// </summary>
        public static string RewriteLegacyDomain(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return url;
            }

            return LegacyHost.Replace(url, "current-ads.example");
        }
    }

    /// <summary>
    /// Represents an advertising source paired with the server that serves its
    /// image files.
    /// </summary>
    public sealed class AdvertisingSource
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AdvertisingSource"/> class.
        /// </summary>
        /// <param name="configUrl">URL of the banner-catalog JSON.</param>
        /// <param name="imageBaseUrl">Root URL that relative image paths inside the catalog resolve against.</param>
        public AdvertisingSource(string configUrl, string imageBaseUrl)
        {
            this.ConfigUrl = configUrl;
            this.ImageBaseUrl = imageBaseUrl;
        }

        /// <summary>
        /// URL of the banner-catalog JSON.
        /// </summary>
        public string ConfigUrl { get; }

        /// <summary>
        /// Root URL that relative image paths inside the catalog resolve against.
        /// </summary>
        public string ImageBaseUrl { get; }
    }
}
