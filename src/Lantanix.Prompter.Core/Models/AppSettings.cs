namespace Lantanix.Prompter.Core.Models
{
    using Lantanix.Prompter.Core.Enums;

    /// <summary>
    /// Root application settings.
    /// </summary>
    public class AppSettings
    {
        /// <summary>
        /// Gets or sets the UI language code.
        /// </summary>
        public string Language { get; set; } = "uk";

        /// <summary>
        /// Gets or sets the theme name.
        /// </summary>
        public string Theme { get; set; } = "Light";

        /// <summary>
        /// Gets or sets the prompter settings.
        /// </summary>
        public PrompterSettings Prompter { get; set; } = new PrompterSettings();

        /// <summary>
        /// Gets or sets the timer settings.
        /// </summary>
        public TimerSettings Timer { get; set; } = new TimerSettings();

        /// <summary>
        /// Gets or sets the main window settings.
        /// </summary>
        public WindowSettings MainWindow { get; set; } = new WindowSettings();

        /// <summary>
        /// Gets or sets the output window settings.
        /// </summary>
        public WindowSettings OutputWindow { get; set; } = new WindowSettings();

        /// <summary>
        /// Gets or sets the display/monitor settings.
        /// </summary>
        public DisplaySettings Display { get; set; } = new DisplaySettings();

        /// <summary>
        /// Gets or sets the hotkey settings.
        /// </summary>
        public HotkeySettings Hotkeys { get; set; } = HotkeySettings.GetDefaults();

        /// <summary>
        /// Gets or sets the license settings.
        /// </summary>
        public LicenseSettings License { get; set; } = new LicenseSettings();

        /// <summary>
        /// Gets or sets the advertising settings.
        /// </summary>
        public AdvertisingSettings Advertising { get; set; } = new AdvertisingSettings();

        /// <summary>
        /// Gets or sets the integration settings (webhook).
        /// </summary>
        public IntegrationSettings Integration { get; set; } = new IntegrationSettings();

        /// <summary>
        /// Gets or sets the auto-update settings.
        /// </summary>
        public UpdateSettings Updates { get; set; } = new UpdateSettings();

        /// <summary>
        /// Gets or sets the record of terms-of-use acceptance.
        /// </summary>
        public LegalSettings Legal { get; set; } = new LegalSettings();
    }

    /// <summary>
    /// Auto-update settings.
    /// </summary>
    public class UpdateSettings
    {
        /// <summary>
        /// Gets or sets a value indicating whether anonymous usage statistics are
        /// submitted alongside each update check.  On by default.
        /// </summary>
        public bool SendAnonymousStatistics { get; set; } = true;
    }

    /// <summary>
    /// Advertising settings.
    /// </summary>
    public class AdvertisingSettings
    {
        /// <summary>
        /// Gets or sets a value indicating whether ticker is enabled.
        /// </summary>
        public bool ShowTicker { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether banners are enabled.
        /// </summary>
        public bool ShowBanners { get; set; } = true;
    }

    /// <summary>
    /// Window position settings.
    /// </summary>
    public class WindowSettings
    {
        /// <summary>
        /// Gets or sets the Left position.
        /// </summary>
        public double Left { get; set; }

        /// <summary>
        /// Gets or sets the Top position.
        /// </summary>
        public double Top { get; set; }

        /// <summary>
        /// Gets or sets the Width.
        /// </summary>
        public double Width { get; set; } = 1200;

        /// <summary>
        /// Gets or sets the Height.
        /// </summary>
        public double Height { get; set; } = 800;

        /// <summary>
        /// Gets or sets whether maximized.
        /// </summary>
        public bool IsMaximized { get; set; }
    }

    /// <summary>
    /// Display/monitor settings.
    /// </summary>
    public class DisplaySettings
    {
        /// <summary>
        /// Gets or sets the monitor index for output.
        /// </summary>
        public int MonitorIndex { get; set; } = 1;

        /// <summary>
        /// Gets or sets the aspect ratio.
        /// </summary>
        public AspectRatio AspectRatio { get; set; } = AspectRatio.Auto;

        /// <summary>
        /// Gets or sets whether mirror mode is enabled.
        /// </summary>
        public bool IsMirrored { get; set; } = true;
    }
}
