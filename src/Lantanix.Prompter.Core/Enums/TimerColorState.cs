namespace Lantanix.Prompter.Core.Enums
{
    /// <summary>
    /// Color state for timer display.
    /// </summary>
    public enum TimerColorState
    {
        /// <summary>
        /// Normal color state.
        /// </summary>
        Normal,

        /// <summary>
        /// Warning threshold reached.
        /// </summary>
        Warning,

        /// <summary>
        /// Critical threshold reached.
        /// </summary>
        Critical,

        /// <summary>
        /// Overtime - past target time.
        /// </summary>
        Overtime
    }
}
