using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Lantanix.Prompter.UI.Services
{
    /// <summary>
    /// One-time cleanup of the old Inno Setup install.
    ///
    /// The Inno uninstaller is run so that it removes its own shortcuts and
    /// registry keys. It runs elevated, so Windows asks for consent; a declined
    /// consent is remembered, so nothing asks again.
    /// </summary>
    public static class InnoMigration
    {
        /// <summary>The Inno setup's own <c>AppId</c>.</summary>
        public const string InnoAppId = "{8A845C3F-4B3B-4E4E-9A9A-99A99A99A99A}";

        /// <summary>Where Inno writes its uninstall info — machine and user scope.</summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{8A845C3F-4B3B-4E4E-9A9A-99A99A99A99A}_is1";

        private const int ErrorCancelled = 1223;

        public static string DeclinedPath => Path.Combine(AppPaths.DataFolder, "inno-uninstall-declined");

        /// <summary>
        /// Returns "ok" when removed, "declined" when the user declined the
        /// consent prompt, "failed" when the old install is still there, or null
        /// when there was nothing to do.
        /// </summary>
        public static Task<string> RunAsync() => Task.Run(() =>
        {
            try
            {
                var uninstaller = FindInnoUninstaller();
                if (uninstaller == null || File.Exists(DeclinedPath))
                    return null;

                var psi = new ProcessStartInfo(uninstaller, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART")
                {
                    UseShellExecute = true,
                    Verb = "runas"
                };

                try
                {
                    using var proc = Process.Start(psi);
                    proc?.WaitForExit();
                }
                catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
                {
                    // Declined consent: remember it so nothing re-asks.
                    Directory.CreateDirectory(Path.GetDirectoryName(DeclinedPath)!);
                    File.WriteAllText(DeclinedPath, DateTimeOffset.UtcNow.ToString("O"));
                    return "declined";
                }

                // Verified, not assumed: the uninstaller can exit without
                // actually removing the app.
                return FindInnoUninstaller() == null ? "ok" : "failed";
            }
            catch (Exception)
            {
                // Never block startup on this.
                return "failed";
            }
        });

        internal static string FindInnoUninstaller()
        {
            foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var key = baseKey.OpenSubKey(UninstallKey, false);
                if (key?.GetValue("UninstallString") is not string raw) continue;

                // The uninstall string may or may not be quoted; only an
                // existing file is used.
                var path = raw.Trim().Trim('"');
                if (File.Exists(path)) return path;
            }
            return null;
        }
    }
}
