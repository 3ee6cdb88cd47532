/*
 * Shows short notification cards in the corner of the main window, or in the desktop work area
 * when that window cannot be used. Show runs on the UI thread. It trims the shared Open list to
 * make room, creates a ToastWindow and restacks all open toasts. When a toast closes, it removes
 * itself from Open and triggers another restack. A ToastWindow fades in when loaded, starts a
 * timer whose length depends on its kind, and fades out on the timer's tick or closes at once when
 * clicked.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LanviTec.App.Views.Common;

/// <summary>Доля toast'ов: 46 px от низа, до 5 одновременно, растут вверх внутри главного окна.</summary>
public static class AppToast
{
    /// <summary>
    /// Show evicts the oldest toasts before adding a new one, so at most this many are open at
    /// once.
    /// </summary>
    const int MaxToasts = 5;
    /// <summary>
    /// Open toasts in creation order, oldest first; only the UI thread touches this list, because
    /// Show marshals to the dispatcher before using it.
    /// </summary>
    static readonly List<ToastWindow> Open = new();

    public static void Show(string message, string? title = null, ToastKind kind = ToastKind.Info)
    {
        var app = Application.Current;
        if (app is null) return;
        // A call from another thread is re-posted to the dispatcher and returns at once, so the
        // toast appears later, asynchronously.
        if (!app.Dispatcher.CheckAccess()) { app.Dispatcher.BeginInvoke(() => Show(message, title, kind)); return; }
        try
        {
            // Closing an evicted toast raises its Closed handler; the Remove there finds nothing
            // because the toast was already taken out, but the handler still restacks the rest.
            while (Open.Count >= MaxToasts) { var oldest = Open[0]; Open.RemoveAt(0); oldest.CloseNow(); }
            var toast = new ToastWindow(message ?? "", title, kind);
            // The handler is attached before Show, so a toast closed by click, timer or eviction
            // leaves Open, and the remaining cards close the gap.
            toast.Closed += (_, _) => { Open.Remove(toast); Reposition(); };
            Open.Add(toast);
            toast.Show();
            // Restacking after Show lets layout give the new card a real height.
            Reposition();
        }
        catch (InvalidOperationException) { }
    }

    // Нижний-правый угол, растут вверх.
    static void Reposition()
    {
        var area = OwnerArea();
        const double margin = 46;
        var bottom = area.Bottom - margin;
        // Walking from the newest end puts the newest card lowest and older cards above it; with
        // an area bottom of 1000, a first card 90 high gets Top 864, the next baseline is
        // 954-98=856, and an 80-high card above it gets Top 776.
        for (int i = Open.Count - 1; i >= 0; i--)
        {
            var t = Open[i];
            t.UpdateLayout();
            // Before layout has measured the card, ActualHeight is 0, so a height of 80 is
            // assumed.
            var h = t.ActualHeight > 0 ? t.ActualHeight : 80;
            t.Left = area.Right - t.Width - 18;
            t.Top = bottom - h;
            bottom -= h + 8;
        }
    }

    static Rect OwnerArea()
    {
        var owner = Application.Current?.MainWindow;
        // The main window is used only when it is visible, not minimized and wider than 200;
        // otherwise toasts fall back to the desktop work area.
        if (owner is not null && owner.IsVisible && owner.WindowState != WindowState.Minimized && owner.ActualWidth > 200)
            return new Rect(owner.Left, owner.Top, owner.ActualWidth, owner.ActualHeight);
        return SystemParameters.WorkArea;
    }

    // ------------------------------------------------------------------ окно-toast
    sealed class ToastWindow : Window
    {
        readonly System.Windows.Threading.DispatcherTimer _timer;
        /// <summary>
        /// Set by FadeOut and CloseNow so that a later timer tick cannot start a second fade.
        /// </summary>
        bool _closing;

        public ToastWindow(string message, string? title, ToastKind kind)
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ShowActivated = false;
            ShowInTaskbar = false;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            Width = 400;
            Focusable = false;
            // The card starts invisible, and the Loaded handler animates its opacity up to 1.
            Opacity = 0;

            // Toast'ы привязаны к ГЛАВНОМУ окну: всегда над ним, при сворачивании
            // схлопываются вместе с ним, при закрытии не "убегают" на рабочий стол. Owner ставим ДО
            // показа, иначе Windows считает их самостоятельными окнами.
            var owner = Application.Current?.MainWindow;
            if (owner is not null && owner.IsVisible && !ReferenceEquals(owner, this))
                Owner = owner;

            // The kind selects the icon glyph, accent color, fallback title and display time in
            // seconds; any kind other than Success or Error gets the last row.
            var (icon, accent, defaultTitle, seconds) = kind switch
            {
                ToastKind.Success => ("\uE73E", "#2FB46E", "Tamamlandı", 4.0),
                ToastKind.Error => ("\uEA39", "#E5484D", "Hata", 9.0),
                _ => ("\uE946", "#4DBDE8", "Bilgi", 5.0),
            };

            // Карточка: тёмный фон, акцентная полоска слева, иконка, заголовок+текст, крестик.
            var root = new Border
            {
                Margin = new Thickness(6),
                Background = Brush("#1B1B1B"), BorderBrush = Brush("#343434"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5), Cursor = System.Windows.Input.Cursors.Hand,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 14, ShadowDepth = 2, Opacity = 0.6, Color = Colors.Black },
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });             // акцент
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });               // иконка
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });              // крестик
            // With no Grid.SetColumn call this strip lands in column 0, the 4-pixel accent column.
            grid.Children.Add(new Border { Background = Brush(accent), CornerRadius = new CornerRadius(5, 0, 0, 5) });
            var iconText = new TextBlock
            {
                Text = icon, FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"), FontSize = 20,
                Foreground = Brush(accent), Margin = new Thickness(14, 14, 12, 0), VerticalAlignment = VerticalAlignment.Top,
            };
            Grid.SetColumn(iconText, 1);
            grid.Children.Add(iconText);
            var text = new StackPanel { Margin = new Thickness(0, 11, 4, 12) };
            // A null or whitespace title falls back to the default title for the kind.
            text.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(title) ? defaultTitle : title, Foreground = Brush("#F0F0F0"),
                FontSize = 14, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis,
            });
            // The message wraps but is capped at 120 pixels tall, with an ellipsis where it is
            // cut.
            text.Children.Add(new TextBlock
            {
                Text = message.Trim(), Foreground = Brush("#B8B8B8"), FontSize = 13, TextWrapping = TextWrapping.Wrap,
                MaxHeight = 120, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 3, 0, 0),
            });
            Grid.SetColumn(text, 2);
            grid.Children.Add(text);
            var close = new Button
            {
                Content = "\uE711", FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"), FontSize = 10,
                VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 6, 6, 0),
                ToolTip = "Kapat",
            };
            // A resource reference looks up the style by key at runtime, so the button follows
            // later changes to that resource.
            close.SetResourceReference(StyleProperty, "PanelCaptionButtonStyle");
            close.Click += (_, _) => CloseNow();
            Grid.SetColumn(close, 3);
            grid.Children.Add(close);

            root.Child = grid;
            root.MouseLeftButtonUp += (_, _) => CloseNow(); // клик по карточке — скрыть
            Content = root;

            _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
            // An error toast stays while the pointer is over it; the timer keeps repeating, so the
            // check runs again every interval until the pointer leaves.
            _timer.Tick += (_, _) => { if (kind == ToastKind.Error && IsMouseOver) return; FadeOut(); };
            // Плавное появление.
            Loaded += (_, _) =>
            {
                BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
                // The timer starts only on Loaded, so the display time counts from when the card
                // appears.
                _timer.Start();
            };
        }

        /// <summary>
        /// Animates from the current opacity to 0 over 250 ms and closes the window when the
        /// animation completes; calls after the first return early.
        /// </summary>
        void FadeOut()
        {
            if (_closing) return;
            _closing = true;
            _timer.Stop();
            var anim = new System.Windows.Media.Animation.DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(250));
            anim.Completed += (_, _) => Close();
            BeginAnimation(OpacityProperty, anim);
        }

        /// <summary>
        /// Skips the fade and closes immediately; an InvalidOperationException from Close is
        /// discarded.
        /// </summary>
        public void CloseNow()
        {
            _closing = true;
            _timer.Stop();
            try { Close(); } catch (InvalidOperationException) { }
        }

        static SolidColorBrush Brush(string hex)
        {
            // A frozen brush cannot be changed afterwards and WPF can share it without tracking
            // changes; ConvertFromString throws on malformed text, and only literal colors are
            // passed here.
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }
    }
}
