using System;
using System.IO;
using Lantanix.Prompter.Core.Interfaces;

namespace Lantanix.Prompter.UI.Services;

/// <summary>
/// Service for autosaving text.
/// </summary>
public class AutosaveService : IAutosaveService, IDisposable
{
    private System.Timers.Timer? _timer;
    private Func<string>? _getTextCallback;
    private string _lastSavedText = string.Empty;
    private bool _disposed;

    /// <summary>Reported once per failure streak: the timer fires every 30s and the log is per day.</summary>
    private bool _failureReported;

    /// <summary>
    /// Event fired when autosave completes successfully.
    /// </summary>
    public event EventHandler<string>? AutosaveCompleted;

    /// <summary>
    /// Path to the autosave file.
    /// </summary>
    public string AutosavePath { get; }

    /// <summary>
    /// Checks if an autosave file exists.
    /// </summary>
    public bool HasAutosave => File.Exists(AutosavePath) && new FileInfo(AutosavePath).Length > 0;

    public AutosaveService()
    {
        // Autosave lives with the rest of the app's data, not next to the executable
        // — that folder may be read-only (Program Files, a portable copy on a
        // USB stick, an installer that skipped recreating it).
        string dataFolder = AppPaths.DataFolder;
        if (!Directory.Exists(dataFolder))
        {
            Directory.CreateDirectory(dataFolder);
        }

        AutosavePath = Path.Combine(dataFolder, "autosave.txt");
    }

    /// <summary>
    /// Start the autosave timer with the specified callback to get text.
    /// </summary>
    /// <param name="getTextCallback">Callback to retrieve current text.</param>
    /// <param name="intervalSeconds">Autosave interval in seconds.</param>
    public void Start(Func<string> getTextCallback, int intervalSeconds = 30)
    {
        _getTextCallback = getTextCallback ?? throw new ArgumentNullException(nameof(getTextCallback));
        Stop();
        
        _timer = new System.Timers.Timer(intervalSeconds * 1000);
        _timer.Elapsed += OnTimerElapsed;
        _timer.AutoReset = true;
        _timer.Start();
    }

    /// <summary>
    /// Stop the autosave timer.
    /// </summary>
    public void Stop()
    {
        if (_timer != null)
        {
            _timer.Stop();
            _timer.Elapsed -= OnTimerElapsed;
            _timer.Dispose();
            _timer = null;
        }
    }

    private void OnTimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        try
        {
            var text = _getTextCallback?.Invoke();
            // Only save if text has changed since last save
            if (!string.IsNullOrEmpty(text) && text != _lastSavedText)
            {
                Save(text);
            }
        }
        catch (Exception ex)
        {
            if (!_failureReported)
            {
                _failureReported = true;
                AppLog.Error("Autosave", "Reading the text for autosave failed", ex);
            }
        }
    }

    /// <summary>
    /// Save text to autosave file.
    /// </summary>
    /// <param name="text">Text to save.</param>
    public void Save(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        try
        {
            File.WriteAllText(AutosavePath, text);
            _lastSavedText = text;
            _failureReported = false;
            AutosaveCompleted?.Invoke(this, AutosavePath);
        }
        catch (Exception ex)
        {
            // Without this, a read-only data folder would mean "autosave does
            // not work" with nothing in the log to say why.
            if (!_failureReported)
            {
                _failureReported = true;
                AppLog.Warning("Autosave", "The autosave file could not be written", ex);
            }
        }
    }

    /// <summary>
    /// Load text from autosave file.
    /// </summary>
    /// <returns>Saved text or empty string.</returns>
    public string Load()
    {
        if (!HasAutosave)
        {
            return string.Empty;
        }

        try
        {
            return File.ReadAllText(AutosavePath);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Clear autosave file.
    /// </summary>
    public void Clear()
    {
        _lastSavedText = string.Empty;
        try
        {
            if (File.Exists(AutosavePath))
            {
                File.Delete(AutosavePath);
            }
        }
        catch { }
    }

    /// <summary>
    /// Dispose autosave service.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        Stop();
        _disposed = true;
    }
}
