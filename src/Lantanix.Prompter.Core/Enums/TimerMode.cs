namespace Lantanix.Prompter.Core.Enums
{
    /// <summary>
    /// Timer operation modes.
    /// </summary>
    public enum TimerMode
    {
        /// <summary>
        /// Shows current system time.
        /// </summary>
        CurrentTime,

        /// <summary>
        /// Counts up from zero.
        /// </summary>
        CountUp,

        /// <summary>
        /// Countdown to specified time.
        /// </summary>
        CountDown,

        /// <summary>
        /// Shows time remaining until end time.
        /// </summary>
        TimeRemaining
    }
}
