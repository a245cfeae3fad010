using System;
using System.IO;

namespace Lantanix.Prompter.UI.Services;

/// <summary>
/// Where the app keeps its data.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// Points the app's data folder (autosave, logs, update state) somewhere else.
    /// </summary>
    public const string DataFolderVariable = "LANTANIX_PROMPTER_DATA";

    public static string DataFolder
    {
        get
        {
            string? overridden = Environment.GetEnvironmentVariable(DataFolderVariable);

            return string.IsNullOrWhiteSpace(overridden)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LantanixPrompter")
                : overridden;
        }
    }
}
