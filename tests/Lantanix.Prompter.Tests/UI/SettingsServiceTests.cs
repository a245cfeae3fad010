/*
 * Tests JsonSettingsService in a temporary data folder. The first load writes default settings to
 * settings.json. Get and Set by property name write through to that file. A file that cannot be
 * parsed falls back to the defaults.
 */
using System.IO;
using Lantanix.Prompter.UI.Services;
using Xunit;

namespace Lantanix.Prompter.Tests.UI;

[Collection(AppDataCollection.Name)]
public class JsonSettingsServiceTests
{
    [Fact]
    public void Load_WithoutFile_CreatesAndSavesDefaults()
    {
        using var data = new AppDataFolder();

        var settings = new JsonSettingsService().Load();

        Assert.Equal("Light", settings.Theme);
        Assert.Equal(1920, settings.OutputWindow.Width);
        // The default language varies by machine, so the test only checks that it is one of these
        // three codes.
        Assert.Contains(settings.Language, new[] { "uk", "ru", "en" });
        Assert.True(File.Exists(data.File("settings.json")));
        Assert.Equal(1920, new JsonSettingsService().Load().OutputWindow.Width);
    }

    [Fact]
    public void GetSet_ByPropertyName_SavesToFile()
    {
        using var data = new AppDataFolder();
        var service = new JsonSettingsService();

        service.Set("Theme", "Dark");
        // Set ignores an unknown name, and Get answers it with the fallback. Asking for Theme as
        // an int also returns the fallback, 7.
        service.Set("NoSuchSetting", "x");

        var reloaded = new JsonSettingsService();
        Assert.Equal("Dark", reloaded.Get<string>("Theme"));
        Assert.Equal("fallback", reloaded.Get("NoSuchSetting", "fallback"));
        Assert.Equal(7, reloaded.Get("Theme", 7));
    }

    [Fact]
    public void Load_CorruptFile_GivesDefaults()
    {
        using var data = new AppDataFolder();
        Directory.CreateDirectory(data.Path);
        // The JSON is cut off after a comma, so it cannot be parsed.
        File.WriteAllText(data.File("settings.json"), "{ \"Theme\": \"Dark\", ");

        Assert.Equal("Light", new JsonSettingsService().Load().Theme);
    }
}
