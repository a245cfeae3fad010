/*
 * Shows a trial strip with the remaining session or trial time and an Activate button whose click
 * is passed on through ActivateClicked. On load it takes ILicenseService from ServiceLocator and
 * shows itself only for an unactivated trial. It also subscribes to the warning and expiry events
 * and draws the first time value. Warnings rewrite the mm:ss countdown and recolor the strip, and
 * expiry swaps the time for a message in live colors.
 */
using Lantanix.Prompter.Core.Interfaces;
using System;
using System.Windows;
using System.Windows.Controls;
using Lantanix.Prompter.UI.Services;

namespace Lantanix.Prompter.UI.Views.Controls;

public partial class TrialBanner : UserControl
{
    /// <summary>
    /// Stays null when no license service is registered; the strip then stays hidden with its
    /// '--:--' placeholder.
    /// </summary>
    private ILicenseService? _licenseService;

    /// <summary>
    /// Defaults to false, so the strip is collapsed until OnLoaded finds a trial that is not
    /// activated.
    /// </summary>
    public static readonly DependencyProperty IsBannerVisibleProperty =
        DependencyProperty.Register(nameof(IsBannerVisible), typeof(bool), typeof(TrialBanner),
            new PropertyMetadata(false));

    public bool IsBannerVisible
    {
        get => (bool)GetValue(IsBannerVisibleProperty);
        set => SetValue(IsBannerVisibleProperty, value);
    }

    public TrialBanner()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _licenseService = ServiceLocator.GetService<ILicenseService>();
        if (_licenseService != null)
        {
            // Visibility is decided only here; this class never changes it after a later
            // activation.
            IsBannerVisible = _licenseService.IsTrial && !_licenseService.IsActivated;
            _licenseService.TrialWarning += OnTrialWarning;
            _licenseService.TrialExpired += OnTrialExpired;
            UpdateDisplay();
        }
    }

    public void UpdateTimeRemaining(TimeSpan? remaining)
    {
        if (remaining.HasValue)
        {
            // Minutes come from the truncated total, not the Minutes component, so 1 h 5 min 30 s
            // reads 65:30.
            int minutes = (int)remaining.Value.TotalMinutes;
            int seconds = remaining.Value.Seconds;
            TimeRemainingRun.Text = $"{minutes:D2}:{seconds:D2}";

            // Change color based on remaining time
            if (remaining.Value.TotalMinutes <= 2)
            {
                // At 2 minutes or less the strip takes the live resources, and up to 5 minutes the
                // warn ones; above 5 the current colors stay. SetResourceReference keeps the
                // lookup dynamic, so a theme change recolors the strip.
                BannerBorder.SetResourceReference(Border.BackgroundProperty, "StateLiveSoft");
                BannerBorder.SetResourceReference(Border.BorderBrushProperty, "StateLive");
            }
            else if (remaining.Value.TotalMinutes <= 5)
            {
                BannerBorder.SetResourceReference(Border.BackgroundProperty, "StateWarnSoft");
                BannerBorder.SetResourceReference(Border.BorderBrushProperty, "StateWarn");
            }
        }
    }

    private void UpdateDisplay()
    {
        if (_licenseService == null) return;

        // Session time takes precedence, and the trial period is shown only without a session
        // limit. When neither is set the text stays '--:--'.
        var sessionRemaining = _licenseService.SessionTimeRemaining;

        if (sessionRemaining.HasValue)
        {
            UpdateTimeRemaining(sessionRemaining);
        }
        else
        {
            var trialRemaining = _licenseService.TrialTimeRemaining;

            if (trialRemaining.HasValue)
            {
                // During trial setup phase, show days/hours
                if (trialRemaining.Value.TotalDays >= 1)
                {
                    // Values are truncated, so 2.7 days shows 2 days and 0.5 days shows 12 hours;
                    // found resource strings replace the English fallbacks.
                    string daysFormat = TryFindResource("License.TrialDaysLeft") as string ?? "Trial: {0} days left";
                    TimeRemainingRun.Text = string.Format(daysFormat, (int)trialRemaining.Value.TotalDays);
                }
                else
                {
                    string hoursFormat = TryFindResource("License.TrialHoursLeft") as string ?? "Trial: {0} hours left";
                    TimeRemainingRun.Text = string.Format(hoursFormat, (int)trialRemaining.Value.TotalHours);
                }
            }
        }
    }

    private void OnTrialWarning(object? sender, TrialWarningEventArgs e)
    {
        Dispatcher.Invoke(() => UpdateTimeRemaining(e.TimeRemaining));
    }

    private void OnTrialExpired(object? sender, TrialExpiredEventArgs e)
    {
        Dispatcher.Invoke(() =>
        {
            string expiredMsg = TryFindResource("License.SessionExpired") as string ?? "Session expired!";
            // Clearing the label leaves only 'Trial version' followed by the expiry message.
            SessionTimeLabel.Text = "";
            TimeRemainingRun.Text = expiredMsg;

            // Change to red/expired style
            BannerBorder.SetResourceReference(Border.BackgroundProperty, "StateLiveSoft");
            BannerBorder.SetResourceReference(Border.BorderBrushProperty, "StateLive");
        });
    }

    private void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        // The banner activates nothing itself; what happens is up to the handler of
        // ActivateClicked.
        ActivateClicked?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? ActivateClicked;
}
