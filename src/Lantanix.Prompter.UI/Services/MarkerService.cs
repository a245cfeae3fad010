/*
 * Finds "[MARKER: name]" tags in script text and strips them out. ParseMarkers walks the text line
 * by line and records each tag's name, line number and offset within the whole text. RemoveMarkers
 * deletes the tags with the same pattern and tidies the blank lines left behind.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Lantanix.Prompter.Core.Interfaces;
using Lantanix.Prompter.Core.Models;

namespace Lantanix.Prompter.UI.Services;

/// <summary>
/// Сервіс для роботи з маркерами в тексті
/// </summary>
public class MarkerService : IMarkerService
{
    /// <summary>
    /// Matching ignores case, and the lazy group stops at the first "]", so "[marker: Intro]
    /// [MARKER: End]" yields two markers.
    /// </summary>
    private static readonly Regex MarkerPattern = new Regex(@"\[MARKER:\s*(.+?)\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Розбирає текст і знаходить всі маркери
    /// </summary>
    /// <param name="text">Текст для розбору</param>
    /// <returns>Список знайдених маркерів</returns>
    public IReadOnlyList<Marker> ParseMarkers(string text)
    {
        var markers = new List<Marker>();

        if (string.IsNullOrEmpty(text))
            return markers;

        // Розбиваємо текст на рядки для відстеження позиції
        var lines = text.Split('\n');
        var charIndex = 0;

        for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
        {
            var line = lines[lineIndex];
            var matches = MarkerPattern.Matches(line);

            foreach (Match match in matches)
            {
                var markerName = match.Groups[1].Value.Trim();
                markers.Add(new Marker
                {
                    Name = markerName,
                    LineIndex = lineIndex,
                    CharIndex = charIndex + match.Index
                });
            }

            // Offsets are counted from the start of the whole text: for "ab\n[MARKER: X]" the
            // marker gets LineIndex 1 and CharIndex 3. A "\r" before "\n" stays inside the line,
            // so offsets also hold for CRLF text.
            charIndex += line.Length + 1; // +1 для символу переносу рядка
        }

        return markers;
    }

    /// <summary>
    /// Видаляє маркери з тексту
    /// </summary>
    /// <param name="text">Текст з маркерами</param>
    /// <returns>Текст без маркерів</returns>
    public string RemoveMarkers(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;

        // Видаляємо маркери
        var result = MarkerPattern.Replace(text, string.Empty);

        // Скорочуємо три і більше переносів рядка до одного порожнього рядка
        result = Regex.Replace(result, @"(\r?\n){3,}", "\n\n");

        // Example: "A\n[MARKER: x]\n\nB" becomes "A\n\n\nB" and then "A\n\nB"; whitespace at both
        // ends is also trimmed.
        return result.Trim();
    }
}
