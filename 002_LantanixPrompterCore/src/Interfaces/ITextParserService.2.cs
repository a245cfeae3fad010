using System.Collections.Generic;
using Lantanix.Prompter.Core.Models;

namespace Lantanix.Prompter.Core.Interfaces
{
    /// <summary>
    /// Interface for parsing text into fragments for prompter
    /// </summary>
    public interface ITextParserService
    {
        /// <summary>
        /// Parse text using specified separator
        /// </summary>
        IReadOnlyList<TextFragment> Parse(string text, string separator);

        /// <summary>
        /// Extract markers from text
        /// </summary>
        IReadOnlyList<string> ExtractMarkers(string text);
    }
}
