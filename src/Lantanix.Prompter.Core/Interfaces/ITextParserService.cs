namespace Lantanix.Prompter.Core.Interfaces
{
    using System.Collections.Generic;
    using Lantanix.Prompter.Core.Models;

    /// <summary>
    /// Interface for text parsing service.
    /// </summary>
    public interface ITextParserService
    {
        /// <summary>
        /// Parses text into fragments for prompter display.
        /// </summary>
        /// <param name="text">The input text.</param>
        /// <param name="separator">The block separator character(s).</param>
        /// <returns>List of text fragments.</returns>
        IReadOnlyList<TextFragment> Parse(string text, string separator);

        /// <summary>
        /// Extracts marker symbols from text.
        /// </summary>
        /// <param name="text">The input text.</param>
        /// <returns>List of marker names found.</returns>
        IReadOnlyList<string> ExtractMarkers(string text);
    }
}
