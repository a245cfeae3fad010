namespace Lantanix.Prompter.Core.Models
{
    using System;
    using Lantanix.Prompter.Core.Enums;

    /// <summary>
    /// Timer settings and configuration.
    /// </summary>
    public class TimerSettings
    {
        /// <summary>
        /// Gets or sets the timer mode.
        /// </summary>
        public TimerMode Mode { get; set; }

        /// <summary>
        /// Gets or sets the countdown duration.
        /// </summary>
        public TimeSpan CountdownDuration { get; set; } = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Gets or sets the target time for "Time remaining" mode.
        /// </summary>
        public TimeSpan TargetTime { get; set; } = TimeSpan.FromHours(22);

        /// <summary>
        /// Gets or sets the font family.
        /// </summary>
        public string FontFamily { get; set; } = "Arial";

        /// <summary>
        /// Gets or sets the warning threshold in minutes.
        /// </summary>
        public int WarningThresholdMinutes { get; set; } = 2;

        /// <summary>
        /// Gets or sets the critical threshold in minutes.
        /// </summary>
        public int CriticalThresholdMinutes { get; set; } = 1;
    }
}
