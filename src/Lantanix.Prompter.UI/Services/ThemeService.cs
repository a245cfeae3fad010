/*
 * Loads the Light or Dark brush dictionary (Themes/*.xaml) into the application resources and
 * swaps it when the theme changes, the way LocalizationService swaps its string tables: exactly
 * one theme dictionary of its own stays merged. The constructor applies the saved theme without
 * saving; SetTheme saves the choice and raises ThemeChanged. An unknown name means Light.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Lantanix.Prompter.Core.Interfaces;

namespace Lantanix.Prompter.UI.Services;

/// <summary>
/// Сервіс тем (світла / темна)
/// </summary>
public class ThemeService : IThemeService
{
    /// <summary>Theme names and the relative URIs of their dictionaries.</summary>
    private static readonly Dictionary<string, string> ThemeFiles = new()
    {
        { "Light", "Themes/Light.xaml" },
        { "Dark", "Themes/Dark.xaml" }
    };

    private readonly ISettingsService _settingsService;
    /// <summary>The dictionary this service merged, so the next switch removes exactly this one.</summary>
    private ResourceDictionary? _currentDictionary;

    /// <summary>
    /// Застосовує збережену тему без збереження назад
    /// </summary>
    public ThemeService(ISettingsService settingsService)
    {
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        ApplyTheme(_settingsService.Load().Theme, saveToSettings: false);
    }

    /// <inheritdoc />
    public string CurrentTheme { get; private set; } = "Light";

    /// <inheritdoc />
    public IReadOnlyList<string> AvailableThemes { get; } = ThemeFiles.Keys.ToList();

    /// <inheritdoc />
    public event EventHandler? ThemeChanged;

    /// <summary>
    /// Встановлює тему, зберігає вибір і повідомляє ThemeChanged
    /// </summary>
    public void SetTheme(string themeName)
    {
        if (_currentDictionary != null && CurrentTheme == KnownOrLight(themeName))
            return;

        ApplyTheme(themeName, saveToSettings: true);
    }

    private static string KnownOrLight(string? themeName)
        => themeName != null && ThemeFiles.ContainsKey(themeName) ? themeName : "Light";

    private void ApplyTheme(string? themeName, bool saveToSettings)
    {
        string name = KnownOrLight(themeName);

        try
        {
            // Setting Source loads the file at once, so a broken file throws before the old one goes.
            var dictionary = new ResourceDictionary { Source = new Uri(ThemeFiles[name], UriKind.Relative) };
            var merged = Application.Current.Resources.MergedDictionaries;

            if (_currentDictionary != null)
                merged.Remove(_currentDictionary);

            merged.Add(dictionary);
            _currentDictionary = dictionary;
            CurrentTheme = name;

            if (saveToSettings)
            {
                var settings = _settingsService.Load();
                settings.Theme = name;
                _settingsService.Save(settings);
            }

            ThemeChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            AppLog.Warning("Theme", $"The theme {name} could not be loaded", ex);
        }
    }
}
