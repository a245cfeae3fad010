/*
 * Loads one of three XAML string tables into the application resources and swaps it when the
 * language changes. The constructor picks the saved language, or one derived from the UI culture,
 * and does not write it back; SetLanguage checks a code and saves it. SetLanguageInternal keeps
 * exactly one of its own dictionaries merged by tracking it in _currentDictionary, and GetString
 * looks keys up there first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using Lantanix.Prompter.Core.Interfaces;

using WpfResourceDictionary = System.Windows.ResourceDictionary;

namespace Lantanix.Prompter.UI.Services;

/// <summary>
/// Сервіс локалізації
/// </summary>
public class LocalizationService : ILocalizationService
{
    private readonly ISettingsService _settingsService;
    /// <summary>
    /// The dictionary this service merged, kept so that the next switch removes exactly this one
    /// and leaves other merged dictionaries alone.
    /// </summary>
    private WpfResourceDictionary _currentDictionary;
    private string _currentLanguage;

    /// <summary>
    /// Its keys are the only language codes SetLanguage accepts; the values are relative URIs to
    /// the string tables.
    /// </summary>
    private static readonly Dictionary<string, string> LanguageFiles = new()
    {
        { "uk", "Localization/Strings.uk.xaml" },
        { "ru", "Localization/Strings.ru.xaml" },
        { "en", "Localization/Strings.en.xaml" }
    };

    /// <summary>
    /// Конструктор сервісу локалізації
    /// </summary>
    /// <param name="settingsService">Сервіс налаштувань</param>
    public LocalizationService(ISettingsService settingsService)
    {
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));

        // Читаємо збережену мову з налаштувань і встановлюємо її без збереження назад
        var settings = _settingsService.Load();
        // An empty or unsupported saved value falls back to the UI culture; for example, a German
        // UI gives "uk" through GetSystemLanguage.
        var startupLanguage = string.IsNullOrEmpty(settings.Language) || !LanguageFiles.ContainsKey(settings.Language)
            ? GetSystemLanguage() : settings.Language;
        SetLanguageInternal(startupLanguage, saveToSettings: false);
    }

    /// <summary>
    /// Поточна мова
    /// </summary>
    public string CurrentLanguage => _currentLanguage;

    /// <summary>
    /// Доступні мови
    /// </summary>
    public IReadOnlyList<string> AvailableLanguages => new List<string> { "uk", "ru", "en" };

    /// <summary>
    /// Подія зміни мови
    /// </summary>
    public event EventHandler LanguageChanged;

    /// <summary>
    /// Встановлює поточну мову
    /// </summary>
    /// <param name="languageCode">Код мови (uk, ru, en)</param>
    public void SetLanguage(string languageCode)
    {
        if (string.IsNullOrEmpty(languageCode))
            languageCode = "uk";

        if (!LanguageFiles.ContainsKey(languageCode))
            languageCode = "uk";

        // Selecting the language that is already active returns without saving or raising
        // LanguageChanged.
        if (_currentLanguage == languageCode)
            return;

        SetLanguageInternal(languageCode, saveToSettings: true);
    }

    /// <summary>
    /// Внутрішній метод встановлення мови
    /// </summary>
    /// <param name="languageCode">Код мови</param>
    /// <param name="saveToSettings">Чи зберігати в налаштуваннях</param>
    private void SetLanguageInternal(string languageCode, bool saveToSettings)
    {
        var filePath = LanguageFiles[languageCode];

        try
        {
            // Setting Source loads the file at once, so a missing or broken file throws here,
            // before the old dictionary is removed, and the previous language stays in place.
            var newDictionary = new WpfResourceDictionary
            {
                Source = new Uri(filePath, UriKind.Relative)
            };

            var mergedDictionaries = Application.Current.Resources.MergedDictionaries;

            if (_currentDictionary != null)
                mergedDictionaries.Remove(_currentDictionary);

            // The new dictionary is appended last, so in WPF resource lookup it wins over earlier
            // merged dictionaries that have the same keys.
            mergedDictionaries.Add(newDictionary);
            _currentDictionary = newDictionary;
            _currentLanguage = languageCode;

            if (saveToSettings)
            {
                var settings = _settingsService.Load();
                settings.Language = languageCode;
                _settingsService.Save(settings);
            }

            // Raised after the settings are saved, so handlers see the new language both here and
            // in the settings.
            LanguageChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception)
        {
            // One retry with "uk", using the same save flag; the guard stops recursion when "uk"
            // itself fails or is already active. Example: a failed switch from "en" to "ru" loads
            // "uk" instead.
            if (_currentLanguage != "uk" && languageCode != "uk")
            {
                SetLanguageInternal("uk", saveToSettings);
            }
        }
    }

    /// <summary>
    /// Отримує локалізований рядок
    /// </summary>
    /// <param name="key">Ключ рядка</param>
    /// <returns>Локалізований рядок</returns>
    public string GetString(string key)
    {
        if (string.IsNullOrEmpty(key))
            return string.Empty;

        // The current table is searched first, then all application resources; an unknown key is
        // returned unchanged, so a missing translation shows its key.
        if (_currentDictionary != null && _currentDictionary.Contains(key))
            return _currentDictionary[key]?.ToString() ?? key;

        if (Application.Current.Resources.Contains(key))
            return Application.Current.Resources[key]?.ToString() ?? key;

        return key;
    }

    /// <summary>
    /// Індексатор для доступу до локалізованих рядків
    /// </summary>
    public string this[string key] => GetString(key);

    /// <summary>
    /// Отримує код мови системи
    /// </summary>
    private string GetSystemLanguage()
    {
        var twoLetter = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

        // Any culture other than the three supported ones maps to "uk".
        return twoLetter switch
        {
            "ru" => "ru",
            "uk" => "uk",
            "en" => "en",
            _ => "uk"
        };
    }
}
