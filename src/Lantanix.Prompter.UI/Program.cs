/*
 * Custom entry point. It runs inside the scope returned by ErrorReporting.Initialize and routes
 * both AppDomain and WPF dispatcher unhandled exceptions to ErrorReporting. Velopack start-up
 * hooks run before the App exists, and a failing hook is logged without stopping the launch.
 */
using System;
using Lantanix.Prompter.UI.Services;
using Velopack;

namespace Lantanix.Prompter.UI
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            using (ErrorReporting.Initialize())
            {
                AppDomain.CurrentDomain.UnhandledException += ErrorReporting.OnAppDomainUnhandledException;

                try
                {
                    VelopackApp.Build().Run();
                }
                catch (Exception ex)
                {
                    AppLog.Error("Update", "Velopack start-up hooks failed", ex);
                }

                var app = new App();
                app.DispatcherUnhandledException += ErrorReporting.OnDispatcherUnhandledException;
                app.InitializeComponent();
                app.Run();
            }
        }
    }
}
