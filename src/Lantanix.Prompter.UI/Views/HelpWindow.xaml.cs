/*
 * Code-behind for a help window: construction loads its XAML layout, and the close button's click
 * handler closes the window.
 */
using System.Windows;
using Lantanix.Prompter.UI.ViewModels;
using Lantanix.Prompter.UI.Services;
using Lantanix.Prompter.Core.Interfaces;

namespace Lantanix.Prompter.UI.Views
{
    /// <summary>
    /// Interaction logic for HelpWindow.xaml
    /// </summary>
    public partial class HelpWindow : Window
    {
        public HelpWindow()
        {
            InitializeComponent();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
