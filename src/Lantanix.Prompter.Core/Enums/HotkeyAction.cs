namespace Lantanix.Prompter.Core.Enums
{
    /// <summary>
    /// Hotkey actions that can be triggered.
    /// </summary>
    public enum HotkeyAction
    {
        /// <summary>
        /// Start/Pause prompter.
        /// </summary>
        StartPause,

        /// <summary>
        /// Stop prompter.
        /// </summary>
        Stop,

        /// <summary>
        /// Scroll up one line.
        /// </summary>
        ScrollUp,

        /// <summary>
        /// Scroll down one line.
        /// </summary>
        ScrollDown,

        /// <summary>
        /// Move to previous block.
        /// </summary>
        BlockUp,

        /// <summary>
        /// Move to next block.
        /// </summary>
        BlockDown,

        /// <summary>
        /// Jump to start.
        /// </summary>
        GoToStart,

        /// <summary>
        /// Jump to end.
        /// </summary>
        GoToEnd,

        /// <summary>
        /// Send chat message to output.
        /// </summary>
        SendMessage,

        /// <summary>
        /// Toggle ON AIR mode.
        /// </summary>
        ToggleOnAir,

        /// <summary>
        /// Toggle phone interview mode.
        /// </summary>
        TogglePhone,

        /// <summary>
        /// Minimize output window.
        /// </summary>
        MinimizeOutput,

        /// <summary>
        /// Increase scroll speed.
        /// </summary>
        IncreaseSpeed,

        /// <summary>
        /// Decrease scroll speed.
        /// </summary>
        DecreaseSpeed
    }
}
