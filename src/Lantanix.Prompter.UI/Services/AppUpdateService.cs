using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Velopack;
using Velopack.Locators;
using ObvoRio.Updates;

using Lantanix.Prompter.Core.Interfaces;

namespace Lantanix.Prompter.UI.Services;

/// <summary>
/// Automatic updates through the shared update client.
///
/// It learns that a build exists, downloads and applies it, and reports anonymous
/// update telemetry about each step.
/// </summary>
public sealed class AppUpdateService : IDisposable
{
    public const string Product = "prompter";
    public const string Channel = "win";

    private readonly UpdateClient _client;
    private readonly UpdateStateStore _state;
    private readonly TelemetryClient? _telemetry;
    private PeriodicCheck? _periodic;
    private string? _reportedAvailable;

    /// <param name="license">Read, never pushed into the update request.</param>
    public AppUpdateService(
        ISettingsService settings,
        ILocalizationService localization,
        ILicenseService? license)
    {
        string dataFolder = AppPaths.DataFolder;
        Directory.CreateDirectory(dataFolder);

        string installId = InstallIdentity.LoadOrCreate(Path.Combine(dataFolder, "install-id"));
        _state = new UpdateStateStore(Path.Combine(dataFolder, "update-state.json"));

        SemanticVersion? version = InstalledVersion();

        _client = new UpdateClient(new UpdateClientOptions
        {
            // The environment variable points a copy of the app at another feed.
            BaseUrl = Environment.GetEnvironmentVariable("LANTANIX_PROMPTER_UPDATE_URL") is { Length: > 0 } overridden
                ? overridden
                : ObvoRioReleaseKeys.FeedUrl(Product, Channel),
            Product = Product,
            Channel = Channel,
            Keys = ObvoRioReleaseKeys.Production,
            InstallId = installId,
            State = _state,
            CurrentVersion = version,
            Locale = () => localization?.CurrentLanguage ?? "uk"
        });

        if (version is null)
        {
            return;
        }

        _telemetry = new TelemetryClient(new TelemetryOptions
        {
            Endpoint = new Uri(ObvoRioReleaseKeys.TelemetryEndpoint),
            Product = Product,
            Channel = Channel,
            Version = version.ToString(),
            InstallId = installId,
            License = () => license is null ? null
                : license.IsActivated && !license.IsTrial ? "activated"
                : license.IsTrial ? "trial"
                : "free",
            Locale = () => localization?.CurrentLanguage ?? "uk",
            Enabled = () => settings?.Load()?.Updates?.SendAnonymousStatistics ?? true,
            QueuePath = Path.Combine(dataFolder, "update-telemetry.json")
        });

        _telemetry.TrackPendingInstall(_state, version.ToString(), "version_unchanged");

        string versionForMigration = version.ToString();
        InnoMigration.RunAsync().ContinueWith(t =>
        {
            if (t.Result == null)
            {
                return;
            }

            _telemetry.Track("migrated_from_inno", versionForMigration, t.Result == "ok" ? null : t.Result);
        }, TaskScheduler.Default);
    }

    /// <summary>The offer found by the latest check, or null.</summary>
    public UpdateOffer? Offer { get; private set; }

    /// <summary>A background check has completed, with or without finding something.</summary>
    public event EventHandler? Checked;

    public bool ShouldPrompt => Offer is not null && PromptRules.ShouldPrompt(Offer, _client.State, DateTimeOffset.UtcNow);

    /// <summary>Set when the current offer is to be installed as the app closes.</summary>
    public bool InstallOnExitScheduled { get; private set; }

    public bool IsOfferSkipped => Offer is not null && _client.State.SkippedVersion == Offer.Version.ToString();

    /// <summary>For "last checked …" and the stale-checks warning.</summary>
    public DateTimeOffset? LastSuccessfulCheckUtc => _client.State.LastSuccessfulCheckUtc;

    /// <summary>Seven days without a single check that got through — a visible state beats a silent one.</summary>
    public bool IsChecksFailing => _client.IsChecksFailingFor(TimeSpan.FromDays(7));

    public bool IsChecking { get; private set; }

    public void Start()
    {
        if (_periodic is not null)
        {
            return;
        }

        _periodic = new PeriodicCheck(async ct =>
        {
            await CheckAsync(ct).ConfigureAwait(false);

            if (_telemetry is null)
            {
                return;
            }

            _telemetry.TrackHeartbeatIfDue(_state);
            await _telemetry.FlushAsync(ct).ConfigureAwait(false);
        });

        _periodic.Start();
    }

    /// <summary>Checks the feed once; errors from the client are passed on to the caller.</summary>
    public async Task CheckAsync(CancellationToken ct = default)
    {
        IsChecking = true;
        try
        {
            Offer = await _client.CheckAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            IsChecking = false;
        }

        if (Offer is not null && _reportedAvailable != Offer.Version.ToString())
        {
            _reportedAvailable = Offer.Version.ToString();
            _telemetry?.Track("update_available", _reportedAvailable);
        }

        Checked?.Invoke(this, EventArgs.Empty);
    }

    public void ReportPromptShown() => Track("update_prompt");

    public void RemindLater()
    {
        _client.RemindLater();
        Track("update_postponed");
    }

    public void SkipVersion()
    {
        if (Offer is null) return;

        _client.SkipVersion(Offer);
        Track("update_skipped");
    }

    /// <param name="progress">0-100.</param>
    /// <returns>Ready to apply.</returns>
    public async Task<bool> DownloadAsync(Action<int>? progress = null)
    {
        UpdateOffer? offer = Offer;
        if (offer is null)
        {
            return false;
        }

        Track("update_accepted");

        try
        {
            await _client.DownloadAsync(offer, progress).ConfigureAwait(false);
            Track("download_ok");
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            bool unverified = ex is InvalidDataException or System.Security.Cryptography.CryptographicException;
            if (unverified)
            {
                AppLog.Error("Update", "The downloaded update did not verify", ex);
            }
            else
            {
                AppLog.Warning("Update", "The update could not be downloaded", ex);
            }

            _telemetry?.Track("download_failed", offer.Version.ToString(), unverified ? "verification" : "network");
            return false;
        }
    }

    /// <summary>Restarts the program into the new <see cref="Offer"/>.</summary>
    public void ApplyAndRestart()
    {
        UpdateOffer offer = Offer ?? throw new InvalidOperationException("No update is offered.");

        // Before restarting, not after: the state file is the only record of what was
        // about to be installed.
        _state.Update(s => s.PendingInstall = offer.Version.ToString());

        offer.Manager.WaitExitThenApplyUpdates(offer.Info.TargetFullRelease, silent: true, restart: true);
    }

    /// <summary>"Install when the app closes": marks the current offer for <see cref="ApplyScheduledOnExit"/>.</summary>
    public void ScheduleInstallOnExit()
    {
        InstallOnExitScheduled = Offer is not null;
    }

    /// <summary>Called on exit: applies the scheduled update without restarting the app.</summary>
    public void ApplyScheduledOnExit()
    {
        UpdateOffer? offer = Offer;
        if (!InstallOnExitScheduled || offer is null)
        {
            return;
        }

        _state.Update(s => s.PendingInstall = offer.Version.ToString());

        offer.Manager.WaitExitThenApplyUpdates(offer.Info.TargetFullRelease, silent: true, restart: false);
    }

    private void Track(string type)
    {
        if (Offer is { } offer)
        {
            _telemetry?.Track(type, offer.Version.ToString());
        }
    }

    private static SemanticVersion? InstalledVersion()
    {
        try
        {
            return VelopackLocator.Current.CurrentlyInstalledVersion;
        }
        catch
        {
            // Not an installed copy.
            return null;
        }
    }

    public void Dispose()
    {
        _periodic?.Dispose();
        _telemetry?.Dispose();
    }
}
