/*
 * A low-level Windows keyboard hook (WH_KEYBOARD_LL), so hotkeys work while another program has
 * the focus. Windows calls the hook on the thread that installed it (the UI thread, through its
 * message loop). Each key-down raises KeyPressed with the WPF Key name and the modifiers held
 * ("Ctrl, Alt, Shift, Win" or "None"); the key is always passed on to the next hook, so no other
 * program loses it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Input;
using Lantanix.Prompter.Core.Interfaces;

namespace Lantanix.Prompter.UI.Services;

/// <summary>
/// Глобальний перехоплювач клавіатури (WH_KEYBOARD_LL)
/// </summary>
public sealed class GlobalKeyboardHookService : IKeyboardHookService
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const int VK_SHIFT = 0x10;
    private const int VK_CONTROL = 0x11;
    private const int VK_MENU = 0x12;
    private const int VK_LWIN = 0x5B;
    private const int VK_RWIN = 0x5C;

    private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

    /// <summary>Held in a field so the garbage collector keeps the callback alive while hooked.</summary>
    private readonly LowLevelKeyboardProc _proc;
    private IntPtr _hook = IntPtr.Zero;

    public GlobalKeyboardHookService()
    {
        _proc = HookCallback;
    }

    /// <inheritdoc />
    public event EventHandler<KeyPressedEventArgs>? KeyPressed;

    /// <inheritdoc />
    public bool IsRunning => _hook != IntPtr.Zero;

    /// <inheritdoc />
    public void Start()
    {
        if (IsRunning) return;

        _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(null), 0);
        if (_hook == IntPtr.Zero)
        {
            AppLog.Warning("Hotkeys", $"The keyboard hook could not be set (error {Marshal.GetLastWin32Error()})");
        }
    }

    /// <inheritdoc />
    public void Stop()
    {
        if (!IsRunning) return;

        UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
    }

    public void Dispose() => Stop();

    private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode >= 0 && (wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN))
        {
            try
            {
                // vkCode is the first field of KBDLLHOOKSTRUCT.
                int virtualKey = Marshal.ReadInt32(lParam);
                Key key = KeyInterop.KeyFromVirtualKey(virtualKey);
                KeyPressed?.Invoke(this, new KeyPressedEventArgs(key.ToString(), CurrentModifiers()));
            }
            catch (Exception ex)
            {
                // An exception must not escape into Windows' hook chain.
                AppLog.Warning("Hotkeys", "A hotkey handler failed", ex);
            }
        }

        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    /// <summary>The modifiers held right now, as "Ctrl, Alt, Shift, Win" or "None".</summary>
    private static string CurrentModifiers()
    {
        var held = new List<string>();
        if (IsDown(VK_CONTROL)) held.Add("Ctrl");
        if (IsDown(VK_MENU)) held.Add("Alt");
        if (IsDown(VK_SHIFT)) held.Add("Shift");
        if (IsDown(VK_LWIN) || IsDown(VK_RWIN)) held.Add("Win");
        return held.Count == 0 ? "None" : string.Join(", ", held);
    }

    private static bool IsDown(int virtualKey) => (GetAsyncKeyState(virtualKey) & 0x8000) != 0;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? lpModuleName);
}
