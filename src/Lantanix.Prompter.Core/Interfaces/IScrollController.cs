using System;
using Lantanix.Prompter.Core.Enums;

namespace Lantanix.Prompter.Core.Interfaces
{
    /// <summary>
    /// Interface for prompter text scroll control
    /// </summary>
    public interface IScrollController
    {
        /// <summary>
        /// Current scroll state
        /// </summary>
        ScrollState State { get; }

        /// <summary>
        /// Current block index
        /// </summary>
        int CurrentBlockIndex { get; }

        /// <summary>
        /// Current scroll position (0-100%)
        /// </summary>
        double CurrentPosition { get; }

        /// <summary>
        /// Estimated time remaining based on current position and speed
        /// </summary>
        TimeSpan EstimatedTimeRemaining { get; }

        /// <summary>
        /// Start scrolling/playing
        /// </summary>
        void Start();

        /// <summary>
        /// Pause scrolling
        /// </summary>
        void Pause();

        /// <summary>
        /// Resume scrolling from paused state
        /// </summary>
        void Resume();

        /// <summary>
        /// Stop scrolling and reset to beginning
        /// </summary>
        void Stop();

        /// <summary>
        /// Navigate to specific block index
        /// </summary>
        void GoToBlock(int index);

        /// <summary>
        /// Go to start of text
        /// </summary>
        void GoToStart();

        /// <summary>
        /// Go to end of text
        /// </summary>
        void GoToEnd();

        /// <summary>
        /// Scroll by specified number of pixels (manual mode)
        /// </summary>
        void ScrollBy(double pixels);

        /// <summary>
        /// Event raised when state changes
        /// </summary>
        event EventHandler<ScrollState> StateChanged;

        /// <summary>
        /// Event raised when block changes
        /// </summary>
        event EventHandler<int> BlockChanged;

        /// <summary>
        /// Event raised when position changes (for virtual scrolling)
        /// </summary>
        event EventHandler<double> PositionChanged;
    }
}
