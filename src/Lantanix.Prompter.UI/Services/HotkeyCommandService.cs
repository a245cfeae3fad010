/*
 * Holds the hotkey bindings (settings.Hotkeys.Bindings, keyed by HotkeyAction name) and turns the
 * keyboard hook's key presses into HotkeyTriggered actions through HotkeyKeys.Matches. Every
 * change is saved back to the settings at once. A cleared binding is kept with an empty key rather
 * than removed: settings loading fills a missing action with its default again, and an empty key
 * never matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lantanix.Prompter.Core.Enums;
using Lantanix.Prompter.Core.Interfaces;
using Lantanix.Prompter.Core.Models;

namespace Lantanix.Prompter.UI.Services;

/// <summary>
/// Сервіс гарячих клавіш: прив'язки з налаштувань і глобальне прослуховування
/// </summary>
public sealed class HotkeyCommandService : IHotkeyCommandService, IDisposable
{
    private readonly ISettingsService _settingsService;
    private readonly IKeyboardHookService _keyboardHook;
    private readonly Dictionary<HotkeyAction, HotkeyBinding> _bindings = new();

    public HotkeyCommandService(ISettingsService settingsService, IKeyboardHookService keyboardHook)
    {
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _keyboardHook = keyboardHook ?? throw new ArgumentNullException(nameof(keyboardHook));

        ReadBindings(_settingsService.Load().Hotkeys);
        _keyboardHook.KeyPressed += OnKeyPressed;
    }

    /// <inheritdoc />
    public event EventHandler<HotkeyAction>? HotkeyTriggered;

    /// <inheritdoc />
    public void RegisterHotkey(HotkeyAction action, string key, string modifiers = "None")
    {
        _bindings[action] = new HotkeyBinding(key, modifiers);
        SaveBindings();
    }

    /// <inheritdoc />
    public void UnregisterHotkey(HotkeyAction action)
    {
        _bindings[action] = new HotkeyBinding(string.Empty);
        SaveBindings();
    }

    /// <inheritdoc />
    public IReadOnlyDictionary<HotkeyAction, HotkeyBinding> GetBindings()
        => new Dictionary<HotkeyAction, HotkeyBinding>(_bindings);

    /// <inheritdoc />
    public void LoadFromSettings(HotkeySettings settings)
    {
        ReadBindings(settings);
        SaveBindings();
    }

    /// <inheritdoc />
    public void ResetToDefaults() => LoadFromSettings(HotkeySettings.GetDefaults());

    /// <summary>
    /// Starts the keyboard hook, but only while global hotkeys are enabled in the settings.
    /// </summary>
    public void StartListening()
    {
        if (_settingsService.Load().Hotkeys.EnableGlobalHotkeys)
            _keyboardHook.Start();
    }

    /// <summary>Stops the keyboard hook.</summary>
    public void StopListening() => _keyboardHook.Stop();

    public void Dispose()
    {
        _keyboardHook.KeyPressed -= OnKeyPressed;
        StopListening();
    }

    /// <summary>Names that are no HotkeyAction, and null bindings, are skipped.</summary>
    private void ReadBindings(HotkeySettings settings)
    {
        _bindings.Clear();
        foreach (var (name, binding) in settings.Bindings)
        {
            if (binding != null && Enum.TryParse(name, out HotkeyAction action))
                _bindings[action] = binding;
        }
    }

    private void SaveBindings()
    {
        var settings = _settingsService.Load();
        settings.Hotkeys.Bindings = _bindings.ToDictionary(b => b.Key.ToString(), b => b.Value);
        _settingsService.Save(settings);
    }

    private void OnKeyPressed(object? sender, KeyPressedEventArgs e)
    {
        // A copy, so a handler that changes a binding does not break the loop.
        foreach (var (action, binding) in _bindings.ToArray())
        {
            if (HotkeyKeys.Matches(binding.Key, binding.Modifiers, e.Key, e.Modifiers))
                HotkeyTriggered?.Invoke(this, action);
        }
    }
}
