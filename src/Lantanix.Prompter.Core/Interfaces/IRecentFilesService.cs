using System.Collections.Generic;
using Lantanix.Prompter.Core.Models;

namespace Lantanix.Prompter.Core.Interfaces
{
    /// <summary>
    /// Service for managing recent files
    /// </summary>
    public interface IRecentFilesService
    {
        /// <summary>
        /// Get recent files list
        /// </summary>
        IReadOnlyList<RecentFile> GetRecentFiles();

        /// <summary>
        /// Add file to recent files
        /// </summary>
        void AddFile(string filePath);

        /// <summary>
        /// Remove file from recent files
        /// </summary>
        void RemoveFile(string filePath);

        /// <summary>
        /// Clear all recent files
        /// </summary>
        void Clear();
    }
}
