using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace LanviTec.App.Views.Common;

/// <summary>Görsel efekt paneli (<see cref="EffectValues"/>): bulanıklık, keskinlik, parlama, gölge,
/// kenar karartma, sepya, pikselleme, negatif. Aralıklar web sunucusunun KJ rengiyle aynıdır.</summary>
public sealed class EffectsPanel : UserControl
{
    private readonly Dictionary<string, Slider> _sliders = new();
    private readonly DispatcherTimer _debounce;
    private bool _updating;

    public event EventHandler? ValuesChanged;

    public EffectsPanel()
    {
        // As in ColorGradePanel, a slider drag raises a single ValuesChanged once input pauses.
        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(90) };
        _debounce.Tick += (_, _) => { _debounce.Stop(); ValuesChanged?.Invoke(this, EventArgs.Empty); };

        var stack = new StackPanel { Margin = new Thickness(0, 2, 0, 4) };
        stack.Children.Add(Header("Efekt"));
        stack.Children.Add(SliderRow("blur", "Bulanıklık", 0, 40));
        stack.Children.Add(SliderRow("sharpen", "Keskinlik", 0, 100));
        stack.Children.Add(SliderRow("glow", "Parlama", 0, 100));
        stack.Children.Add(SliderRow("vignette", "Kenar karartma", 0, 100));
        stack.Children.Add(SliderRow("sepia", "Sepya", 0, 100));
        stack.Children.Add(SliderRow("pixelate", "Pikselleme", 0, 64));
        stack.Children.Add(SliderRow("negative", "Negatif", 0, 100));
        stack.Children.Add(Header("Gölge"));
        stack.Children.Add(SliderRow("shadowX", "Yatay", -50, 50));
        stack.Children.Add(SliderRow("shadowY", "Dikey", -50, 50));
        stack.Children.Add(SliderRow("shadowBlur", "Yumuşaklık", 0, 40));
        stack.Children.Add(SliderRow("shadowOpacity", "Opaklık %", 0, 100));

        var reset = new Button { Content = "Efektleri sıfırla", Height = 30, Margin = new Thickness(0, 12, 0, 0) };
        // SetValues raises nothing, so a reset reports itself.
        reset.Click += (_, _) => { SetValues(new EffectValues()); ValuesChanged?.Invoke(this, EventArgs.Empty); };
        stack.Children.Add(reset);
        Content = stack;
    }

    private static TextBlock Header(string text)
    {
        var header = new TextBlock { Text = text.ToUpper(new CultureInfo("tr-TR")), FontSize = 11, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 4) };
        header.SetResourceReference(TextBlock.ForegroundProperty, "Orange");
        return header;
    }

    private FrameworkElement SliderRow(string key, string label, double min, double max)
    {
        var row = new Grid { Margin = new Thickness(0, 1, 0, 1) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
        var lbl = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
        lbl.SetResourceReference(TextBlock.ForegroundProperty, "TextMain");
        var slider = new Slider { Minimum = min, Maximum = max, Value = 0, VerticalAlignment = VerticalAlignment.Center, IsMoveToPointEnabled = true, ToolTip = "Çift tıklayınca sıfırlanır" };
        if (TryFindResource("ModernHorizontalSliderStyle") is Style sliderStyle) slider.Style = sliderStyle;
        var value = new TextBlock { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, FontSize = 12, FontFamily = new FontFamily("Consolas") };
        value.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");
        void Refresh() => value.Text = Math.Round(slider.Value).ToString(CultureInfo.InvariantCulture);
        slider.ValueChanged += (_, _) => { Refresh(); OnChanged(); };
        slider.MouseDoubleClick += (_, _) => slider.Value = 0;
        Refresh();
        Grid.SetColumn(slider, 1);
        Grid.SetColumn(value, 2);
        row.Children.Add(lbl);
        row.Children.Add(slider);
        row.Children.Add(value);
        _sliders[key] = slider;
        return row;
    }

    private void OnChanged()
    {
        if (_updating) return;
        _debounce.Stop();
        _debounce.Start();
    }

    private double V(string key) => Math.Round(_sliders[key].Value);

    private void S(string key, double v)
    {
        var sl = _sliders[key];
        sl.Value = double.IsFinite(v) ? Math.Clamp(v, sl.Minimum, sl.Maximum) : 0;
    }

    /// <summary>Değerleri yükler; kullanıcı değişikliği sayılmaz, ValuesChanged gelmez.</summary>
    public void SetValues(EffectValues v)
    {
        _updating = true;
        try
        {
            S("blur", v.Blur); S("sharpen", v.Sharpen); S("glow", v.Glow);
            S("shadowX", v.ShadowX); S("shadowY", v.ShadowY); S("shadowBlur", v.ShadowBlur); S("shadowOpacity", v.ShadowOpacity);
            S("vignette", v.Vignette); S("sepia", v.Sepia); S("pixelate", v.Pixelate); S("negative", v.Negative);
        }
        finally { _updating = false; }
    }

    public EffectValues GetValues() => new()
    {
        Blur = V("blur"), Sharpen = V("sharpen"), Glow = V("glow"),
        ShadowX = V("shadowX"), ShadowY = V("shadowY"), ShadowBlur = V("shadowBlur"), ShadowOpacity = V("shadowOpacity"),
        Vignette = V("vignette"), Sepia = V("sepia"), Pixelate = V("pixelate"), Negative = V("negative"),
    };
}
