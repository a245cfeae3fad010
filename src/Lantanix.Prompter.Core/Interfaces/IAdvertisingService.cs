namespace Lantanix.Prompter.Core.Interfaces
{
    using System;
    using System.Threading.Tasks;
    using Lantanix.Prompter.Core.Models;

    /// <summary>
    /// Interface for advertising service (ticker + banners).
    /// </summary>
    public interface IAdvertisingService
    {
        /// <summary>
        /// Loads advertising config from the best available source.
        /// </summary>
        Task<AdvertisingConfig> LoadConfigAsync();

        /// <summary>
        /// Gets the current loaded config.
        /// </summary>
        AdvertisingConfig CurrentConfig { get; }

        /// <summary>
        /// Gets the current ticker message.
        /// </summary>
        TickerMessage CurrentTicker { get; }

        /// <summary>
        /// Gets the current banner.
        /// </summary>
        BannerItem CurrentBanner { get; }

        /// <summary>
        /// Gets the current banner image data.
        /// </summary>
        byte[] CurrentBannerImage { get; }

        /// <summary>
        /// Loads banner image from URL.
        /// </summary>
        Task<byte[]> LoadBannerImageAsync(string url);

        /// <summary>
        /// Starts the advertising rotation.
        /// </summary>
        void Start();

        /// <summary>
        /// Stops the advertising rotation.
        /// </summary>
        void Stop();

        /// <summary>
        /// Gets or sets a value indicating whether is enabled.
        /// </summary>
        bool IsEnabled { get; set; }

        /// <summary>
        /// Event raised when ticker changes.
        /// </summary>
        event EventHandler<TickerMessage> TickerChanged;

        /// <summary>
        /// Event raised when banner changes.
        /// </summary>
        event EventHandler<BannerChangedEventArgs> BannerChanged;

        /// <summary>
        /// Event raised when config loads.
        /// </summary>
        event EventHandler ConfigLoaded;
    }

    /// <summary>
    /// Event args for banner change.
    /// </summary>
    public class BannerChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets banner item.
        /// </summary>
        public BannerItem Banner { get; set; }

        /// <summary>
        /// Gets or sets banner image data.
        /// </summary>
        public byte[] ImageData { get; set; }
    }
}
