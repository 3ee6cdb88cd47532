/*
 * Replaces a window's system frame with a drawn one. Apply moves the existing content under a
 * title bar that shows the bound Title plus minimize, maximize and close buttons, and wraps both
 * in a thin border. It then removes the system style and, when transparency is off, sets a
 * WindowChrome for resizing. Content and ResizeMode are read once when Apply runs, so later
 * changes are not reflected in the buttons, drag or resize behavior.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shell;

namespace LanviTec.App.Views.Common;

public static class WindowTheme
{
    /// <summary>
    /// Private marker that makes Apply run at most once per window, so content is not wrapped twice
    /// and handlers are not added twice.
    /// </summary>
    private static readonly DependencyProperty AppliedProperty =
        DependencyProperty.RegisterAttached(
            "Applied",
            typeof(bool),
            typeof(WindowTheme),
            new PropertyMetadata(false));

    public static void Apply(Window window)
    {
        if (window is null || (bool)window.GetValue(AppliedProperty))
        {
            return;
        }

        window.SetValue(AppliedProperty, true);

        // Pencerenin mevcut içeriği korunur; yalnız sarmalanıp üstüne başlık çubuğu eklenir.
        var content = window.Content;
        // Example: CanMinimize gives a minimize button but no maximize button and no resize
        // border; NoResize gives only the close button.
        var resizable = window.ResizeMode is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip;
        var canMinimize = window.ResizeMode != ResizeMode.NoResize;

        // Cleared first because an element can have only one logical parent, and adding it to the
        // new panel while it is still the window's content would throw.
        window.Content = null;

        var titleBar = new Border
        {
            Height = 38,
        };
        // Resource references resolve dynamically, so styles defined or replaced in resources
        // later still apply; a missing key leaves the default style.
        titleBar.SetResourceReference(FrameworkElement.StyleProperty, "DialogTitleBarStyle");

        var titleLayout = new Grid
        {
            Margin = new Thickness(14, 0, 0, 0),
        };
        titleLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var title = new TextBlock();
        title.SetResourceReference(FrameworkElement.StyleProperty, "DialogTitleTextStyle");
        // Bound to the window, so later Title changes show in the bar.
        title.SetBinding(TextBlock.TextProperty, new Binding("Title") { Source = window });
        titleLayout.Children.Add(title);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(buttons, 1);
        titleLayout.Children.Add(buttons);

        if (canMinimize)
        {
            var minimize = new Button { Content = "\uE921" };
            minimize.SetResourceReference(FrameworkElement.StyleProperty, "TitleBarButtonStyle");
            minimize.ToolTip = "Simge durumuna küçült";
            minimize.Click += (_, _) => window.WindowState = WindowState.Minimized;
            buttons.Children.Add(minimize);
        }

        if (resizable)
        {
            var maximize = new Button { Content = "\uE922" };
            maximize.SetResourceReference(FrameworkElement.StyleProperty, "TitleBarButtonStyle");
            maximize.ToolTip = "Büyüt / önceki boyut";
            maximize.Click += (_, _) => ToggleMaximize(window);
            buttons.Children.Add(maximize);
        }

        var close = new Button { Content = "\uE8BB" };
        close.SetResourceReference(FrameworkElement.StyleProperty, "TitleBarCloseButtonStyle");
        close.ToolTip = "Kapat";
        close.Click += (_, _) => window.Close();
        buttons.Children.Add(close);

        titleBar.Child = titleLayout;
        titleBar.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState != System.Windows.Input.MouseButtonState.Pressed)
            {
                return;
            }
            // On a window that can't resize, a double-click falls through to DragMove like a
            // single press.
            if (e.ClickCount == 2 && resizable)
            {
                ToggleMaximize(window);
                return;
            }
            try
            {
                window.DragMove();
            }
            catch (InvalidOperationException)
            {
                // mouse already released or rendering started
            }
        };

        var root = new DockPanel();
        DockPanel.SetDock(titleBar, Dock.Top);
        root.Children.Add(titleBar);
        // Non-element content, such as a string or data object, is shown through a
        // ContentPresenter.
        if (content is UIElement element)
        {
            root.Children.Add(element);
        }
        else if (content is not null)
        {
            root.Children.Add(new ContentPresenter { Content = content });
        }

        // Background is copied once from the window, not bound, so later changes to
        // window.Background don't reach the frame.
        var frame = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(58, 58, 58)),
            BorderThickness = new Thickness(1),
            Background = window.Background,
            Child = root,
        };

        window.Content = frame;
        window.WindowStyle = WindowStyle.None;
        // Saydamlığa izin veren pencerelerde WindowChrome uygulanmaz.
        if (!window.AllowsTransparency)
        {
            // CaptionHeight 0 leaves dragging to the title bar handler above; the 6-unit resize
            // border exists only for resizable windows.
            WindowChrome.SetWindowChrome(window, new WindowChrome
            {
                CaptionHeight = 0,
                ResizeBorderThickness = new Thickness(resizable ? 6 : 0),
                GlassFrameThickness = new Thickness(0),
                CornerRadius = new CornerRadius(0),
                UseAeroCaptionButtons = false,
            });
        }

        // Insets the frame by 7 units on each side while maximized and removes the inset in any
        // other state.
        window.StateChanged += (_, _) =>
        {
            frame.Margin = window.WindowState == WindowState.Maximized ? new Thickness(7) : new Thickness(0);
        };
    }

    /// <summary>
    /// Sets WindowState directly, whereas WindowActions.ToggleMaximize goes through SystemCommands.
    /// </summary>
    private static void ToggleMaximize(Window window)
    {
        window.WindowState = window.WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }
}
