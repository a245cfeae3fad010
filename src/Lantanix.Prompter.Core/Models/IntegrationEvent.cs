namespace Lantanix.Prompter.Core.Models
{
    using System;
    using Lantanix.Prompter.Core.Enums;

    /// <summary>
    /// Represents an event to be sent via webhook.
    /// </summary>
    public class IntegrationEvent
    {
        /// <summary>
        /// Event identifier (e.g., "prompter_started").
        /// </summary>
        public string Event { get; set; }

        /// <summary>
        /// Numeric event type.
        /// </summary>
        public IntegrationEventType EventType { get; set; }

        /// <summary>
        /// Session identifier.
        /// </summary>
        public string SessionId { get; set; }

        /// <summary>
        /// UTC timestamp when event occurred.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Project information.
        /// </summary>
        public ProjectInfo Project { get; set; }

        /// <summary>
        /// Prompter state (optional, depends on event type).
        /// </summary>
        public PrompterState Prompter { get; set; }

        /// <summary>
        /// Block content information (optional).
        /// </summary>
        public BlockInfo Block { get; set; }

        /// <summary>
        /// Timer state (optional).
        /// </summary>
        public TimerState Timer { get; set; }

        /// <summary>
        /// Output window state (optional).
        /// </summary>
        public OutputState Output { get; set; }

        /// <summary>
        /// Message data (optional, for message events).
        /// </summary>
        public MessageInfo Message { get; set; }
    }

    /// <summary>
    /// Project information.
    /// </summary>
    public class ProjectInfo
    {
        /// <summary>
        /// Project name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Full path to project file.
        /// </summary>
        public string FilePath { get; set; }
    }

    /// <summary>
    /// Prompter state.
    /// </summary>
    public class PrompterState
    {
        /// <summary>
        /// Current block index (0-based).
        /// </summary>
        public int BlockIndex { get; set; }

        /// <summary>
        /// Total blocks in project.
        /// </summary>
        public int TotalBlocks { get; set; }

        /// <summary>
        /// Position percentage (0-100).
        /// </summary>
        public double PositionPercent { get; set; }

        /// <summary>
        /// Scroll speed in milliseconds.
        /// </summary>
        public int SpeedMs { get; set; }

        /// <summary>
        /// Estimated total read time in seconds.
        /// </summary>
        public int? EstimatedDurationSec { get; set; }

        /// <summary>
        /// Estimated remaining read time in seconds.
        /// </summary>
        public int? EstimatedRemainingSec { get; set; }

        /// <summary>
        /// Whether prompter is running.
        /// </summary>
        public bool IsRunning { get; set; }

        /// <summary>
        /// Whether prompter is paused.
        /// </summary>
        public bool IsPaused { get; set; }
    }

    /// <summary>
    /// Block content information.
    /// </summary>
    public class BlockInfo
    {
        /// <summary>
        /// Block text content.
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Shortened text preview (first N chars).
        /// </summary>
        public string TextPreview { get; set; }

        /// <summary>
        /// Word count.
        /// </summary>
        public int WordCount { get; set; }

        /// <summary>
        /// Character count.
        /// </summary>
        public int CharCount { get; set; }

        /// <summary>
        /// Estimated read time in seconds.
        /// </summary>
        public int? EstimatedReadTimeSec { get; set; }
    }

    /// <summary>
    /// Timer state.
    /// </summary>
    public class TimerState
    {
        /// <summary>
        /// Timer mode (CurrentTime, CountUp, CountDown, TimeRemaining).
        /// </summary>
        public string Mode { get; set; }

        /// <summary>
        /// Current timer value formatted as HH:MM:SS.
        /// </summary>
        public string CurrentValue { get; set; }

        /// <summary>
        /// Elapsed time in seconds (for CountUp/CountDown).
        /// </summary>
        public int? ElapsedSec { get; set; }

        /// <summary>
        /// Remaining time in seconds (for CountDown/TimeRemaining).
        /// </summary>
        public int? RemainingSec { get; set; }

        /// <summary>
        /// Countdown duration in seconds (for CountDown).
        /// </summary>
        public int? DurationSec { get; set; }

        /// <summary>
        /// Warning level string.
        /// </summary>
        public string WarningLevel { get; set; }

        /// <summary>
        /// Whether timer is running.
        /// </summary>
        public bool IsRunning { get; set; }
    }

    /// <summary>
    /// Output window state.
    /// </summary>
    public class OutputState
    {
        /// <summary>
        /// Whether ON AIR mode is active.
        /// </summary>
        public bool IsOnAir { get; set; }

        /// <summary>
        /// Whether phone interview mode is active.
        /// </summary>
        public bool IsPhone { get; set; }

        /// <summary>
        /// Monitor identifier.
        /// </summary>
        public string Monitor { get; set; }

        /// <summary>
        /// Whether output window is visible.
        /// </summary>
        public bool IsVisible { get; set; }
    }

    /// <summary>
    /// Chat message information.
    /// </summary>
    public class MessageInfo
    {
        /// <summary>
        /// Message text.
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Display duration in seconds.
        /// </summary>
        public int DisplayDurationSec { get; set; }
    }
}
