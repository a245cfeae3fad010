using Lantanix.Prompter.Core.Models;

namespace Lantanix.Prompter.Core.Interfaces
{
    /// <summary>
    /// Service for managing application settings
    /// </summary>
    public interface ISettingsService
    {
        /// <summary>
        /// Load settings from storage
        /// </summary>
        AppSettings Load();

        /// <summary>
        /// Save settings to storage
        /// </summary>
        void Save(AppSettings settings);

        /// <summary>
        /// Get a specific setting value
        /// </summary>
        T Get<T>(string key, T defaultValue = default);

        /// <summary>
        /// Set a specific setting value
        /// </summary>
        void Set<T>(string key, T value);
    }
}
