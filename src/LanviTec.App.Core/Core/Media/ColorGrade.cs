using System.Globalization;
using LanviTec.App.Core.Engine;
using LanviTec.App.Helpers;

namespace LanviTec.App.Core.Media;

/// <summary>Renk düzenleme: LUT (.cube) dosyaları motorun LUT klasöründe durur; web sunucusu da aynı klasörü okur.</summary>
public static class ColorGrade
{
    public static string LutDirectory
    {
        get
        {
            var dir = Path.Combine(AppPaths.ProgramDataRoot, "SelvabexEngine", "lut");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>
    /// Katmana (ör. "1-10") giden renk ek komutları, her alan için bir tane ve hep aynı sırada:
    /// COLOR (ton, sıcaklık, renk tonu), LUT, CHROMA, EFFECTS. Ek yoksa (null) varsayılanlar gider,
    /// böylece katmanda kalmış eski ayar sıfırlanır.
    /// </summary>
    public static IEnumerable<string> Commands(string channelLayer, ColorExtras? extras)
    {
        var x = extras ?? new ColorExtras();
        yield return $"MIXER {channelLayer} COLOR {N(x.Hue)} {N(x.Temperature)} {N(x.Tint)}";
        // LUT yolu motora '/' ayraçlı ve tırnaklı gider; boş yol LUT'u kaldırır. Yoğunluk 0..1.
        var lut = string.IsNullOrWhiteSpace(x.Lut) ? "" : x.Lut.Trim().Replace("\\", "/");
        yield return $"MIXER {channelLayer} LUT {Amcp.Quote(lut)} {N(Math.Clamp(x.LutStrength, 0, 100) / 100)}";
        // Chroma: açık, hedef ton (yeşil 120°, mavi 240°), tolerans, yumuşaklık, taşma bastırma (0..1).
        yield return x.ChromaEnabled
            ? $"MIXER {channelLayer} CHROMA 1 {(string.Equals(x.ChromaColor, "blue", StringComparison.OrdinalIgnoreCase) ? 240 : 120)} " +
              $"{N(x.ChromaTolerance / 100)} {N(x.ChromaSoftness / 100)} {N(x.ChromaSpill / 100)}"
            : $"MIXER {channelLayer} CHROMA 0";
        yield return $"MIXER {channelLayer} EFFECTS {N(x.Blur)} {N(x.Sharpen)} {N(x.Glow)} {N(x.ShadowX)} {N(x.ShadowY)} " +
                     $"{N(x.ShadowBlur)} {N(x.ShadowOpacity)} {N(x.Vignette)} {N(x.Sepia)} {N(x.Pixelate)} {N(x.Negative)}";
    }

    static string N(double v) => (double.IsFinite(v) ? v : 0).ToString("0.###", CultureInfo.InvariantCulture);
}
