namespace Lantanix.Prompter.Core.Interfaces
{
    using System;
    using Lantanix.Prompter.Core.Enums;
    using Lantanix.Prompter.Core.Models;

    /// <summary>
    /// Interface for timer/clock service.
    /// </summary>
    public interface ITimerService
    {
        /// <summary>
        /// Starts the timer with specified settings.
        /// </summary>
        /// <param name="settings">Timer settings.</param>
        void Start(TimerSettings settings);

        /// <summary>
        /// Pauses a running timer.
        /// </summary>
        void Pause();

        /// <summary>
        /// Resumes a paused timer.
        /// </summary>
        void Resume();

        /// <summary>
        /// Updates settings and refreshes display.
        /// </summary>
        void UpdateSettings(TimerSettings settings);

        /// <summary>
        /// Stops the timer.
        /// </summary>
        void Stop();

        /// <summary>
        /// Resets the timer to zero.
        /// </summary>
        void Reset();

        /// <summary>
        /// Gets the current timer mode.
        /// </summary>
        TimerMode Mode { get; }

        /// <summary>
        /// Gets the current timer value.
        /// </summary>
        TimeSpan CurrentValue { get; }

        /// <summary>
        /// Gets the current warning state.
        /// </summary>
        TimerColorState ColorState { get; }

        /// <summary>
        /// Gets a value indicating whether the timer is running.
        /// </summary>
        bool IsRunning { get; }

        /// <summary>
        /// Gets a value indicating whether the timer is paused.
        /// </summary>
        bool IsPaused { get; }

        /// <summary>
        /// Event raised on each timer tick.
        /// </summary>
        event EventHandler<TimeSpan> Tick;

        /// <summary>
        /// Event raised when color state changes.
        /// </summary>
        event EventHandler<TimerColorState> ColorChanged;

        /// <summary>
        /// Event raised when timer starts.
        /// </summary>
        event EventHandler Started;

        /// <summary>
        /// Event raised when timer stops.
        /// </summary>
        event EventHandler Stopped;
    }
}
