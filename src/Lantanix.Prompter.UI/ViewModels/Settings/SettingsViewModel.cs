/*
 * Backs the settings window by gathering the General, Display and Hotkeys sections with webhook,
 * TCP server and statistics fields that it edits itself. The constructor loads settings once to
 * fill these fields and reads the machine ID and license state, which stay fixed while the window
 * is open. Save first lets each section apply, then loads settings again, writes its own fields
 * onto them, saves, asks the integration service to reload and closes. Hotkey recording state is
 * relayed from Hotkeys so the window can take keyboard input.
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
/// ViewModel вікна налаштувань: загальні, відображення, гарячі клавіші, інтеграції (webhook,
/// TCP-сервер), анонімна статистика, ID машини та стан ліцензії.
/// Save застосовує все й закриває вікно, Cancel лише закриває.
/// </summary>
public partial class SettingsViewModel : ViewModelBase
{
    private readonly ISettingsService _settingsService;
    private readonly ILocalizationService _localizationService;
    private readonly IIntegrationService _integrationService;

    public GeneralSettingsViewModel General { get; }
    public DisplaySettingsViewModel Display { get; }
    public HotkeySettingsViewModel Hotkeys { get; }

    /// <summary>Asks the window to close.</summary>
    public event EventHandler? RequestClose;

    /// <summary>Raised when a hotkey recording starts, so the window takes the keyboard.</summary>
    public event EventHandler? StartRecordingRequested;

    /// <summary>
    /// Computed from Hotkeys, so its change notification is raised only by the PropertyChanged
    /// handler set up in the constructor.
    /// </summary>
    public bool IsRecordingHotkey => Hotkeys.IsRecording;

    public string MachineId { get; }

    public LicenseType LicenseType { get; }
    public bool IsActivated { get; }
    public bool IsTrial { get; }
    public DateTime? ExpirationDate { get; }

    [ObservableProperty]
    private bool _isWebhookEnabled;

    [ObservableProperty]
    private string? _webhookUrl;

    [ObservableProperty]
    private string? _webhookSecretKey;

    [ObservableProperty]
    private bool _includeBlockText;

    [ObservableProperty]
    private bool _includeFullText;

    [ObservableProperty]
    private bool _includeProjectName;

    /// <summary>One entry per event type; checked ones are sent.</summary>
    public ObservableCollection<WebhookEventOption> WebhookEvents { get; } = [];

    [ObservableProperty]
    private bool _isTcpServerEnabled;

    [ObservableProperty]
    private int _tcpPort;

    [ObservableProperty]
    private string? _tcpPassword;

    [ObservableProperty]
    private bool _sendAnonymousStatistics;

    public SettingsViewModel(
        ISettingsService settingsService,
        ILocalizationService localizationService,
        IThemeService themeService,
        IMonitorService monitorService,
        HotkeyCommandService hotkeyService,
        IHardwareIdService hardwareIdService,
        ILicenseService licenseService,
        IIntegrationService integrationService)
    {
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _localizationService = localizationService ?? throw new ArgumentNullException(nameof(localizationService));
        _integrationService = integrationService ?? throw new ArgumentNullException(nameof(integrationService));

        General = new GeneralSettingsViewModel(settingsService, localizationService, themeService);
        Display = new DisplaySettingsViewModel(settingsService, monitorService);
        Hotkeys = new HotkeySettingsViewModel(settingsService, hotkeyService);
        // Only IsRecording changes are passed on; StartRecordingRequested fires when recording
        // begins, not when it ends.
        Hotkeys.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(HotkeySettingsViewModel.IsRecording)) return;
            OnPropertyChanged(nameof(IsRecordingHotkey));
            if (Hotkeys.IsRecording) StartRecordingRequested?.Invoke(this, EventArgs.Empty);
        };

        // Read once here and never refreshed, so an activation made while the window is open is
        // not shown until it is built again.
        MachineId = hardwareIdService.GetMachineId();
        LicenseType = licenseService.CurrentLicenseType;
        IsActivated = licenseService.IsActivated;
        IsTrial = licenseService.IsTrial;
        ExpirationDate = licenseService.ExpirationDate;

        var settings = _settingsService.Load();
        var webhook = settings.Integration.Webhook;
        IsWebhookEnabled = webhook.IsEnabled;
        WebhookUrl = webhook.Url;
        WebhookSecretKey = webhook.SecretKey;
        IncludeBlockText = webhook.IncludeBlockText;
        IncludeFullText = webhook.IncludeFullText;
        IncludeProjectName = webhook.IncludeProjectName;
        // One option per enum value, in enum order; a value is checked when the saved list
        // contains it, so duplicates in that list yield a single checked option.
        foreach (IntegrationEventType type in Enum.GetValues(typeof(IntegrationEventType)))
        {
            WebhookEvents.Add(new WebhookEventOption { EventType = type, IsEnabled = webhook.EnabledEvents.Contains(type) });
        }

        var tcp = settings.Integration.TcpServer;
        IsTcpServerEnabled = tcp.IsEnabled;
        TcpPort = tcp.Port;
        TcpPassword = tcp.Password;

        SendAnonymousStatistics = settings.Updates.SendAnonymousStatistics;
    }

    /// <summary>
    /// Forwards the keys the window captured while it holds the keyboard for a recording.
    /// </summary>
    public void RecordKey(string key, string modifiers) => Hotkeys.RecordKey(key, modifiers);

    public void CancelRecording() => Hotkeys.CancelRecordingCommand.Execute(null);

    [RelayCommand]
    private void CopyMachineId()
    {
        try
        {
            // Clipboard access can throw when another process holds the clipboard; the catch below
            // then logs a warning and shows no message.
            System.Windows.Clipboard.SetText(MachineId);
            // Each localized string falls back to the English text when GetString returns null.
            System.Windows.MessageBox.Show(
                _localizationService.GetString("Activation.Copied") ?? "Machine ID copied to clipboard",
                _localizationService.GetString("App.Title") ?? "Lantanix Prompter",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            AppLog.Warning("Settings", "The machine ID could not be copied", ex);
        }
    }

    [RelayCommand]
    private void Save()
    {
        General.Apply();
        Display.Apply();
        Hotkeys.Apply();

        // Loaded after the three sections have applied, so this write starts from what Load
        // returns at that point rather than from the copy read in the constructor.
        var settings = _settingsService.Load();
        var webhook = settings.Integration.Webhook;
        webhook.IsEnabled = IsWebhookEnabled;
        webhook.Url = WebhookUrl;
        webhook.SecretKey = WebhookSecretKey;
        webhook.IncludeBlockText = IncludeBlockText;
        webhook.IncludeFullText = IncludeFullText;
        webhook.IncludeProjectName = IncludeProjectName;
        // Rebuilt from the checked options only, in enum order, so a stored event type that is not
        // an enum value is dropped on save.
        webhook.EnabledEvents = [.. WebhookEvents.Where(e => e.IsEnabled).Select(e => e.EventType)];

        var tcp = settings.Integration.TcpServer;
        tcp.IsEnabled = IsTcpServerEnabled;
        tcp.Port = TcpPort;
        tcp.Password = TcpPassword;

        settings.Updates.SendAnonymousStatistics = SendAnonymousStatistics;
        _settingsService.Save(settings);

        // ReloadSettings is on IntegrationService only, not on IIntegrationService.
        (_integrationService as IntegrationService)?.ReloadSettings();

        // Raised last, so if an Apply call or the save throws, the exception leaves the window
        // open.
        RequestClose?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Nothing is written: edits held here and in General, Display and Hotkeys are dropped because
    /// none of their Apply methods run.
    /// </summary>
    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// A webhook event type with its on/off switch.
/// </summary>
public partial class WebhookEventOption : ObservableObject
{
    /// <summary>
    /// A plain property without change notification; it is set once when the option is created in
    /// the constructor.
    /// </summary>
    public IntegrationEventType EventType { get; set; }

    [ObservableProperty]
    private bool _isEnabled;
}
