using System;
using Lantanix.Prompter.Core.Models;

namespace Lantanix.Prompter.Core.Interfaces
{
    /// <summary>
    /// Service for license management
    /// </summary>
    public partial interface ILicenseService
    {
        /// <summary>
        /// Get current license info
        /// </summary>
        LicenseSettings GetLicense();

        /// <summary>
        /// Validate current license
        /// </summary>
        bool ValidateLicense();

        /// <summary>
        /// Time remaining in trial (total)
        /// </summary>
        TimeSpan? TrialTimeRemaining { get; }

        /// <summary>
        /// Time remaining in current session
        /// </summary>
        TimeSpan? SessionTimeRemaining { get; }

        /// <summary>
        /// Whether trial is expired
        /// </summary>
        bool IsExpired { get; }

        /// <summary>
        /// Start trial session tracking
        /// </summary>
        void StartTrialSession();

        /// <summary>
        /// Stop trial session tracking
        /// </summary>
        void StopTrialSession();
    }
}
