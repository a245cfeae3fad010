using System.Collections.Generic;
using Lantanix.Prompter.Core.Models;

namespace Lantanix.Prompter.Core.Interfaces
{
    /// <summary>
    /// Interface for parsing markers in prompter text
    /// </summary>
    public interface IMarkerService
    {
        /// <summary>
        /// Parse text and extract markers with their positions
        /// </summary>
        IReadOnlyList<Marker> ParseMarkers(string text);

        /// <summary>
        /// Remove all markers from text
        /// </summary>
        string RemoveMarkers(string text);
    }
}
