/*
 * Backs the update badge and the update window over AppUpdateService. After a check whose offer
 * should be prompted, the window is asked for at once, or, while the app is on air (IsOnAir, set
 * by MainViewModel), held until RefreshOnAir finds the app off air. Checks end on a background
 * thread, so their results are passed to the context the view model was built on (the UI
 * dispatcher in the app). InstallNow downloads, then restarts into the new version; InstallOnExit
 * downloads and leaves the install to App.Application_Exit.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lantanix.Prompter.UI.Services;

namespace Lantanix.Prompter.UI.ViewModels;

/// <summary>
/// ViewModel оновлень: значок, вікно оновлення та відкладений показ під час ефіру.
/// </summary>
public partial class UpdateViewModel : ViewModelBase
{
    private readonly AppUpdateService _service;
    private readonly SynchronizationContext? _uiContext;
    private bool _promptPending;

    /// <summary>
    /// Set just before the app closes to install an update, so MainWindow skips its close
    /// confirmation.
    /// </summary>
    public static bool IsClosingForUpdate { get; set; }

    /// <summary>True while the prompter or timer runs or the output window is shown.</summary>
    public Func<bool> IsOnAir { get; set; } = () => false;

    /// <summary>Asks the view to show the update window.</summary>
    public event EventHandler? PromptRequested;

    [ObservableProperty]
    private bool _isAvailable;

    [ObservableProperty]
    private string _offeredVersion = string.Empty;

    public string CurrentVersion => AppInfo.Version;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CheckNowCommand), nameof(InstallNowCommand), nameof(InstallOnExitCommand))]
    private bool _isChecking;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CheckNowCommand), nameof(InstallNowCommand), nameof(InstallOnExitCommand))]
    private bool _isDownloading;

    /// <summary>Download progress, 0-100.</summary>
    [ObservableProperty]
    private int _progress;

    [ObservableProperty]
    private bool _isInstallOnExitScheduled;

    /// <summary>Local time of the last check that got through; "—" before the first.</summary>
    [ObservableProperty]
    private string _lastCheckText = "—";

    /// <summary>No check has got through for seven days.</summary>
    [ObservableProperty]
    private bool _isChecksFailing;

    public UpdateViewModel(AppUpdateService service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _uiContext = SynchronizationContext.Current;
        _service.Checked += (_, _) => OnUi(OnChecked);
        RefreshState();
    }

    /// <summary>
    /// Shows a prompt held back while on air, once the app is off air.
    /// </summary>
    public void RefreshOnAir()
    {
        if (_promptPending && !IsOnAir())
        {
            Prompt();
        }
    }

    private void OnChecked()
    {
        RefreshState();
        if (!_service.ShouldPrompt) return;

        if (IsOnAir())
            _promptPending = true;
        else
            Prompt();
    }

    private void Prompt()
    {
        _promptPending = false;
        _service.ReportPromptShown();
        PromptRequested?.Invoke(this, EventArgs.Empty);
    }

    private void RefreshState()
    {
        var offer = _service.Offer;
        IsAvailable = offer is not null && !_service.IsOfferSkipped;
        OfferedVersion = offer?.Version.ToString() ?? string.Empty;
        LastCheckText = _service.LastSuccessfulCheckUtc?.ToLocalTime().ToString("g") ?? "—";
        IsChecksFailing = _service.IsChecksFailing;
        IsInstallOnExitScheduled = _service.InstallOnExitScheduled;
    }

    private bool CanRun() => !IsChecking && !IsDownloading;

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task CheckNowAsync()
    {
        IsChecking = true;
        try
        {
            // Checked is raised by the service and handled in OnChecked.
            await _service.CheckAsync();
        }
        catch (Exception ex)
        {
            AppLog.Warning("Update", "The update check failed", ex);
            RefreshState();
        }
        finally
        {
            IsChecking = false;
        }
    }

    [RelayCommand]
    private void ShowWindow() => PromptRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task InstallNowAsync()
    {
        if (!await DownloadAsync()) return;

        IsClosingForUpdate = true;
        try
        {
            _service.ApplyAndRestart();
        }
        catch (Exception ex)
        {
            IsClosingForUpdate = false;
            AppLog.Error("Update", "The update could not be started", ex);
            return;
        }

        // The updater waits for this process to exit before it installs.
        System.Windows.Application.Current?.Shutdown();
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task InstallOnExitAsync()
    {
        if (!await DownloadAsync()) return;

        _service.ScheduleInstallOnExit();
        RefreshState();
    }

    private async Task<bool> DownloadAsync()
    {
        IsDownloading = true;
        Progress = 0;
        try
        {
            return await _service.DownloadAsync(p => OnUi(() => Progress = p));
        }
        finally
        {
            IsDownloading = false;
        }
    }

    [RelayCommand]
    private void RemindLater()
    {
        _promptPending = false;
        _service.RemindLater();
    }

    [RelayCommand]
    private void Skip()
    {
        _promptPending = false;
        _service.SkipVersion();
        RefreshState();
    }

    private void OnUi(Action action)
    {
        if (_uiContext == null || SynchronizationContext.Current == _uiContext)
            action();
        else
            _uiContext.Post(_ => action(), null);
    }
}
