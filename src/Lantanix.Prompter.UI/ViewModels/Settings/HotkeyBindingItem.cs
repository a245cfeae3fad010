/*
 * Holds one hotkey binding for the settings view: the action, its key and modifiers as strings,
 * and a display text built from them that is refreshed whenever either value changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using Lantanix.Prompter.Core.Enums;
using Lantanix.Prompter.UI.ViewModels;

namespace Lantanix.Prompter.UI.ViewModels.Settings;

public partial class HotkeyBindingItem : ObservableObject
{
    public HotkeyAction Action { get; set; }

    // Raw key names are meaningless to users — show friendly names.
    private static string FriendlyKeyName(string key) => key switch
    {
        "Prior" => "PageUp",
        "Next" => "PageDown",
        "Return" => "Enter",
        "OemPlus" => "+",
        "OemMinus" => "-",
        _ => key
    };

    /// <summary>
    /// For example, Modifiers "Ctrl" with Key "Prior" shows "Ctrl+PageUp", and Modifiers "None"
    /// shows just "PageUp". An empty Key shows the placeholder whatever the modifiers are.
    /// </summary>
    public string KeyDisplay => !string.IsNullOrEmpty(Key)
        ? Modifiers != "None" && !string.IsNullOrEmpty(Modifiers) ? $"{Modifiers}+{FriendlyKeyName(Key)}" : FriendlyKeyName(Key)
        : "Не назначено";

    [ObservableProperty]
    private string _actionName;

    [ObservableProperty]
    private string _key;

    [ObservableProperty]
    private string _modifiers;

    [ObservableProperty]
    private bool _isRecording;

    /// <summary>
    /// KeyDisplay is computed, so these hooks raise its change notification.
    /// </summary>
    partial void OnKeyChanged(string value) => OnPropertyChanged(nameof(KeyDisplay));
    partial void OnModifiersChanged(string value) => OnPropertyChanged(nameof(KeyDisplay));
}
