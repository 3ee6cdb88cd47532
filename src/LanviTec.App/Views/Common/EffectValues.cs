/*
 * Copies eleven visual effect numbers between this holder and either a KjItem or a MediaKjItem.
 * From reads an item's Fx-prefixed properties into a new instance, and ApplyTo writes all of them
 * back. The two item types have separate, field-for-field identical overloads, so adding an effect
 * means a field here and a line in all four methods.
 */
using System.Windows;
using System.Windows.Controls;

namespace LanviTec.App.Views.Common;

/// <summary>Görsel efekt değerleri; KJ ve medya KJ öğelerinden okunup onlara yazılır.</summary>
public sealed class EffectValues
{
    /// <summary>
    /// Each public field maps to the Fx property of the same name on both item types.
    /// </summary>
    public double Blur, Sharpen, Glow;
    public double ShadowX, ShadowY, ShadowBlur, ShadowOpacity;
    public double Vignette, Sepia, Pixelate, Negative;

    public static EffectValues From(Models.KjItem i) => new()
    {
        Blur = i.FxBlur, Sharpen = i.FxSharpen, Glow = i.FxGlow,
        ShadowX = i.FxShadowX, ShadowY = i.FxShadowY, ShadowBlur = i.FxShadowBlur, ShadowOpacity = i.FxShadowOpacity,
        Vignette = i.FxVignette, Sepia = i.FxSepia, Pixelate = i.FxPixelate, Negative = i.FxNegative,
    };

    /// <summary>
    /// Every field is overwritten, so From followed by ApplyTo on the same item leaves its values
    /// unchanged.
    /// </summary>
    public void ApplyTo(Models.KjItem i)
    {
        i.FxBlur = Blur; i.FxSharpen = Sharpen; i.FxGlow = Glow;
        i.FxShadowX = ShadowX; i.FxShadowY = ShadowY; i.FxShadowBlur = ShadowBlur; i.FxShadowOpacity = ShadowOpacity;
        i.FxVignette = Vignette; i.FxSepia = Sepia; i.FxPixelate = Pixelate; i.FxNegative = Negative;
    }

    public static EffectValues From(Models.MediaKjItem i) => new()
    {
        Blur = i.FxBlur, Sharpen = i.FxSharpen, Glow = i.FxGlow,
        ShadowX = i.FxShadowX, ShadowY = i.FxShadowY, ShadowBlur = i.FxShadowBlur, ShadowOpacity = i.FxShadowOpacity,
        Vignette = i.FxVignette, Sepia = i.FxSepia, Pixelate = i.FxPixelate, Negative = i.FxNegative,
    };

    /// <summary>
    /// Same mapping as the KjItem overload; keep the two in step when fields change.
    /// </summary>
    public void ApplyTo(Models.MediaKjItem i)
    {
        i.FxBlur = Blur; i.FxSharpen = Sharpen; i.FxGlow = Glow;
        i.FxShadowX = ShadowX; i.FxShadowY = ShadowY; i.FxShadowBlur = ShadowBlur; i.FxShadowOpacity = ShadowOpacity;
        i.FxVignette = Vignette; i.FxSepia = Sepia; i.FxPixelate = Pixelate; i.FxNegative = Negative;
    }
}
