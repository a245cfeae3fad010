using CommunityToolkit.Mvvm.ComponentModel;

namespace Lantanix.Prompter.UI.ViewModels;

/// <summary>
/// Один колір палітри тексту (settings.Prompter.PaletteColors); PrompterViewModel зберігає
/// палітру, коли ColorHex змінюється.
/// </summary>
public partial class ColorPaletteItem : ObservableObject
{
    [ObservableProperty]
    private string _colorHex = string.Empty;
}
