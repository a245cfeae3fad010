namespace Lantanix.Prompter.Core.Interfaces
{
    using System;

    /// <summary>
    /// Event args for a pressed key.
    /// </summary>
    public class KeyPressedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="KeyPressedEventArgs"/> class.
        /// </summary>
        /// <param name="key">The key code as string.</param>
        /// <param name="modifiers">The modifier keys as string.</param>
        public KeyPressedEventArgs(string key, string modifiers)
        {
            this.Key = key;
            this.Modifiers = modifiers;
        }

        /// <summary>
        /// Gets the key code as string.
        /// </summary>
        public string Key { get; }

        /// <summary>
        /// Gets the modifier keys as string.
        /// </summary>
        public string Modifiers { get; }
    }
}
