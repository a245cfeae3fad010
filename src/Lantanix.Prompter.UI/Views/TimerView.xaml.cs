using System.Windows.Controls;

namespace Lantanix.Prompter.UI.Views;

/// <summary>
/// Code-behind for TimerView.
/// </summary>
public partial class TimerView : UserControl
{
    public TimerView()
    {
        InitializeComponent();
    }
}
