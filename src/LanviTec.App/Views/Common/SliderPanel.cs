using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace LanviTec.App.Views.Common;

/// <summary>Başlıklı kaydırma çubuğu satırlarından oluşan panel (renk düzenleme ve efekt panelleri
/// için ortak): satırlar aynı görünür, değişiklik girdi durunca tek bir ValuesChanged olarak gelir.</summary>
public abstract class SliderPanel : UserControl
{
    private readonly Dictionary<string, Slider> _sliders = new();
    private readonly DispatcherTimer _debounce;

    /// <summary>Set while values are filled in from code, so the changes are not reported.</summary>
    protected bool _updating;

    public event EventHandler? ValuesChanged;

    protected SliderPanel()
    {
        // Slider drags fire many ValueChanged events; restarting this 90 ms timer on each one
        // means listeners get a single ValuesChanged once input pauses for 90 ms.
        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(90) };
        // Stopping first makes each burst raise exactly one event instead of one every 90 ms.
        _debounce.Tick += (_, _) => { _debounce.Stop(); RaiseValuesChanged(); };
    }

    protected void RaiseValuesChanged() => ValuesChanged?.Invoke(this, EventArgs.Empty);

    protected static TextBlock Header(string text)
    {
        var header = new TextBlock
        {
            Text = text.ToUpper(new CultureInfo("tr-TR")),
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 12, 0, 4),
        };
        header.SetResourceReference(TextBlock.ForegroundProperty, "Orange");
        return header;
    }

    protected FrameworkElement SliderRow(string key, string label, double min, double max, double def, string format)
    {
        var row = new Grid { Margin = new Thickness(0, 1, 0, 1) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });

        var lbl = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
        lbl.SetResourceReference(TextBlock.ForegroundProperty, "TextMain");

        var slider = new Slider
        {
            Minimum = min,
            Maximum = max,
            Value = def,
            VerticalAlignment = VerticalAlignment.Center,
            IsMoveToPointEnabled = true,
            Tag = def, // geçersiz değer gelirse dönülecek varsayılan
            ToolTip = "Çift tıklayınca sıfırlanır",
        };
        // Uygulama geneli kaydırma çubuğu stili.
        if (TryFindResource("ModernHorizontalSliderStyle") is Style sliderStyle) slider.Style = sliderStyle;
        var value = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            FontSize = 12,
            FontFamily = new FontFamily("Consolas"),
        };
        value.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");

        // Invariant culture and rounding keep the label identical everywhere, e.g. 12.6 shows as
        // "+13" and a hue of 0 as "0°".
        void Refresh() => value.Text = string.Format(CultureInfo.InvariantCulture, format, Math.Round(slider.Value));
        slider.ValueChanged += (_, _) => { Refresh(); OnChanged(); };
        // Double-click returns the slider to the default this row was built with, not to zero;
        // lutStrength goes back to 100.
        slider.MouseDoubleClick += (_, _) => slider.Value = def;
        Refresh();

        Grid.SetColumn(slider, 1);
        Grid.SetColumn(value, 2);
        row.Children.Add(lbl);
        row.Children.Add(slider);
        row.Children.Add(value);
        _sliders[key] = slider;
        return row;
    }

    protected void OnChanged()
    {
        // While values are being filled in from code, programmatic changes must not look like
        // user edits.
        if (_updating) return;
        _debounce.Stop();
        _debounce.Start();
    }

    /// <summary>
    /// Values are rounded to whole numbers so GetValues matches what the label shows.
    /// </summary>
    protected double V(string key) => Math.Round(_sliders[key].Value);

    protected void S(string key, double v)
    {
        var sl = _sliders[key];
        // Out-of-range values are clamped to the slider bounds, e.g. 250 on brightness becomes
        // 100; non-finite values use the default.
        sl.Value = double.IsFinite(v) ? Math.Clamp(v, sl.Minimum, sl.Maximum) : (double)sl.Tag;
    }
}
