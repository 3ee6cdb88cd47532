/*
 * Shows application messages through one entry point whose overloads mirror the system MessageBox.
 * The five-argument Show first moves the call onto the UI thread. A short, plain or informational
 * message with only an OK button becomes an AppToast when the main window is visible; Classify
 * picks its kind from the caption and keywords. Every other message opens a modal MessageWindow
 * and returns the button the user chose. Without a WPF Application, or when the dialog throws
 * InvalidOperationException, the call falls back to the system MessageBox.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LanviTec.App.Views.Common
{
    /// <summary>
    /// Uygulamanın standart mesaj kutusu.
    ///
    /// Kısa, tek düğmeli bilgi mesajları ana pencere görünürken uygulama içi bildirim olarak gösterilir;
    /// diğerleri koyu temalı, program içi bir WPF ileti penceresinde açılır.
    /// Program içi pencere açılamazsa sistem MessageBox'a düşeriz.
    /// </summary>
    public static class AppMessageBox
    {
        /// <summary>
        /// The shorter overloads all forward to the five-argument overload, filling in an OK
        /// button, no icon and MessageBoxResult.None as the default. This one-argument form also
        /// supplies "lanviTec" as the caption.
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText)
            => Show(messageBoxText, "lanviTec", MessageBoxButton.OK, MessageBoxImage.None,
                MessageBoxResult.None);
        public static MessageBoxResult Show(string messageBoxText, string caption)
            => Show(messageBoxText, caption, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
            => Show(messageBoxText, caption, button, MessageBoxImage.None, MessageBoxResult.None);
        public static MessageBoxResult Show(string messageBoxText, string caption,
            MessageBoxButton button, MessageBoxImage icon)
            => Show(messageBoxText, caption, button, icon, MessageBoxResult.None);
        /// <summary>
        /// Returns the chosen result for dialogs and always OK for toasts, which do not wait for
        /// the user. For example, a 401-character OK message skips the toast path and opens the
        /// modal window instead.
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText, string? caption,
            MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
        {
            var app = Application.Current;
            // With no WPF Application object there is no dispatcher or main window to use, so the
            // system MessageBox is shown directly.
            if (app == null)
                return MessageBox.Show(Core.Dil.Ceviri.T(messageBoxText), Core.Dil.Ceviri.T(caption), button, icon, defaultResult);

            // Dispatcher.Invoke blocks the calling thread until the UI thread has run the same
            // overload, so callers on worker threads still get the user's answer.
            if (!app.Dispatcher.CheckAccess())
                return app.Dispatcher.Invoke(() => Show(messageBoxText, caption, button, icon, defaultResult));

            // Tek düğmeli, simgesiz ya da bilgi simgeli kısa mesajlar uygulama içi bildirim olarak akar.
            // Diğerlerinde modal pencere sürer.
            if (button == MessageBoxButton.OK
                && (icon == MessageBoxImage.None || icon == MessageBoxImage.Information)
                && (messageBoxText ?? "").Length <= 400
                && app.MainWindow is { IsVisible: true })
            {
                var kind = Classify(messageBoxText ?? "", caption);
                // Generic captions such as "Bilgi" or an empty caption become a null title, so the
                // toast shows only the text.
                var title = IsGenericCaption(caption) ? null : caption;
                AppToast.Show(messageBoxText ?? "", title, kind);
                return MessageBoxResult.OK;
            }

            try
            {
                // The window starts with Result set to its escape value, so reading Result after
                // ShowDialog is valid however the dialog was closed.
                var w = new MessageWindow(messageBoxText ?? "", caption ?? "", button, icon, defaultResult);
                w.ShowDialog();
                return w.Result;
            }
            catch (System.InvalidOperationException)
            {
                return MessageBox.Show(messageBoxText, caption, button, icon, defaultResult);
            }
        }

        // ---- Mesaj tipi sınıflandırması ----

        private static readonly string[] ErrorWords =
        {
            "edilemedi", "yapılamadı", "alınamadı", "bulunamadı", "açılamadı", "yüklenemedi",
            "okunamadı", "yazılamadı", "silinemedi", "kurulamadı", "bağlanılamadı", "başlatılamadı",
            "oynatılamadı", "gönderilemedi", "kaydedilemedi", "hata", "başarısız", "geçersiz",
            "error", "exception"
        };

        private static readonly string[] SuccessWords =
        {
            "kaydedildi", "tamamlandı", "başarıyla", "eklendi", "silindi", "güncellendi",
            "oluşturuldu", "uygulandı", "kopyalandı", "yüklendi", "aktarıldı"
        };

        /// <summary>
        /// Error matches win over success matches. For example, "Silindi ama hata oluştu" contains
        /// "hata", so it is classified as Error before "silindi" is checked. The captions "Uyarı"
        /// and "Hata" force Error whatever the text says.
        /// </summary>
        private static ToastKind Classify(string text, string? caption)
        {
            // Turkish lowercasing maps "I" to "ı" and "İ" to "i". With it, "BAŞARIYLA" becomes
            // "başarıyla" and matches the keyword; invariant lowercasing would give "başariyla"
            // and miss it.
            var tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
            // A null caption concatenates as an empty string, so this yields " text" rather than
            // throwing.
            var all = (caption + " " + text).ToLower(tr);
            if (caption == "Uyarı" || caption == "Hata" || ErrorWords.Any(w => all.Contains(w, StringComparison.Ordinal)))
                return ToastKind.Error;
            if (SuccessWords.Any(w => all.Contains(w, StringComparison.Ordinal)))
                return ToastKind.Success;
            return ToastKind.Info;
        }

        private static bool IsGenericCaption(string? caption)
            => string.IsNullOrWhiteSpace(caption)
               || caption == "lanviTec" || caption == "Bilgi" || caption == "Tamam";

        /// <summary>
        /// A borderless dialog whose whole layout is built in code. Result holds the chosen value
        /// and falls back to _escapeResult.
        /// </summary>
        private sealed class MessageWindow : Window
        {
            private readonly MessageBoxResult _escapeResult;
            public MessageBoxResult Result { get; private set; }

            public MessageWindow(string text, string caption, MessageBoxButton button,
                                 MessageBoxImage icon, MessageBoxResult defaultResult)
            {
                Title = string.IsNullOrWhiteSpace(caption) ? "lanviTec" : caption;
                Width = 500;
                MinHeight = 170.0;
                // Width stays fixed at 500 while the height follows the content, never dropping
                // below MinHeight.
                SizeToContent = SizeToContent.Height;
                ResizeMode = ResizeMode.NoResize;
                // Removing the system chrome is why the custom title bar below has to supply both
                // dragging and a close button.
                WindowStyle = WindowStyle.None;
                ShowInTaskbar = false;
                Topmost = false;
                Background = Brush("#1E1E1E");
                BorderBrush = Brush("#3A3A3A");
                BorderThickness = new Thickness(1);
                UseLayoutRounding = true;

                // Sahip olarak önce etkin pencere, yoksa görünür ana pencere seçilir.
                var owner = Application.Current?.Windows.OfType<Window>()
                    .FirstOrDefault(w => w.IsActive && w != this && w.IsVisible);
                // The owner is the active visible window if there is one, otherwise the visible
                // main window. With an owner the dialog centres over it; without one it centres on
                // the screen.
                owner ??= Application.Current?.MainWindow is { IsVisible: true } mw ? mw : null;
                if (owner != null) { Owner = owner; WindowStartupLocation = WindowStartupLocation.CenterOwner; }
                else WindowStartupLocation = WindowStartupLocation.CenterScreen;

                // The title bar docks top and the footer docks bottom. The body is added last so
                // that, as the DockPanel's last child, it fills the space left between them.
                var shell = new DockPanel();
                var titleBar = new Border
                {
                    Height = 38
                };
                // The style is resolved by resource key at runtime; if the key is absent, the
                // border keeps its default look.
                titleBar.SetResourceReference(FrameworkElement.StyleProperty, "DialogTitleBarStyle");
                titleBar.MouseLeftButtonDown += (_, e) =>
                {
                    if (e.ButtonState != System.Windows.Input.MouseButtonState.Pressed) return;
                    // DragMove only works while the left button is down, hence the check above.
                    // Any exception it raises is swallowed so a failed drag cannot close or crash
                    // the dialog.
                    try { DragMove(); } catch { }
                };
                var titleGrid = new Grid { Margin = new Thickness(14, 0, 0, 0) };
                titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var titleLabel = new TextBlock
                {
                    Text = Title
                };
                titleLabel.SetResourceReference(FrameworkElement.StyleProperty, "DialogTitleTextStyle");
                titleGrid.Children.Add(titleLabel);
                var close = new System.Windows.Controls.Button
                {
                    Content = "\uE8BB"
                };
                close.SetResourceReference(FrameworkElement.StyleProperty, "TitleBarCloseButtonStyle");
                // The close button reports the same value as Escape.
                close.Click += (_, _) => { Result = _escapeResult; Close(); };
                Grid.SetColumn(close, 1);
                titleGrid.Children.Add(close);
                titleBar.Child = titleGrid;
                DockPanel.SetDock(titleBar, Dock.Top);
                shell.Children.Add(titleBar);

                var footerBorder = new Border { Padding = new Thickness(12, 8, 12, 8) };
                footerBorder.SetResourceReference(FrameworkElement.StyleProperty, "DialogFooterStyle");
                var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
                footerBorder.Child = buttons;
                DockPanel.SetDock(footerBorder, Dock.Bottom);
                shell.Children.Add(footerBorder);

                var captions = button switch
                {
                    MessageBoxButton.OK             => new[] { ("Tamam", MessageBoxResult.OK) },
                    MessageBoxButton.OKCancel       => new[] { ("Tamam", MessageBoxResult.OK), ("İptal", MessageBoxResult.Cancel) },
                    MessageBoxButton.YesNo          => new[] { ("Evet", MessageBoxResult.Yes), ("Hayır", MessageBoxResult.No) },
                    MessageBoxButton.YesNoCancel    => new[] { ("Evet", MessageBoxResult.Yes), ("Hayır", MessageBoxResult.No), ("İptal", MessageBoxResult.Cancel) },
                    _                                => new[] { ("Tamam", MessageBoxResult.OK) }
                };

                // The escape result maps OK to OK, YesNo to No, and both OKCancel and YesNoCancel
                // to Cancel.
                _escapeResult = button switch
                {
                    MessageBoxButton.OK => MessageBoxResult.OK,
                    MessageBoxButton.YesNo => MessageBoxResult.No,
                    _ => MessageBoxResult.Cancel
                };
                Result = _escapeResult;
                // If defaultResult is not one of the shown buttons, the first button becomes the
                // default. For example, YesNo with defaultResult Cancel makes Yes the default.
                var defaultChoice = captions.Any(c => c.Item2 == defaultResult) ? defaultResult : captions[0].Item2;
                foreach (var (label, choice) in captions)
                {
                    // IsCancel is only set when there are several buttons, so a lone OK button is
                    // never a cancel button. Escape is still handled by PreviewKeyDown below.
                    var b = new System.Windows.Controls.Button
                    {
                        Content = label,
                        MinWidth = 104,
                        Height = 38,
                        Margin = new Thickness(6, 0, 0, 0),
                        IsDefault = choice == defaultChoice,
                        IsCancel = choice == _escapeResult && captions.Length > 1
                    };
                    // Only the affirmative choices, OK and Yes, get the primary style; No and
                    // Cancel keep the default button style.
                    if (choice is MessageBoxResult.OK or MessageBoxResult.Yes)
                        b.SetResourceReference(FrameworkElement.StyleProperty, "PrimaryButtonStyle");
                    Controls.Icon.SetGlyph(b, choice is MessageBoxResult.OK or MessageBoxResult.Yes ? "\uE73E" : "\uE711");
                    var captured = choice;
                    b.Click += (_, _) => { Result = captured; Close(); };
                    buttons.Children.Add(b);
                    // Focus is deferred until Loaded because the button cannot take keyboard focus
                    // before the window is shown.
                    if (b.IsDefault)
                        Loaded += (_, _) => b.Focus();
                }

                var body = new Grid { Margin = new Thickness(20, 18, 20, 18) };
                body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                (string glyph, string color)? style = icon switch
                {
                    MessageBoxImage.Error       => ("\uEA39", "#E5484D"),
                    MessageBoxImage.Warning     => ("\uE7BA", "#D89549"),
                    MessageBoxImage.Question    => ("\uE9CE", "#4DBDE8"),
                    MessageBoxImage.Information => ("\uE946", "#4DBDE8"),
                    _ => null
                };
                // For None and any icon value not mapped above, no glyph is added, and the Auto
                // column then collapses to zero width.
                if (style is not null)
                    body.Children.Add(new TextBlock
                    {
                        Text = style.Value.glyph,
                        FontFamily = new FontFamily("Segoe MDL2 Assets"),
                        FontSize = 30,
                        Foreground = Brush(style.Value.color),
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(0, 2, 16, 0)
                    });

                // The read-only TextBox is capped at 460 pixels with an automatic scrollbar. Long
                // messages therefore scroll inside the body instead of growing the window past
                // that height.
                var message = new TextBox
                {
                    Text = Core.Dil.Ceviri.T(text),
                    IsReadOnly = true,
                    TextWrapping = TextWrapping.Wrap,
                    BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent,
                    Foreground = Brush("#D6D6D6"),
                    FontSize = 14,
                    Padding = new Thickness(0),
                    Height = double.NaN,
                    MaxHeight = 460,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    VerticalContentAlignment = VerticalAlignment.Top,
                    Cursor = System.Windows.Input.Cursors.Arrow,
                    Focusable = false
                };
                Grid.SetColumn(message, 1);
                body.Children.Add(message);
                shell.Children.Add(body);
                Content = shell;
                // PreviewKeyDown tunnels from the window down, so Escape is caught here before any
                // child control sees it. Marking it handled stops it going further.
                PreviewKeyDown += (_, e) =>
                {
                    if (e.Key == System.Windows.Input.Key.Escape)
                    {
                        Result = _escapeResult;
                        e.Handled = true;
                        Close();
                    }
                };
            }

            /// <summary>
            /// Freezing makes the brush immutable, which lets WPF skip change tracking for it.
            /// </summary>
            private static SolidColorBrush Brush(string hex)
            {
                var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
                brush.Freeze();
                return brush;
            }
        }
    }
}
