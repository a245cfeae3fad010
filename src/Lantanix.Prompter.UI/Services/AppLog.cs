using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Lantanix.Prompter.Core.Interfaces;

namespace Lantanix.Prompter.UI.Services;

/// <summary>
/// Persistent diagnostic log, one file per day next to the settings.
/// Kept for 7 days.
/// </summary>
public static class AppLog
{
    private static readonly object Gate = new();
    private static bool _pruned;

    private static readonly bool IsTheProgram = string.Equals(
        Assembly.GetEntryAssembly()?.GetName().Name, "Lantanix.Prompter", StringComparison.OrdinalIgnoreCase);

    /// <summary>Number of days of log files that are kept.</summary>
    public const int RetainedDays = 7;

    /// <summary>Null in the app itself, so the logs keep living beside the settings.</summary>
    internal static string? FolderOverride { get; set; }

    public static string Folder
        => FolderOverride ?? Path.Combine(AppPaths.DataFolder, "logs");

    public static void Info(string source, string message)
        => Write("INF", source, message, exception: null);

    public static void Warning(string source, string message, Exception? exception = null)
    {
        Write("WRN", source, message, exception);

        ErrorReporting.Breadcrumb(source, exception is null ? message : $"{message}: {exception.GetType().Name}");
    }

    public static void Error(string source, string message, Exception? exception = null)
    {
        // This is what makes "the app crashed" a fixable report instead of a vague one.
        Write("ERR", source, message, exception);

        if (!ErrorReporting.IsEnabled) return;

        // Recoverable failures go to Sentry too.
        try
        {
            if (exception is not null)
            {
                Sentry.SentrySdk.CaptureException(exception, scope =>
                {
                    scope.SetTag("source", source);
                    scope.SetExtra("message", ErrorReporting.Scrub(message));
                });
            }
            else
            {
                Sentry.SentrySdk.CaptureMessage($"[{source}] {message}", scope => scope.SetTag("source", source), Sentry.SentryLevel.Error);
            }
        }
        catch { }
    }

    internal static void Write(string level, string source, string message, Exception? exception)
    {
        // Only the real application writes to the user's log; anything else (tests, other
        // hosts) has to point it elsewhere through FolderOverride.
        if (FolderOverride == null && !IsTheProgram)
        {
            return;
        }

        try
        {
            DateTime now = DateTime.Now;
            StringBuilder line = new StringBuilder();

            // ISO 8601: a local date format can be read two different ways.
            line.Append(now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture))
                .Append(" [").Append(level).Append("] ")
                .Append(source).Append(": ").Append(message)
                .AppendLine();

            if (exception != null)
            {
                line.AppendLine(exception.ToString());
            }

            lock (Gate)
            {
                string folder = Folder;
                Directory.CreateDirectory(folder);

                if (!_pruned)
                {
                    _pruned = true;
                    Prune(folder, now);
                }

                File.AppendAllText(
                    Path.Combine(folder, "prompter-" + now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log"),
                    line.ToString(),
                    Encoding.UTF8);
            }
        }
        catch
        {
            // The log must never be the reason the caster's text disappears.
        }
    }

    internal static void Prune(string folder, DateTime now)
    {
        DateTime oldest = now.Date.AddDays(-(RetainedDays - 1));

        foreach (string file in Directory.GetFiles(folder, "prompter-*.log"))
        {
            string name = Path.GetFileNameWithoutExtension(file);

            if (!DateTime.TryParseExact(name.Substring("prompter-".Length), "yyyyMMdd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime day))
            {
                continue;
            }

            if (day < oldest)
            {
                try
                {
                    File.Delete(file);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>Tests only — the guard above is per session.</summary>
    internal static void ResetForTests()
    {
        lock (Gate)
        {
            _pruned = false;
        }
    }
}
