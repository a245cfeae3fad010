/*
 * Shows an update notice bound to an UpdateViewModel; the Remind Later and Skip buttons run the
 * matching command, then close the window.
 */
using System.Windows;

using Lantanix.Prompter.UI.ViewModels;

namespace Lantanix.Prompter.UI.Views;

/// <summary>
/// Code-behind for the Update availability window.
/// </summary>
public partial class UpdateWindow : Window
{
    public UpdateWindow(UpdateViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void RemindLater_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is UpdateViewModel vm)
        {
            vm.RemindLaterCommand.Execute(null);
        }
        // Closes even when DataContext is not an UpdateViewModel and no command ran.
        Close();
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is UpdateViewModel vm)
        {
            vm.SkipCommand.Execute(null);
        }
        Close();
    }
}
