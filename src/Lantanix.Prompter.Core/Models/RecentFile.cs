namespace Lantanix.Prompter.Core.Models
{
    using System;

    /// <summary>
    /// Recently opened file entry.
    /// </summary>
    public class RecentFile
    {
        /// <summary>
        /// Gets or sets the full file path.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets the display name (filename without path).
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the date when the file was last opened.
        /// </summary>
        public DateTime LastOpened { get; set; }
    }
}
