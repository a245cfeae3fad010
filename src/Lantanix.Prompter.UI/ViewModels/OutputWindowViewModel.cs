using System;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lantanix.Prompter.Core.Enums;
using Lantanix.Prompter.Core.Interfaces;
using Lantanix.Prompter.Core.Models;
using Lantanix.Prompter.UI.Services;

namespace Lantanix.Prompter.UI.ViewModels;

/// <summary>
/// Main ViewModel for Output Window - orchestrates prompter, timer, and clock
/// </summary>
public partial class OutputWindowViewModel : ViewModelBase
{
    private readonly ISettingsService _settingsService;
    private readonly ITimerService _timerService;
    private readonly IIntegrationService? _integrationService;
    private bool _isLoading = true;

    /// <summary>
    /// Nested ViewModel for the prompter
    /// </summary>
    public PrompterViewModel Prompter { get; }

    [ObservableProperty]
    private bool _isTimeVisible = true;

    [ObservableProperty]
    private bool _isTimerVisible;

    [ObservableProperty]
    private bool _isOnAirVisible;

    [ObservableProperty]
    private bool _isPhoneVisible;

    [ObservableProperty]
    private bool _isMessageVisible;

    [ObservableProperty]
    private string _message = string.Empty;

    [ObservableProperty]
    private string _messageInput = string.Empty;

    [ObservableProperty]
    private string? _currentTime;

    [ObservableProperty]
    private string? _timerValue;

    [ObservableProperty]
    private TimerColorState _timerColorState;

    [ObservableProperty]
    private bool _isMirrored = true;

    [ObservableProperty]
    private double _mirrorScaleX = -1;

    [ObservableProperty]
    private AppMode _currentMode;

    [ObservableProperty]
    private int _messageDisplaySeconds = 5;

    /// <summary>
    /// Aspect ratio chosen in the display settings, read when the output window lays out
    /// (Auto fills the screen)
    /// </summary>
    public AspectRatio AspectRatio => _settingsService.Load().Display.AspectRatio;

    private DispatcherTimer? _clockTimer;
    private DispatcherTimer? _messageTimer;

    public OutputWindowViewModel(
        ISettingsService settingsService,
        ITimerService timerService,
        PrompterViewModel prompterViewModel)
    {
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _timerService = timerService ?? throw new ArgumentNullException(nameof(timerService));
        Prompter = prompterViewModel ?? throw new ArgumentNullException(nameof(prompterViewModel));
        _integrationService = ServiceLocator.GetService<IIntegrationService>();

        LoadSettings();
        StartClock();

        // Subscribe to timer events
        _timerService.Tick += OnTimerTick;
        _timerService.ColorChanged += OnTimerColorChanged;

        // Initial timer value
        UpdateTimerValue(_timerService.CurrentValue);
    }

    /// <summary>
    /// Load settings from configuration
    /// </summary>
    private void LoadSettings()
    {
        var settings = _settingsService.Load();
        IsMirrored = settings.Display.IsMirrored;
        IsTimeVisible = settings.Prompter.ShowTime;
        IsTimerVisible = settings.Prompter.ShowTimer;
        _isLoading = false;
    }

    /// <summary>
    /// Start the clock timer
    /// </summary>
    private void StartClock()
    {
        _clockTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };

        _clockTimer.Tick += (s, e) =>
        {
            CurrentTime = DateTime.Now.ToString("HH:mm:ss");

            // Show the time of day while the timer is idle in this mode
            if (CurrentMode == AppMode.Timer && !_timerService.IsRunning
                && _timerService.Mode == Core.Enums.TimerMode.CurrentTime)
            {
                UpdateTimerValue(DateTime.Now.TimeOfDay);
            }
        };

        _clockTimer.Start();

        // Set initial time
        CurrentTime = DateTime.Now.ToString("HH:mm:ss");
    }

    /// <summary>
    /// Save settings to configuration
    /// </summary>
    private void SaveSettings()
    {
        if (_isLoading) return;
        var settings = _settingsService.Load();
        settings.Display.IsMirrored = IsMirrored;
        settings.Prompter.ShowTime = IsTimeVisible;
        settings.Prompter.ShowTimer = IsTimerVisible;
        _settingsService.Save(settings);
    }

    /// <summary>
    /// Handle timer tick events
    /// </summary>
    private void OnTimerTick(object? sender, TimeSpan value)
    {
        UpdateTimerValue(value);
    }

    /// <summary>
    /// Update the timer display value
    /// </summary>
    private void UpdateTimerValue(TimeSpan value)
    {
        var sign = value < TimeSpan.Zero ? "-" : "";
        var absValue = value.Duration();
        TimerValue = $"{sign}{absValue.Hours:D2}:{absValue.Minutes:D2}:{absValue.Seconds:D2}";
    }

    /// <summary>
    /// Handle timer color state changes
    /// </summary>
    private void OnTimerColorChanged(object? sender, TimerColorState state)
    {
        TimerColorState = state;
    }

    /// <summary>
    /// Toggle ON AIR visibility
    /// </summary>
    [RelayCommand]
    private void ToggleOnAir()
    {
        IsOnAirVisible = !IsOnAirVisible;

        // Send integration event
        SendOutputIntegrationEvent("onair");
    }

    /// <summary>
    /// Toggle PHONE visibility
    /// </summary>
    [RelayCommand]
    private void TogglePhone()
    {
        IsPhoneVisible = !IsPhoneVisible;

        // Send integration event
        SendOutputIntegrationEvent("phone");
    }

    /// <summary>
    /// Send a message to the output display
    /// </summary>
    [RelayCommand]
    private void SendMessage()
    {
        if (!string.IsNullOrWhiteSpace(MessageInput))
        {
            Message = MessageInput;
            IsMessageVisible = true;

            // Start auto-hide timer
            StartMessageTimer();

            // Send integration event
            SendMessageIntegrationEvent();
        }
    }

    /// <summary>
    /// Send output integration event
    /// </summary>
    private void SendOutputIntegrationEvent(string eventType)
    {
        if (_integrationService == null || !_integrationService.IsEnabled)
            return;

        var outputState = new OutputState
        {
            IsOnAir = IsOnAirVisible,
            IsPhone = IsPhoneVisible,
            IsVisible = true
        };

        if (eventType == "onair")
        {
            _ = _integrationService.SendOutputOnAirChangedAsync(outputState);
        }
        else if (eventType == "phone")
        {
            _ = _integrationService.SendOutputPhoneChangedAsync(outputState);
        }
    }

    /// <summary>
    /// Send message integration event
    /// </summary>
    private void SendMessageIntegrationEvent()
    {
        if (_integrationService == null || !_integrationService.IsEnabled)
            return;

        var messageInfo = new MessageInfo
        {
            Text = Message,
            DisplayDurationSec = MessageDisplaySeconds
        };

        var outputState = new OutputState
        {
            IsOnAir = IsOnAirVisible,
            IsPhone = IsPhoneVisible,
            IsVisible = true
        };

        _ = _integrationService.SendOutputMessageSentAsync(messageInfo, outputState);
    }

    /// <summary>
    /// Start the message auto-hide timer
    /// </summary>
    private void StartMessageTimer()
    {
        StopMessageTimer();

        if (MessageDisplaySeconds > 0)
        {
            _messageTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(MessageDisplaySeconds)
            };

            _messageTimer.Tick += (s, e) =>
            {
                HideMessage();
            };

            _messageTimer.Start();
        }
    }

    /// <summary>
    /// Stop the message auto-hide timer
    /// </summary>
    private void StopMessageTimer()
    {
        if (_messageTimer != null)
        {
            _messageTimer.Stop();
            _messageTimer = null;
        }
    }

    /// <summary>
    /// Hide the current message
    /// </summary>
    [RelayCommand]
    private void HideMessage()
    {
        StopMessageTimer();
        IsMessageVisible = false;
        Message = string.Empty;
        MessageInput = string.Empty;
    }

    /// <summary>
    /// Toggle mirror mode
    /// </summary>
    [RelayCommand]
    private void ToggleMirror()
    {
        IsMirrored = !IsMirrored;
    }

    /// <summary>
    /// Update mirror scale when IsMirrored changes
    /// </summary>
    partial void OnIsMirroredChanged(bool value)
    {
        MirrorScaleX = value ? -1 : 1;
        SaveSettings();
    }

    partial void OnIsTimeVisibleChanged(bool value) => SaveSettings();
    partial void OnIsTimerVisibleChanged(bool value) => SaveSettings();

    /// <summary>
    /// Cleanup when window closes
    /// </summary>
    public void Cleanup()
    {
        _clockTimer?.Stop();
        StopMessageTimer();

        _timerService.Tick -= OnTimerTick;
        _timerService.ColorChanged -= OnTimerColorChanged;
    }
}
