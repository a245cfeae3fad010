/*
 * Starts the WPF application and holds the dependency container that every helper here reads. A
 * named mutex allows only one instance. The container is then built, and the license check must
 * pass before any window or background service starts. After that, startup sets error-report
 * context, shows the main window and starts hotkeys, update checks, the trial and integration
 * sessions and the TCP remote control. TCP commands are marshalled to the UI thread and mapped
 * onto the prompter and output view models; STATUS sends back a snapshot of their state. On exit,
 * services are stopped, any scheduled update is applied, and the container is disposed.
 */
using System;
using System.IO;
using System.Threading;
using Lantanix.Prompter.Core.Interfaces;
using Lantanix.Prompter.Core.Models;
using Lantanix.Prompter.UI.Services;
using Lantanix.Prompter.UI.ViewModels;
using Lantanix.Prompter.UI.ViewModels.Settings;
using Lantanix.Prompter.UI.Views;
using Lantanix.Prompter.UI.Views.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace Lantanix.Prompter.UI
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Set only in Application_Startup after the single-instance check, so it is still null if
        /// startup returns early; that is why the exit handler reaches every service through
        /// null-conditional calls.
        /// </summary>
        private IServiceProvider? _serviceProvider;
        /// <summary>
        /// Kept in a static field so the mutex handle stays referenced for the whole process
        /// lifetime; a second launch then keeps finding the name already taken.
        /// </summary>
        private static Mutex? _mutex;

        private void Application_Startup(object sender, System.Windows.StartupEventArgs e)
        {
            // Проверка на уже запущенное приложение
            _mutex = new Mutex(true, "LantanixPrompter_SingleInstance_Mutex", out bool createdNew);
            // createdNew is false when another process already created the named mutex, so this
            // launch is a duplicate.
            if (!createdNew)
            {
                System.Windows.MessageBox.Show("Приложение уже запущено!", "LantaNix Prompter", 
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                // Shutdown only requests the exit and does not leave this method, so the return
                // below is what stops the container and windows from being created.
                Shutdown();
                return;
            }

            var services = new ServiceCollection();
            ConfigureServices(services);
            // Every helper below reads _serviceProvider, so none of them may be called before this
            // line.
            _serviceProvider = services.BuildServiceProvider();

            // Set up service locator for views
            ServiceLocator.Initialize(_serviceProvider);

            // Initialize theme - it loads from settings and applies automatically
            _ = _serviceProvider.GetRequiredService<IThemeService>();

            // Не рисуем UI и не поднимаем фоновые сервисы до проверки лицензии – иначе при
            // отозванной лицензии окно суфлёра на долю секунды появится и тут же исчезнет,
            // а реклама начнёт показываться ещё до понимания, что приложению запускаться нельзя.
            if (!CheckLicenseAndShowActivation())
            {
                // A declined or failed required activation ends here, before ads, windows or
                // hotkeys exist.
                Shutdown();
                return;
            }

            // Start advertising service (only shows ads for free users)
            StartAdvertisingService();

            // Runs after the license check, so the license tag reflects an activation just made in
            // the activation window.
            DescribeSetupForErrorReports();

            // Show MainWindow
            var mainWindow = _serviceProvider.GetRequiredService<MainWindow>();
            // MainWindow is registered as transient, so this resolve creates the one window that
            // is shown.
            mainWindow.Show();

            // Start hotkey listening
            var mainViewModel = _serviceProvider.GetRequiredService<MainViewModel>();
            // MainViewModel is a singleton, so this is the same instance whose listening
            // Application_Exit stops.
            mainViewModel.StartHotkeyListening();

            // Start update checks
            _serviceProvider.GetService<AppUpdateService>()?.Start();

            // Start trial session if in trial mode
            var licenseService = _serviceProvider.GetService<ILicenseService>();
            // The session starts only for a trial that is not activated; it is paired with
            // StopTrialSession on exit.
            if (licenseService?.IsTrial == true && !licenseService.IsActivated)
            {
                licenseService.StartTrialSession();
            }
            
            // Start session for integrations (Stream Deck, plugins)
            var integrationService = _serviceProvider.GetService<IIntegrationService>();
            // Paired with EndSession in Application_Exit.
            integrationService?.StartSession();

            // Start TCP server for remote control (Stream Deck, etc.)
            StartTcpServerIfEnabled();
        }

        /// <summary>
        /// Теги события ошибки: состояние лицензии, язык, тема, включён ли TCP-сервер
        /// и сколько экранов подключено. Идентификатор установки случайный и хранится
        /// в папке данных приложения.
        /// </summary>
        private void DescribeSetupForErrorReports()
        {
            // Returning before any service is resolved means no settings are loaded and no
            // install-id file is created when reporting is off.
            if (!ErrorReporting.IsEnabled) return;

            // Any failure while loading settings, touching files or enumerating screens is logged
            // as a warning and swallowed, so startup continues without the context.
            try
            {
                var settings = _serviceProvider!.GetService<ISettingsService>()?.Load();

                var license = _serviceProvider.GetService<ILicenseService>();
                // Mapping: activated and not trial gives "activated"; any trial, even an activated
                // one, gives "trial"; anything else gives "free"; no license service gives null.
                // For example, IsActivated true with IsTrial true gives "trial".
                var licenseState = license == null ? null
                    : license.IsActivated && !license.IsTrial ? "activated"
                    : license.IsTrial ? "trial" : "free";

                var dataFolder = AppPaths.DataFolder;
                // CreateDirectory does nothing when the folder exists; it guarantees the folder is
                // there before the install-id file is read or written.
                Directory.CreateDirectory(dataFolder);
                var installId = ObvoRio.Updates.InstallIdentity.LoadOrCreate(Path.Combine(dataFolder, "install-id"));

                ErrorReporting.SetContext(
                    installId: installId,
                    licenseState: licenseState,
                    localization: settings?.Language,
                    theme: settings?.Theme,
                    tcpServerEnabled: settings?.Integration?.TcpServer?.IsEnabled == true,
                    screenCount: System.Windows.Forms.Screen.AllScreens.Length);
            }
            catch (Exception ex)
            {
                AppLog.Warning("Sentry", "The error report context could not be read", ex);
            }
        }

        private void StartTcpServerIfEnabled()
        {
            var settingsService = _serviceProvider?.GetService<ISettingsService>();
            var tcpServer = _serviceProvider?.GetService<ITcpServerService>();
            
            // Without both services nothing is started and no command handler is attached.
            if (settingsService == null || tcpServer == null) return;
            
            var settings = settingsService.Load();
            if (settings.Integration?.TcpServer?.IsEnabled == true)
            {
                // A port of zero or less falls back to 5555. For example, Port 0 gives 5555 and
                // Port 8080 gives 8080.
                var port = settings.Integration.TcpServer.Port > 0 
                    ? settings.Integration.TcpServer.Port 
                    : 5555;
                
                tcpServer.Start(port, settings.Integration.TcpServer.Password);
            }

            // Подписываемся на команды от TCP клиентов, также для сервера, включённого позже в настройках
            var prompterVm = _serviceProvider?.GetService<PrompterViewModel>();
            var outputVm = _serviceProvider?.GetService<OutputWindowViewModel>();

            tcpServer.CommandReceived += (s, cmd) =>
            {
                // Invoke runs the handler synchronously on the UI thread, whatever thread raises
                // the event, because the commands and properties touched belong to view models
                // bound to the UI.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    HandleTcpCommand(cmd, prompterVm, outputVm, tcpServer);
                });
            };
        }
        
        private void HandleTcpCommand(string command, PrompterViewModel? prompter, 
            OutputWindowViewModel? output, ITcpServerService tcpServer)
        {
            // Without a prompter view model every command is dropped, including ONAIR, PHONE and
            // STATUS, which use the output view model.
            if (prompter == null) return;
            
            // Splitting is on single spaces and the word is upper-cased, so "goto 3" works. "GOTO
            // 3" with two spaces gives an empty parts[1], TryParse fails, and the command is
            // ignored. An empty command yields an empty word that matches no case.
            var parts = command.Split(' ');
            var cmd = parts[0].ToUpperInvariant();

            // Какие команды шлёт подключившаяся панель управления, нам нужно в отчёте о сбое,
            // но сама команда это доступ к эфирному оборудованию, а не текст репетиции — берём
            // только её слово, без аргументов.
            ErrorReporting.Breadcrumb("tcp", cmd);

            // A command not listed falls through without any effect beyond the breadcrumb above.
            switch (cmd)
            {
                case "START":
                    // START and PAUSE share one toggle command, so the running state is checked
                    // first. START while running and PAUSE while not running do nothing.
                    if (!prompter.IsRunning)
                        prompter.ToggleStartPauseCommand.Execute(null);
                    break;
                    
                case "PAUSE":
                    if (prompter.IsRunning)
                        prompter.ToggleStartPauseCommand.Execute(null);
                    break;
                    
                case "STOP":
                    prompter.StopCommand.Execute(null);
                    break;
                    
                case "NEXT":
                    prompter.NextBlockCommand.Execute(null);
                    break;
                    
                case "PREV":
                    prompter.PreviousBlockCommand.Execute(null);
                    break;
                    
                case "GOTO":
                    // The block number is passed on as parsed; no range check happens here.
                    if (parts.Length > 1 && int.TryParse(parts[1], out int block))
                    {
                        prompter.GoToBlockCommand.Execute(block);
                    }
                    break;
                    
                case "SPEED":
                    if (parts.Length > 1 && int.TryParse(parts[1], out int speed))
                    {
                        // The speed is written directly to SpeedMs without a range check here. For
                        // example, "SPEED 40" sets it to 40.
                        prompter.SpeedMs = speed;
                    }
                    break;
                    
                case "ONAIR":
                    // ONAIR and PHONE are toggles with no target state, so sending the same
                    // command twice returns to the starting state.
                    if (output != null)
                    {
                        output.ToggleOnAirCommand.Execute(null);
                    }
                    break;
                    
                case "PHONE":
                    if (output != null)
                    {
                        output.TogglePhoneCommand.Execute(null);
                    }
                    break;
                    
                case "STATUS":
                    // PositionPercent is the scroll offset over the total height times 100. The
                    // TotalHeight > 0 guard reports 0 instead of dividing by zero. The output
                    // fields fall back to off and "00:00:00" when no output view model exists.
                    var state = new TcpServerState
                    {
                        IsRunning = prompter.IsRunning,
                        IsPaused = prompter.IsPaused,
                        IsStopped = prompter.IsStopped,
                        BlockIndex = prompter.CurrentBlockIndex,
                        TotalBlocks = prompter.Fragments?.Count ?? 0,
                        PositionPercent = prompter.TotalHeight > 0 
                            ? (prompter.ScrollOffset / prompter.TotalHeight) * 100 
                            : 0,
                        SpeedMs = prompter.SpeedMs,
                        IsOnAir = output?.IsOnAirVisible ?? false,
                        IsPhone = output?.IsPhoneVisible ?? false,
                        TimerValue = output?.TimerValue ?? "00:00:00"
                    };
                    tcpServer.BroadcastState(state);
                    break;
            }
        }
        
        /// <summary>
        /// Проверяет лицензию при запуске и показывает окно активации при необходимости
        /// </summary>
        private bool CheckLicenseAndShowActivation()
        {
            var licenseService = _serviceProvider?.GetService<ILicenseService>();
            // With no license service registered there is nothing to gate, so startup proceeds.
            if (licenseService == null) return true;
            
            // Проверяем, действительна ли лицензия
            if (licenseService.ValidateLicense())
            {
                // Лицензия активна - можно запускать
                return true;
            }
            
            // Лицензия просрочена - показываем окно активации
            if (licenseService.IsExpired)
            {
                // Only an expired license forces activation. Any other failed validation is
                // treated as a trial and allowed; a false result here leads to Shutdown in
                // Application_Startup.
                return ShowActivationWindow(isRequired: true);
            }
            
            // Пробный период - можно запускать
            return true;
        }
        
        /// <summary>
        /// Показывает окно активации
        /// </summary>
        private bool ShowActivationWindow(bool isRequired)
        {
            var activationVm = _serviceProvider?.GetService<ActivationViewModel>();
            // Without a view model, a required activation blocks startup and an optional one lets
            // it through.
            if (activationVm == null) return !isRequired;
            
            var activationWindow = new ActivationWindow(activationVm);
            // Окно активации пока единственное: его закрытие не должно завершать приложение
            ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
            // ShowDialog blocks until the window closes; it returns true only when one of the
            // window's view-model handlers set DialogResult.
            var result = activationWindow.ShowDialog();
            // Restored so that closing the last window, normally the main window, ends the
            // application.
            ShutdownMode = System.Windows.ShutdownMode.OnLastWindowClose;
            
            // Разрешаем запуск если активировал ИЛИ продолжил как пробный пользователь
            return result == true && (activationWindow.IsActivated || activationWindow.ContinuedAsTrial);
        }
        
        /// <summary>
        /// Запускает сервис рекламы для бесплатных пользователей
        /// </summary>
        private void StartAdvertisingService()
        {
            var advertisingService = _serviceProvider?.GetService<IAdvertisingService>();
            var licenseService = _serviceProvider?.GetService<ILicenseService>();
            
            if (advertisingService != null)
            {
                // Если лицензия не активирована или пробная - показываем рекламу
                var showAds = licenseService == null || !licenseService.IsActivated || licenseService.IsTrial;
                advertisingService.IsEnabled = showAds;
                // Start is called even when ads are disabled; the flag is set first so the service
                // sees it at start.
                advertisingService.Start();
            }
        }

        /// <summary>
        /// Singletons are shared between App and the view models for the process lifetime.
        /// Transient entries give a fresh instance on each resolve, so each call to
        /// ShowActivationWindow gets a new ActivationViewModel.
        /// </summary>
        private void ConfigureServices(IServiceCollection services)
        {
            // Core Services
            services.AddSingleton<ISettingsService, Services.JsonSettingsService>();
            services.AddSingleton<ILocalizationService, Services.LocalizationService>();
            services.AddSingleton<IThemeService, Services.ThemeService>();
            services.AddSingleton<IFileReaderService, Services.FileReaderService>();
            services.AddSingleton<ITextParserService, Core.Services.Implementations.TextParserService>();
            services.AddSingleton<ITimerService, Core.Services.Implementations.TimerService>();
            services.AddSingleton<IMonitorService, MonitorService>();
            services.AddSingleton<IKeyboardHookService, GlobalKeyboardHookService>();
            services.AddSingleton<HotkeyCommandService>(); // Centralized hotkey processing
            services.AddSingleton<IAutosaveService, AutosaveService>();
            services.AddSingleton<IRecentFilesService, RecentFilesService>();
            services.AddSingleton<IMarkerService, MarkerService>();
            services.AddSingleton<IHardwareIdService, HardwareIdService>();
            services.AddSingleton<ILicenseService, LicenseService>();
            services.AddSingleton<IAdvertisingService, AdvertisingService>();
            services.AddSingleton<AppUpdateService>();
            services.AddSingleton<UpdateViewModel>();
            services.AddSingleton<IIntegrationService, IntegrationService>();
            services.AddSingleton<ITcpServerService, TcpServerService>();

            // ViewModels
            services.AddSingleton<MainViewModel>();
            services.AddSingleton<PrompterViewModel>();
            services.AddSingleton<TimerViewModel>();
            services.AddSingleton<OutputWindowViewModel>();
            services.AddTransient<SettingsViewModel>();
            services.AddTransient<SettingsWindow>();
            services.AddTransient<ActivationViewModel>();

            // Views
            services.AddTransient<MainWindow>();
            services.AddTransient<OutputWindow>();
        }

        private void Application_Exit(object sender, System.Windows.ExitEventArgs e)
        {
            // Hotkey listening is stopped before its command service is disposed, so no hotkey is
            // processed by a disposed service.
            _serviceProvider?.GetService<MainViewModel>()?.StopHotkeyListening();
            _serviceProvider?.GetService<HotkeyCommandService>()?.Dispose();
            _serviceProvider?.GetService<OutputWindowViewModel>()?.Cleanup();
            _serviceProvider?.GetService<ILicenseService>()?.StopTrialSession();
            _serviceProvider?.GetService<IAdvertisingService>()?.Stop();
            _serviceProvider?.GetService<IIntegrationService>()?.EndSession();
            _serviceProvider?.GetService<ITcpServerService>()?.Stop();

            // A downloaded update is held for exit and started here, after the tools above have
            // stopped, so the silent installer does not replace files out from under them.
            try
            {
                // A failure starting the update is logged and does not prevent the container from
                // being disposed below.
                _serviceProvider?.GetService<AppUpdateService>()?.ApplyScheduledOnExit();
            }
            catch (Exception ex)
            {
                AppLog.Error("Update", "The update scheduled for exit could not be started", ex);
            }

            (_serviceProvider as IDisposable)?.Dispose();
        }
    }
}
