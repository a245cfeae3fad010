using System;
using System.IO;
using Lantanix.Prompter.UI.Services;
using Xunit;

namespace Lantanix.Prompter.Tests.UI;

/// <summary>
/// Tests that point AppPaths (LANTANIX_PROMPTER_DATA) or AppLog at a folder share process state,
/// so they run one at a time in this collection.
/// </summary>
[CollectionDefinition(Name)]
public class AppDataCollection
{
    public const string Name = "App data";
}

/// <summary>
/// A fresh temporary data folder set as LANTANIX_PROMPTER_DATA for the test's lifetime.
/// </summary>
public sealed class AppDataFolder : IDisposable
{
    private readonly string? _previous = Environment.GetEnvironmentVariable(AppPaths.DataFolderVariable);

    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "lantanix-tests-" + Guid.NewGuid().ToString("N"));

    public AppDataFolder()
        => Environment.SetEnvironmentVariable(AppPaths.DataFolderVariable, Path);

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(AppPaths.DataFolderVariable, _previous);
        if (Directory.Exists(Path))
            Directory.Delete(Path, recursive: true);
    }
}
