/*
 * Builds a code-only WPF dialog that shows an item's subtitle file, subtitle display mode, age
 * rating, content-warning flags and accessibility flags, prefilled from the constructor's
 * arguments. The controls hold the edits while the window is open. Only the Apply handler copies
 * their state into the public properties and sets DialogResult to true, so a caller should read
 * those properties only after ShowDialog returns true. Cancelling or closing leaves the properties
 * at their initial values (empty strings, an empty list, false), not at the values that were
 * passed in. Combo boxes keep the stored code in each item's Tag and the readable text in Content,
 * and the static helpers build the repeated control styles.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LanviTec.App.Controls;
using LanviTec.App.Core.Playout;
using LanviTec.App.Views.Common;

namespace LanviTec.App.Views.Playlist
{
    /// <summary>PLAYLIST'teki bir öğenin altyazı (SRT / WebVTT / EBU-STL) dosyasını,
    /// akıllı işaretlerini (yaş sınıfı, içerik uyarıları) ve erişilebilirlik
    /// işaretlerini (işaret dili, sesli betimleme) seçtiği pencere.
    /// Dosya boşsa videonun yanındaki aynı adlı altyazı kullanılır.</summary>
    public sealed class AccessibilityWindow : Window
    {
        private readonly TextBox _dosya;
        private readonly ComboBox _kip, _yas;
        private readonly CheckBox _siddet, _cinsellik, _olumsuz, _isaret, _betimleme;
        /// <summary>
        /// Video path is kept so the file dialog can open in the video's folder.
        /// </summary>
        private readonly string _video;
        /// <summary>
        /// The result properties below are written only by the Apply handler; until then they keep
        /// these defaults.
        /// </summary>
        public string SubtitlePath { get; private set; } = "";
        public string SubtitleMode { get; private set; } = "";
        public string AgeRating { get; private set; } = "";
        public List<string> ContentWarnings { get; private set; } = new();
        public bool SignLanguage { get; private set; }
        public bool AudioDescription { get; private set; }

        public AccessibilityWindow(string itemName, string videoPath, string subtitlePath,
            string subtitleMode, string ageRating, IEnumerable<string> warnings, bool signLanguage, bool audioDescription)
        {
            _video = videoPath;
            Title = "Altyazı ve erişilebilirlik";
            Width = 560; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
            Background = new SolidColorBrush(Color.FromRgb(27, 27, 27));
            Foreground = new SolidColorBrush(Color.FromRgb(214, 214, 214));
            var soluk = new SolidColorBrush(Color.FromRgb(138, 138, 138));

            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(new TextBlock { Text = itemName, FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });

            // Altyazı dosyası
            panel.Children.Add(Baslik("Altyazı"));
            // Prefilled with the caller's path exactly as given; the text is trimmed only when
            // Apply copies it out.
            _dosya = new TextBox { Text = subtitlePath, Height = 30, Padding = new Thickness(6, 4, 6, 4) };
            var goz = new Button { Content = "Seç…", Width = 80, Height = 30, Margin = new Thickness(6, 0, 0, 0) };
            var temizle = new Button { Content = "Temizle", Width = 80, Height = 30, Margin = new Thickness(6, 0, 0, 0) };
            goz.Click += (_, _) =>
            {
                // Starts in the video's folder through SafeDir, which yields an empty string when
                // the path is blank or has no usable directory.
                var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Altyazı (*.srt;*.vtt;*.stl)|*.srt;*.vtt;*.stl|Bütün dosyalar|*.*", InitialDirectory = SafeDir(_video) };
                // ShowDialog returns a nullable bool, so only an explicit true (a file was picked)
                // replaces the text.
                if (dlg.ShowDialog(this) == true) _dosya.Text = dlg.FileName;
            };
            // An empty path means falling back to the same-named subtitle next to the video, as
            // the hint below tells the user.
            temizle.Click += (_, _) => _dosya.Text = "";
            var sira = new DockPanel();
            // The right-docked buttons are added before the text box, so the text box, as the
            // DockPanel's last child, fills the remaining width; Temizle ends up at the far right
            // with Seç… to its left.
            DockPanel.SetDock(temizle, Dock.Right); DockPanel.SetDock(goz, Dock.Right);
            sira.Children.Add(temizle); sira.Children.Add(goz); sira.Children.Add(_dosya);
            panel.Children.Add(sira);
            // Looked up once when the window opens; the hint built from it does not change when
            // the path box is edited.
            var otomatik = Subtitles.FindFor(videoPath);
            panel.Children.Add(new TextBlock
            {
                Text = otomatik != null
                    ? "Boş bırakılırsa videonun yanındaki dosya kullanılır: " + Path.GetFileName(otomatik)
                    : "Boş bırakılırsa videonun yanında aynı adlı .srt / .vtt / .stl aranır.",
                Foreground = soluk, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8)
            });
            // Tags are the stored mode codes, and the empty tag stands for using the application
            // settings; a null or unknown saved mode selects that first item.
            _kip = Secim(new[] { ("", "Ayarlar'daki gibi"), ("kapali", "Gösterme"), ("acik", "Ekrana yaz (açık altyazı)"),
                ("kapali-altyazi", "Kapalı altyazı (608/708 + teletext)"), ("ikisi", "İkisi birden") }, subtitleMode);
            panel.Children.Add(Etiketli("Gösterim", _kip));

            // Akıllı işaretler
            panel.Children.Add(Baslik("Akıllı işaretler"));
            _yas = Secim(new[] { ("", "Yok"), ("genel", "Genel izleyici"), ("7", "7 yaş ve üzeri"), ("13", "13 yaş ve üzeri"), ("18", "18 yaş ve üzeri") }, ageRating);
            panel.Children.Add(Etiketli("Yaş", _yas));
            // Null warnings become an empty set. Only the three codes checked below are shown, and
            // any other code passed in is dropped on Apply because ContentWarnings is rebuilt from
            // the boxes.
            var w = new HashSet<string>(warnings ?? Enumerable.Empty<string>());
            _siddet = Kutu("Şiddet / korku", w.Contains("siddet"));
            _cinsellik = Kutu("Cinsellik", w.Contains("cinsellik"));
            _olumsuz = Kutu("Olumsuz örnek oluşturabilecek davranışlar", w.Contains("olumsuz"));
            panel.Children.Add(new WrapPanel { Margin = new Thickness(0, 4, 0, 4), Children = { _siddet, _cinsellik, _olumsuz } });

            // Erişilebilirlik işaretleri (rapor için)
            panel.Children.Add(Baslik("Erişilebilirlik"));
            _isaret = Kutu("İşaret dili içeriyor", signLanguage);
            _betimleme = Kutu("Sesli betimleme içeriyor", audioDescription);
            panel.Children.Add(_isaret);
            panel.Children.Add(_betimleme);
            panel.Children.Add(new TextBlock { Text = "Erişilebilirlik raporu (web › Raporlar) yayın kaydından altyazılı, işaret dilli ve sesli betimlemeli yayın sürelerini hesaplar.", Foreground = soluk, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });

            var dugmeler = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
            var iptal = new Button { Content = "Vazgeç", Width = 100, Height = 34, IsCancel = true, Margin = new Thickness(0, 0, 8, 0) };
            var uygula = new Button { Content = "Uygula", Width = 110, Height = 34, IsDefault = true };
            LanviTec.App.Controls.Icon.SetGlyph(iptal, "\uE711");
            LanviTec.App.Controls.Icon.SetGlyph(uygula, "\uE8FB");
            uygula.SetResourceReference(StyleProperty, "PrimaryButtonStyle");
            uygula.Click += (_, _) =>
            {
                // Trimming stores a path typed with surrounding spaces in its trimmed form, and a
                // path of only spaces as an empty string.
                SubtitlePath = (_dosya.Text ?? "").Trim();
                // The casts hold because Secim always leaves an item selected and every item's Tag
                // is a string.
                SubtitleMode = (string)((ComboBoxItem)_kip.SelectedItem).Tag;
                AgeRating = (string)((ComboBoxItem)_yas.SelectedItem).Tag;
                // A new list is built on each Apply, in the fixed order siddet, cinsellik,
                // olumsuz, whatever order the codes arrived in.
                ContentWarnings = new List<string>();
                if (_siddet.IsChecked == true) ContentWarnings.Add("siddet");
                if (_cinsellik.IsChecked == true) ContentWarnings.Add("cinsellik");
                if (_olumsuz.IsChecked == true) ContentWarnings.Add("olumsuz");
                SignLanguage = _isaret.IsChecked == true;
                AudioDescription = _betimleme.IsChecked == true;
                // Setting DialogResult closes the modal window and makes ShowDialog return true.
                DialogResult = true;
            };
            dugmeler.Children.Add(iptal); dugmeler.Children.Add(uygula);
            panel.Children.Add(dugmeler);
            Content = panel;
            WindowTheme.Apply(this);
        }

        /// <summary>
        /// Returns the folder of p, or an empty string for a blank path, a path with no directory
        /// part, or a path that GetDirectoryName rejects by throwing.
        /// </summary>
        private static string SafeDir(string p) { try { return string.IsNullOrWhiteSpace(p) ? "" : Path.GetDirectoryName(p) ?? ""; } catch { return ""; } }

        private static TextBlock Baslik(string t) => new()
        {
            Text = t, FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 6),
            Foreground = new SolidColorBrush(Color.FromRgb(250, 151, 32))
        };
        private static CheckBox Kutu(string t, bool v) => new()
        {
            Content = t, IsChecked = v, Margin = new Thickness(0, 3, 14, 3),
            Foreground = new SolidColorBrush(Color.FromRgb(214, 214, 214))
        };
        /// <summary>
        /// Fills a combo box from tag/label pairs and selects the item whose tag equals secili,
        /// treating null as an empty tag; with no match the first item is selected. Example: an
        /// ageRating of "16" matches no tag, so "Yok" is selected and Apply stores an empty rating.
        /// </summary>
        private static ComboBox Secim((string Tag, string Label)[] liste, string secili)
        {
            var cb = new ComboBox { Height = 30, MinWidth = 280 };
            foreach (var (tag, label) in liste)
                cb.Items.Add(new ComboBoxItem { Content = label, Tag = tag });
            cb.SelectedItem = cb.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == (secili ?? "")) ?? cb.Items[0];
            return cb;
        }
        /// <summary>
        /// Puts a fixed 90-unit label on the left and lets the control fill the rest of the row, so
        /// the labelled rows line up.
        /// </summary>
        private static UIElement Etiketli(string etiket, UIElement denetim)
        {
            var panel = new DockPanel { Margin = new Thickness(0, 2, 0, 4) };
            var eti = new TextBlock { Text = etiket, Width = 90, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(eti, Dock.Left);
            panel.Children.Add(eti); panel.Children.Add(denetim);
            return panel;
        }
    }
}
