namespace Lantanix.Prompter.Core.Enums
{
    /// <summary>
    /// License types for the application.
    /// </summary>
    public enum LicenseType
    {
        /// <summary>
        /// Trial version with limitations.
        /// </summary>
        Trial,

        /// <summary>
        /// Full licensed version.
        /// </summary>
        Full,

        /// <summary>
        /// Subscription version.
        /// </summary>
        Subscription
    }
}
