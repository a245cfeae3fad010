namespace Lantanix.Prompter.Core.Models
{
    /// <summary>
    /// A fragment of text for display in the prompter.
    /// </summary>
    public class TextFragment
    {
        /// <summary>
        /// Gets or sets the index of this fragment.
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// Gets or sets the text content.
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Gets or sets the height of this fragment.
        /// </summary>
        public double Height { get; set; }

        /// <summary>
        /// Gets or sets the vertical offset from the previous fragment.
        /// </summary>
        public double TopOffset { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this is a block separator.
        /// </summary>
        public bool IsBlockSeparator { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this has a marker.
        /// </summary>
        public bool HasMarker { get; set; }

        /// <summary>
        /// Gets or sets the marker name.
        /// </summary>
        public string MarkerName { get; set; }
    }
}
