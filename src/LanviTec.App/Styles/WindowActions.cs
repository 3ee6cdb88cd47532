/*
 * Gives any element an attached Action string that makes it act as window chrome. A button
 * minimizes or toggles maximize on its host window; any other UIElement becomes a drag area where
 * a double-click toggles maximize. Both handlers find the window through HostWindow, which climbs
 * to the top-level native window.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace LanviTec.App.Styles;

public static class WindowActions
{
    /// <summary>
    /// GetAncestor flag that asks for the root of the parent window chain.
    /// </summary>
    private const uint GA_ROOT = 2;

    [DllImport("user32.dll")]
    private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);

    public static readonly DependencyProperty ActionProperty =
        DependencyProperty.RegisterAttached(
            "Action",
            typeof(string),
            typeof(WindowActions),
            new PropertyMetadata(null, OnActionChanged));

    public static string? GetAction(DependencyObject element)
    {
        return element.GetValue(ActionProperty) as string;
    }

    public static void SetAction(DependencyObject element, string? value)
    {
        element.SetValue(ActionProperty, value);
    }

    /// <summary>
    /// Runs on every change of the value, including back to null. Removing before adding keeps
    /// exactly one handler, and the action text is read only at click time.
    /// </summary>
    private static void OnActionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ButtonBase button)
        {
            button.Click -= Button_Click;
            button.Click += Button_Click;
            return;
        }

        if (d is UIElement element)
        {
            element.MouseLeftButtonDown -= DragArea_MouseLeftButtonDown;
            element.MouseLeftButtonDown += DragArea_MouseLeftButtonDown;
        }
    }

    private static void Button_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not DependencyObject element)
        {
            return;
        }

        if (HostWindow(element) is not { } window)
        {
            return;
        }

        // Matching is case-sensitive; any other value does nothing, yet the click is still marked
        // handled.
        switch (GetAction(element))
        {
            case "Minimize":
                SystemCommands.MinimizeWindow(window);
                break;
            case "Maximize":
                ToggleMaximize(window);
                break;
        }

        e.Handled = true;
    }

    private static void DragArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DependencyObject element)
        {
            return;
        }

        if (HostWindow(element) is not { } window)
        {
            return;
        }

        // Marked handled before acting, so the press does not also reach handlers further up the
        // tree.
        e.Handled = true;

        if (e.ClickCount == 2)
        {
            ToggleMaximize(window);
            return;
        }

        // A maximized window is not dragged; only the double-click above restores it.
        if (window.WindowState == WindowState.Maximized)
        {
            return;
        }

        try
        {
            // DragMove throws InvalidOperationException when the left button is no longer down;
            // that case is ignored.
            window.DragMove();
        }
        catch (InvalidOperationException)
        {
            // mouse already released or rendering started
        }
    }

    private static Window? HostWindow(DependencyObject element)
    {
        if (element is Visual visual)
        {
            var source = PresentationSource.FromVisual(visual) as HwndSource;
            if (source is not null)
            {
                // Asking Windows for the root native window lets an element inside a child HWND
                // reach the outer window instead of its own host.
                var topLevel = GetAncestor(source.Handle, GA_ROOT);
                if (topLevel != IntPtr.Zero)
                {
                    if (HwndSource.FromHwnd(topLevel)?.RootVisual is Window root)
                    {
                        return root;
                    }
                }

                // Used when the root HWND has no WPF Window as root visual. Non-visuals and
                // elements not connected to a presentation source get null.
                if (source.RootVisual is Window fallback)
                {
                    return fallback;
                }
            }
        }

        return null;
    }

    public static void ToggleMaximize(Window window)
    {
        if (window.WindowState == WindowState.Maximized)
        {
            SystemCommands.RestoreWindow(window);
        }
        else
        {
            SystemCommands.MaximizeWindow(window);
        }
    }
}
