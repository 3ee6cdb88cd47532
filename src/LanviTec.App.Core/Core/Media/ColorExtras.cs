using LanviTec.App.Models;

namespace LanviTec.App.Core.Media;

/// <summary>Parlaklık/kontrast/doygunluk dışındaki renk ayarları (ton, sıcaklık, LUT, chroma key) ve
/// görsel efektler; <see cref="ColorGrade.Commands"/> bunlardan motor komutlarını kurar.</summary>
public sealed class ColorExtras
{
    public double Hue, Temperature, Tint;
    public string? Lut;
    public double LutStrength = 100;
    public bool ChromaEnabled;
    public string ChromaColor = "green";
    public double ChromaTolerance = 40, ChromaSoftness = 20, ChromaSpill = 50;
    public double Blur, Sharpen, Glow, ShadowX, ShadowY, ShadowBlur, ShadowOpacity, Vignette, Sepia, Pixelate, Negative;

    /// <summary>
    /// Komşu piksellere ya da kare sınırına bakan efektler (bulanıklık, keskinlik, parlama, gölge,
    /// kenar karartma, pikselleme). Kırpılmış kopyada bunlar başka görünür; bu yüzden böyle bir öğe
    /// kaynağın kendisiyle oynatılır. Sepya ve negatif piksel başınadır, sayılmaz.
    /// </summary>
    public bool HasSpatialEffects =>
        Blur > 0 || Sharpen > 0 || Glow > 0 || ShadowOpacity > 0
        || Vignette > 0 || Pixelate > 0;

    public bool HasEffects => HasSpatialEffects || Sepia > 0 || Negative > 0;

    /// <summary>Yayın listesi öğesinde efekt alanı yoktur; yalnız renk ekleri okunur.</summary>
    public static ColorExtras From(PlaylistItem i) => new()
    {
        Hue = i.VideoHue, Temperature = i.VideoTemperature, Tint = i.VideoTint, Lut = i.VideoLut, LutStrength = i.VideoLutStrength,
        ChromaEnabled = i.VideoChromaEnabled, ChromaColor = i.VideoChromaColor,
        ChromaTolerance = i.VideoChromaTolerance, ChromaSoftness = i.VideoChromaSoftness, ChromaSpill = i.VideoChromaSpill,
    };

    public static ColorExtras From(KjItem i) => new()
    {
        Hue = i.Hue, Temperature = i.Temperature, Tint = i.Tint, Lut = i.Lut, LutStrength = i.LutStrength,
        ChromaEnabled = i.ChromaEnabled, ChromaColor = i.ChromaColor,
        ChromaTolerance = i.ChromaTolerance, ChromaSoftness = i.ChromaSoftness, ChromaSpill = i.ChromaSpill,
        Blur = i.FxBlur, Sharpen = i.FxSharpen, Glow = i.FxGlow, ShadowX = i.FxShadowX, ShadowY = i.FxShadowY,
        ShadowBlur = i.FxShadowBlur, ShadowOpacity = i.FxShadowOpacity, Vignette = i.FxVignette, Sepia = i.FxSepia,
        Pixelate = i.FxPixelate, Negative = i.FxNegative,
    };

    public static ColorExtras From(MediaKjItem i) => new()
    {
        Hue = i.Hue, Temperature = i.Temperature, Tint = i.Tint, Lut = i.Lut, LutStrength = i.LutStrength,
        ChromaEnabled = i.ChromaEnabled, ChromaColor = i.ChromaColor,
        ChromaTolerance = i.ChromaTolerance, ChromaSoftness = i.ChromaSoftness, ChromaSpill = i.ChromaSpill,
        Blur = i.FxBlur, Sharpen = i.FxSharpen, Glow = i.FxGlow, ShadowX = i.FxShadowX, ShadowY = i.FxShadowY,
        ShadowBlur = i.FxShadowBlur, ShadowOpacity = i.FxShadowOpacity, Vignette = i.FxVignette, Sepia = i.FxSepia,
        Pixelate = i.FxPixelate, Negative = i.FxNegative,
    };
}
