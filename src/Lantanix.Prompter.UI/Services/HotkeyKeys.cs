using System.Collections.Generic;
using System.Windows.Input;

namespace Lantanix.Prompter.UI.Services
{
    /// <summary>
    /// Converts between the portable (key, modifiers) strings the settings store and
    /// the WPF <see cref="Key"/> / <see cref="ModifierKeys"/> values. Settings persist
    /// enum *names* ("F1", "Escape"), while WPF reports digits as <c>D0</c>-<c>D9</c>,
    /// so friendly spellings are mapped here in one place.
    /// </summary>
    public static class HotkeyKeys
    {
        /// <summary>Friendly spellings that differ from the WPF enum name.</summary>
        private static readonly Dictionary<string, Key> FriendlyNames = new Dictionary<string, Key>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "0", Key.D0 }, { "1", Key.D1 }, { "2", Key.D2 }, { "3", Key.D3 },
            { "4", Key.D4 }, { "5", Key.D5 }, { "6", Key.D6 }, { "7", Key.D7 },
            { "8", Key.D8 }, { "9", Key.D9 },

            { "Backspace", Key.Back }, { "Esc", Key.Escape },
            { "`", Key.Oem3 }, { "-", Key.OemMinus }, { "=", Key.OemPlus }, { "+", Key.OemPlus },
            { "[", Key.Oem4 }, { "]", Key.Oem6 }, { "\\", Key.Oem5 },
            { ";", Key.Oem1 }, { "'", Key.Oem7 }, { ",", Key.OemComma }, { ".", Key.OemPeriod },
            { "/", Key.Oem2 },
        };

        /// <summary>Resolves a stored key name ("F1", "0", "Escape") to a <see cref="Key"/>.</summary>
        public static Key ParseKey(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return Key.None;

            var trimmed = name.Trim();

            if (FriendlyNames.TryGetValue(trimmed, out var friendly))
                return friendly;

            // Numeric text that is not one of the names above would otherwise be
            // accepted by Enum.TryParse as a raw enum value; reject it.
            if (char.IsDigit(trimmed[0]) || trimmed[0] == '-')
                return Key.None;

            // Every other named key (F1..F12, Space, PageUp, ...) is the WPF
            // enum name, so Enum.TryParse covers it when spelt correctly.
            return System.Enum.TryParse(trimmed, true, out Key parsed) ? parsed : Key.None;
        }

        /// <summary>
        /// Reads comma/plus/space separated modifiers ("ctrl", "ctrl,shift"). Case is
        /// not significant. Unknown words are skipped rather than thrown.
        /// </summary>
        public static ModifierKeys ParseModifiers(string modifiers)
        {
            var result = ModifierKeys.None;
            if (string.IsNullOrWhiteSpace(modifiers))
                return result;

            foreach (var part in modifiers.Split(new[] { ',', '+', ' ' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                switch (part.Trim().ToLowerInvariant())
                {
                    case "ctrl":
                    case "control": result |= ModifierKeys.Control; break;
                    case "alt": result |= ModifierKeys.Alt; break;
                    case "shift": result |= ModifierKeys.Shift; break;
                    case "win":
                    case "windows": result |= ModifierKeys.Windows; break;
                }
            }
            return result;
        }

        /// <summary>
        /// True when a pressed key + modifier combination, given as strings,
        /// corresponds to a binding. Both sides go through the same parser and
        /// the same modifier comparison, so "ctrl,shift" and "Shift, Ctrl" are
        /// one shortcut. An empty binding key never matches anything.
        /// </summary>
        public static bool Matches(string bindingKey, string bindingModifiers, string pressedKey, string pressedModifiers)
        {
            var key = ParseKey(bindingKey);
            if (key == Key.None)
                return false;

            return key == ParseKey(pressedKey)
                && ParseModifiers(bindingModifiers) == ParseModifiers(pressedModifiers);
        }
    }
}
