using System;
using System.Collections.Generic;
using Lantanix.Prompter.Core.Models;

namespace Lantanix.Prompter.Core.Interfaces
{
    /// <summary>
    /// Service for localization
    /// </summary>
    public interface ILocalizationService
    {
        /// <summary>
        /// Get current language code
        /// </summary>
        string CurrentLanguage { get; }

        /// <summary>
        /// Available languages
        /// </summary>
        IReadOnlyList<string> AvailableLanguages { get; }

        /// <summary>
        /// Set current language
        /// </summary>
        void SetLanguage(string languageCode);

        /// <summary>
        /// Get localized string by key
        /// </summary>
        string GetString(string key);

        /// <summary>
        /// Get localized string by key (indexer)
        /// </summary>
        string this[string key] { get; }

        /// <summary>
        /// Event raised when language changes
        /// </summary>
        event EventHandler LanguageChanged;
    }
}
