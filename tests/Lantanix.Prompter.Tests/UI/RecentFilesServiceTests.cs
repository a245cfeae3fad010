/*
 * Tests RecentFilesService inside a temporary AppDataFolder using real files created there. A
 * second service instance reads what the first one saved, which shows that the list persists
 * between instances.
 */
using System.IO;
using System.Linq;
using Lantanix.Prompter.UI.Services;
using Xunit;

namespace Lantanix.Prompter.Tests.UI;

[Collection(AppDataCollection.Name)]
public class RecentFilesServiceTests
{
    private static string NewFile(AppDataFolder data, string name)
    {
        // The data folder is created first so the write cannot fail on a missing directory.
        Directory.CreateDirectory(data.Path);
        File.WriteAllText(data.File(name), "text");
        return data.File(name);
    }

    [Fact]
    public void AddFile_NewestFirst_OnePerPathIgnoringCase_Kept()
    {
        using var data = new AppDataFolder();
        string a = NewFile(data, "a.txt"), b = NewFile(data, "b.txt"), upperA = NewFile(data, "A.txt");
        var service = new RecentFilesService();

        service.AddFile(a);
        service.AddFile(b);
        // A path with no file behind it is never added to the list.
        service.AddFile(data.File("missing.txt"));
        // A.txt matches a.txt when case is ignored. It replaces that entry at the front and keeps
        // its own spelling, so the name reads "A.txt".
        service.AddFile(upperA);

        Assert.Equal(new[] { upperA, b }, service.GetRecentFiles().Select(f => f.Path));
        Assert.Equal("A.txt", service.GetRecentFiles()[0].Name);
        Assert.Equal(new[] { upperA, b }, new RecentFilesService().GetRecentFiles().Select(f => f.Path));
    }

    [Fact]
    public void AddFile_KeepsAtMostTwenty()
    {
        using var data = new AppDataFolder();
        // Twenty-one files meet a limit of 20. The first one added, files[0], is the one dropped.
        var files = Enumerable.Range(0, 21).Select(i => NewFile(data, $"f{i}.txt")).ToList();
        var service = new RecentFilesService();

        files.ForEach(service.AddFile);

        var recent = service.GetRecentFiles();
        Assert.Equal(20, recent.Count);
        Assert.Equal(files[20], recent[0].Path);
        Assert.DoesNotContain(recent, f => f.Path == files[0]);
    }

    [Fact]
    public void GetRecentFiles_DropsVanishedFiles()
    {
        using var data = new AppDataFolder();
        string a = NewFile(data, "a.txt"), b = NewFile(data, "b.txt");
        var service = new RecentFilesService();
        service.AddFile(a);
        service.AddFile(b);

        // Once b is deleted, GetRecentFiles leaves it out. Recreating b later does not bring it
        // back, even in a new instance, so the shortened list was saved.
        File.Delete(b);

        Assert.Equal(new[] { a }, service.GetRecentFiles().Select(f => f.Path));
        File.WriteAllText(b, "back");
        Assert.Equal(new[] { a }, new RecentFilesService().GetRecentFiles().Select(f => f.Path));
    }
}
