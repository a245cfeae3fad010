/*
 * Acts as the view model behind the main control window, sending each hotkey to the prompter,
 * timer or output view model and managing the single output and update windows. The constructor
 * checks its dependencies, subscribes to hotkeys, wires the optional updater to an on-air test and
 * then loads settings. LoadSettings sets the initialising flag so the theme and language change
 * handlers skip while saved values are applied. The output window's visibility, together with the
 * prompter and timer running state, decides whether the updater treats the app as on air.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lantanix.Prompter.Core.Enums;
using Lantanix.Prompter.Core.Interfaces;
using Lantanix.Prompter.Core.Models;
using Lantanix.Prompter.UI.Services;
using Lantanix.Prompter.UI.ViewModels.Settings;
using Lantanix.Prompter.UI.Views;
using Lantanix.Prompter.UI.Views.Settings;
namespace Lantanix.Prompter.UI.ViewModels
{
    public partial class MainViewModel : ViewModelBase
    {
        private readonly ISettingsService _settingsService;
        private readonly ILocalizationService _localizationService;
        private readonly HotkeyCommandService _hotkeyService;
        /// <summary>
        /// Null whenever no output window is open; the window's Closed handler and the close
        /// methods reset it, so its non-null state means a live window.
        /// </summary>
        private Views.OutputWindow? _outputWindow;
        /// <summary>
        /// Keeps at most one update window; ShowUpdateWindow reuses it until its Closed handler
        /// clears it.
        /// </summary>
        private Views.UpdateWindow? _updateWindow;

        [ObservableProperty]
        private AppMode _currentMode = AppMode.Prompter;

        [ObservableProperty]
        private string _statusText;

        [ObservableProperty]
        private bool _isOutputWindowVisible;

        [ObservableProperty]
        private bool _isDarkTheme;

        [ObservableProperty]
        private bool _isTermsNoticeVisible;

        [ObservableProperty]
        private LanguageOption _selectedLanguage;
        public PrompterViewModel Prompter { get; }
        public TimerViewModel Timer { get; }
        public OutputWindowViewModel OutputViewModel { get; }
        public UpdateViewModel? Update { get; }

        /// <summary>
        /// Derived from IsDarkTheme; setting it to true switches to light, while setting it to
        /// false leaves the theme as it is.
        /// </summary>
        public bool IsLightTheme
        {
            get => !IsDarkTheme;
            set { if (value) IsDarkTheme = false; }
        }

        /// <summary>
        /// Starts true so that change handlers raised during construction do nothing; LoadSettings
        /// sets it again for every later reload.
        /// </summary>
        private bool _isInitializing = true;

        /// <summary>
        /// The first entry is the fallback LoadSettings picks when the saved language code matches
        /// none of these.
        /// </summary>
        public ObservableCollection<LanguageOption> AvailableLanguages { get; } = new()
        {
            new LanguageOption { Code = "uk", DisplayName = "Українська" },
            new LanguageOption { Code = "ru", DisplayName = "Русский" },
            new LanguageOption { Code = "en", DisplayName = "English" }
        };

        public MainViewModel(
            ISettingsService settingsService,
            ILocalizationService localizationService,
            PrompterViewModel prompterViewModel,
            TimerViewModel timerViewModel,
            OutputWindowViewModel outputWindowViewModel,
            HotkeyCommandService hotkeyService,
            UpdateViewModel? updateViewModel = null)
        {
            _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
            _localizationService = localizationService ?? throw new ArgumentNullException(nameof(localizationService));
            Prompter = prompterViewModel ?? throw new ArgumentNullException(nameof(prompterViewModel));
            Timer = timerViewModel ?? throw new ArgumentNullException(nameof(timerViewModel));
            OutputViewModel = outputWindowViewModel ?? throw new ArgumentNullException(nameof(outputWindowViewModel));
            _hotkeyService = hotkeyService ?? throw new ArgumentNullException(nameof(hotkeyService));

            Title = "LantaNix Prompter";

            _hotkeyService.HotkeyTriggered += OnHotkeyTriggered;

            Update = updateViewModel;
            if (Update != null)
            {
                // The lambda is evaluated on each call, so the on-air state is always current:
                // running prompter, running timer or a visible output window each count as on air.
                Update.IsOnAir = () => Prompter.IsRunning || Timer.IsRunning || IsOutputWindowVisible;
                // Any property change on either child view model triggers a refresh, since which
                // property changes running state is not filtered here.
                Prompter.PropertyChanged += (_, _) => Update.RefreshOnAir();
                Timer.PropertyChanged += (_, _) => Update.RefreshOnAir();
                Update.PromptRequested += (_, _) => ShowUpdateWindow();
            }

            LoadSettings();
        }

        private void ShowUpdateWindow()
        {
            // A second prompt only brings the open window forward instead of stacking another.
            if (_updateWindow != null)
            {
                _updateWindow.Activate();
                return;
            }
            // Update is non-null here because PromptRequested is only subscribed when an update
            // view model was supplied.
            _updateWindow = new Views.UpdateWindow(Update!) { Owner = System.Windows.Application.Current.MainWindow };
            _updateWindow.Closed += (_, _) => _updateWindow = null;
            _updateWindow.Show();
        }

        private void OnHotkeyTriggered(object? sender, HotkeyAction action)
        {
            // Invoke runs the body on the UI dispatcher and blocks the raising thread until it
            // finishes, because the commands touch bound UI state.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // A suppressed hotkey returns before the breadcrumb, so it leaves no trace in
                // error reports.
                if (HotkeyFocusGuard.ShouldSuppress()) return;
                ErrorReporting.Breadcrumb("hotkey", action.ToString());
                switch (action)
                {
                    // Start/pause and stop follow the current mode; the scroll, block and speed
                    // actions below always go to the prompter whatever the mode.
                    case HotkeyAction.StartPause:
                        if (CurrentMode == AppMode.Prompter)
                            Prompter.ToggleStartPauseCommand.Execute(null);
                        else
                            Timer.ToggleStartPauseCommand.Execute(null);
                        break;
                    case HotkeyAction.Stop:
                        if (CurrentMode == AppMode.Prompter)
                            Prompter.StopCommand.Execute(null);
                        else
                            Timer.StopCommand.Execute(null);
                        break;
                    case HotkeyAction.ScrollUp:
                        Prompter.ScrollUpCommand.Execute(null);
                        break;
                    case HotkeyAction.ScrollDown:
                        Prompter.ScrollDownCommand.Execute(null);
                        break;
                    case HotkeyAction.BlockUp:
                        Prompter.PreviousBlockCommand.Execute(null);
                        break;
                    case HotkeyAction.BlockDown:
                        Prompter.NextBlockCommand.Execute(null);
                        break;
                    case HotkeyAction.GoToStart:
                        Prompter.GoToStartCommand.Execute(null);
                        break;
                    case HotkeyAction.GoToEnd:
                        Prompter.GoToEndCommand.Execute(null);
                        break;
                    case HotkeyAction.ToggleOnAir:
                        OutputViewModel.ToggleOnAirCommand.Execute(null);
                        break;
                    case HotkeyAction.TogglePhone:
                        OutputViewModel.TogglePhoneCommand.Execute(null);
                        break;
                    case HotkeyAction.SendMessage:
                        OutputViewModel.SendMessageCommand.Execute(null);
                        break;
                    // Only minimises an existing output window; with none open the hotkey does
                    // nothing.
                    case HotkeyAction.MinimizeOutput:
                        if (_outputWindow != null)
                        {
                            _outputWindow.WindowState = System.Windows.WindowState.Minimized;
                        }
                        break;
                    case HotkeyAction.IncreaseSpeed:
                        Prompter.IncreaseSpeedCommand.Execute(null);
                        break;
                    case HotkeyAction.DecreaseSpeed:
                        Prompter.DecreaseSpeedCommand.Execute(null);
                        break;
                }
            });
        }

        public void StartHotkeyListening()
        {
            _hotkeyService.StartListening();
        }

        public void StopHotkeyListening()
        {
            _hotkeyService.StopListening();
        }

        private void LoadSettings()
        {
            _isInitializing = true;

            // The values below are assigned while the flag is set, so the theme and localization
            // services are not called for them.
            var settings = _settingsService.Load();

            // Set selected language
            SelectedLanguage = AvailableLanguages.FirstOrDefault(l => l.Code == settings.Language)
                ?? AvailableLanguages.First();

            // Only the exact string "Dark" selects dark; any other value, including null, gives
            // light.
            IsDarkTheme = settings.Theme == "Dark";
            IsTermsNoticeVisible = LegalTerms.NeedsNotice(settings.Legal);

            // Reached on every reload, so reopening settings also resets the status line to the
            // ready text.
            StatusText = _localizationService.GetString("Status.Ready");
            _isInitializing = false;
        }

        [RelayCommand]
        private void SetLanguage(string languageCode)
        {
            if (string.IsNullOrEmpty(languageCode)) return;
            // An unknown code sets SelectedLanguage to null, and the change handler ignores null,
            // so the active language stays as it was.
            SelectedLanguage = AvailableLanguages.FirstOrDefault(l => l.Code == languageCode);
        }

        private void UpdateStatusText()
        {
            StatusText = CurrentMode == AppMode.Prompter
                ? _localizationService.GetString("Status.ModePrompter")
                : _localizationService.GetString("Status.ModeTimer");
        }

        [RelayCommand]
        private void SwitchToPrompter()
        {
            // The output view model's mode is set too, so the output window shows the same mode as
            // the control window.
            CurrentMode = AppMode.Prompter;
            OutputViewModel.CurrentMode = AppMode.Prompter;
            StatusText = _localizationService.GetString("Status.ModePrompter");
        }

        [RelayCommand]
        private void SwitchToTimer()
        {
            CurrentMode = AppMode.Timer;
            OutputViewModel.CurrentMode = AppMode.Timer;
            StatusText = _localizationService.GetString("Status.ModeTimer");
        }

        [RelayCommand]
        private void ToggleOutputWindow()
        {
            // A window that exists but is not visible counts as hidden, so this branch creates a
            // new one.
            if (_outputWindow != null && _outputWindow.IsVisible)
            {
                HideOutputWindow();
                IsOutputWindowVisible = false;
            }
            else
            {
                ShowOutputWindow();
                // Set after ShowOutputWindow returns, because closing an old window there fires
                // its Closed handler, which sets the flag to false.
                IsOutputWindowVisible = true;
            }
            ErrorReporting.Breadcrumb(
                "output",
                IsOutputWindowVisible ? "Output window shown" : "Output window hidden");
            StatusText = IsOutputWindowVisible
                ? _localizationService.GetString("Status.OutputVisible")
                : _localizationService.GetString("Status.OutputHidden");
        }

        private void ShowOutputWindow()
        {
            // If an output window already exists, close it first; a failed
            // close must not abort the new one.
            if (_outputWindow != null)
            {
                try
                {
                    // Closing raises the old window's Closed handler, which also clears the field
                    // and the visibility flag.
                    _outputWindow.Close();
                }
                catch (Exception ex)
                {
                    AppLog.Warning("Output", "The previous output window did not close cleanly", ex);
                }
                // Cleared even if Close threw, so the new window always replaces the old
                // reference.
                _outputWindow = null;
            }

            // The same OutputViewModel is reused for every window, so output state survives
            // closing and reopening.
            _outputWindow = new Views.OutputWindow(OutputViewModel);
            _outputWindow.Closed += (s, e) =>
            {
                IsOutputWindowVisible = false;
                _outputWindow = null;
            };

            // Position the output window on a monitor other than the one
            // holding the main window when more than one display is present.
            var monitorService = ServiceLocator.GetService<IMonitorService>();
            // With no monitor service registered, monitors is null and the single-monitor branch
            // runs, where the null-conditional call does nothing.
            var monitors = monitorService?.GetMonitors();
            if (monitors != null && monitors.Count > 1)
            {
                var mainWindow = System.Windows.Application.Current.MainWindow;
                // Stays 0 when there is no main window or its centre is on no monitor, so the
                // output then avoids the monitor whose index is 0.
                var mainScreenIndex = 0;
                if (mainWindow != null)
                {
                    // Centre test example: Left 0 and Width 1000 give X = 500, which falls on a
                    // monitor spanning 0 to 1920, so that monitor's index becomes mainScreenIndex.
                    var windowCenter = new System.Windows.Point(
                        mainWindow.Left + mainWindow.Width / 2,
                        mainWindow.Top + mainWindow.Height / 2);
                    var current = monitors.FirstOrDefault(m =>
                        windowCenter.X >= m.Bounds.Left && windowCenter.X <= m.Bounds.Right &&
                        windowCenter.Y >= m.Bounds.Top && windowCenter.Y <= m.Bounds.Bottom);
                    if (current != null) mainScreenIndex = current.Index;
                }

                // Takes the first monitor not holding the main window; monitors[1] is the fallback
                // when every entry reports mainScreenIndex, which is in range because Count is
                // over 1.
                var target = monitors.FirstOrDefault(m => m.Index != mainScreenIndex)
                    ?? monitors[1];
                monitorService?.MaximizeOnMonitor(_outputWindow, target.Index);
            }
            else
            {
                // Single monitor: honour the configured screen setting.
                var settings = _settingsService.Load();
                // The configured index is passed unchanged; the monitor service decides how it is
                // resolved.
                monitorService?.MaximizeOnMonitor(_outputWindow, settings.Display.MonitorIndex);
            }

            _outputWindow.Show();
            // Activate the output window, then give focus back to the control window.
            _outputWindow.Activate();

            // Background priority runs after pending higher-priority dispatcher work such as
            // layout and render of the new window, so the main window takes focus last.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                var main = System.Windows.Application.Current.MainWindow;
                if (main != null)
                {
                    main.Activate();
                    main.Focus();
                }
            }), DispatcherPriority.Background);
        }

        private void HideOutputWindow()
        {
            // Close fires the Closed handler, which also resets IsOutputWindowVisible; the
            // explicit null below covers the case where there is no window.
            _outputWindow?.Close();
            _outputWindow = null;
        }

        /// <summary>
        /// Public twin of HideOutputWindow for callers outside this class; it does the same close
        /// and clear.
        /// </summary>
        public void CloseOutputWindow()
        {
            _outputWindow?.Close();
            _outputWindow = null;
        }

        [RelayCommand]
        private void OpenSettings()
        {
            // If no settings view model is registered, the command does nothing, including no
            // reload.
            var settingsViewModel = ServiceLocator.GetService<SettingsViewModel>();
            if (settingsViewModel != null)
            {
                var settingsWindow = new Views.Settings.SettingsWindow(settingsViewModel)
                {
                    Owner = System.Windows.Application.Current.MainWindow
                };
                // ShowDialog blocks until the dialog closes, so the reload below sees whatever was
                // saved there.
                settingsWindow.ShowDialog();
                LoadSettings(); // Reload settings after closing
            }
        }

        [RelayCommand]
        private void AcceptTerms()
        {
            // Hidden before saving, so a failed save only logs a warning; LoadSettings recomputes
            // visibility from the saved settings on the next reload.
            IsTermsNoticeVisible = false;
            try
            {
                var settings = _settingsService.Load();
                // Creates the legal section for settings that have none yet, so Accept always gets
                // an object to fill in.
                settings.Legal ??= new LegalSettings();
                // The acceptance time is recorded in UTC.
                LegalTerms.Accept(settings.Legal, DateTime.UtcNow);
                _settingsService.Save(settings);
                AppLog.Info("Legal", "Terms 2026-11-01 acknowledged");
            }
            catch (Exception ex)
            {
                AppLog.Warning("Legal", "The terms acknowledgement could not be saved", ex);
            }
        }

        [RelayCommand]
        private void OpenLegalPage(string kind)
        {
            LegalLinks.Open(kind, _localizationService.CurrentLanguage);
        }

        [RelayCommand]
        private void ShowAbout()
        {
            var about = new Views.AboutWindow { Owner = System.Windows.Application.Current.MainWindow };
            about.ShowDialog();
        }

        [RelayCommand]
        private void ShowHelp()
        {
            var help = new Views.HelpWindow { Owner = System.Windows.Application.Current.MainWindow };
            help.ShowDialog();
        }

        [RelayCommand]
        private void Exit()
        {
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// The toolkit calls this only when the value really changes, so the updater rechecks
        /// on-air state on each show or hide.
        /// </summary>
        partial void OnIsOutputWindowVisibleChanged(bool value) => Update?.RefreshOnAir();

        partial void OnIsDarkThemeChanged(bool value)
        {
            // IsLightTheme has no backing field, so its binding is refreshed by hand whenever
            // IsDarkTheme changes, also while settings load.
            OnPropertyChanged(nameof(IsLightTheme));
            if (_isInitializing)
            {
                return;
            }

            // With no theme service registered the theme is not applied.
            var themeService = ServiceLocator.GetService<IThemeService>();
            themeService?.SetTheme(value ? "Dark" : "Light");
        }

        partial void OnSelectedLanguageChanged(LanguageOption value)
        {
            if (_isInitializing || value == null)
            {
                return;
            }

            // UpdateStatusText runs after the language switch so the status text is fetched in the
            // new language for the current mode.
            _localizationService.SetLanguage(value.Code);
            UpdateStatusText();
        }
    }

    /// <summary>
    /// Code is matched against saved settings and SetLanguage parameters; ToString returns
    /// DisplayName so lists without a template show the readable name.
    /// </summary>
    public class LanguageOption
    {
        public string Code { get; set; }
        public string DisplayName { get; set; }
        public override string ToString() => DisplayName;
    }
}
