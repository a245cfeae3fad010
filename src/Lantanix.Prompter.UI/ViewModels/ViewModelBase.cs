using CommunityToolkit.Mvvm.ComponentModel;

namespace Lantanix.Prompter.UI.ViewModels;

/// <summary>
/// Базовий клас view model-ів: ObservableObject із заголовком.
/// </summary>
public abstract partial class ViewModelBase : ObservableObject
{
    [ObservableProperty]
    private string _title = string.Empty;
}
