/*
 * Opens a legal document, chosen by kind and UI language through LegalTerms.UrlFor, in the
 * system's default handler.
 */
using System;
using System.Diagnostics;
using Lantanix.Prompter.Core.Interfaces;
using Lantanix.Prompter.Core.Models;

namespace Lantanix.Prompter.UI.Services
{
    public static class LegalLinks
    {
        public static string CurrentUiLanguage()
        {
            // Returns null instead of throwing when the service lookup fails with
            // InvalidOperationException.
            try { return ServiceLocator.GetService<ILocalizationService>()?.CurrentLanguage; }
            catch (InvalidOperationException) { return null; }
        }

        public static void Open(string kind, string uiLanguage)
        {
            var url = LegalTerms.UrlFor(kind, uiLanguage);
            if (url == null) return;
            // A launch failure is logged as a warning and not passed on to the caller; a null URL
            // does nothing.
            try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
            catch (Exception ex) { AppLog.Warning("Legal", "Could not open " + url, ex); }
        }
    }
}
