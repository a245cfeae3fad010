using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Lantanix.Prompter.UI.ViewModels.Settings;

namespace Lantanix.Prompter.UI.Views.Settings;

/// <summary>
/// Interaction logic for SettingsWindow.xaml
/// </summary>
public partial class SettingsWindow : Window
{
    private readonly SettingsViewModel _viewModel;
    public SettingsWindow(SettingsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        _viewModel = viewModel;
        viewModel.RequestClose += (s, e) => Close();
        viewModel.StartRecordingRequested += (s, e) =>
        {
            Focus();
            Activate();
        };

        // Hotkey recording event handlers
        KeyDown += SettingsWindow_KeyDown;
        PreviewKeyDown += SettingsWindow_PreviewKeyDown;

        Loaded += (s, e) => Focus();
    }

    /// <summary>
    /// Handles key down events when recording hotkeys.
    /// </summary>
    private void SettingsWindow_KeyDown(object sender, KeyEventArgs e)
    {
        if (!_viewModel.IsRecordingHotkey) return;

        e.Handled = true;

        // Check both Key and SystemKey for proper function key detection
        var key = e.Key;
        if (key == Key.System)
        {
            key = e.SystemKey;
        }

        // Ignore modifier keys on their own
        if (key == Key.LeftCtrl || key == Key.RightCtrl ||
            key == Key.LeftAlt || key == Key.RightAlt ||
            key == Key.LeftShift || key == Key.RightShift ||
            key == Key.LWin || key == Key.RWin)
        {
            return;
        }

        var modifiers = Keyboard.Modifiers;
        var modifierString = GetModifierString(modifiers);
        var keyString = GetKeyString(key);

        // Record the hotkey
        _viewModel.RecordKey(keyString, modifierString);
    }

    /// <summary>
    /// Handles preview key down events to prevent default behaviors during recording.
    /// </summary>
    private void SettingsWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!_viewModel.IsRecordingHotkey) return;

        // Allow Escape to cancel without triggering default behavior
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            _viewModel.CancelRecording();
        }
    }

    /// <summary>
    /// Converts modifier keys to a string representation.
    /// </summary>
    private string GetModifierString(ModifierKeys modifiers)
    {
        if (modifiers == ModifierKeys.None)
            return "None";

        var modifiersList = new List<string>();

        if ((modifiers & ModifierKeys.Control) != 0) modifiersList.Add("Ctrl");
        if ((modifiers & ModifierKeys.Alt) != 0) modifiersList.Add("Alt");
        if ((modifiers & ModifierKeys.Shift) != 0) modifiersList.Add("Shift");
        if ((modifiers & ModifierKeys.Windows) != 0) modifiersList.Add("Win");

        return modifiersList.Any() ? string.Join(", ", modifiersList) : "None";
    }

    /// <summary>
    /// Converts a key to a string representation for hotkey storage.
    /// </summary>
    private string GetKeyString(Key key)
    {
        // Numbers
        if (key >= Key.D0 && key <= Key.D9)
            return ((char)('0' + (key - Key.D0))).ToString();

        // Letters
        if (key >= Key.A && key <= Key.Z)
            return key.ToString().ToUpper();

        // Function keys
        if (key >= Key.F1 && key <= Key.F24)
            return key.ToString();

        // Common keys mapping
        var keyMap = new Dictionary<Key, string>
        {
            {Key.Return, "Return"}, {Key.Space, "Space"},
            {Key.Tab, "Tab"}, {Key.Back, "Backspace"}, {Key.Delete, "Delete"},
            {Key.Insert, "Insert"}, {Key.Home, "Home"}, {Key.End, "End"},
            {Key.Prior, "PageUp"}, {Key.Next, "PageDown"}, {Key.Up, "Up"},
            {Key.Down, "Down"}, {Key.Left, "Left"}, {Key.Right, "Right"},
            {Key.Escape, "Escape"}, {Key.Oem3, "`"}, {Key.OemMinus, "-"},
            {Key.OemPlus, "="}, {Key.Oem4, "["}, {Key.Oem6, "]"},
            {Key.Oem5, "\\"}, {Key.Oem1, ";"}, {Key.Oem7, "'"},
            {Key.OemComma, ","}, {Key.OemPeriod, "."}, {Key.Oem2, "/"}
        };

        return keyMap.TryGetValue(key, out var value) ? value : key.ToString();
    }

    /// <summary>
    /// Copies machine ID to clipboard when clicked.
    /// </summary>
    private void CopyMachineId_Click(object sender, MouseButtonEventArgs e)
    {
        _viewModel?.CopyMachineIdCommand?.Execute(null);
    }
}
