using System;
using System.IO;
using System.Threading;
using Lantanix.Prompter.UI.Services;
using Xunit;

namespace Lantanix.Prompter.Tests.UI;

[Collection(AppDataCollection.Name)]
public class AutosaveServiceTests
{
    [Fact]
    public void SaveLoadClear_RoundTripInDataFolder()
    {
        using var data = new AppDataFolder();
        using var autosave = new AutosaveService();
        string? completed = null;
        autosave.AutosaveCompleted += (_, path) => completed = path;

        autosave.Save("Script text");

        Assert.Equal(data.File("autosave.txt"), completed);
        Assert.True(autosave.HasAutosave);
        Assert.Equal("Script text", new AutosaveService().Load());

        autosave.Clear();
        Assert.False(autosave.HasAutosave);
        Assert.Equal(string.Empty, autosave.Load());
    }

    [Fact]
    public void TimerSave_AfterAFailedWrite_IsRetried()
    {
        using var data = new AppDataFolder();
        using var autosave = new AutosaveService();
        Directory.CreateDirectory(autosave.AutosavePath); // a folder in the file's place: the write fails
        int reads = 0;
        using var saved = new ManualResetEventSlim();
        autosave.AutosaveCompleted += (_, _) => saved.Set();

        autosave.Start(() => { Interlocked.Increment(ref reads); return "unchanged text"; }, intervalSeconds: 1);
        Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref reads) >= 2, TimeSpan.FromSeconds(5)));
        Directory.Delete(autosave.AutosavePath);

        Assert.True(saved.Wait(TimeSpan.FromSeconds(5)));
        Assert.Equal("unchanged text", autosave.Load());
    }

    [Fact]
    public void Save_BlankText_KeepsPreviousAutosave()
    {
        using var data = new AppDataFolder();
        using var autosave = new AutosaveService();
        autosave.Save("kept");

        autosave.Save("  \n ");

        Assert.Equal("kept", autosave.Load());
    }
}
