using System.Windows;
using System.Windows.Controls;

namespace LanviTec.App.Views.Common;

/// <summary>Görsel efekt paneli (<see cref="EffectValues"/>): bulanıklık, keskinlik, parlama, gölge,
/// kenar karartma, sepya, pikselleme, negatif. Aralıklar web sunucusunun KJ rengiyle aynıdır.</summary>
public sealed class EffectsPanel : SliderPanel
{
    public EffectsPanel()
    {
        var stack = new StackPanel { Margin = new Thickness(0, 2, 0, 4) };
        stack.Children.Add(Header("Efekt"));
        stack.Children.Add(SliderRow("blur", "Bulanıklık", 0, 40, 0, "{0}"));
        stack.Children.Add(SliderRow("sharpen", "Keskinlik", 0, 100, 0, "{0}"));
        stack.Children.Add(SliderRow("glow", "Parlama", 0, 100, 0, "{0}"));
        stack.Children.Add(SliderRow("vignette", "Kenar karartma", 0, 100, 0, "{0}"));
        stack.Children.Add(SliderRow("sepia", "Sepya", 0, 100, 0, "{0}"));
        stack.Children.Add(SliderRow("pixelate", "Pikselleme", 0, 64, 0, "{0}"));
        stack.Children.Add(SliderRow("negative", "Negatif", 0, 100, 0, "{0}"));
        stack.Children.Add(Header("Gölge"));
        stack.Children.Add(SliderRow("shadowX", "Yatay", -50, 50, 0, "{0}"));
        stack.Children.Add(SliderRow("shadowY", "Dikey", -50, 50, 0, "{0}"));
        stack.Children.Add(SliderRow("shadowBlur", "Yumuşaklık", 0, 40, 0, "{0}"));
        stack.Children.Add(SliderRow("shadowOpacity", "Opaklık %", 0, 100, 0, "{0}"));

        var reset = new Button { Content = "Efektleri sıfırla", Height = 30, Margin = new Thickness(0, 12, 0, 0) };
        // SetValues raises nothing, so a reset reports itself.
        reset.Click += (_, _) => { SetValues(new EffectValues()); RaiseValuesChanged(); };
        stack.Children.Add(reset);
        Content = stack;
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
