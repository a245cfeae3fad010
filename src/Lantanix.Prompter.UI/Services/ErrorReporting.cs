/*
 * Sends crash and error reports to Sentry when a DSN is given in LANTANIX_PROMPTER_SENTRY_DSN;
 * without one every member does nothing but log. Every text that leaves goes through Scrub, which
 * takes the user's profile path and user name out. AppLog calls IsEnabled, Scrub and Breadcrumb,
 * so none of those three may call AppLog back. An exception on the UI thread is marked handled,
 * so the prompter stays on air, until CrashLoopGuard counts too many of them in a minute; then it
 * is left unhandled and ends the app.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.RegularExpressions;
using Sentry;

namespace Lantanix.Prompter.UI.Services;

/// <summary>
/// Звіти про помилки (Sentry); вимкнено, якщо DSN не задано
/// </summary>
public static class ErrorReporting
{
    /// <summary>The environment variable that holds the Sentry DSN.</summary>
    public const string DsnVariable = "LANTANIX_PROMPTER_SENTRY_DSN";

    /// <summary>More UI-thread exceptions than this within a minute end the app.</summary>
    private static readonly CrashLoopGuard UiExceptionGuard = new(5, TimeSpan.FromMinutes(1));

    /// <summary>True between a successful Initialize and the disposal of what it returned.</summary>
    public static bool IsEnabled { get; private set; }

    /// <summary>
    /// Starts the Sentry SDK when the DSN variable is set; the result is disposed at exit and
    /// flushes what is queued.
    /// </summary>
    public static IDisposable Initialize()
    {
        string? dsn = Environment.GetEnvironmentVariable(DsnVariable);
        if (string.IsNullOrWhiteSpace(dsn))
            return new Session(null);

        try
        {
            IDisposable sdk = SentrySdk.Init(options =>
            {
                options.Dsn = dsn;
                options.Release = AppInfo.Version;
                options.IsGlobalModeEnabled = true;
                options.SendDefaultPii = false;
                // Program subscribes OnAppDomainUnhandledException itself; one report per crash.
                options.DisableAppDomainUnhandledExceptionCapture();
                options.SetBeforeSend(ScrubEvent);
            });
            IsEnabled = true;
            return new Session(sdk);
        }
        catch (Exception ex)
        {
            AppLog.Write("WRN", "Sentry", "Error reporting could not start", ex);
            return new Session(null);
        }
    }

    /// <summary>
    /// Контекст звітів: ідентифікатор установки (випадковий) як користувач, решта як теги
    /// </summary>
    public static void SetContext(string installId, string? licenseState, string? localization, string? theme,
        bool tcpServerEnabled, int screenCount)
    {
        if (!IsEnabled) return;

        SentrySdk.ConfigureScope(scope =>
        {
            scope.User = new SentryUser { Id = installId };
            scope.SetTag("license", licenseState ?? "unknown");
            scope.SetTag("localization", localization ?? "unknown");
            scope.SetTag("theme", theme ?? "unknown");
            scope.SetTag("tcp_server", tcpServerEnabled ? "on" : "off");
            scope.SetTag("screens", screenCount.ToString(System.Globalization.CultureInfo.InvariantCulture));
        });
    }

    /// <summary>
    /// Records a step for the next report. Must not log: AppLog.Warning calls it.
    /// </summary>
    public static void Breadcrumb(string category, string message)
    {
        if (!IsEnabled) return;

        try
        {
            SentrySdk.AddBreadcrumb(Scrub(message), category);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Replaces the user's profile path with %USERPROFILE% and the user name with %USERNAME%
    /// (neither inside a longer word), ignoring case, in one pass so no placeholder is scrubbed again.
    /// </summary>
    [return: NotNullIfNotNull(nameof(message))]
    public static string? Scrub(string? message)
    {
        if (string.IsNullOrEmpty(message)) return message;

        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('\\', '/');
        string user = Environment.UserName;

        string pattern = string.Join("|", new[]
        {
            profile.Length > 0 ? $@"{Regex.Escape(profile)}(?![\p{{L}}\p{{N}}])" : null,
            user.Length > 0 ? $@"(?<![\p{{L}}\p{{N}}]){Regex.Escape(user)}(?![\p{{L}}\p{{N}}])" : null,
        }.Where(part => part != null));
        if (pattern.Length == 0) return message;

        return Regex.Replace(message, pattern,
            match => string.Equals(match.Value, profile, StringComparison.OrdinalIgnoreCase) ? "%USERPROFILE%" : "%USERNAME%",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// AppDomain.UnhandledException: the app is ending, so the report is flushed before it goes.
    /// </summary>
    public static void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        AppLog.Error("Crash", $"Unhandled exception (terminating: {e.IsTerminating})", e.ExceptionObject as Exception);
        Flush();
    }

    /// <summary>
    /// Application.DispatcherUnhandledException: handled while the guard says keep running.
    /// </summary>
    public static void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        => e.Handled = KeepRunningAfter(e.Exception);

    /// <summary>Logs and reports a UI-thread exception; false once there have been too many.</summary>
    internal static bool KeepRunningAfter(Exception exception)
    {
        AppLog.Error("Dispatcher", "Unhandled exception on the UI thread", exception);

        bool keepRunning = UiExceptionGuard.KeepRunning(DateTime.UtcNow);
        if (!keepRunning)
        {
            AppLog.Write("ERR", "Dispatcher", "Too many UI exceptions in a row; the app ends", null);
            Flush();
        }

        return keepRunning;
    }

    private static void Flush()
    {
        if (!IsEnabled) return;

        try
        {
            SentrySdk.Flush(TimeSpan.FromSeconds(2));
        }
        catch
        {
        }
    }

    /// <summary>Scrubs the texts of an event that Sentry built itself (exception messages).</summary>
    private static SentryEvent? ScrubEvent(SentryEvent sentryEvent, SentryHint hint)
    {
        if (sentryEvent.Message is { } message)
        {
            message.Message = Scrub(message.Message);
            message.Formatted = Scrub(message.Formatted);
        }

        foreach (Sentry.Protocol.SentryException exception in sentryEvent.SentryExceptions ?? Enumerable.Empty<Sentry.Protocol.SentryException>())
        {
            exception.Value = Scrub(exception.Value);
        }

        return sentryEvent;
    }

    /// <summary>Disposing ends the reporting session.</summary>
    private sealed class Session(IDisposable? sdk) : IDisposable
    {
        public void Dispose()
        {
            IsEnabled = false;
            sdk?.Dispose();
        }
    }
}
