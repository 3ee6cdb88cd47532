using System;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace LanviTec.App.Core.Dil;

/// <summary>
/// WPF metin özelliklerine çeviri kancası ekler ve çevrilmiş (daha uzun) metinlere göre düğme ve
/// etiketleri sığdırır: düğmeler ve sabit sütunlar genişletilir, onay kutuları ve uzun etiketler
/// sözcük sınırında sarılır.
/// </summary>
public static class CeviriWpf
{
    private static bool _kuruldu;

    public static void Kur()
    {
        // Hooks are added once per process and only when a translation is active; switching
        // language later needs a restart to install or remove them.
        if (_kuruldu || !Ceviri.Acik) return;
        _kuruldu = true;
        Ekle(TextBlock.TextProperty, typeof(TextBlock));
        Ekle(Run.TextProperty, typeof(Run));
        Ekle(AccessText.TextProperty, typeof(AccessText));
        Ekle(Window.TitleProperty, typeof(Window));
        EventManager.RegisterClassHandler(typeof(ButtonBase), FrameworkElement.SizeChangedEvent,
            new SizeChangedEventHandler((s, _) => DugmeyiSigdir((ButtonBase)s)));
        // Uzun çevrilmiş etiketler boyut değişince sarılmaya geçirilir.
        EventManager.RegisterClassHandler(typeof(TextBlock), FrameworkElement.SizeChangedEvent,
            new SizeChangedEventHandler((s, _) => EtiketiSigdir((TextBlock)s)));
    }

    /// <summary>Özelliğin var olan coerce geri çağırmasını çeviriyle sarar; eskisi varsa çevrilmiş
    /// değerle o çağrılır.</summary>
    private static void Ekle(DependencyProperty p, Type tur)
    {
        // This uses a private WPF field; if it is renamed, startup fails here instead of the text
        // going untranslated.
        if (typeof(PropertyMetadata).GetField("_coerceValueCallback", BindingFlags.NonPublic | BindingFlags.Instance)
            is not { } coerceAlanı)
            throw new InvalidOperationException("WPF coerce alanı bulunamadı.");
        // The metadata for the given owner type is changed in place, so it affects every instance
        // of that type.
        var m = p.GetMetadata(tur);
        var eski = m.CoerceValueCallback;
        coerceAlanı.SetValue(m, new CoerceValueCallback((d, v) =>
        {
            // Single-character strings are skipped; the earlier callback still sees the translated
            // value.
            if (v is string s && s.Length > 1) v = Ceviri.T(s);
            return eski != null ? eski(d, v) : v;
        }));
    }

    /// <summary>Sarılmayan, kırpılmayan ve en az 30 karakterlik etiketleri sarılır hâle getirir.
    /// Şablon içindeki metinlere (Label içindekiler dışında) ve elle boyu verilmiş etiketlere dokunulmaz.</summary>
    private static void EtiketiSigdir(TextBlock t)
    {
        // Şablon içindeki metinlerden yalnız Label içeriği ele alınır.
        if (t.TemplatedParent != null && (t.TemplatedParent is not ContentPresenter cp || cp.TemplatedParent is not Label)) return;
        // Elle boyu verilmiş etiket değiştirilmez.
        if (!double.IsNaN(t.Height)) return;
        if (t.TextWrapping == TextWrapping.NoWrap
            && t.TextTrimming == TextTrimming.None && t.Text.Length >= 30) t.TextWrapping = TextWrapping.Wrap;
    }

    private static double YaziGenisligi(Control c, string s)
    {
        var m = new FormattedText(Ceviri.T(s), CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(c.FontFamily, c.FontStyle, c.FontWeight, c.FontStretch), c.FontSize, Brushes.White, 1);
        return m.WidthIncludingTrailingWhitespace;
    }

    private static void DugmeyiSigdir(ButtonBase b)
    {
        // Small or not yet laid-out buttons (under 30 px) and contents under 4 characters are left
        // as they are.
        if (b.Content is not string s || s.Length < 4 || b.ActualWidth < 30) return;
        var gen = YaziGenisligi(b, s);

        // Onay kutuları ve seçim düğmeleri: metin tek satıra sığmıyorsa sözcük sınırında sarılır.
        if (b is CheckBox or RadioButton)
        {
            // 34 px leaves room for the check glyph and padding; wrapping needs a space and at
            // least 180 px of width.
            if (b.ContentTemplate != null || gen + 34 <= b.ActualWidth || b.ActualWidth < 180 || !s.Contains(' ')) return;
            var t = new FrameworkElementFactory(typeof(TextBlock));
            t.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding());
            t.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            t.SetValue(FrameworkElement.MaxWidthProperty, b.ActualWidth - 34);
            b.ContentTemplate = new DataTemplate { VisualTree = t };
            return;
        }

        if (b is not Button || b.ActualWidth < 60) return;
        // 58 px allows for padding and border around the measured text.
        var kolon = Math.Ceiling(gen + 58);
        // The 0.5 px tolerance stops layout rounding from causing repeated resizes.
        if (kolon <= b.ActualWidth + 0.5) return;
        // sabit genişlikli yerleşim sütunu varsa genişletilir; düğmenin sabit genişliği varsa o da büyütülür
        if (b.Parent is Grid g && g.ColumnDefinitions.Count > 0)
        {
            var sutun = Grid.GetColumn(b);
            if (sutun < g.ColumnDefinitions.Count && Grid.GetColumnSpan(b) == 1)
            {
                var d = g.ColumnDefinitions[sutun];
                if (d != null && d.Width.IsAbsolute)
                    d.Width = new GridLength(Math.Max(d.Width.Value, kolon + b.Margin.Left + b.Margin.Right));
            }
        }
        if (!double.IsNaN(b.Width)) b.Width = kolon;
        else if (b.ToolTip == null) b.ToolTip = s; // sığmayan metin ipucunda tam görünür
    }
}
