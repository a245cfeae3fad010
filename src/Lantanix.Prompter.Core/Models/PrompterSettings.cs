namespace Lantanix.Prompter.Core.Models
{
    using System.Collections.Generic;

    /// <summary>
    /// Settings for the teleprompter display.
    /// </summary>
    public class PrompterSettings
    {
        /// <summary>
        /// Gets or sets the scroll speed in milliseconds per line (lower = faster).
        /// </summary>
        public int SpeedMs { get; set; } = 1000;

        /// <summary>
        /// Gets or sets the number of lines visible at once.
        /// </summary>
        public int LinesCount { get; set; } = 8;

        /// <summary>
        /// Gets or sets the font family name.
        /// </summary>
        public string FontFamily { get; set; } = "Arial";

        /// <summary>
        /// Gets or sets a value indicating whether text is bold.
        /// </summary>
        public bool IsBold { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to show timer overlay during prompting.
        /// </summary>
        public bool ShowTimer { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to show clock overlay during prompting.
        /// </summary>
        public bool ShowTime { get; set; }

        /// <summary>
        /// Gets or sets the text color.
        /// </summary>
        public string TextColor { get; set; } = "White";

        /// <summary>
        /// Gets or sets the target frame rate (30 or 60).
        /// </summary>
        public int TargetFps { get; set; } = 60;

        /// <summary>
        /// Gets or sets the block separator symbol.
        /// </summary>
        public string BlockSeparator { get; set; } = "****";

        /// <summary>
        /// Gets or sets a value indicating whether autosave is enabled.
        /// </summary>
        public bool AutosaveEnabled { get; set; } = true;

        /// <summary>
        /// Gets or sets the autosave interval in seconds.
        /// </summary>
        public int AutosaveIntervalSeconds { get; set; } = 30;

        /// <summary>
        /// Gets or sets the color palette.
        /// </summary>
        public List<string> PaletteColors { get; set; } = new List<string>
        {
            "White", "Yellow", "#00FF00", "Cyan", "Magenta"
        };
    }
}
