/*
 * Reads scripts from plain text files (.txt). The encoding comes from the byte order mark
 * (UTF-8, UTF-16 or UTF-32, little or big endian); a file without one is read as UTF-8. The mark
 * itself is not part of the returned text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Lantanix.Prompter.Core.Interfaces;

namespace Lantanix.Prompter.UI.Services;

/// <summary>
/// Сервіс читання текстових файлів
/// </summary>
public class FileReaderService : IFileReaderService
{
    /// <inheritdoc />
    public IReadOnlyList<string> SupportedExtensions { get; } = new[] { ".txt" };

    /// <inheritdoc />
    public bool CanRead(string filePath)
        => !string.IsNullOrEmpty(filePath)
           && SupportedExtensions.Contains(Path.GetExtension(filePath), StringComparer.OrdinalIgnoreCase);

    /// <inheritdoc />
    public async Task<string> ReadTextAsync(string filePath)
    {
        using var reader = new StreamReader(filePath, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true);
        return await reader.ReadToEndAsync().ConfigureAwait(false);
    }
}
