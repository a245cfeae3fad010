namespace Lantanix.Prompter.Core.Models
{
    /// <summary>
    /// Repeat marker symbol.
    /// </summary>
    public class Marker
    {
        /// <summary>
        /// Gets or sets the marker name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the line index within the text.
        /// </summary>
        public int LineIndex { get; set; }

        /// <summary>
        /// Gets or sets the character position in the text.
        /// </summary>
        public int CharIndex { get; set; }
    }
}
