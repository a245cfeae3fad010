using System;
using Lantanix.Prompter.Core.Models;

namespace Lantanix.Prompter.Core.Interfaces
{
    /// <summary>
    /// Service for license management
    /// </summary>
    public interface ILicenseService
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
        /// Activate app with license code
        /// </summary>
        ActivationResult Activate(string code);

        /// <summary>
        /// Deactivate and return to trial mode
        /// </summary>
        void Deactivate();

        /// <summary>
        /// Time remaining in trial (total)
        /// </summary>
        TimeSpan? TrialTimeRemaining { get; }

        /// <summary>
        /// Time remaining in current session
        /// </summary>
        TimeSpan? SessionTimeRemaining { get; }

        /// <summary>
        /// Whether running in trial mode
        /// </summary>
        bool IsTrial { get; }

        /// <summary>
        /// Whether running in activated license mode
        /// </summary>
        bool IsActivated { get; }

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

        /// <summary>
        /// Session expiration event
        /// </summary>
        event EventHandler<TrialExpiredEventArgs> TrialExpired;

        /// <summary>
        /// Session warning event
        /// </summary>
        event EventHandler<TrialWarningEventArgs> TrialWarning;
    }
}
