/*
 * Lists the connected screens as WPF rectangles and moves or maximizes windows onto a chosen one.
 * Every call re-reads Screen.AllScreens, so an index is the screen's position in that array at the
 * time of the call and is not stored anywhere. Both window methods accept any index and fall back
 * to a default screen when it is out of range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Forms;

namespace Lantanix.Prompter.UI.Services;

/// <summary>
/// Інформація про монітор
/// </summary>
public class MonitorInfo
{
    /// <summary>Індекс монітора</summary>
    public int Index { get; set; }

    /// <summary>Найменування монітора</summary>
    public string Name { get; set; }

    /// <summary>Область відображення (Bounds)</summary>
    public System.Windows.Rect Bounds { get; set; }

    /// <summary>Робоча область (без панелі завдань)</summary>
    public System.Windows.Rect WorkingArea { get; set; }

    /// <summary>Чи є це головним монітором</summary>
    public bool IsPrimary { get; set; }

    /// <summary>Відображення імені монітора</summary>
    public string DisplayName => $"{Name} ({(int)Bounds.Width}x{(int)Bounds.Height})";

    /// <summary>Повертає відображуване ім'я монітора</summary>
    public override string ToString() => DisplayName;
}

/// <summary>
/// Інтерфейс для роботи з мониторами
/// </summary>
public interface IMonitorService
{
    /// <summary>
    /// Отримати список доступних моніторів
    /// </summary>
    IReadOnlyList<MonitorInfo> GetMonitors();

    /// <summary>
    /// Отримати головний монітор
    /// </summary>
    MonitorInfo PrimaryMonitor { get; }

    /// <summary>
    /// Перемістити вікно на монітор
    /// </summary>
    void MoveWindowToMonitor(System.Windows.Window window, int monitorIndex);

    /// <summary>
    /// Вивести вікно в повноекранний режим на конкретному моніторі
    /// </summary>
    void MaximizeOnMonitor(System.Windows.Window window, int monitorIndex);
}

/// <summary>
/// Сервіс для роботи з моніторами
/// </summary>
public class MonitorService : IMonitorService
{
    /// <summary>
    /// Отримати список доступних моніторів
    /// </summary>
    public IReadOnlyList<MonitorInfo> GetMonitors()
    {
        var monitors = new List<MonitorInfo>();
        // Read again on every call, so screens that were added or removed show up; index i is a
        // position in this array, not a stable ID.
        var screens = Screen.AllScreens;
        // Screen reports physical pixels; WPF places windows in units of 1/96 inch, so the
        // bounds are scaled by the system DPI (at 150 % a 1920-pixel screen is 1280 units wide).
        double scale = SystemParameters.PrimaryScreenWidth / SystemInformation.PrimaryMonitorSize.Width;

        for (int i = 0; i < screens.Length; i++)
        {
            var screen = screens[i];
            // Names count from 1 while Index counts from 0, so Index 1 is "Monitor 2"; DisplayName
            // then reads like "Monitor 1 (Primary) (1920x1080)".
            monitors.Add(new MonitorInfo
            {
                Index = i,
                Name = $"Monitor {i + 1}" + (screen.Primary ? " (Primary)" : ""),
                Bounds = new System.Windows.Rect(
                    screen.Bounds.X * scale,
                    screen.Bounds.Y * scale,
                    screen.Bounds.Width * scale,
                    screen.Bounds.Height * scale),
                WorkingArea = new System.Windows.Rect(
                    screen.WorkingArea.X * scale,
                    screen.WorkingArea.Y * scale,
                    screen.WorkingArea.Width * scale,
                    screen.WorkingArea.Height * scale),
                IsPrimary = screen.Primary
            });
        }

        return monitors;
    }

    /// <summary>
    /// Отримати головний монітор
    /// </summary>
    public MonitorInfo PrimaryMonitor
    {
        get
        {
            var monitors = GetMonitors();
            // Falls back to the first screen when none is flagged as primary, and returns null
            // only when no screens are listed.
            return monitors.FirstOrDefault(m => m.IsPrimary) ?? monitors.FirstOrDefault();
        }
    }

    /// <summary>
    /// Перемістити вікно на монітор
    /// </summary>
    public void MoveWindowToMonitor(System.Windows.Window window, int monitorIndex)
    {
        var monitors = GetMonitors();
        // An out-of-range index falls back to 0, the first screen in the array, which need not be
        // the primary one.
        if (monitorIndex < 0 || monitorIndex >= monitors.Count)
            monitorIndex = 0;

        var monitor = monitors[monitorIndex];

        // Встановаємо позицію і розмір вікна на вибраному моніторі
        window.WindowState = WindowState.Normal;
        // The window is set to Normal first so the new position and size apply to the visible
        // window; it then covers the full Bounds, including any taskbar area.
        window.Left = monitor.Bounds.Left;
        window.Top = monitor.Bounds.Top;
        window.Width = monitor.Bounds.Width;
        window.Height = monitor.Bounds.Height;
    }

    /// <summary>
    /// Вивести вікно в повноекранний режим на конкретному моніторі
    /// </summary>
    public void MaximizeOnMonitor(System.Windows.Window window, int monitorIndex)
    {
        var monitors = GetMonitors();
        if (monitorIndex < 0 || monitorIndex >= monitors.Count)
            monitorIndex = monitors.Count > 1 ? 1 : 0; // За замовчуванням другий монітор

        var monitor = monitors[monitorIndex];

        // Спочатку переміщаємо вікно на потрібний монітор
        window.WindowState = WindowState.Normal;
        // The window is placed on the target screen before it is maximized, because WPF maximizes
        // a window on the screen where it currently sits.
        window.Left = monitor.Bounds.Left;
        window.Top = monitor.Bounds.Top;
        window.Width = monitor.Bounds.Width;
        window.Height = monitor.Bounds.Height;

        // Потім максимізуємо
        window.WindowState = WindowState.Maximized;
    }
}
