/*
 * Code-behind for the About dialog. It closes the dialog, copies the support address to the
 * clipboard with a localized confirmation, and opens legal and website links. The link to open is
 * taken from the clicked element's Tag, so the XAML decides which document each element opens.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Lantanix.Prompter.UI.Services;

namespace Lantanix.Prompter.UI.Views
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void EmailTextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Clipboard access can throw when another process holds the clipboard; the catch
            // reports the error instead of letting it escape the click handler.
            try
            {
                System.Windows.Clipboard.SetText("support@vendor.example");
                // TryFindResource returns null when the key is missing, and the cast then falls
                // back to the built-in Russian text.
                System.Windows.MessageBox.Show(
                    (string?)System.Windows.Application.Current.TryFindResource("About.EmailCopied") ?? "Email скопирован в буфер обмена!",
                    (string?)System.Windows.Application.Current.TryFindResource("Dialog.Confirm") ?? "Информация",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Ошибка копирования: " + ex.Message, "Ошибка",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void LegalLink_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            LegalLinks.Open((sender as FrameworkElement)?.Tag as string,
                LegalLinks.CurrentUiLanguage());
        }

        private void WebsiteTextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // UseShellExecute must be true for a URL to open in the default browser, because
                // the process starter cannot run a URL directly. The address comes from the Tag,
                // with a fixed fallback when the Tag is not a string.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = (sender as FrameworkElement)?.Tag as string ?? "https://vendor.example",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Ошибка открытия сайта: " + ex.Message, "Ошибка",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
