/*
 * Tells the hotkey handler when to stay quiet: while one of the app's own windows is active and
 * the keyboard focus sits in a text input, a key such as Left or Home belongs to the text being
 * typed, not to the prompter. With the app in the background every global hotkey goes through.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Lantanix.Prompter.UI.Services;

/// <summary>
/// Не дає гарячим клавішам керувати суфлером, поки користувач друкує в полі вводу
/// </summary>
public static class HotkeyFocusGuard
{
    /// <summary>
    /// True while an app window is active and the focus is in a TextBox, RichTextBox,
    /// PasswordBox or editable ComboBox.
    /// </summary>
    public static bool ShouldSuppress()
    {
        Application? app = Application.Current;
        if (app == null || !app.Windows.OfType<Window>().Any(w => w.IsActive))
            return false;

        return Keyboard.FocusedElement is TextBoxBase or PasswordBox or ComboBox { IsEditable: true };
    }
}
