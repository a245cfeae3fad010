/*
 * Fills the display settings page with monitors from the monitor service, then, once the
 * dispatcher reaches Loaded priority, selects the saved monitor, aspect ratio and mirroring flag.
 * Apply loads the whole settings object again, overwrites only its display fields and saves it, so
 * the other sections are written back as they were loaded. RefreshMonitors rebuilds the monitor
 * list without touching the current selection.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lantanix.Prompter.Core.Enums;
using Lantanix.Prompter.Core.Interfaces;
using Lantanix.Prompter.UI.Services;

namespace Lantanix.Prompter.UI.ViewModels.Settings;

/// <summary>
/// ViewModel для настроек отображения
/// </summary>
public partial class DisplaySettingsViewModel : ViewModelBase
{
    private readonly ISettingsService _settingsService;
    private readonly IMonitorService _monitorService;

    [ObservableProperty]
    private MonitorInfo? _selectedMonitor;

    [ObservableProperty]
    private AspectRatio _selectedAspectRatio;

    [ObservableProperty]
    private bool _isMirrored;

    public ObservableCollection<MonitorInfo> AvailableMonitors { get; } = [];

    public ObservableCollection<AspectRatio> AvailableAspectRatios { get; } =
    [
        AspectRatio.Auto,
        AspectRatio.Ratio16x9,
        AspectRatio.Ratio4x3,
        AspectRatio.Ratio21x9
    ];

    public DisplaySettingsViewModel(ISettingsService settingsService, IMonitorService monitorService)
    {
        _settingsService = settingsService;
        _monitorService = monitorService;

        // Load available monitors
        LoadMonitors();

        // Load settings after a slight delay to ensure monitors are fully loaded
        System.Windows.Application.Current.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded,
            new Action(() => LoadSettings()));
    }

    /// <summary>
    /// Clears the collection first so that repeated calls through RefreshMonitors replace the list
    /// instead of adding duplicates.
    /// </summary>
    private void LoadMonitors()
    {
        AvailableMonitors.Clear();
        var monitors = _monitorService.GetMonitors();
        foreach (var monitor in monitors)
        {
            AvailableMonitors.Add(monitor);
        }
    }

    private void LoadSettings()
    {
        var settings = _settingsService.Load();

        // Select monitor by index
        if (AvailableMonitors.Count > 0)
        {
            // Matches by the Index property rather than by list position. If the saved index is 2
            // but only monitors 0 and 1 exist, the first monitor is chosen. With no monitors at
            // all, SelectedMonitor keeps its current value.
            SelectedMonitor = AvailableMonitors.FirstOrDefault(m => m.Index == settings.Display.MonitorIndex)
                              ?? AvailableMonitors.FirstOrDefault();
        }

        SelectedAspectRatio = settings.Display.AspectRatio;
        IsMirrored = settings.Display.IsMirrored;
    }

    public void Apply()
    {
        var settings = _settingsService.Load();
        
        // With no selected monitor, index 0 is stored.
        settings.Display.MonitorIndex = SelectedMonitor?.Index ?? 0;
        settings.Display.AspectRatio = SelectedAspectRatio;
        settings.Display.IsMirrored = IsMirrored;
        
        _settingsService.Save(settings);
    }

    [RelayCommand]
    private void RefreshMonitors()
    {
        LoadMonitors();
    }
}
