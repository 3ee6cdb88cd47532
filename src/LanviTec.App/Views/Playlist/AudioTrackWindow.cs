/*
 * Builds a code-only WPF dialog for choosing which audio stream of an item plays and which channel
 * mapping goes to air. The stream combo box lists a default entry tagged -1, followed by one entry
 * per stream tagged with its Order. Whenever the stream selection changes, EslemeleriDoldur
 * rebuilds the mapping list from AudioRouting.MapChoices for that selection's channel count. Only
 * the Apply handler writes SelectedStream and SelectedMap and sets DialogResult to true; otherwise
 * they stay at -1 and an empty string.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LanviTec.App.Controls;
using LanviTec.App.Core.Playout;
using LanviTec.App.Views.Common;

namespace LanviTec.App.Views.Playlist
{
    /// <summary>PLAYLIST'teki bir öğenin ses izi (birden çok iz varsa hangisi) ve
    /// kanal eşlemesi: 1-2 Türkçe, 3-4 orijinal, 5-6 müzik efekt
    /// gibi dağılımda yayına çıkacak kanallar elle seçilir.</summary>
    public sealed class AudioTrackWindow : Window
    {
        private readonly ComboBox _iz, _esleme;
        /// <summary>
        /// The caller's stream list, read again by EslemeleriDoldur to count channels for the
        /// chosen entry.
        /// </summary>
        private readonly List<AudioStreamInfo> _akislar;
        public int SelectedStream { get; private set; } = -1;
        public string SelectedMap { get; private set; } = "";

        public AudioTrackWindow(string itemName, List<AudioStreamInfo> streams, int stream, string map)
        {
            _akislar = streams;
            Title = "Ses izi ve kanallar";
            Width = 520; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
            Background = new SolidColorBrush(Color.FromRgb(27, 27, 27));
            Foreground = new SolidColorBrush(Color.FromRgb(214, 214, 214));
            var soluk = new SolidColorBrush(Color.FromRgb(138, 138, 138));

            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(new TextBlock { Text = itemName, FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });

            panel.Children.Add(new TextBlock { Text = "Ses izi", Margin = new Thickness(0, 0, 0, 4) });
            _iz = new ComboBox { Height = 30 };
            // Tag -1 marks the file's default stream rather than a specific one.
            _iz.Items.Add(new ComboBoxItem { Content = streams.Count > 1 ? "Varsayılan (ilk / varsayılan işaretli iz)" : "Varsayılan", Tag = -1 });
            foreach (var s in streams)
                _iz.Items.Add(new ComboBoxItem { Content = s.Describe(), Tag = s.Order });
            // Selects the first entry whose Tag equals stream; FirstOrDefault yields index 0 when
            // none matches, so an unknown stream such as 7 falls back to the default entry.
            _iz.SelectedIndex = Enumerable.Range(0, _iz.Items.Count).FirstOrDefault(i => (int)((ComboBoxItem)_iz.Items[i]).Tag == stream);
            panel.Children.Add(_iz);
            if (streams.Count == 0)
                panel.Children.Add(new TextBlock { Text = "Dosyada ses izi bulunamadı ya da dosya okunamadı.", Foreground = soluk, FontSize = 12, Margin = new Thickness(0, 4, 0, 0) });

            panel.Children.Add(new TextBlock { Text = "Kanal eşleme (program sol / sağ)", Margin = new Thickness(0, 14, 0, 4) });
            _esleme = new ComboBox { Height = 30 };
            panel.Children.Add(_esleme);
            panel.Children.Add(new TextBlock
            {
                Text = "Çok kanallı dosyalarda (ör. 1-2 Türkçe, 3-4 orijinal, 5-6 müzik efekt) hangi kanalların yayına çıkacağını seçer. Kanal dosyada yoksa varsayılan ses çalar; yayın kararmaz.",
                Foreground = soluk, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0)
            });

            // Keeps the currently selected mapping across the rebuild, using the map passed in
            // when nothing is selected. The handler is attached after the initial selection, so it
            // fires only on later changes.
            _iz.SelectionChanged += (_, _) => EslemeleriDoldur(_esleme.SelectedItem is ComboBoxItem m ? m.Tag as string : map);
            // The initial fill must come after the stream selection, because the channel count is
            // read from the selected stream.
            EslemeleriDoldur(map);

            var dugmeler = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
            var iptal = new Button { Content = "Vazgeç", Width = 100, Height = 34, IsCancel = true, Margin = new Thickness(0, 0, 8, 0) };
            var uygula = new Button { Content = "Uygula", Width = 110, Height = 34, IsDefault = true };
            LanviTec.App.Controls.Icon.SetGlyph(iptal, "\uE711");
            LanviTec.App.Controls.Icon.SetGlyph(uygula, "\uE8FB");
            uygula.SetResourceReference(StyleProperty, "PrimaryButtonStyle");
            uygula.Click += (_, _) =>
            {
                var iz = _iz.SelectedItem as ComboBoxItem;
                // Tag is unboxed as an int; with no selection, -1 is stored.
                SelectedStream = iz != null ? (int)iz.Tag : -1;
                var ek = _esleme.SelectedItem as ComboBoxItem;
                SelectedMap = ek != null ? (string)ek.Tag : "";
                DialogResult = true;
            };
            dugmeler.Children.Add(iptal); dugmeler.Children.Add(uygula);
            panel.Children.Add(dugmeler);
            Content = panel;
            WindowTheme.Apply(this);
        }

        /// <summary>Eşleme listesini seçili izin toplam kanal sayısına göre doldurur.</summary>
        private void EslemeleriDoldur(string secili)
        {
            // Channel count for the choices: the default entry uses the sum over all streams, or
            // 16 when no stream was found, while a specific stream uses its own Channels, or 2 if
            // its Order is not in the list. Example: streams with 2 and 6 channels give 8 for the
            // default entry and 6 for the second stream.
            var iz = (_iz.SelectedItem as ComboBoxItem)?.Tag is int i ? i : -1;
            int kanal = iz < 0 ? (_akislar.Count == 0 ? 16 : _akislar.Sum(a => a.Channels))
                : _akislar.FirstOrDefault(a => a.Order == iz)?.Channels ?? 2;
            // The list is rebuilt from scratch on every stream change.
            _esleme.Items.Clear();
            foreach (var (tag, label) in AudioRouting.MapChoices(kanal))
                _esleme.Items.Add(new ComboBoxItem { Content = label, Tag = tag });
            // A saved mapping that the current channel count does not offer is appended with a
            // note, so it stays selectable instead of being silently replaced.
            if (!string.IsNullOrWhiteSpace(secili) && _esleme.Items.Cast<ComboBoxItem>().All(c => (string)c.Tag != secili))
                _esleme.Items.Add(new ComboBoxItem { Content = secili + " (dosyada bu kanal yok)", Tag = secili });
            // Selects the entry with the matching tag, with null treated as empty, or else the
            // first choice.
            _esleme.SelectedItem = _esleme.Items.Cast<ComboBoxItem>().FirstOrDefault(c => (string)c.Tag == (secili ?? "")) ?? _esleme.Items[0];
        }
    }
}
