namespace Lantanix.Prompter.Core.Enums
{
    /// <summary>
    /// Aspect ratio modes for the output window.
    /// </summary>
    public enum AspectRatio
    {
        /// <summary>
        /// Automatically adjust based on monitor resolution.
        /// </summary>
        Auto,

        /// <summary>
        /// 16:9 aspect ratio.
        /// </summary>
        Ratio16x9,

        /// <summary>
        /// 4:3 aspect ratio.
        /// </summary>
        Ratio4x3,

        /// <summary>
        /// 21:9 aspect ratio (ultrawide).
        /// </summary>
        Ratio21x9
    }
}
