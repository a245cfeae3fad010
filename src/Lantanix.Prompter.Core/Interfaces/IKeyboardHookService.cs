using System;

namespace Lantanix.Prompter.Core.Interfaces
{
    /// <summary>
    /// Interface for global keyboard hook service
    /// </summary>
    public interface IKeyboardHookService : IDisposable
    {
        /// <summary>
        /// Start listening for key presses
        /// </summary>
        void Start();

        /// <summary>
        /// Stop listening for key presses
        /// </summary>
        void Stop();

        /// <summary>
        /// Whether the hook is currently active
        /// </summary>
        bool IsRunning { get; }

        /// <summary>
        /// Raised when a registered key is pressed
        /// </summary>
        event EventHandler<KeyPressedEventArgs> KeyPressed;
    }
}
