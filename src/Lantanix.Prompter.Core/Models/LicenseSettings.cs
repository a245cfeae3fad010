namespace Lantanix.Prompter.Core.Models
{
    using System;
    using Lantanix.Prompter.Core.Enums;

    /// <summary>
    /// License and activation settings.
    /// </summary>
    public class LicenseSettings
    {
        /// <summary>
        /// Gets or sets the license type.
        /// </summary>
        public LicenseType Type { get; set; } = LicenseType.Trial;

        /// <summary>
        /// Gets or sets the time-limit trial duration in minutes.
        /// </summary>
        public int TrialMinutes { get; set; } = 10;

        /// <summary>
        /// Gets or sets the date-limit trial duration in days.
        /// </summary>
        public int TrialDays { get; set; } = 14;

        /// <summary>
        /// Gets or sets the activation code.
        /// </summary>
        public string ActivationCode { get; set; }

        /// <summary>
        /// Gets or sets the activation date.
        /// </summary>
        public DateTime? ActivationDate { get; set; }

        /// <summary>
        /// Gets or sets the expiration date.
        /// </summary>
        public DateTime? ExpirationDate { get; set; }

        /// <summary>
        /// Gets or sets the machine ID for hardware binding.
        /// </summary>
        public string MachineId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the license is activated.
        /// </summary>
        public bool IsActivated { get; set; }

        /// <summary>
        /// Gets or sets the first launch date (for trial tracking).
        /// </summary>
        public DateTime? FirstLaunchDate { get; set; }
    }
}
