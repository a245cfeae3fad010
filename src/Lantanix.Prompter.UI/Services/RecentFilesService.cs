/*
 * Keeps a most-recent-first list of opened files, at most 20 entries, in a JSON file in the app
 * data folder. The list is loaded once at construction and held in memory. Every change rewrites
 * the whole file, and reads drop entries whose files no longer exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lantanix.Prompter.Core.Interfaces;
using Lantanix.Prompter.Core.Models;
using Newtonsoft.Json;

namespace Lantanix.Prompter.UI.Services;

/// <summary>
/// Сервіс для управління списком недавніх файлів
/// </summary>
public class RecentFilesService : IRecentFilesService
{
    private const int MaxRecentFiles = 20;
    private readonly string _filePath;
    /// <summary>
    /// Newest entry first; each path appears at most once, ignoring case.
    /// </summary>
    private List<RecentFile> _recentFiles;

    /// <summary>
    /// Конструктор сервісу
    /// </summary>
    public RecentFilesService()
    {
        var dataFolder = AppPaths.DataFolder;

        // The folder is created here so that later saves have somewhere to write.
        if (!Directory.Exists(dataFolder))
            Directory.CreateDirectory(dataFolder);

        _filePath = Path.Combine(dataFolder, "recent_files.json");
        _recentFiles = LoadFromFile();
    }

    /// <summary>
    /// Отримує список недавніх файлів
    /// </summary>
    /// <returns>Список недавніх файлів</returns>
    public IReadOnlyList<RecentFile> GetRecentFiles()
    {
        // Очищаємо неіснуючі файли
        var validFiles = _recentFiles.Where(f => File.Exists(f.Path)).ToList();
        // The file is rewritten only when entries were actually pruned.
        if (validFiles.Count != _recentFiles.Count)
        {
            _recentFiles = validFiles;
            SaveToFile();
        }

        // AsReadOnly wraps the current list instead of copying it.
        return _recentFiles.AsReadOnly();
    }

    /// <summary>
    /// Додає файл до списку недавніх
    /// </summary>
    /// <param name="filePath">Шлях до файлу</param>
    public void AddFile(string filePath)
    {
        // Paths that do not exist are ignored, so the list only receives real files.
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            return;

        // Видаляємо якщо файл вже є в списку
        _recentFiles.RemoveAll(f => f.Path.Equals(filePath, StringComparison.OrdinalIgnoreCase));

        // Додаємо на початок списку
        _recentFiles.Insert(0, new RecentFile
        {
            Path = filePath,
            Name = Path.GetFileName(filePath),
            LastOpened = DateTime.Now
        });

        // Обмежуємо кількість
        if (_recentFiles.Count > MaxRecentFiles)
            _recentFiles = _recentFiles.Take(MaxRecentFiles).ToList();

        // Example: with 20 entries, a new path goes in at position 0 and the oldest, now 21st,
        // entry is dropped; adding a path already listed moves it to the top with the casing that
        // was passed in.
        SaveToFile();
    }

    /// <summary>
    /// Видаляє файл зі списку
    /// </summary>
    /// <param name="filePath">Шлях до файлу</param>
    public void RemoveFile(string filePath)
    {
        // The file is rewritten even when nothing matched.
        _recentFiles.RemoveAll(f => f.Path.Equals(filePath, StringComparison.OrdinalIgnoreCase));
        SaveToFile();
    }

    /// <summary>
    /// Очищає список недавніх файлів
    /// </summary>
    public void Clear()
    {
        _recentFiles.Clear();
        SaveToFile();
    }

    /// <summary>
    /// Завантажує список з файлу
    /// </summary>
    /// <returns>Список недавніх файлів</returns>
    private List<RecentFile> LoadFromFile()
    {
        try
        {
            if (File.Exists(_filePath))
            {
                var json = File.ReadAllText(_filePath);
                // A file that holds the JSON literal null also yields an empty list, and any read
                // or parse error falls through to the empty list below.
                return JsonConvert.DeserializeObject<List<RecentFile>>(json) ?? new List<RecentFile>();
            }
        }
        catch
        {
            // Якщо файл пошкоджений, повертаємо порожній список
        }

        return new List<RecentFile>();
    }

    /// <summary>
    /// Зберігає список у файл
    /// </summary>
    private void SaveToFile()
    {
        try
        {
            var json = JsonConvert.SerializeObject(_recentFiles, Formatting.Indented);
            // Write errors are swallowed, so the in-memory list can differ from the file until the
            // next successful save.
            File.WriteAllText(_filePath, json);
        }
        catch
        {
            // Ігноруємо помилки збереження
        }
    }
}
