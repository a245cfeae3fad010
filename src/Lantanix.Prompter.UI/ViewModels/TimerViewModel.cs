/*
 * Backs the timer panel over the shared ITimerService (the output window listens to the same
 * service). The mode, countdown duration, target time and thresholds come from settings.Timer
 * and are saved on every change. The service ticks on a thread-pool thread, so ticks are passed
 * to the context the view model was built on (the UI dispatcher in the app; none in tests, where
 * they run inline). Webhook events go out through IIntegrationService: started, stopped, warning
 * on Warning/Critical, completed when a countdown passes zero.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lantanix.Prompter.Core.Enums;
using Lantanix.Prompter.Core.Interfaces;
using Lantanix.Prompter.Core.Models;

namespace Lantanix.Prompter.UI.ViewModels;

/// <summary>
/// ViewModel таймера: режим, тривалість, цільовий час, пороги; старт/пауза, стоп, скидання.
/// </summary>
public partial class TimerViewModel : ViewModelBase
{
    private readonly ITimerService _timerService;
    private readonly ISettingsService _settingsService;
    private readonly IIntegrationService? _integrationService;
    private readonly SynchronizationContext? _uiContext;
    private readonly bool _isLoading;
    private TimeSpan _lastValue;

    [ObservableProperty]
    private TimerMode _mode;

    [ObservableProperty]
    private TimeSpan _countdownDuration;

    [ObservableProperty]
    private TimeSpan _targetTime;

    [ObservableProperty]
    private int _warningThresholdMinutes;

    [ObservableProperty]
    private int _criticalThresholdMinutes;

    [ObservableProperty]
    private bool _isRunning;

    [ObservableProperty]
    private bool _isPaused;

    [ObservableProperty]
    private string _timerValue = "00:00:00";

    [ObservableProperty]
    private TimerColorState _colorState;

    public ObservableCollection<TimerMode> AvailableModes { get; } =
    [
        TimerMode.CurrentTime,
        TimerMode.CountUp,
        TimerMode.CountDown,
        TimerMode.TimeRemaining
    ];

    public TimerViewModel(ITimerService timerService, ISettingsService settingsService, IIntegrationService? integrationService = null)
    {
        _timerService = timerService ?? throw new ArgumentNullException(nameof(timerService));
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _integrationService = integrationService;
        _uiContext = SynchronizationContext.Current;

        _isLoading = true;
        var timer = _settingsService.Load().Timer;
        Mode = timer.Mode;
        CountdownDuration = timer.CountdownDuration;
        TargetTime = timer.TargetTime;
        WarningThresholdMinutes = timer.WarningThresholdMinutes;
        CriticalThresholdMinutes = timer.CriticalThresholdMinutes;
        _isLoading = false;

        _timerService.Tick += OnTick;
        _timerService.ColorChanged += OnColorChanged;
        _timerService.Started += (_, _) => _ = _integrationService?.SendTimerStartedAsync(CreateTimerState());
        _timerService.Stopped += (_, _) => _ = _integrationService?.SendTimerStoppedAsync(CreateTimerState());

        // Показує початкове значення обраного режиму.
        _timerService.UpdateSettings(timer);
    }

    [RelayCommand]
    private void ToggleStartPause()
    {
        if (!_timerService.IsRunning)
            _timerService.Start(_settingsService.Load().Timer);
        else if (_timerService.IsPaused)
            _timerService.Resume();
        else
            _timerService.Pause();
        SyncState();
    }

    [RelayCommand]
    private void Stop()
    {
        _timerService.Stop();
        SyncState();
    }

    /// <summary>
    /// Stops and returns to the start value of the mode (the countdown duration for a countdown).
    /// </summary>
    [RelayCommand]
    private void Reset()
    {
        _timerService.Reset();
        _timerService.UpdateSettings(_settingsService.Load().Timer);
        SyncState();
    }

    private void SyncState()
    {
        IsRunning = _timerService.IsRunning;
        IsPaused = _timerService.IsPaused;
        ColorState = _timerService.ColorState;
    }

    private void OnTick(object? sender, TimeSpan value)
    {
        // Read on the ticking thread: a tick posted just before Stop must not count as a run.
        bool running = _timerService.IsRunning;
        OnUi(() =>
        {
            if (running && _timerService.Mode == TimerMode.CountDown
                && _lastValue > TimeSpan.Zero && value <= TimeSpan.Zero)
            {
                _ = _integrationService?.SendTimerCompletedAsync(CreateTimerState());
            }
            _lastValue = value;
            TimerValue = Format(value);
            SyncState();
        });
    }

    private void OnColorChanged(object? sender, TimerColorState state)
    {
        // A threshold reached while setting up the idle timer is no warning.
        bool running = _timerService.IsRunning;
        OnUi(() =>
        {
            ColorState = state;
            if (running && state is TimerColorState.Warning or TimerColorState.Critical)
            {
                _ = _integrationService?.SendTimerWarningAsync(CreateTimerState(), state.ToString());
            }
        });
    }

    private void OnUi(Action action)
    {
        if (_uiContext == null || SynchronizationContext.Current == _uiContext)
            action();
        else
            _uiContext.Post(_ => action(), null);
    }

    private static string Format(TimeSpan value)
    {
        var sign = value < TimeSpan.Zero ? "-" : "";
        var abs = value.Duration();
        return $"{sign}{abs.Hours:D2}:{abs.Minutes:D2}:{abs.Seconds:D2}";
    }

    private TimerState CreateTimerState()
    {
        var mode = _timerService.Mode;
        var value = _timerService.CurrentValue;
        bool countDown = mode == TimerMode.CountDown;
        return new TimerState
        {
            Mode = mode.ToString(),
            CurrentValue = Format(value),
            ElapsedSec = mode == TimerMode.CountUp ? (int)value.TotalSeconds
                : countDown ? (int)(CountdownDuration - value).TotalSeconds : null,
            RemainingSec = countDown || mode == TimerMode.TimeRemaining ? (int)value.TotalSeconds : null,
            DurationSec = countDown ? (int)CountdownDuration.TotalSeconds : null,
            WarningLevel = _timerService.ColorState.ToString(),
            IsRunning = _timerService.IsRunning
        };
    }

    partial void OnModeChanged(TimerMode value) => SaveSettings();
    partial void OnCountdownDurationChanged(TimeSpan value) => SaveSettings();
    partial void OnTargetTimeChanged(TimeSpan value) => SaveSettings();
    partial void OnWarningThresholdMinutesChanged(int value) => SaveSettings();
    partial void OnCriticalThresholdMinutesChanged(int value) => SaveSettings();

    /// <summary>
    /// Saves settings.Timer and hands it to the service, which refreshes the shown value.
    /// </summary>
    private void SaveSettings()
    {
        if (_isLoading) return;

        var settings = _settingsService.Load();
        settings.Timer.Mode = Mode;
        settings.Timer.CountdownDuration = CountdownDuration;
        settings.Timer.TargetTime = TargetTime;
        settings.Timer.WarningThresholdMinutes = WarningThresholdMinutes;
        settings.Timer.CriticalThresholdMinutes = CriticalThresholdMinutes;
        _settingsService.Save(settings);
        _timerService.UpdateSettings(settings.Timer);
    }
}
