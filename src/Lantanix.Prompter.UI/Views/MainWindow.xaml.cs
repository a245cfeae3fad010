/*
 * Code-behind for the main window, with a MainViewModel as its data context. Once the window
 * loads, it recovers any autosave, then shows or hides the trial banner and advertising panel
 * according to the licence service. In trial mode a one-second timer refreshes the banner
 * countdown. A trial-expiry event disables the window and opens the activation dialog, whose
 * result either removes trial and advertising UI or restarts the trial. Closing asks for
 * confirmation unless a static flag or an update says otherwise, and double-clicking a palette
 * colour opens a colour picker.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Lantanix.Prompter.UI.ViewModels;
using Lantanix.Prompter.UI.Services;
using Lantanix.Prompter.UI.Views.Controls;
using Lantanix.Prompter.Core.Interfaces;
using Lantanix.Prompter.Core.Enums;

namespace Lantanix.Prompter.UI.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created only when the window is in trial mode, so every use goes through a
        /// null-conditional call.
        /// </summary>
        private DispatcherTimer? _trialUpdateTimer;

        /// <summary>
        /// Static, so it applies to every MainWindow; when set, OnWindowClosing returns at once,
        /// skipping both the confirmation and the autosave and output-window cleanup.
        /// </summary>
        internal static bool SkipCloseConfirmation { get; set; } = false;

        public MainWindow(MainViewModel viewModel)
        {
            InitializeComponent();
            this.DataContext = viewModel;
            // Autosave recovery and licence setup wait until the window has loaded rather than
            // running in the constructor.
            this.Loaded += OnWindowLoaded;
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is MainViewModel viewModel)
            {
                viewModel.Prompter.CheckAndRecoverAutosave();
            }
            // The banner and timer are configured before the expiry handler is attached.
            SetupTrialTimer();
            SetupLicenseEvents();
        }

        private void SetupTrialTimer()
        {
            var licenseService = ServiceLocator.GetService<ILicenseService>();
            
            // Trial UI needs all three: a resolved service, IsTrial set and no activation; a
            // missing service is treated as non-trial, so the banner and ads are hidden.
            if (licenseService != null && licenseService.IsTrial && !licenseService.IsActivated)
            {
                TrialBannerControl.IsBannerVisible = true;
                AdvertisingPanelControl.Visibility = Visibility.Visible;

                _trialUpdateTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(1)
                };
                // The timer only reads the remaining session time; it never stops itself, so
                // OnTrialExpired or a successful activation has to stop it.
                _trialUpdateTimer.Tick += (s, args) =>
                {
                    var timeRemaining = licenseService.SessionTimeRemaining;
                    TrialBannerControl.UpdateTimeRemaining(timeRemaining);
                };
                _trialUpdateTimer.Start();
            }
            else
            {
                TrialBannerControl.IsBannerVisible = false;
                AdvertisingPanelControl.Visibility = Visibility.Collapsed;
            }
        }

        private void SetupLicenseEvents()
        {
            var licenseService = ServiceLocator.GetService<ILicenseService>();
            if (licenseService != null)
            {
                licenseService.TrialExpired += OnTrialExpired;
            }
        }

        private void OnTrialExpired(object? sender, TrialExpiredEventArgs e)
        {
            // Invoke runs the block synchronously on the window's UI thread, so the thread raising
            // the event waits until the message box and activation dialog are dismissed.
            Dispatcher.Invoke(() =>
            {
                _trialUpdateTimer?.Stop();
                MessageBox.Show(
                    e.Message ?? "Trial session has expired.",
                    "Trial Expired",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
                
                // The window stays disabled unless ShowActivationDialog re-enables it, which
                // happens only on activation or on continuing the trial; cancelling the dialog
                // leaves it disabled.
                IsEnabled = false;
                
                ShowActivationDialog();
            });
        }

        private void OnActivateClicked(object sender, EventArgs e)
        {
            ShowActivationDialog();
        }

        /// <summary>
        /// Opens the activation dialog modally and applies its outcome; if no ActivationViewModel
        /// is registered, nothing is shown and the window keeps its current enabled state.
        /// </summary>
        private void ShowActivationDialog()
        {
            var activationViewModel = ServiceLocator.GetService<ActivationViewModel>();
            if (activationViewModel != null)
            {
                var activationWindow = new ActivationWindow(activationViewModel);
                // Owning the dialog keeps it above the main window while ShowDialog blocks.
                activationWindow.Owner = this;
                
                var result = activationWindow.ShowDialog();
                
                // DialogResult true alone is not enough; the dialog must also report IsActivated,
                // otherwise the continue-as-trial branch is tried.
                if (result == true && activationWindow.IsActivated)
                {
                    TrialBannerControl.IsBannerVisible = false;
                    _trialUpdateTimer?.Stop();
                    IsEnabled = true;
                    
                    // Stop advertising when user activates license
                    var advertisingService = Lantanix.Prompter.UI.Services.ServiceLocator.GetService<IAdvertisingService>();
                    // Ads are switched off only if the advertising service resolves; otherwise the
                    // panel stays in whatever state SetupTrialTimer left it.
                    if (advertisingService != null)
                    {
                        advertisingService.IsEnabled = false;
                        advertisingService.Stop();
                        AdvertisingPanelControl.ShowTicker = false;
                        AdvertisingPanelControl.ShowBanner = false;
                        AdvertisingPanelControl.Visibility = Visibility.Collapsed;
                    }
                }
                else if (result == true && activationWindow.ContinuedAsTrial)
                {
                    // A new trial session starts before SetupTrialTimer re-reads the licence flags
                    // and creates a fresh countdown timer, replacing the earlier one in the field.
                    IsEnabled = true;
                    ServiceLocator.GetService<ILicenseService>()?.StartTrialSession();
                    SetupTrialTimer();
                }
            }
        }

        private void UpdateBadge_Click(object sender, MouseButtonEventArgs e)
        {
            // With an update available, the badge opens the update window; otherwise it triggers
            // an immediate check.
            if (this.DataContext is MainViewModel viewModel && viewModel.Update != null)
            {
                if (viewModel.Update.IsAvailable)
                {
                    viewModel.Update.ShowWindowCommand.Execute(null);
                }
                else
                {
                    viewModel.Update.CheckNowCommand.Execute(null);
                }
            }
        }

        private void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // A closing triggered for an update, or with the skip flag set, bypasses both the
            // prompt and the cleanup below.
            if (UpdateViewModel.IsClosingForUpdate || SkipCloseConfirmation) return;

            var loc = ServiceLocator.GetService<ILocalizationService>();
            // If the data context is not a MainViewModel, the window closes without any prompt.
            if (this.DataContext is MainViewModel viewModel)
            {
                // A running prompter or timer gets a warning-style prompt; otherwise a plain
                // question is asked, with built-in fallback text whenever the service or key
                // yields null.
                if (viewModel.Prompter.IsRunning || viewModel.Timer.IsRunning)
                {
                    string msg = loc?.GetString("Dialog.CloseWhileRunning") ?? "Телесуфлёр работает. Вы уверены, что хотите закрыть?";
                    string title = loc?.GetString("Dialog.Confirm") ?? "Подтверждение";
                    // Any answer other than Yes cancels the close, so closing the message box also
                    // keeps the window open.
                    if (System.Windows.MessageBox.Show(msg, title, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
                    {
                        e.Cancel = true;
                        return;
                    }
                }
                else
                {
                    string msg = loc?.GetString("Dialog.CloseConfirm") ?? "Вы уверены, что хотите закрыть приложение?";
                    string title = loc?.GetString("Dialog.Confirm") ?? "Подтверждение";
                    if (System.Windows.MessageBox.Show(msg, title, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
                    {
                        e.Cancel = true;
                        return;
                    }
                }

                // Clean up properly
                viewModel.Prompter.StopAutosave();
                // Reached only after the user confirmed, so autosave and the output window are
                // left running whenever the close is cancelled.
                viewModel.CloseOutputWindow();
            }
        }

        private void OnColorDoubleClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The WinForms ColorDialog is disposable, hence the using block around the modal
            // picker.
            using (var colorDialog = new System.Windows.Forms.ColorDialog())
            {
                if (colorDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    var color = colorDialog.Color;
                    // Alpha is dropped; for example R=255, G=128, B=0 becomes "#FF8000".
                    string hex = $"#{color.R:X2}{color.G:X2}{color.B:X2}";

                    // Get the source ListBoxItem's DataContext
                    var listBoxItem = sender as System.Windows.Controls.ListBoxItem;
                    // The picked colour is applied only when the sender is a ListBoxItem bound to
                    // a ColorPaletteItem; otherwise the choice is discarded.
                    if (listBoxItem != null)
                    {
                        var paletteItem = listBoxItem.DataContext as Lantanix.Prompter.UI.ViewModels.ColorPaletteItem;
                        if (paletteItem != null)
                        {
                            paletteItem.ColorHex = hex;
                            var vm = this.DataContext as Lantanix.Prompter.UI.ViewModels.MainViewModel;
                            if (vm != null)
                            {
                                // The edited palette entry also becomes the prompter's current
                                // text colour.
                                vm.Prompter.TextColor = hex;
                            }
                        }
                    }
                }
            }
        }
    }
}
