using System.IO;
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
    public void Save_BlankText_KeepsPreviousAutosave()
    {
        using var data = new AppDataFolder();
        using var autosave = new AutosaveService();
        autosave.Save("kept");

        autosave.Save("  \n ");

        Assert.Equal("kept", autosave.Load());
    }
}
