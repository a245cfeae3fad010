/*
 * Runs PrompterViewModel over the program's real settings, parser, file-reader, recent-files,
 * autosave and marker services. A fresh temporary directory serves as the data folder. The
 * constructor sets the view's layout: blocks start at 0, 300 and 700 px in 1000 px of text. Tests
 * run the commands and UpdateScroll, then read back ScrollOffset, the state, events and the saved
 * settings. The timing tests sleep in real time, so their accepted ranges are wide.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lantanix.Prompter.Core.Enums;
using Lantanix.Prompter.Core.Services.Implementations;
using Lantanix.Prompter.UI.Services;
using Lantanix.Prompter.UI.ViewModels;
using Xunit;

namespace Lantanix.Prompter.Tests.UI;

/// <summary>
/// PrompterViewModel over the program's own services in a temporary data folder. The view's part
/// (TotalHeight, BlockOffsets, ViewportHeight) is set as the output window sets it: a line is
/// 1000 / 10 = 100 px.
/// </summary>
[Collection(AppDataCollection.Name)]
public sealed class PrompterViewModelTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("prompter-vm-").FullName;
    private readonly PrompterViewModel _vm;

    public PrompterViewModelTests()
    {
        // The variable is set before any service is created and is left set afterwards. Tests in
        // the same xUnit collection run one at a time, so no test sees another's folder while it
        // runs.
        Environment.SetEnvironmentVariable(AppPaths.DataFolderVariable, _folder);
        var settings = new JsonSettingsService();
        // Autosave is turned off on the loaded settings instance before the view model is built
        // over the same service.
        settings.Load().Prompter.AutosaveEnabled = false;
        _vm = new PrompterViewModel(settings, new TextParserService(), new FileReaderService(),
            new RecentFilesService(), new AutosaveService(), new MarkerService())
        {
            ViewportHeight = 1000, LinesCount = 10, TotalHeight = 1000,
            BlockOffsets = new[] { 0.0, 300, 700 }
        };
    }

    public void Dispose()
    {
        // An IOException during cleanup is ignored so that a file still held open cannot fail the
        // run.
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    [Fact]
    public void StartPauseAndStop_FollowTheStateMachine()
    {
        // The toggle moves from Stopped to Running, then to Paused, then back to Running.
        _vm.ToggleStartPauseCommand.Execute(null);
        Assert.True(_vm.IsRunning);
        _vm.ToggleStartPauseCommand.Execute(null);
        Assert.True(_vm.IsPaused);
        _vm.ToggleStartPauseCommand.Execute(null);
        Assert.Equal(ScrollState.Running, _vm.State);

        _vm.NextBlockCommand.Execute(null);
        // Stop resets both the offset and the block index to zero, even after NextBlock has moved
        // them.
        _vm.StopCommand.Execute(null);
        Assert.True(_vm.IsStopped);
        Assert.Equal(0, _vm.ScrollOffset);
        Assert.Equal(0, _vm.CurrentBlockIndex);
    }

    [Fact]
    public void UpdateScroll_MovesByElapsedTime_NotWhilePaused_AndCompletesAtTheEnd()
    {
        // At 100 px per 1000 ms, a 300 ms sleep should scroll about 30 px. The upper bound of 150
        // leaves room for slow timers.
        _vm.SpeedMs = 1000; // 100 px per 1000 ms
        _vm.ToggleStartPauseCommand.Execute(null);
        Thread.Sleep(300);
        _vm.UpdateScroll();
        var afterRun = _vm.ScrollOffset;
        Assert.InRange(afterRun, 30, 150);
        // The text is drawn shifted up by exactly the scroll offset.
        Assert.Equal(-afterRun, _vm.GetTextYOffset());

        _vm.ToggleStartPauseCommand.Execute(null);
        Thread.Sleep(400);
        _vm.UpdateScroll();
        // While paused, UpdateScroll keeps the offset where it was, even though 400 ms have
        // passed.
        Assert.Equal(afterRun, _vm.ScrollOffset);
        _vm.ToggleStartPauseCommand.Execute(null);
        _vm.UpdateScroll();
        // Almost no time passes between resuming and this update, so the offset may grow by at
        // most 25 px.
        Assert.InRange(_vm.ScrollOffset - afterRun, 0, 25); // the pause is not made up for

        // Shrinking the text to one pixel past the offset makes the next update reach the end.
        // UpdateScroll then clamps ScrollOffset to TotalHeight and stops.
        _vm.TotalHeight = _vm.ScrollOffset + 1;
        Thread.Sleep(50);
        _vm.UpdateScroll();
        Assert.True(_vm.IsStopped);
        Assert.Equal(_vm.TotalHeight, _vm.ScrollOffset);

        _vm.ToggleStartPauseCommand.Execute(null); // a start after the end begins at the top
        Assert.Equal(0, _vm.ScrollOffset);
    }

    [Fact]
    public void BlockAndMarkerCommands_MoveToBlockOffsets()
    {
        var seen = new List<double>();
        // Traced against offsets 0, 300 and 700. Next goes to 300, then 700, then stays at 700 on
        // the last block. Previous returns to 300. Block 3 is out of range and leaves 300 in
        // place. GoToEnd goes to 1000, GoToBlock 0 goes to 0, and ScrollDown moves one 100 px
        // line.
        foreach (var step in new Action[] { () => _vm.NextBlockCommand.Execute(null), () => _vm.NextBlockCommand.Execute(null),
                     () => _vm.NextBlockCommand.Execute(null), () => _vm.PreviousBlockCommand.Execute(null),
                     () => _vm.GoToBlockCommand.Execute(3), () => _vm.GoToEndCommand.Execute(null),
                     () => _vm.GoToBlockCommand.Execute(0), () => _vm.ScrollDownCommand.Execute(null) })
        {
            step();
            seen.Add(_vm.ScrollOffset);
        }
        Assert.Equal(new[] { 300.0, 700, 700, 300, 300, 1000, 0, 100 }, seen);

        // 650 lies between 300 and 700, so the current block is index 1.
        _vm.ScrollOffset = 650;
        Assert.Equal(1, _vm.CurrentBlockIndex);
    }

    /// <summary>
    /// In the first text, the **** lines split it into three blocks and Outro sits in the second,
    /// at 100. In the second text, the leading **** makes an empty first block that still counts,
    /// so Close in the fourth block lands at 300. Tags match in either case.
    /// </summary>
    [Theory]
    [InlineData("One\n****\n[marker: Outro] Second\n****\nThird", "Outro", 100)]
    [InlineData("****\nOne\n****\nTwo\n****\n[MARKER: Close] Three", "Close", 300)]
    public void GoToMarker_MovesToTheBlockAsTheViewsCountIt(string text, string marker, double expected)
    {
        _vm.RawText = text;
        _vm.BlockOffsets = new[] { 0.0, 100, 200, 300 };
        Assert.Equal(marker, Assert.Single(_vm.Markers).Name);
        _vm.GoToMarkerCommand.Execute(marker);
        Assert.Equal(expected, _vm.ScrollOffset);
    }

    /// <summary>
    /// Each step changes SpeedMs by 100, and a lower value means faster. 1000 goes to 900. 150
    /// would fall to 50 but is held at 100. 9950 would rise to 10050 but is held at 10000. The
    /// result is also read back through a new settings service.
    /// </summary>
    [Theory]
    [InlineData(1000, true, 900)]
    [InlineData(150, true, 100)]
    [InlineData(9950, false, 10000)]
    public void SpeedSteps_StayWithinLimits_AndAreSaved(int start, bool increase, int expected)
    {
        _vm.SpeedMs = start;
        (increase ? _vm.IncreaseSpeedCommand : _vm.DecreaseSpeedCommand).Execute(null);
        Assert.Equal(expected, _vm.SpeedMs);
        Assert.Equal(expected, new JsonSettingsService().Load().Prompter.SpeedMs);
    }

    [Fact]
    public void Palette_ChangedEntry_IsSavedWithoutGrowingTheList()
    {
        // Editing an existing entry's ColorHex in place is enough to trigger a save. The saved
        // list keeps its length and holds the new value at the same index.
        _vm.PaletteColors[1].ColorHex = "#123456";
        var saved = new JsonSettingsService().Load().Prompter.PaletteColors;
        Assert.Equal(_vm.PaletteColors.Count, saved.Count);
        Assert.Equal("#123456", saved[1]);
    }

    [Fact]
    public void FindNextAndPrevious_ReportMatchPositions_AndWrap()
    {
        var positions = new List<int>();
        _vm.SearchPositionChanged += (_, position) => positions.Add(position);
        _vm.RawText = "Ab cd aB ab";
        _vm.SearchQuery = "ab";
        // Matches of "ab", ignoring case, start at 0, 6 and 9. Four Next steps give 0, 6, 9 and
        // then wrap to 0. Previous from 0 wraps back to 9.
        for (var i = 0; i < 4; i++) _vm.FindNextCommand.Execute(null);
        _vm.FindPreviousCommand.Execute(null);
        Assert.Equal(new[] { 0, 6, 9, 0, 9 }, positions);
    }

    [Fact]
    public async Task DroppedAndRecentFiles_LoadThroughTheFileReader_IntoTextAndRecentList()
    {
        var first = Path.Combine(_folder, "first.txt");
        var second = Path.Combine(_folder, "second.txt");
        File.WriteAllText(first, "Привіт\n****\nсвіт");
        File.WriteAllText(second, "Second");

        // The .png entry, which does not exist, is passed over and the text file after it is
        // loaded. That file's UTF-8 text splits into two fragments at the **** line.
        await _vm.HandleFileDrop(new[] { Path.Combine(_folder, "picture.png"), first });
        Assert.Equal("Привіт\n****\nсвіт", _vm.RawText);
        Assert.Equal(2, _vm.Fragments.Count);

        await _vm.HandleFileDrop(new[] { second });
        // Reopening first puts it back ahead of second in the recent list.
        await _vm.OpenRecentFileCommand.ExecuteAsync(first);
        Assert.Equal("Привіт\n****\nсвіт", _vm.RawText);
        Assert.Equal(new[] { first, second }, _vm.RecentFiles.Select(f => f.Path));
    }
}
