namespace Lantanix.Prompter.Core.Interfaces
{
    using System.Collections.Generic;
    using Lantanix.Prompter.Core.Enums;
    using Lantanix.Prompter.Core.Models;

    /// <summary>
    /// Interface for hotkey/command binding service.
    /// </summary>
    public interface IHotkeyCommandService
    {
        /// <summary>
        /// Registers a hotkey for an action.
        /// </summary>
        void RegisterHotkey(HotkeyAction action, string key, string modifiers = "None");

        /// <summary>
        /// Unregisters a hotkey for an action.
        /// </summary>
        void UnregisterHotkey(HotkeyAction action);

        /// <summary>
        /// Gets all registered hotkey bindings.
        /// </summary>
        IReadOnlyDictionary<HotkeyAction, HotkeyBinding> GetBindings();

        /// <summary>
        /// Loads bindings from settings.
        /// </summary>
        void LoadFromSettings(HotkeySettings settings);

        /// <summary>
        /// Resets to default bindings.
        /// </summary>
        void ResetToDefaults();

        /// <summary>
        /// Event raised when a hotkey is triggered.
        /// </summary>
        event System.EventHandler<HotkeyAction> HotkeyTriggered;
    }
}
