namespace Lantanix.Prompter.Core.Enums
{
    /// <summary>
    /// Main window working mode.
    /// </summary>
    public enum AppMode
    {
        Prompter,
        Timer
    }
}
