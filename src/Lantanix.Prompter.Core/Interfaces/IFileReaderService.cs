namespace Lantanix.Prompter.Core.Interfaces
{
    using System.Collections.Generic;
    using System.Threading.Tasks;

    /// <summary>
    /// Interface for file reading service.
    /// </summary>
    public interface IFileReaderService
    {
        /// <summary>
        /// Reads text from a file.
        /// </summary>
        Task<string> ReadTextAsync(string filePath);

        /// <summary>
        /// Gets the list of supported file extensions.
        /// </summary>
        IReadOnlyList<string> SupportedExtensions { get; }

        /// <summary>
        /// Checks if a file extension is supported.
        /// </summary>
        bool CanRead(string filePath);
    }
}
