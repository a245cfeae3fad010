namespace Lantanix.Prompter.Core.Enums
{
    /// <summary>
    /// Scroll state of the prompter.
    /// </summary>
    public enum ScrollState
    {
        /// <summary>
        /// Prompter is stopped.
        /// </summary>
        Stopped,

        /// <summary>
        /// Prompter is running.
        /// </summary>
        Running,

        /// <summary>
        /// Prompter is paused.
        /// </summary>
        Paused
    }
}
