/*
 * Turns a set of channel colour, LUT, chroma key and effect settings into a normalised copy. Temiz
 * clamps every numeric field to its range and rounds it to a whole number, and non-finite values
 * fall back to the property defaults. The chroma colour becomes either "green" or "blue". An
 * unacceptable LUT path returns an error text instead of a copy, and the caller's instance is
 * never changed.
 */
using System.Text.Json.Serialization;

namespace LanviTec.Server.Kj;

/// <summary>Kanal rengi: -100..100 ofsetler ve doygunluk, LUT, şeffaflık ve efektler.</summary>
public sealed class KjRenk
{
    /// <summary>
    /// Red, Green, Blue and Saturation are integers, and Temiz clamps each of them to -100..100.
    /// </summary>
    public int Red { get; set; }
    public int Green { get; set; }
    public int Blue { get; set; }
    public int Saturation { get; set; }
    /// <summary>-180..180.</summary>
    public double Hue { get; set; }

    /// <summary>Sıcaklık / ton / LUT.</summary>
    public double Temperature { get; set; }
    /// <summary>
    /// Temperature and Tint are both clamped to -100..100 by Temiz.
    /// </summary>
    public double Tint { get; set; }
    /// <summary>
    /// After Temiz this is either null, when the input is blank, or a trimmed, fully qualified path
    /// ending in .cube.
    /// </summary>
    public string Lut { get; set; }
    /// <summary>LUT'un görüntüye karışım oranı: 0 = yok, 100 = tam (varsayılan).</summary>
    public double LutStrength { get; set; } = 100;

    /// <summary>Şeffaflık (chroma key).
    /// Renk her zaman "green" ya da "blue" — serbest renk seçimi yok.
    /// Tolerance/Softness/Spill 0..100 skalada.</summary>
    public bool ChromaEnabled { get; set; }
    /// <summary>
    /// Temiz keeps "blue" only when the value equals it case-insensitively; null or any other text
    /// becomes "green".
    /// </summary>
    public string ChromaColor { get; set; } = "green";
    public double ChromaTolerance { get; set; } = 40;
    public double ChromaSoftness { get; set; } = 20;
    public double ChromaSpill { get; set; } = 50;

    /// <summary>Bulanıklık 0..40.</summary>
    public double FxBlur { get; set; }
    /// <summary>
    /// Sharpen strength is clamped to 0..100 by Temiz.
    /// </summary>
    public double FxSharpen { get; set; }
    /// <summary>Parlama (Glow) 0..100 şiddeti.</summary>
    public double FxGlow { get; set; }
    /// <summary>Gölge yatay offset, -50..50.</summary>
    public double FxShadowX { get; set; }
    /// <summary>Gölge dikey offset, -50..50.</summary>
    public double FxShadowY { get; set; }
    /// <summary>Gölge bulanıklık (blur) 0..40.</summary>
    public double FxShadowBlur { get; set; }
    /// <summary>Gölge opaklığı 0..100 (%). 0 = gölgesiz.</summary>
    public double FxShadowOpacity { get; set; }
    /// <summary>Vignette 0..100 — kenar karartma şiddeti.</summary>
    public double FxVignette { get; set; }
    /// <summary>Sepya 0..100.</summary>
    public double FxSepia { get; set; }
    /// <summary>Pikselleme 0..64.</summary>
    public double FxPixelate { get; set; }
    /// <summary>Negatif 0..100.</summary>
    public double FxNegative { get; set; }

    /// <summary>
    /// A non-finite value returns the default unrounded; otherwise the value is clamped and then
    /// rounded with Math.Round's default to-even midpoint rule. For example, Hue 200.7 gives 180,
    /// Hue 12.5 gives 12, and a NaN LutStrength gives 100.
    /// </summary>
    private static double S(double v, double enAz, double enCok, double varsayilan)
    {
        if (!double.IsFinite(v)) return varsayilan;
        return Math.Round(Math.Clamp(v, enAz, enCok));
    }

    /// <summary>Değerleri aralıklarına sıkıştırılmış bir kopya döner; LUT yolu geçersizse hata metni döner.</summary>
    public (KjRenk Renk, string Hata) Temiz()
    {
        // A whitespace-only LUT counts as no LUT, not as an error.
        var lut = string.IsNullOrWhiteSpace(Lut) ? null : Lut.Trim();
        // Any one failing condition rejects the LUT, for example a relative path such as
        // "luts/a.cube" or a path longer than 1024 characters.
        if (lut != null && (lut.Length > 1024
                            || !lut.EndsWith(".cube", StringComparison.OrdinalIgnoreCase)
                            || !Path.IsPathFullyQualified(lut)
                            || lut.IndexOfAny(Path.GetInvalidPathChars()) >= 0))
            return (null, "LUT olarak yalnızca LUT klasöründeki .cube dosyaları seçilebilir.");
        // The result is a new object, and ChromaEnabled is copied without change.
        var renk = new KjRenk
        {
            Red = (int)S(Red, -100, 100, 0),
            Green = (int)S(Green, -100, 100, 0),
            Blue = (int)S(Blue, -100, 100, 0),
            Saturation = (int)S(Saturation, -100, 100, 0),
            Hue = S(Hue, -180, 180, 0),
            Temperature = S(Temperature, -100, 100, 0),
            Tint = S(Tint, -100, 100, 0),
            Lut = lut,
            LutStrength = S(LutStrength, 0, 100, 100),
            ChromaEnabled = ChromaEnabled,
            ChromaColor = string.Equals(ChromaColor, "blue", StringComparison.OrdinalIgnoreCase) ? "blue" : "green",
            ChromaTolerance = S(ChromaTolerance, 0, 100, 40),
            ChromaSoftness = S(ChromaSoftness, 0, 100, 20),
            ChromaSpill = S(ChromaSpill, 0, 100, 50),
            FxBlur = S(FxBlur, 0, 40, 0),
            FxSharpen = S(FxSharpen, 0, 100, 0),
            FxGlow = S(FxGlow, 0, 100, 0),
            FxShadowX = S(FxShadowX, -50, 50, 0),
            FxShadowY = S(FxShadowY, -50, 50, 0),
            FxShadowBlur = S(FxShadowBlur, 0, 40, 0),
            FxShadowOpacity = S(FxShadowOpacity, 0, 100, 0),
            FxVignette = S(FxVignette, 0, 100, 0),
            FxSepia = S(FxSepia, 0, 100, 0),
            FxPixelate = S(FxPixelate, 0, 64, 0),
            FxNegative = S(FxNegative, 0, 100, 0),
        };
        // A null error text tells the caller the copy is valid.
        return (renk, null);
    }
}
