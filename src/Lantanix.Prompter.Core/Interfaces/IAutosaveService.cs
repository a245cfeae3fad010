namespace Lantanix.Prompter.Core.Interfaces
{
    using System;

    /// <summary>
    /// Interface for autosave and recent files functionality.
    /// </summary>
    public interface IAutosaveService
    {
        /// <summary>
        /// Starts the autosave timer.
        /// </summary>
        void Start(Func<string> getTextCallback, int intervalSeconds = 30);

        /// <summary>
        /// Stops the autosave timer.
        /// </summary>
        void Stop();

        /// <summary>
        /// Saves the current text immediately.
        /// </summary>
        void Save(string text);

        /// <summary>
        /// Loads the autosaved text.
        /// </summary>
        string Load();

        /// <summary>
        /// Gets a value indicating whether an autosave exists.
        /// </summary>
        bool HasAutosave { get; }

        /// <summary>
        /// Gets the autosave file path.
        /// </summary>
        string AutosavePath { get; }

        /// <summary>
        /// Clears the autosave file.
        /// </summary>
        void Clear();

        /// <summary>
        /// Event raised when autosave completes.
        /// </summary>
        event EventHandler<string> AutosaveCompleted;
    }
}
