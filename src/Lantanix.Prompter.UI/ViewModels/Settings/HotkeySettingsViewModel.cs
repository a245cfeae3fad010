/*
 * Lists one row for every HotkeyAction value, filled from the hotkey command service's current
 * bindings, and runs a recording mode. StartRecording marks a row, and the view then calls
 * RecordKey with the captured key and modifiers, which stores them in the row and registers them
 * with the service. ClearHotkey unregisters an action, and ResetToDefaults has the service restore
 * its defaults before the rows are rebuilt. Toggling EnableGlobalHotkeys saves the flag at once
 * and starts or stops listening. Bindings are handed to the service and are not written to the
 * settings object here.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lantanix.Prompter.Core.Enums;
using Lantanix.Prompter.Core.Interfaces;
using Lantanix.Prompter.Core.Models;
using Lantanix.Prompter.UI.Services;
using System.Collections.ObjectModel;

namespace Lantanix.Prompter.UI.ViewModels.Settings;

/// <summary>
/// ViewModel для настроек горячих клавиш
/// Allows users to configure global hotkeys for prompter control
/// </summary>
public partial class HotkeySettingsViewModel : ViewModelBase
{
    private readonly ISettingsService _settingsService;
    /// <summary>
    /// Holds the live bindings. Registration, removal and defaults all go through this service, not
    /// through ISettingsService.
    /// </summary>
    private readonly HotkeyCommandService _hotkeyService;

    [ObservableProperty]
    private bool _enableGlobalHotkeys;

    public ObservableCollection<HotkeyBindingItem> HotkeyItems { get; } = [];

    [ObservableProperty]
    private HotkeyBindingItem? _selectedItem;

    [ObservableProperty]
    private bool _isRecording;

    [ObservableProperty]
    private string _recordingText = "";

    public HotkeySettingsViewModel(
        ISettingsService settingsService,
        HotkeyCommandService hotkeyService)
    {
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _hotkeyService = hotkeyService ?? throw new ArgumentNullException(nameof(hotkeyService));

        LoadSettings();
    }

    private void LoadSettings()
    {
        var settings = _settingsService.Load();
        // The field starts false. A saved true therefore fires OnEnableGlobalHotkeysChanged during
        // construction, which saves the flag and starts listening. A saved false fires nothing.
        EnableGlobalHotkeys = settings.Hotkeys.EnableGlobalHotkeys;

        HotkeyItems.Clear();

        var bindings = _hotkeyService.GetBindings();

        // Create UI items for all prompter commands
        foreach (HotkeyAction action in Enum.GetValues(typeof(HotkeyAction)))
        {
            // An action with no entry gets an empty HotkeyBinding. The null checks below also
            // cover a dictionary entry whose value is null, showing an empty key with "None".
            var binding = bindings.ContainsKey(action) ? bindings[action] : new HotkeyBinding();

            HotkeyItems.Add(new HotkeyBindingItem
            {
                Action = action,
                ActionName = GetActionDisplayName(action),
                Key = binding?.Key ?? "",
                Modifiers = binding?.Modifiers ?? "None"
            });
        }
    }

    private string GetActionDisplayName(HotkeyAction action)
    {
        // Unlisted enum values fall back to their enum name, so new actions still get a label.
        return action switch
        {
            HotkeyAction.StartPause => "Старт/Пауза",
            HotkeyAction.Stop => "Стоп",
            HotkeyAction.ScrollUp => "Прокрутка вверх",
            HotkeyAction.ScrollDown => "Прокрутка вниз",
            HotkeyAction.BlockUp => "Предыдущий блок",
            HotkeyAction.BlockDown => "Следующий блок",
            HotkeyAction.GoToStart => "В начало",
            HotkeyAction.GoToEnd => "В конец",
            HotkeyAction.SendMessage => "Отправить сообщение",
            HotkeyAction.ToggleOnAir => "Вкл/Выкл В ЭФИРЕ",
            HotkeyAction.TogglePhone => "Вкл/Выкл Телефон",
            HotkeyAction.MinimizeOutput => "Свернуть окно вывода",
            HotkeyAction.IncreaseSpeed => "Увеличить скорость",
            HotkeyAction.DecreaseSpeed => "Уменьшить скорость",
            _ => action.ToString()
        };
    }

    [RelayCommand]
    private void StartRecording(HotkeyBindingItem item)
    {
        if (item == null) return;

        // Clears the flag on any row already recording, so only one row shows as recording at a
        // time.
        if (SelectedItem != null) SelectedItem.IsRecording = false;
        SelectedItem = item;
        item.IsRecording = true;

        IsRecording = true;
        RecordingText = "Нажмите клавишу...";
    }

    public void RecordKey(string key, string modifiers)
    {
        // Keys arriving outside recording mode, or with no target row, are dropped.
        if (!IsRecording || SelectedItem == null) return;

        SelectedItem.Key = key;
        SelectedItem.Modifiers = modifiers;
        SelectedItem.IsRecording = false;

        // Register the new hotkey
        _hotkeyService.RegisterHotkey(SelectedItem.Action, key, modifiers);

        IsRecording = false;
        RecordingText = "";
        // Resets recording mode so that the next key press is not recorded.
        SelectedItem = null;
    }

    [RelayCommand]
    private void CancelRecording()
    {
        if (SelectedItem != null) SelectedItem.IsRecording = false;
        IsRecording = false;
        RecordingText = "";
        SelectedItem = null;
    }

    [RelayCommand]
    private void ClearHotkey(HotkeyBindingItem item)
    {
        // Resets the row to the same unassigned state that LoadSettings uses for missing bindings.
        if (item == null) return;

        item.Key = "";
        item.Modifiers = "None";

        // Unregister the hotkey
        _hotkeyService.UnregisterHotkey(item.Action);
    }

    [RelayCommand]
    private void ResetToDefaults()
    {
        _hotkeyService.ResetToDefaults();
        // Rebuilds every row from the service's bindings after the reset.
        LoadSettings();
    }

    partial void OnEnableGlobalHotkeysChanged(bool value)
    {
        var settings = _settingsService.Load();
        settings.Hotkeys.EnableGlobalHotkeys = value;
        _settingsService.Save(settings);

        if (value)
        {
            _hotkeyService.StartListening();
        }
        else
        {
            _hotkeyService.StopListening();
        }
    }

    /// <summary>
    /// Saves only the global flag. It is the same value the change hook already persisted when the
    /// toggle changed.
    /// </summary>
    public void Apply()
    {
        var settings = _settingsService.Load();
        settings.Hotkeys.EnableGlobalHotkeys = EnableGlobalHotkeys;
        _settingsService.Save(settings);
    }
}

/// <summary>
/// Item for hotkey settings UI
/// Represents a single hotkey binding in the settings dialog
/// </summary>
public partial class HotkeyItem : ObservableObject
{
    public HotkeyAction Action { get; set; }

    [ObservableProperty]
    private string _actionName;

    [ObservableProperty]
    private string _key;

    [ObservableProperty]
    private string _modifiers;

    /// <summary>
    /// Examples: Key "" gives "Не назначено". Key "F5" with Modifiers "None" or empty gives "F5".
    /// Key "F5" with Modifiers "Ctrl" gives "Ctrl+F5".
    /// </summary>
    public string KeyDisplay
    {
        get
        {
            if (string.IsNullOrEmpty(Key)) return "Не назначено";
            if (Modifiers == "None" || string.IsNullOrEmpty(Modifiers))
                return Key;
            return $"{Modifiers}+{Key}";
        }
    }
}
