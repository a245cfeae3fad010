using System;
using System.Globalization;
using System.IO;
using Lantanix.Prompter.UI.Services;
using Xunit;

namespace Lantanix.Prompter.Tests.UI;

[Collection(AppDataCollection.Name)]
public class AppLogTests
{
    private static string LogName(DateTime day)
        => "prompter-" + day.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log";

    private static void WithLogFolder(Action<string> test)
    {
        using var data = new AppDataFolder();
        string folder = Path.Combine(data.Path, "log-override");
        AppLog.FolderOverride = folder;
        AppLog.ResetForTests();
        try
        {
            test(folder);
        }
        finally
        {
            AppLog.FolderOverride = null;
        }
    }

    [Fact]
    public void Write_AppendsLevelSourceMessageAndException()
        => WithLogFolder(folder =>
        {
            AppLog.Info("Test", "first");
            AppLog.Error("Test", "second", new InvalidOperationException("boom"));

            string log = File.ReadAllText(Path.Combine(folder, LogName(DateTime.Now)));
            Assert.Contains("[INF] Test: first", log);
            Assert.Contains("[ERR] Test: second", log);
            Assert.Contains("System.InvalidOperationException: boom", log);
        });

    [Fact]
    public void FirstWrite_PrunesLogsOlderThanRetainedDays_OncePerSession()
        => WithLogFolder(folder =>
        {
            Directory.CreateDirectory(folder);
            string Touch(string name) { string p = Path.Combine(folder, name); File.WriteAllText(p, "x"); return p; }
            string expired = Touch(LogName(DateTime.Today.AddDays(-AppLog.RetainedDays)));
            string kept = Touch(LogName(DateTime.Today.AddDays(-(AppLog.RetainedDays - 1))));
            string foreign = Touch("prompter-notadate.log");

            AppLog.Info("Test", "prune");
            string expiredLater = Touch(LogName(DateTime.Today.AddDays(-30)));
            AppLog.Info("Test", "again");

            Assert.False(File.Exists(expired));
            Assert.True(File.Exists(kept) && File.Exists(foreign) && File.Exists(expiredLater));
        });

    [Fact]
    public void Write_WithoutOverrideOutsideTheProgram_WritesNothing()
    {
        using var data = new AppDataFolder();
        AppLog.FolderOverride = null;

        AppLog.Info("Test", "not written");

        Assert.False(Directory.Exists(Path.Combine(data.Path, "logs")));
    }
}
