/*
 * The prompter's text and its run. The text settings come from and go back to settings.Prompter;
 * the views measure the text and hand back TotalHeight and BlockOffsets, the view model moves
 * ScrollOffset: by real time while Running (SpeedMs per line, a line being ViewportHeight /
 * LinesCount), or by the block, marker, scroll and start/end commands. Files load through
 * IFileReaderService and go to the recent list; the webhook hears of every change of state.
 * Only the file dialog and the recovery question touch WPF, so the rest runs without it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lantanix.Prompter.Core.Enums;
using Lantanix.Prompter.Core.Interfaces;
using Lantanix.Prompter.Core.Models;
using Lantanix.Prompter.UI.Services;

namespace Lantanix.Prompter.UI.ViewModels;

/// <summary>
/// ViewModel суфлера: текст, блоки, прокрутка, швидкість, пошук, файли, автозбереження.
/// </summary>
public partial class PrompterViewModel : ViewModelBase
{
    private const int MinSpeedMs = 100;
    private const int MaxSpeedMs = 10000;
    private const int SpeedStepMs = 100;

    private readonly ISettingsService _settingsService;
    private readonly ITextParserService _textParser;
    private readonly IFileReaderService _fileReader;
    private readonly IRecentFilesService _recentFiles;
    private readonly IAutosaveService _autosave;
    private readonly IMarkerService _markerService;
    private readonly IIntegrationService? _integrationService;

    /// <summary>Runs only while Running, so a pause is not counted as scrolling time.</summary>
    private readonly Stopwatch _runClock = new();
    private TimeSpan _lastFrame;
    private bool _isLoading = true;
    private readonly bool _autosaveEnabled;
    private int _searchIndex = -1;
    private string? _currentFilePath;
    private int _speedMs;

    [ObservableProperty]
    private string _rawText = string.Empty;

    [ObservableProperty]
    private string _fontFamily = string.Empty;

    [ObservableProperty]
    private string _textColor = string.Empty;

    [ObservableProperty]
    private bool _isBold;

    [ObservableProperty]
    private int _linesCount;

    [ObservableProperty]
    private string _blockSeparator = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRunning), nameof(IsPaused), nameof(IsStopped))]
    private ScrollState _state = ScrollState.Stopped;

    /// <summary>0-based, as TcpServerState.BlockIndex: the last BlockOffsets entry at or above the offset.</summary>
    [ObservableProperty]
    private int _currentBlockIndex;

    [ObservableProperty]
    private IReadOnlyList<TextFragment> _fragments = Array.Empty<TextFragment>();

    [ObservableProperty]
    private IReadOnlyList<Marker> _markers = Array.Empty<Marker>();

    [ObservableProperty]
    private double _scrollOffset;

    /// <summary>Set by the view that lays the text out.</summary>
    [ObservableProperty]
    private double _totalHeight;

    /// <summary>Where each block starts (the first at 0); set by the view that lays the text out.</summary>
    [ObservableProperty]
    private double[] _blockOffsets = { 0.0 };

    [ObservableProperty]
    private double _viewportHeight;

    [ObservableProperty]
    private double _viewportWidth;

    [ObservableProperty]
    private string _searchQuery = string.Empty;

    [ObservableProperty]
    private bool _isSearchVisible;

    /// <summary>Raised with the character index in RawText of the match found.</summary>
    public event EventHandler<int>? SearchPositionChanged;

    public bool IsRunning => State == ScrollState.Running;
    public bool IsPaused => State == ScrollState.Paused;
    public bool IsStopped => State == ScrollState.Stopped;

    /// <summary>Палітра кольорів тексту; зміна ColorHex будь-якого кольору зберігається.</summary>
    public ObservableCollection<ColorPaletteItem> PaletteColors { get; }

    public ObservableCollection<RecentFile> RecentFiles { get; } = new();

    /// <summary>
    /// Мілісекунд на рядок (менше = швидше), у межах 100..10000 (also for the TCP SPEED command).
    /// </summary>
    public int SpeedMs
    {
        get => _speedMs;
        set
        {
            var oldSpeed = _speedMs;
            if (!SetProperty(ref _speedMs, Math.Clamp(value, MinSpeedMs, MaxSpeedMs)) || _isLoading) return;
            SaveSettings();
            Notify(s => s.SendPrompterSpeedChangedAsync(CreateState(), oldSpeed, _speedMs));
        }
    }

    /// <summary>One line in the output's pixels; 1080 while no view has given its height, as the views assume.</summary>
    private double LineHeight => (ViewportHeight > 0 ? ViewportHeight : 1080) / LinesCount;

    public PrompterViewModel(
        ISettingsService settingsService,
        ITextParserService textParser,
        IFileReaderService fileReader,
        IRecentFilesService recentFiles,
        IAutosaveService autosave,
        IMarkerService markerService,
        IIntegrationService? integrationService = null)
    {
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _textParser = textParser ?? throw new ArgumentNullException(nameof(textParser));
        _fileReader = fileReader ?? throw new ArgumentNullException(nameof(fileReader));
        _recentFiles = recentFiles ?? throw new ArgumentNullException(nameof(recentFiles));
        _autosave = autosave ?? throw new ArgumentNullException(nameof(autosave));
        _markerService = markerService ?? throw new ArgumentNullException(nameof(markerService));
        _integrationService = integrationService;

        var prompter = _settingsService.Load().Prompter;
        FontFamily = prompter.FontFamily;
        TextColor = prompter.TextColor;
        IsBold = prompter.IsBold;
        LinesCount = prompter.LinesCount;
        BlockSeparator = prompter.BlockSeparator;
        SpeedMs = prompter.SpeedMs;
        PaletteColors = new ObservableCollection<ColorPaletteItem>(
            prompter.PaletteColors.Select(c => new ColorPaletteItem { ColorHex = c }));
        foreach (var item in PaletteColors)
        {
            item.PropertyChanged += (_, _) => SaveSettings();
        }
        RefreshRecentFiles();
        _isLoading = false;

        _autosaveEnabled = prompter.AutosaveEnabled;
        if (_autosaveEnabled)
        {
            _autosave.Start(() => RawText, prompter.AutosaveIntervalSeconds);
        }
    }

    partial void OnRawTextChanged(string value)
    {
        _searchIndex = -1;
        ParseText();
    }

    partial void OnBlockSeparatorChanged(string value)
    {
        ParseText();
        SaveSettings();
    }

    partial void OnFontFamilyChanged(string value) => SaveSettings();
    partial void OnTextColorChanged(string value) => SaveSettings();
    partial void OnIsBoldChanged(bool value) => SaveSettings();
    partial void OnLinesCountChanged(int value) => SaveSettings();
    partial void OnSearchQueryChanged(string value) => _searchIndex = -1;

    partial void OnScrollOffsetChanged(double value)
    {
        var index = 0;
        for (var i = 1; i < BlockOffsets.Length; i++)
        {
            if (BlockOffsets[i] <= value) index = i;
        }
        CurrentBlockIndex = index;
    }

    partial void OnCurrentBlockIndexChanged(int value) =>
        Notify(s => s.SendPrompterBlockChangedAsync(CreateState(), CreateBlock()));

    private void ParseText()
    {
        Fragments = _textParser.Parse(RawText, BlockSeparator);
        Markers = _markerService.ParseMarkers(RawText);
    }

    private void SaveSettings()
    {
        if (_isLoading) return;
        var settings = _settingsService.Load();
        var prompter = settings.Prompter;
        prompter.FontFamily = FontFamily;
        prompter.TextColor = TextColor;
        prompter.IsBold = IsBold;
        prompter.LinesCount = LinesCount;
        prompter.SpeedMs = SpeedMs;
        prompter.BlockSeparator = BlockSeparator;
        prompter.PaletteColors = PaletteColors.Select(p => p.ColorHex).ToList();
        _settingsService.Save(settings);
    }

    /// <summary>
    /// Called every frame: moves the text by the time since the last frame; at TotalHeight the
    /// run is completed and stops there.
    /// </summary>
    public void UpdateScroll()
    {
        if (State != ScrollState.Running) return;

        var now = _runClock.Elapsed;
        var offset = ScrollOffset + (now - _lastFrame).TotalMilliseconds / SpeedMs * LineHeight;
        _lastFrame = now;
        if (offset < TotalHeight)
        {
            ScrollOffset = offset;
            return;
        }

        ScrollOffset = TotalHeight;
        _runClock.Stop();
        State = ScrollState.Stopped;
        Notify(s => s.SendPrompterCompletedAsync(CreateState(), (int)now.TotalSeconds));
    }

    public double GetTextYOffset() => -ScrollOffset;

    /// <summary>Stopped or Paused → Running → Paused; a start after the end begins again at the top.</summary>
    [RelayCommand]
    private void ToggleStartPause()
    {
        if (State == ScrollState.Running)
        {
            _runClock.Stop();
            State = ScrollState.Paused;
            Notify(s => s.SendPrompterPausedAsync(CreateState(), CreateBlock()));
            return;
        }

        if (State == ScrollState.Stopped)
        {
            if (ScrollOffset >= TotalHeight) ScrollOffset = 0;
            _runClock.Reset();
            _lastFrame = TimeSpan.Zero;
        }
        _runClock.Start();
        State = ScrollState.Running;
        Notify(s => s.SendPrompterStartedAsync(CreateState(), CreateBlock(), CreateProject()));
    }

    [RelayCommand]
    private void Stop()
    {
        var wasStopped = IsStopped;
        _runClock.Reset();
        State = ScrollState.Stopped;
        ScrollOffset = 0;
        if (!wasStopped) Notify(s => s.SendPrompterStoppedAsync(CreateState()));
    }

    [RelayCommand]
    private void ScrollUp() => ScrollOffset = Math.Max(0, ScrollOffset - LineHeight);

    [RelayCommand]
    private void ScrollDown() => ScrollOffset = Math.Min(TotalHeight, ScrollOffset + LineHeight);

    [RelayCommand]
    private void PreviousBlock() => GoToBlock(Math.Max(0, CurrentBlockIndex - 1));

    [RelayCommand]
    private void NextBlock() => GoToBlock(CurrentBlockIndex + 1);

    /// <summary>Index 0-based; one past the blocks is ignored.</summary>
    [RelayCommand]
    private void GoToBlock(int index)
    {
        if (index >= 0 && index < BlockOffsets.Length) ScrollOffset = BlockOffsets[index];
    }

    [RelayCommand]
    private void GoToStart() => ScrollOffset = 0;

    [RelayCommand]
    private void GoToEnd() => ScrollOffset = TotalHeight;

    /// <summary>Moves to the block of the marker with this name: as the views count blocks, one per
    /// separator line above the marker's line.</summary>
    [RelayCommand]
    private void GoToMarker(string? markerName)
    {
        var marker = Markers.FirstOrDefault(m => m.Name == markerName);
        var separator = BlockSeparator.Trim();
        if (marker != null) GoToBlock(RawText.Split('\n').Take(marker.LineIndex).Count(line => line.Trim() == separator));
    }

    [RelayCommand]
    private void IncreaseSpeed() => SpeedMs -= SpeedStepMs;

    [RelayCommand]
    private void DecreaseSpeed() => SpeedMs += SpeedStepMs;

    [RelayCommand]
    private void ToggleSearch() => IsSearchVisible = !IsSearchVisible;

    [RelayCommand]
    private void FindNext() => Find(forward: true);

    [RelayCommand]
    private void FindPrevious() => Find(forward: false);

    /// <summary>Case-insensitive; past the last match it wraps round to the first, and back.</summary>
    private void Find(bool forward)
    {
        if (string.IsNullOrEmpty(SearchQuery) || string.IsNullOrEmpty(RawText)) return;

        var hits = new List<int>();
        for (var i = RawText.IndexOf(SearchQuery, StringComparison.OrdinalIgnoreCase); i >= 0;
             i = RawText.IndexOf(SearchQuery, i + 1, StringComparison.OrdinalIgnoreCase))
        {
            hits.Add(i);
        }
        if (hits.Count == 0) return;

        _searchIndex = forward
            ? hits.FirstOrDefault(h => h > _searchIndex, hits[0])
            : hits.LastOrDefault(h => h < _searchIndex, hits[^1]);
        SearchPositionChanged?.Invoke(this, _searchIndex);
    }

    /// <summary>Shows the open dialog for the types IFileReaderService reads (WPF).</summary>
    [RelayCommand]
    private void OpenFile()
    {
        var patterns = string.Join(";", _fileReader.SupportedExtensions.Select(e => "*." + e.TrimStart('*', '.')));
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = $"{patterns}|{patterns}" };
        if (dialog.ShowDialog() == true)
        {
            _ = LoadFileAsync(dialog.FileName);
        }
    }

    [RelayCommand]
    private Task OpenRecentFile(string path) => LoadFileAsync(path);

    /// <summary>Loads the first dropped file that IFileReaderService can read.</summary>
    public Task HandleFileDrop(string[] files)
    {
        var file = files?.FirstOrDefault(_fileReader.CanRead);
        return file == null ? Task.CompletedTask : LoadFileAsync(file);
    }

    /// <summary>Reads the file into RawText from the top and puts it first in the recent list.</summary>
    private async Task LoadFileAsync(string path)
    {
        string text;
        try
        {
            text = await _fileReader.ReadTextAsync(path);
        }
        catch (Exception ex)
        {
            AppLog.Warning("Prompter", "The file could not be read", ex);
            return;
        }

        Stop();
        _currentFilePath = path;
        RawText = text ?? string.Empty;
        _recentFiles.AddFile(path);
        RefreshRecentFiles();
        var words = RawText.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
        Notify(s => s.SendPrompterTextLoadedAsync(CreateProject(), Fragments.Count, words));
    }

    private void RefreshRecentFiles()
    {
        RecentFiles.Clear();
        foreach (var file in _recentFiles.GetRecentFiles())
        {
            RecentFiles.Add(file);
        }
    }

    /// <summary>Offers the autosaved text when there is one (WPF message box); a refusal clears it.</summary>
    public void CheckAndRecoverAutosave()
    {
        if (!_autosave.HasAutosave) return;
        var text = _autosave.Load();
        if (string.IsNullOrWhiteSpace(text) || text == RawText) return;

        var loc = ServiceLocator.GetService<ILocalizationService>();
        string msg = loc?.GetString("Dialog.RecoverAutosave") ?? "Найден автосохранённый текст. Восстановить его?";
        string title = loc?.GetString("Dialog.Confirm") ?? "Подтверждение";
        if (System.Windows.MessageBox.Show(msg, title, System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
        {
            RawText = text;
        }
        else
        {
            _autosave.Clear();
        }
    }

    /// <summary>Stops the autosave timer and saves the text one last time.</summary>
    public void StopAutosave()
    {
        _autosave.Stop();
        if (_autosaveEnabled) _autosave.Save(RawText);
    }

    private void Notify(Func<IIntegrationService, Task> send)
    {
        if (_integrationService?.IsEnabled == true) _ = send(_integrationService);
    }

    private PrompterState CreateState() => new()
    {
        BlockIndex = CurrentBlockIndex,
        TotalBlocks = Fragments.Count,
        PositionPercent = TotalHeight > 0 ? ScrollOffset / TotalHeight * 100 : 0,
        SpeedMs = SpeedMs,
        EstimatedDurationSec = (int)(TotalHeight / LineHeight * SpeedMs / 1000),
        EstimatedRemainingSec = (int)((TotalHeight - ScrollOffset) / LineHeight * SpeedMs / 1000),
        IsRunning = IsRunning,
        IsPaused = IsPaused
    };

    /// <summary>The current block's text; IntegrationService decides how much of it leaves.</summary>
    private BlockInfo? CreateBlock() =>
        CurrentBlockIndex < Fragments.Count ? new BlockInfo { Text = Fragments[CurrentBlockIndex].Text } : null;

    private ProjectInfo? CreateProject() => _currentFilePath == null ? null : new ProjectInfo
    {
        Name = Path.GetFileNameWithoutExtension(_currentFilePath),
        FilePath = _currentFilePath
    };
}
