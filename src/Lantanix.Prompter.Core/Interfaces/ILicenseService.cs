namespace Lantanix.Prompter.Core.Interfaces
{
    using System;
    using Lantanix.Prompter.Core.Enums;
    using Lantanix.Prompter.Core.Models;

    /// <summary>
    /// Interface for license management service.
    /// </summary>
    public partial interface ILicenseService
    {
        /// <summary>
        /// Gets the current license type.
        /// </summary>
        LicenseType CurrentLicenseType { get; }

        /// <summary>
        /// Gets the computed expiration date for display purposes.
        /// For time-limit trial, this returns null.
        /// </summary>
        DateTime? ExpirationDate { get; }

        /// <summary>
        /// Gets a value indicating whether trial features are enabled.
        /// </summary>
        bool IsTrial { get; }

        /// <summary>
        /// Gets a value indicating whether the license is activated.
        /// </summary>
        bool IsActivated { get; }

        /// <summary>
        /// Gets the remaining trial time.
        /// For time-limit: remaining minutes of usage.
        /// For date-limit: remaining calendar days.
        /// </summary>
        TimeSpan TimeRemaining { get; }

        /// <summary>
        /// Activates a full license with the given activation code.
        /// </summary>
        /// <param name="activationCode">The activation code from vendor.</param>
        /// <returns>Activation result.</returns>
        ActivationResult Activate(string activationCode);

        /// <summary>
        /// Activates a subscription license.
        /// </summary>
        /// <param name="activationCode">The activation code from vendor.</param>
        /// <returns>Activation result.</returns>
        ActivationResult ActivateSubscription(string activationCode);

        /// <summary>
        /// Deactivates the current license (returns to trial).
        /// </summary>
        void Deactivate();

        /// <summary>
        /// Exports license backup to a file.
        /// </summary>
        /// <param name="filePath">Path to save backup.</param>
        void ExportBackup(string filePath);

        /// <summary>
        /// Imports license from a backup file.
        /// </summary>
        /// <param name="filePath">Path to backup file.</param>
        /// <returns>Activation result.</returns>
        ActivationResult ImportBackup(string filePath);

        /// <summary>
        /// Event raised when trial is about to expire.
        /// </summary>
        event EventHandler<TrialWarningEventArgs> TrialWarning;

        /// <summary>
        /// Event raised when trial has expired.
        /// </summary>
        event EventHandler<TrialExpiredEventArgs> TrialExpired;
    }

    /// <summary>
    /// Event args for trial warning.
    /// </summary>
    public class TrialWarningEventArgs : EventArgs
    {
        /// <summary>
        /// Time remaining before trial expires.
        /// </summary>
        public TimeSpan TimeRemaining { get; set; }

        /// <summary>
        /// Warning message.
        /// </summary>
        public string Message { get; set; }
    }

    /// <summary>
    /// Event args for trial expired.
    /// </summary>
    public class TrialExpiredEventArgs : EventArgs
    {
        /// <summary>
        /// Message about expiration.
        /// </summary>
        public string Message { get; set; }
    }
}
