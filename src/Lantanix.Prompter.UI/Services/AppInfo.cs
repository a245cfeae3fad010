using System;
using System.Reflection;

namespace Lantanix.Prompter.UI.Services;

/// <summary>
/// Version number shown to the user.
/// </summary>
public static class AppInfo
{
    /// <summary>
    /// The informational version without the build metadata after '+', or
    /// Major.Minor.Build of the assembly version.
    /// </summary>
    private static string ReadVersion()
    {
        Assembly assembly = typeof(AppInfo).Assembly;

        if (assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion is { Length: > 0 } info)
        {
            int plusIndex = info.IndexOf('+');

            return plusIndex > 0 ? info.Substring(0, plusIndex) : info;
        }

        Version? version = assembly.GetName().Version;

        return version is null ? "" : $"{version.Major}.{version.Minor}.{version.Build}";
    }

    public static string Version { get; } = ReadVersion();
}
