using System;
using Lantanix.Prompter.Core.Enums;
using Lantanix.Prompter.Core.Models;

    namespace Lantanix.Prompter.Core.Interfaces
    {
        /// <summary>
        /// Interface for timer service
        /// </summary>
        public interface ITimerService
        {
        /// <summary>
        /// Timer mode (Stopwatch, Countdown, Countup)
        /// </summary>
        TimerMode Mode { get; }
    
        /// <summary>
        /// Current time value as TimeSpan
        /// </summary>
        TimeSpan CurrentValue { get; }

        /// <summary>
        /// Current display color state
        /// </summary>
        TimerColorState ColorState { get; }

        /// <summary>
        /// Whether timer is running
        /// </summary>
        bool IsRunning { get; }

        /// <summary>
        /// Whether timer is paused
        /// </summary>
        bool IsPaused { get; }

        /// <summary>
        /// Set timer mode and start
        /// </summary>
        void Start(TimerSettings settings);

        /// <summary>
        /// Update settings while running (colors/tolerances)
        /// </summary>
        void UpdateSettings(TimerSettings settings);

        /// <summary>
        /// Pause the timer
        /// </summary>
        void Pause();

        /// <summary>
        /// Resume from paused state
        /// </summary>
        void Resume();

        /// <summary>
        /// Stop the timer
        /// </summary>
        void Stop();

        /// <summary>
        /// Reset to initial state
        /// </summary>
        void Reset();

        /// <summary>
        /// Event raised every second with current time
        /// </summary>
        event EventHandler<TimeSpan> Tick;

        /// <summary>
        /// Event raised when color state changes
        /// </summary>
        event EventHandler<TimerColorState> ColorChanged;

        /// <summary>
        /// Event raised when timer is started
        /// </summary>
        event EventHandler Started;

        /// <summary>
        /// Event raised when timer is stopped
        /// </summary>
        event EventHandler Stopped;
    }
    }
