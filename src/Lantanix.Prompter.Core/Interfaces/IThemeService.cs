using System;
using System.Collections.Generic;

namespace Lantanix.Prompter.Core.Interfaces
{
    /// <summary>
    /// Service for theme switching
    /// </summary>
    public interface IThemeService
    {
        /// <summary>
        /// Get current theme name
        /// </summary>
        string CurrentTheme { get; }

        /// <summary>
        /// Available themes
        /// </summary>
        IReadOnlyList<string> AvailableThemes { get; }

        /// <summary>
        /// Set current theme
        /// </summary>
        void SetTheme(string themeName);

        /// <summary>
        /// Event raised when theme changes
        /// </summary>
        event EventHandler ThemeChanged;
    }
}
