using System.Text.Json.Serialization;
using LanviTec.App.Models;

namespace LanviTec.App.Core.Media;

/// <summary>
/// Ekran (canlı logo / haber bandı) ayarları; <see cref="PlaylistItem"/>'daki
/// <c>VideoLiveLogoEnabled</c>/<c>VideoNewsTickerEnabled</c>/<c>VideoLogoMode</c> alanlarına yazılır.
/// </summary>
public sealed class MediaOverlaySettings
{
    /// <summary>null = miras/varsayılan. true/false = açıkça.</summary>
    public bool? VideoLiveLogoEnabled { get; set; }

    public bool? VideoNewsTickerEnabled { get; set; }

    public string? VideoLogoMode { get; set; }

    static string? Mod(string? m)
    {
        var t = (m ?? "").Trim().ToLowerInvariant();
        // Only these four modes are kept; anything else, including null or blank, becomes null,
        // meaning "not set".
        return t is "auto" or "normal" or "ad" or "none" ? t : null;
    }

    [JsonIgnore]
    public bool IsEmpty => VideoLiveLogoEnabled is null && VideoNewsTickerEnabled is null
        && string.IsNullOrWhiteSpace(VideoLogoMode);

    /// <summary>Gruba/öğeye atılan/okunan değerleri normalize eder.</summary>
    public MediaOverlaySettings Clean() => new()
    {
        VideoLiveLogoEnabled = VideoLiveLogoEnabled,
        VideoNewsTickerEnabled = VideoNewsTickerEnabled,
        VideoLogoMode = Mod(VideoLogoMode)
    };

    /// <summary>
    /// Gelen verideki dolu alanlar önceki (old) değerlerin üstüne yazılır; gelmeyen alanlar
    /// önceki değeri korur. Gelen veri yoksa önceki değerin temiz hali, sonuç boşsa null döner.
    /// </summary>
    public static MediaOverlaySettings? Merge(MediaOverlaySettings? old, MediaOverlaySettings? yeni)
    {
        // With no incoming data the old value is returned cleaned as it is, even when it is empty,
        // so null is not guaranteed here.
        if (yeni is null) return old?.Clean();
        var y = yeni.Clean();
        var s = new MediaOverlaySettings
        {
            VideoLiveLogoEnabled = y.VideoLiveLogoEnabled ?? old?.VideoLiveLogoEnabled,
            VideoNewsTickerEnabled = y.VideoNewsTickerEnabled ?? old?.VideoNewsTickerEnabled,
            VideoLogoMode = y.VideoLogoMode ?? Mod(old?.VideoLogoMode)
        };
        // Empty results become null so callers can drop the stored settings entirely.
        return s.IsEmpty ? null : s;
    }

    /// <summary>Yalnız dolu (ve geçerli) alanları öğeye yazar.</summary>
    public void ApplyTo(PlaylistItem i)
    {
        // Null fields leave the item's current value untouched rather than resetting it.
        if (VideoLiveLogoEnabled is bool ll) i.VideoLiveLogoEnabled = ll;
        if (VideoNewsTickerEnabled is bool nw) i.VideoNewsTickerEnabled = nw;
        var m = Mod(VideoLogoMode);
        if (m is not null) i.VideoLogoMode = m;
    }
}
