/*
 * Keeps the app's settings as one JSON file in the data folder, with a single in-memory copy. Load
 * reads the file once and afterwards returns that copy, writing defaults on first run; Save and
 * Set replace or change the copy and rewrite the whole file. Get and Set reach top-level
 * AppSettings properties by name through reflection.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Lantanix.Prompter.Core.Interfaces;
using Lantanix.Prompter.Core.Models;

namespace Lantanix.Prompter.UI.Services
{
    public class JsonSettingsService : ISettingsService
    {
        private readonly string _settingsPath;
        /// <summary>
        /// Shared by every caller: Load returns this same instance, so changes made to it are seen
        /// app-wide but reach disk only through Save.
        /// </summary>
        private AppSettings _cachedSettings;

        public JsonSettingsService()
        {
            var dataFolder = AppPaths.DataFolder;

            if (!Directory.Exists(dataFolder))
            {
                Directory.CreateDirectory(dataFolder);
            }

            _settingsPath = Path.Combine(dataFolder, "settings.json");
        }

        public AppSettings Load()
        {
            // After the first Load the file is not read again, so edits made to it on disk are not
            // picked up.
            if (_cachedSettings != null)
                return _cachedSettings;

            if (!File.Exists(_settingsPath))
            {
                _cachedSettings = CreateDefault();
                Save(_cachedSettings);
                return _cachedSettings;
            }

            try
            {
                var json = File.ReadAllText(_settingsPath);
                // Replace: by default the saved lists would be added to the defaults (the palette doubled each start).
                _cachedSettings = JsonConvert.DeserializeObject<AppSettings>(json,
                    new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace }) ?? CreateDefault();
            }
            catch (Exception ex)
            {
                // A corrupt settings file is a real data loss — say so rather than
                // silently handing the user a default-filled one.
                AppLog.Error("Settings", "settings.json could not be read; the defaults are used", ex);
                // The defaults are cached but not written back, so the unreadable file stays on
                // disk until the next Save overwrites it.
                _cachedSettings = CreateDefault();
            }

            return _cachedSettings;
        }

        public void Save(AppSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));

            // The cache is updated before writing, so if the write throws, later Loads still
            // return these settings.
            _cachedSettings = settings;
            
            var json = JsonConvert.SerializeObject(settings, Formatting.Indented);
            File.WriteAllText(_settingsPath, json);
        }

        public T Get<T>(string key, T defaultValue = default)
        {
            var settings = Load();
            
            // The name must match a public property exactly, case included, e.g. "Theme"; an
            // unknown name gives the default value.
            var property = typeof(AppSettings).GetProperty(key);
            if (property == null)
                return defaultValue;

            var value = property.GetValue(settings);
            // A null value or one of a different type also yields defaultValue.
            return value is T typedValue ? typedValue : defaultValue;
        }

        public void Set<T>(string key, T value)
        {
            var settings = Load();
            var property = typeof(AppSettings).GetProperty(key);
            
            // Unknown or read-only names are ignored, and nothing is saved.
            if (property != null && property.CanWrite)
            {
                property.SetValue(settings, value);
                Save(settings);
            }
        }

        private AppSettings CreateDefault()
        {
            return new AppSettings
            {
                Language = GetSystemLanguage(),
                Theme = "Light",
                Prompter = new PrompterSettings(),
                Timer = new TimerSettings(),
                MainWindow = new WindowSettings { Width = 1200, Height = 800 },
                OutputWindow = new WindowSettings { Width = 1920, Height = 1080 }
            };
        }

        private string GetSystemLanguage()
        {
            var twoLetter = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            // Unlisted UI languages fall back to Ukrainian, e.g. "de" gives "uk".
            return twoLetter switch
            {
                "ru" => "ru",
                "uk" => "uk",
                "en" => "en",
                _ => "uk"
            };
        }
    }
}
