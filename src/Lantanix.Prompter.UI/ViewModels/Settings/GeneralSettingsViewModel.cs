/*
 * Drives the general settings page, offering three fixed languages and the themes "Light" and
 * "Dark". Every change to SelectedLanguage or SelectedTheme runs the generated change hooks, which
 * apply it through the localization or theme service at once. This includes the first assignment
 * made by LoadSettings in the constructor. Apply only persists the choices: it reloads the
 * settings, sets the language code and theme, and saves.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lantanix.Prompter.Core.Interfaces;

namespace Lantanix.Prompter.UI.ViewModels.Settings;

/// <summary>
/// ViewModel для общих настроек
/// </summary>
public partial class GeneralSettingsViewModel : ViewModelBase
{
    private readonly ISettingsService _settingsService;
    private readonly ILocalizationService _localizationService;
    private readonly IThemeService _themeService;

    [ObservableProperty]
    private LanguageOption? _selectedLanguage;

    [ObservableProperty]
    private string? _selectedTheme;

    public ObservableCollection<LanguageOption> AvailableLanguages { get; } = 
    [
        new() { Code = "uk", DisplayName = "Українська" },
        new() { Code = "ru", DisplayName = "Русский" },
        new() { Code = "en", DisplayName = "English" }
    ];

    public ObservableCollection<string> AvailableThemes { get; } = ["Light", "Dark"];

    /// <summary>
    /// Конструктор GeneralSettingsViewModel
    /// </summary>
    /// <param name="settingsService">Сервис настроек</param>
    /// <param name="localizationService">Сервис локализации</param>
    /// <param name="themeService">Сервис тем</param>
    public GeneralSettingsViewModel(ISettingsService settingsService, ILocalizationService localizationService, IThemeService themeService)
    {
        _settingsService = settingsService;
        _localizationService = localizationService;
        _themeService = themeService;

        LoadSettings();
    }

    private void LoadSettings()
    {
        var settings = _settingsService.Load();

        // Set language using Code comparison (not reference equality)
        SelectedLanguage = AvailableLanguages.FirstOrDefault(l => l.Code == settings.Language)
                           ?? AvailableLanguages.First();

        SelectedTheme = settings.Theme;
    }

    public void Apply()
    {
        var settings = _settingsService.Load();

        // Null selections are stored as "uk" and "Light", the same defaults used by the fallbacks.
        settings.Language = SelectedLanguage?.Code ?? "uk";
        settings.Theme = SelectedTheme ?? "Light";

        _settingsService.Save(settings);
    }

    /// <summary>
    /// Runs after the generated setter stores a new value. A null value is ignored, so the current
    /// language stays.
    /// </summary>
    partial void OnSelectedLanguageChanged(LanguageOption? value)
    {
        if (value != null)
        {
            _localizationService.SetLanguage(value.Code);
        }
    }

    partial void OnSelectedThemeChanged(string? value)
    {
        // Null or empty theme names are skipped rather than passed to the theme service.
        if (!string.IsNullOrEmpty(value))
        {
            _themeService.SetTheme(value);
        }
    }
}
