namespace Lantanix.Prompter.Core.Models
{
    using System.Collections.Generic;
    using Lantanix.Prompter.Core.Enums;

    /// <summary>
    /// Single hotkey binding with key and modifiers.
    /// </summary>
    public class HotkeyBinding
    {
        /// <summary>
        /// Gets or sets the key code as string (e.g., "F1", "Space", "Z").
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// Gets or sets the modifier keys as string (None, Control, Alt, Shift, Windows).
        /// </summary>
        public string Modifiers { get; set; } = "None";

        /// <summary>
        /// Initializes a new instance of the <see cref="HotkeyBinding"/> class.
        /// </summary>
        public HotkeyBinding()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HotkeyBinding"/> class with key and modifiers.
        /// </summary>
        /// <param name="key">The key code as string.</param>
        /// <param name="modifiers">The modifier keys as string.</param>
        public HotkeyBinding(string key, string modifiers = "None")
        {
            this.Key = key;
            this.Modifiers = modifiers;
        }

        public override string ToString()
        {
            if (string.IsNullOrEmpty(this.Key))
            {
                return string.Empty;
            }

            if (this.Modifiers == "None" || string.IsNullOrEmpty(this.Modifiers))
            {
                return this.Key;
            }

            return $"{this.Modifiers}+{this.Key}";
        }
    }

    /// <summary>
    /// Hotkey binding configuration.
    /// </summary>
    public class HotkeySettings
    {
        /// <summary>
        /// Gets or sets a value indicating whether global hotkeys are enabled.
        /// </summary>
        public bool EnableGlobalHotkeys { get; set; } = true;

        /// <summary>
        /// Gets the default hotkey bindings.
        /// </summary>
        public static HotkeySettings GetDefaults()
        {
            return new HotkeySettings
            {
                EnableGlobalHotkeys = true,
                Bindings = new Dictionary<string, HotkeyBinding>
                {
                    { "StartPause", new HotkeyBinding("Left", "None") },
                    { "Stop", new HotkeyBinding("Right", "None") },
                    { "ScrollUp", new HotkeyBinding("Up", "None") },
                    { "ScrollDown", new HotkeyBinding("Down", "None") },
                    { "BlockUp", new HotkeyBinding("Prior", "None") },
                    { "BlockDown", new HotkeyBinding("Next", "None") },
                    { "GoToStart", new HotkeyBinding("Home", "None") },
                    { "GoToEnd", new HotkeyBinding("End", "None") },
                    { "SendMessage", new HotkeyBinding("Return", "None") },
                    { "ToggleOnAir", new HotkeyBinding("F1", "None") },
                    { "TogglePhone", new HotkeyBinding("F2", "None") },
                    { "MinimizeOutput", new HotkeyBinding("Escape", "None") },
                    { "IncreaseSpeed", new HotkeyBinding("OemPlus", "None") },
                    { "DecreaseSpeed", new HotkeyBinding("OemMinus", "None") }
                }
            };
        }

        /// <summary>
        /// Gets or sets the bindings by action name (string keys for JSON serialization).
        /// </summary>
        public Dictionary<string, HotkeyBinding> Bindings { get; set; } = new Dictionary<string, HotkeyBinding>();
    }
}
