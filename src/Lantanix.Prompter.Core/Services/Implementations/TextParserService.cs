/*
 * Turns a script into display fragments by splitting it on a block separator and removing [MARKER:
 * name] tags, and lists the marker names found in a text. Both methods share one compiled pattern,
 * so a tag recognized by one is recognized by the other.
 */
namespace Lantanix.Prompter.Core.Services.Implementations
{
    using System.Collections.Generic;
    using System.Text.RegularExpressions;
    using Lantanix.Prompter.Core.Interfaces;
    using Lantanix.Prompter.Core.Models;

    /// <summary>
    /// Parses text into fragments for prompter display.
    /// </summary>
    public class TextParserService : ITextParserService
    {
        /// <summary>
        /// The lazy group stops at the first closing bracket, so "[MARKER: a] b]" yields "a".
        /// Whitespace after the colon is skipped here, and trailing whitespace is trimmed where the
        /// name is read.
        /// </summary>
        private static readonly Regex MarkerRegex = new Regex(@"\[MARKER:\s*(.+?)\]", RegexOptions.Compiled);

        public IReadOnlyList<TextFragment> Parse(string text, string separator)
        {
            if (string.IsNullOrEmpty(text))
            {
                return new List<TextFragment>();
            }

            if (string.IsNullOrEmpty(separator))
            {
                separator = "****";
            }

            // Line endings are unified so each fragment holds only LF breaks, whatever the source
            // file used.
            text = NormalizeLineEndings(text);
            text = text.Trim();

            // Split by separator
            var blocks = text.Split(new[] { separator }, System.StringSplitOptions.None);
            var fragments = new List<TextFragment>();

            for (int i = 0; i < blocks.Length; i++)
            {
                var blockText = blocks[i].Trim();

                // Check for and extract marker
                Match markerMatch = MarkerRegex.Match(blockText);
                bool hasMarker = markerMatch.Success;
                // Only the first marker's name is kept, but the Replace below strips every marker
                // from the block.
                string markerName = hasMarker ? markerMatch.Groups[1].Value.Trim() : null;

                if (hasMarker)
                {
                    // Remove marker from displayed text
                    blockText = MarkerRegex.Replace(blockText, "").Trim();
                }

                // Blocks left empty after trimming and marker removal are skipped. Index comes
                // from the list count, so indices stay contiguous: "A****[MARKER: x]****B" gives A
                // at 0 and B at 1, and the marker-only block is dropped along with its name.
                if (!string.IsNullOrEmpty(blockText))
                {
                    fragments.Add(new TextFragment
                    {
                        Index = fragments.Count,
                        Text = blockText,
                        IsBlockSeparator = false,
                        HasMarker = hasMarker,
                        MarkerName = markerName
                    });
                }
            }

            return fragments;
        }

        public IReadOnlyList<string> ExtractMarkers(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return new List<string>();
            }

            // Names come back in text order with duplicates kept, across the whole text regardless
            // of separators.
            var markers = new List<string>();
            MatchCollection matches = MarkerRegex.Matches(text);

            foreach (Match match in matches)
            {
                if (match.Groups.Count > 1)
                {
                    markers.Add(match.Groups[1].Value.Trim());
                }
            }

            return markers;
        }

        private string NormalizeLineEndings(string text)
        {
            return text.Replace("\r\n", "\n").Replace("\r", "\n");
        }
    }
}
