/*
 * Carries a media-level bundle of video adjustments (zoom, pan, rotation, crop, colour offsets,
 * LUT and chroma key) that is copied from and onto a PlaylistItem. From copies the item's values
 * unchecked, while ApplyTo writes only the Clamped copy, so values written to the item lie inside
 * the ranges set here. IsDefault also judges the clamped copy, so values that clamp back to
 * defaults count as no edit. Clamped builds a new instance and leaves the current one unchanged.
 */
using System.Text.Json.Serialization;
using LanviTec.App.Models;

namespace LanviTec.App.Core.Media;

/// <summary>Medya (video/görsel) düzeyindeki video ayarı paketi.</summary>
public sealed class MediaVideoSettings
{
    /// <summary>
    /// Zoom factors, where 1 is the default. Clamped keeps them in 0.05..3.
    /// </summary>
    public double VideoZoom { get; set; } = 1;
    public double VideoZoomX { get; set; } = 1;
    public double VideoZoomY { get; set; } = 1;
    /// <summary>
    /// Pan offsets are kept in -1..1, and rotation in -360..360.
    /// </summary>
    public double VideoPanX { get; set; }
    public double VideoPanY { get; set; }
    public double VideoRotation { get; set; }
    /// <summary>
    /// Crop edges are fractions in 0..1. X1/Y1 start at 0 and X2/Y2 at 1, and IsDefault treats
    /// exactly that as uncropped.
    /// </summary>
    public double VideoCropX1 { get; set; }
    public double VideoCropY1 { get; set; }
    public double VideoCropX2 { get; set; } = 1;
    public double VideoCropY2 { get; set; } = 1;
    /// <summary>
    /// Colour offsets are clamped to -100..100 and rounded to whole numbers. Hue uses -180..180,
    /// and alpha uses 0..255 with 255 as the default.
    /// </summary>
    public double VideoRed { get; set; }
    public double VideoGreen { get; set; }
    public double VideoBlue { get; set; }
    public double VideoSaturation { get; set; }
    public double VideoAlpha { get; set; } = 255;
    public double VideoHue { get; set; }
    public double VideoTemperature { get; set; }
    public double VideoTint { get; set; }
    public double VideoLutStrength { get; set; } = 100;
    /// <summary>
    /// Kept only when the trimmed path ends in ".cube", ignoring case. Otherwise Clamped sets it to
    /// null.
    /// </summary>
    public string? VideoLut { get; set; }
    public bool VideoChromaEnabled { get; set; }
    /// <summary>
    /// The match is exact and case-sensitive: only "blue" survives Clamped, and any other text
    /// becomes "green".
    /// </summary>
    public string VideoChromaColor { get; set; } = "green";
    public double VideoChromaTolerance { get; set; } = 40;
    public double VideoChromaSoftness { get; set; } = 20;
    public double VideoChromaSpill { get; set; } = 50;

    /// <summary>
    /// NaN and infinities return the given default instead of being clamped. For example, a NaN
    /// zoom becomes 1, while 5 becomes 3.
    /// </summary>
    static double Sinirla(double v, double enAz, double enCok, double varsayilan) =>
        double.IsFinite(v) ? Math.Clamp(v, enAz, enCok) : varsayilan;

    /// <summary>Tüm alanları geçerli aralığa sıkıştırır; <see cref="VideoLut"/> yalnız
    /// ".cube" ile bitiyorsa kırpılmış haliyle kalır, aksi halde null olur.</summary>
    public MediaVideoSettings Clamped()
    {
        // Math.Round uses round-half-to-even by default, so a red value of 2.5 becomes 2 and 3.5
        // becomes 4.
        var s = new MediaVideoSettings
        {
            VideoZoom = Sinirla(VideoZoom, 0.05, 3, 1),
            VideoZoomX = Sinirla(VideoZoomX, 0.05, 3, 1), VideoZoomY = Sinirla(VideoZoomY, 0.05, 3, 1),
            VideoPanX = Sinirla(VideoPanX, -1, 1, 0), VideoPanY = Sinirla(VideoPanY, -1, 1, 0),
            VideoRotation = Sinirla(VideoRotation, -360, 360, 0),
            VideoCropX1 = Sinirla(VideoCropX1, 0, 1, 0), VideoCropY1 = Sinirla(VideoCropY1, 0, 1, 0),
            VideoCropX2 = Sinirla(VideoCropX2, 0, 1, 1), VideoCropY2 = Sinirla(VideoCropY2, 0, 1, 1),
            VideoRed = Math.Round(Sinirla(VideoRed, -100, 100, 0)),
            VideoGreen = Math.Round(Sinirla(VideoGreen, -100, 100, 0)),
            VideoBlue = Math.Round(Sinirla(VideoBlue, -100, 100, 0)),
            VideoSaturation = Math.Round(Sinirla(VideoSaturation, -100, 100, 0)),
            VideoAlpha = Math.Round(Sinirla(VideoAlpha, 0, 255, 255)),
            VideoHue = Math.Round(Sinirla(VideoHue, -180, 180, 0)),
            VideoTemperature = Math.Round(Sinirla(VideoTemperature, -100, 100, 0)),
            VideoTint = Math.Round(Sinirla(VideoTint, -100, 100, 0)),
            VideoLut = string.IsNullOrWhiteSpace(VideoLut) || !VideoLut.Trim().EndsWith(".cube", StringComparison.OrdinalIgnoreCase) ? null : VideoLut.Trim(),
            VideoLutStrength = Math.Round(Sinirla(VideoLutStrength, 0, 100, 100)),
            VideoChromaEnabled = VideoChromaEnabled,
            VideoChromaColor = VideoChromaColor == "blue" ? "blue" : "green",
            VideoChromaTolerance = Math.Round(Sinirla(VideoChromaTolerance, 0, 100, 40)),
            VideoChromaSoftness = Math.Round(Sinirla(VideoChromaSoftness, 0, 100, 20)),
            VideoChromaSpill = Math.Round(Sinirla(VideoChromaSpill, 0, 100, 50))
        };
        // Forces the right and bottom edges to lie at least 0.01 past the left and top edges. For
        // example, X1 0.6 with X2 0.4 gives X2 0.61. When X1 is already 1, Math.Min leaves X2 at
        // 1, so the gap is zero.
        if (s.VideoCropX2 < s.VideoCropX1 + 0.01) s.VideoCropX2 = Math.Min(1, s.VideoCropX1 + 0.01);
        if (s.VideoCropY2 < s.VideoCropY1 + 0.01) s.VideoCropY2 = Math.Min(1, s.VideoCropY1 + 0.01);
        return s;
    }

    /// <summary>Gerçek bir <see cref="PlaylistItem"/>'daki yalnız video ayarlarını okur.</summary>
    public static MediaVideoSettings From(PlaylistItem i) => new()
    {
        VideoZoom = i.VideoZoom, VideoZoomX = i.VideoZoomX, VideoZoomY = i.VideoZoomY,
        VideoPanX = i.VideoPanX, VideoPanY = i.VideoPanY, VideoRotation = i.VideoRotation,
        VideoCropX1 = i.VideoCropX1, VideoCropY1 = i.VideoCropY1, VideoCropX2 = i.VideoCropX2, VideoCropY2 = i.VideoCropY2,
        VideoRed = i.VideoRed, VideoGreen = i.VideoGreen, VideoBlue = i.VideoBlue, VideoSaturation = i.VideoSaturation,
        VideoHue = i.VideoHue, VideoTemperature = i.VideoTemperature, VideoTint = i.VideoTint,
        VideoLut = i.VideoLut, VideoLutStrength = i.VideoLutStrength,
        VideoChromaEnabled = i.VideoChromaEnabled, VideoChromaColor = i.VideoChromaColor,
        VideoChromaTolerance = i.VideoChromaTolerance, VideoChromaSoftness = i.VideoChromaSoftness, VideoChromaSpill = i.VideoChromaSpill,
        VideoAlpha = i.VideoAlpha
    };

    /// <summary>Gerçek bir <see cref="PlaylistItem"/>'a yalnız video ayarlarını yazar
    /// (<see cref="Clamped"/> sonucuyla).</summary>
    public void ApplyTo(PlaylistItem i)
    {
        // Every field is taken from the clamped copy, including VideoLut. An item whose LUT path
        // is not a ".cube" file therefore ends up with a null LUT.
        var s = Clamped();
        i.VideoZoom = s.VideoZoom;
        i.VideoZoomX = s.VideoZoomX; i.VideoZoomY = s.VideoZoomY;
        i.VideoPanX = s.VideoPanX; i.VideoPanY = s.VideoPanY; i.VideoRotation = s.VideoRotation;
        i.VideoCropX1 = s.VideoCropX1; i.VideoCropY1 = s.VideoCropY1;
        i.VideoCropX2 = s.VideoCropX2; i.VideoCropY2 = s.VideoCropY2;
        i.VideoRed = s.VideoRed; i.VideoGreen = s.VideoGreen; i.VideoBlue = s.VideoBlue; i.VideoSaturation = s.VideoSaturation;
        i.VideoHue = s.VideoHue; i.VideoTemperature = s.VideoTemperature; i.VideoTint = s.VideoTint;
        i.VideoLut = s.VideoLut; i.VideoLutStrength = s.VideoLutStrength;
        i.VideoChromaEnabled = s.VideoChromaEnabled; i.VideoChromaColor = s.VideoChromaColor;
        i.VideoChromaTolerance = s.VideoChromaTolerance; i.VideoChromaSoftness = s.VideoChromaSoftness; i.VideoChromaSpill = s.VideoChromaSpill;
        i.VideoAlpha = s.VideoAlpha;
    }

    /// <summary>Değerler sınırlandıktan sonra hiçbir düzenleme yoksa true döndürür.</summary>
    [JsonIgnore]
    public bool IsDefault
    {
        get
        {
            // Only the chroma on/off flag is compared, not the chroma colour, tolerance, softness,
            // spill or LUT strength. Changing those with chroma off and no LUT still counts as
            // default.
            var s = Clamped();
            return s.VideoZoom == 1 && s.VideoZoomX == 1 && s.VideoZoomY == 1 && s.VideoPanX == 0 && s.VideoPanY == 0 && s.VideoRotation == 0
                && s.VideoCropX1 == 0 && s.VideoCropY1 == 0 && s.VideoCropX2 == 1 && s.VideoCropY2 == 1
                && s.VideoRed == 0 && s.VideoGreen == 0 && s.VideoBlue == 0 && s.VideoSaturation == 0 && s.VideoAlpha == 255
                && s.VideoHue == 0 && s.VideoTemperature == 0 && s.VideoTint == 0 && string.IsNullOrWhiteSpace(s.VideoLut)
                && !s.VideoChromaEnabled;
        }
    }
}
