/*
 * Wires a borderless window's own title-bar element and up to three optional caption buttons to
 * minimize, maximize/restore, close and drag; a null button is simply not wired.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace LanviTec.App.Helpers;

/// <summary>Çerçevesiz pencerelerin kendi başlık çubuğu: sürükleme, çift tıkla büyütme ve küçült/büyüt/kapat düğmeleri.</summary>
public static class WindowChromeHelper
{
    public static void Attach(Window window, UIElement titleBar, ButtonBase? minimize, ButtonBase? maximize, ButtonBase? close)
    {
        titleBar.MouseLeftButtonDown += (_, e) =>
        {
            // A double click toggles maximize only when a maximize button was passed. Otherwise
            // the double click falls through to DragMove while the left button is still pressed,
            // the same as a single click.
            if (e.ClickCount == 2 && maximize != null) ToggleMaximize(window);
            else if (e.ButtonState == MouseButtonState.Pressed) window.DragMove();
        };
        if (minimize != null) minimize.Click += (_, _) => window.WindowState = WindowState.Minimized;
        if (maximize != null) maximize.Click += (_, _) => ToggleMaximize(window);
        if (close != null) close.Click += (_, _) => window.Close();
    }

    private static void ToggleMaximize(Window w) =>
        w.WindowState = w.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
}
