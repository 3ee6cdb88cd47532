/*
 * Defines the serializable models for a playlist. PlaylistItem extends MediaFile with scheduling,
 * trim, per-video picture and audio settings, and a list of per-item KJ entries. MediaKjItem holds
 * one such entry's layer, transform, color, chroma, effect and text settings.
 * SavedPlaylistDocument wraps a named, timestamped list of items. The computed members are
 * recalculated from the stored fields on every read, and those marked JsonIgnore are left out of
 * the JSON.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LanviTec.App.Models
{
    /// <summary>
    /// One playlist row. Its computed properties combine its own fields with the inherited
    /// DurationSeconds, EngineName, ParentFolderName and CategoryName.
    /// </summary>
    public class PlaylistItem : MediaFile
    {
        public int SortOrder { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? FixedStart { get; set; }

        public bool SignLanguage { get; set; }
        public bool AudioDescription { get; set; }
        /// <summary>
        /// Only "kesin" and "yumusak" are checked by the fixed-start properties, so "sirali" or any
        /// other value behaves as a non-fixed start.
        /// </summary>
        public string StartMode { get; set; } = "sirali";

        [JsonIgnore]
        public bool HasAudioOverride => AudioStream >= 0 || !string.IsNullOrWhiteSpace(AudioMap);
        [JsonIgnore]
        public bool IsFixedStart { get { return FixedStart.HasValue && (StartMode == "kesin" || StartMode == "yumusak"); } }
        [JsonIgnore]
        public bool IsHardFixedStart { get { return FixedStart.HasValue && StartMode == "kesin"; } }
        /// <summary>
        /// Returns an empty string when StartTime is unset. The hard mode is tested first because
        /// it also satisfies IsFixedStart. For example, 14:05:00 in mode "kesin" gives "14:05:00
        /// ◆", and in mode "yumusak" it gives "14:05:00 ◇".
        /// </summary>
        public string StartTimeText { get { if (!StartTime.HasValue) return ""; var suffix = IsHardFixedStart ? " ◆" : IsFixedStart ? " ◇" : ""; return StartTime.Value.ToString("HH:mm:ss") + suffix; } }
        public double TrimStartSeconds { get; set; }
        public double TrimEndSeconds { get; set; }
        public string VideoStartText { get { return FormatTrimTime(TrimStartSeconds); } }
        /// <summary>
        /// A TrimEndSeconds of zero or less means no end trim, so the full duration is shown. If
        /// the duration is also unknown, the result is "00:00:00". Unlike EffectiveTrimEndSeconds,
        /// an end value past the duration is shown as stored.
        /// </summary>
        public string VideoEndText { get { double end = TrimEndSeconds; if (end <= 0 && DurationSeconds > 0) end = DurationSeconds; return FormatTrimTime(end); } }
        /// <summary>
        /// Clamps the end point to the media length. With DurationSeconds 600, a trim end of 0
        /// gives 600, 700 gives 600 and 450 gives 450.
        /// </summary>
        public double EffectiveTrimEndSeconds { get { if (TrimEndSeconds <= 0 || TrimEndSeconds > DurationSeconds) return DurationSeconds; return TrimEndSeconds; } }
        /// <summary>
        /// A negative start counts as 0. If the end is not after the start (start 500, end 400),
        /// the full duration is returned rather than zero or a negative value. Start 30 with end
        /// 450 gives 420.
        /// </summary>
        public double EffectiveDurationSeconds { get { double start = Math.Max(0, TrimStartSeconds); double end = EffectiveTrimEndSeconds; if (end <= start) return DurationSeconds; return end - start; } }
        /// <summary>
        /// Hours are not wrapped at 24 and fractions are truncated. For example, 3725.9 becomes
        /// "01:02:05" and 90000 becomes "25:00:00".
        /// </summary>
        private static string FormatTrimTime(double seconds) { if (seconds < 0) seconds = 0; TimeSpan t = TimeSpan.FromSeconds(seconds); return ((int)t.TotalHours).ToString("00") + ":" + t.Minutes.ToString("00") + ":" + t.Seconds.ToString("00"); }

        /// <summary>
        /// Only positive values count, so negative trim values report no trim.
        /// </summary>
        public bool HasTrim { get { return TrimStartSeconds > 0 || TrimEndSeconds > 0; } }
        public bool VideoLiveLogoEnabled { get; set; } = true;
        public bool VideoNewsTickerEnabled { get; set; } = true;

        /// <summary>
        /// Exact, case-sensitive match against four reserved type codes. Entries of these types are
        /// excluded from the KJ counts and names below.
        /// </summary>
        public static bool IsFixedKjType(string type)
        {
            return type == "live_logo" || type == "news_ticker" || type == "normal_logo" || type == "ad_logo";
        }

        /// <summary>
        /// Builds a new filtered list on every read and treats a null MediaKjItems as empty.
        /// HasEnabledKj, EnabledKjCount and EnabledKjNames each rebuild it separately.
        /// </summary>
        private List<MediaKjItem> EnabledCustomKjItems
        {
            get
            {
                return (MediaKjItems ?? new List<MediaKjItem>()).FindAll(x => x.IsEnabled && !IsFixedKjType(x.Type));
            }
        }

        [JsonIgnore]
        public bool HasEnabledKj
        {
            get { return EnabledCustomKjItems.Count > 0; }
        }

        [JsonIgnore]
        public string EnabledKjBadge => "K" + EnabledKjCount;

        [JsonIgnore]
        public int EnabledKjCount
        {
            get { return EnabledCustomKjItems.Count; }
        }

        [JsonIgnore]
        public string EnabledKjNames => "Öğeye özel KJ: " + string.Join(", ", EnabledCustomKjItems.ConvertAll(x => x.Name));
        public bool IsPlaying { get; set; }

        [JsonIgnore]
        public string MediaProblem { get; set; }
        [JsonIgnore]
        public bool MediaProblemIsQuick { get; set; }
        [JsonIgnore]
        public bool HasMediaProblem { get { return !string.IsNullOrEmpty(MediaProblem); } }

        public string VideoLogoMode { get; set; } = "auto";
        public string VideoKjNote { get; set; } = "";
        public double VideoVolume { get; set; } = 1.0;
        public double VideoOpacity { get; set; } = 1.0;
        public double VideoZoom { get; set; } = 1.0;
        public double VideoZoomX { get; set; } = 1.0;
        public double VideoZoomY { get; set; } = 1.0;
        public double VideoCropX1 { get; set; }
        public double VideoCropX2 { get; set; } = 1.0;
        public double VideoCropY1 { get; set; }
        public double VideoCropY2 { get; set; } = 1.0;
        public double VideoPanX { get; set; }
        public double VideoPanY { get; set; }
        public double VideoRotation { get; set; }
        public double VideoAlpha { get; set; } = 255;
        public double VideoRed { get; set; }
        public double VideoGreen { get; set; }
        public double VideoBlue { get; set; }
        public double VideoSaturation { get; set; }
        public double VideoHue { get; set; }
        public double VideoTemperature { get; set; }
        public double VideoTint { get; set; }
        public string VideoLut { get; set; }
        public double VideoLutStrength { get; set; } = 100;
        public bool VideoChromaEnabled { get; set; }
        public string VideoChromaColor { get; set; } = "green";
        public double VideoChromaTolerance { get; set; } = 40;
        public double VideoChromaSoftness { get; set; } = 20;
        public double VideoChromaSpill { get; set; } = 50;
        public List<MediaKjItem> MediaKjItems { get; set; } = new List<MediaKjItem>();
        /// <summary>
        /// The -1 default keeps HasAudioOverride false.
        /// </summary>
        public int AudioStream { get; set; } = -1;
        public string AudioMap { get; set; } = "";
        public string SubtitlePath { get; set; } = "";
        public string SubtitleMode { get; set; } = "";
        public string AgeRating { get; set; } = "";
        public List<string> ContentWarnings { get; set; } = new List<string>();
        public string SourceType { get; set; } = "file";
        public string SourceName { get; set; } = "";
        public string SourceFormat { get; set; } = "";

        public int ManualDurationSeconds { get; set; } = 3600;
        public string Note { get; set; } = "";
        public string KjText { get; set; } = "▭";

        /// <summary>
        /// The checks run in order. For SourceType "ndi", EngineName prefixes are matched
        /// case-insensitively to pick a label. Other source types get a fixed label, and file items
        /// fall back to the parent folder, then the category, and finally an empty string.
        /// </summary>
        public string DisplayGroupTitle
        {
            get
            {
                if (SourceType == "ndi" && (EngineName ?? "").StartsWith("omt:", StringComparison.OrdinalIgnoreCase)) return "OMT KAYNAĞI";
                if (SourceType == "ndi" && (EngineName ?? "").StartsWith("yt:", StringComparison.OrdinalIgnoreCase)) return "YOUTUBE CANLI";
                if (SourceType == "ndi" && (EngineName ?? "").StartsWith("stream:", StringComparison.OrdinalIgnoreCase)) return "CANLI YAYIN";
                if (SourceType == "ndi" && (EngineName ?? "").StartsWith("vod:", StringComparison.OrdinalIgnoreCase)) return "WEB VİDEO";
                if (SourceType == "ndi") return EngineName != null && EngineName.Contains("://") && !EngineName.StartsWith("ndi://", StringComparison.OrdinalIgnoreCase) ? "AĞ KAYNAĞI" : "NDI KAYNAĞI";
                if (SourceType == "decklink") return "KAMERA GİRİŞİ";
                if (SourceType == "web") return "WEB GİRİŞİ";
                if (!string.IsNullOrWhiteSpace(ParentFolderName)) return ParentFolderName;
                if (!string.IsNullOrWhiteSpace(CategoryName)) return CategoryName;
                return "";
            }
        }
    }

    /// <summary>
    /// One KJ entry attached to a playlist item. IsEnabled defaults to false, so a new entry does
    /// not count in PlaylistItem's KJ badge or names until it is enabled.
    /// </summary>
    public class MediaKjItem
    {
        public const string CustomSourcePrefix = "custom:";

        [JsonIgnore]
        public bool IsCustom
        {
            // The prefix check is ordinal and case-sensitive, so "Custom:x" is not treated as
            // custom. The empty default SourceKjId also gives false.
            get { return SourceKjId != null && SourceKjId.StartsWith(CustomSourcePrefix, StringComparison.Ordinal); }
        }

        /// <summary>
        /// Each constructed instance gets a fresh GUID string. When the JSON contains an Id,
        /// deserialization replaces it with the stored value.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string SourceKjId { get; set; } = "";

        public string TemplateDataPattern { get; set; }

        public int TemplateOutMs { get; set; }
        public string TemplateData { get; set; } = "";
        public string Type { get; set; } = "";
        public string Name { get; set; } = "";
        public string Source { get; set; } = "";
        public string ThumbnailPath { get; set; } = "";
        public bool IsEnabled { get; set; }
        public bool IsLoop { get; set; }
        public int Channel { get; set; } = 5;
        public int Layer { get; set; } = 100;
        public double Opacity { get; set; } = 1.0;
        public double Zoom { get; set; } = 1.0;
        public double ZoomX { get; set; } = 1.0;
        public double ZoomY { get; set; } = 1.0;
        public double CropX1 { get; set; }
        public double CropX2 { get; set; } = 1.0;
        public double CropY1 { get; set; }
        public double CropY2 { get; set; } = 1.0;
        public double PanX { get; set; }
        public double PanY { get; set; }
        public double Rotation { get; set; }
        public int Alpha { get; set; } = 255;
        public int Red { get; set; }
        public int Green { get; set; }
        public int Blue { get; set; }
        public int Saturation { get; set; }
        public double Hue { get; set; }
        public double Temperature { get; set; }
        public double Tint { get; set; }
        public string Lut { get; set; }
        public double LutStrength { get; set; } = 100;
        public bool ChromaEnabled { get; set; }
        public string ChromaColor { get; set; } = "green";
        public double ChromaTolerance { get; set; } = 40;
        public double ChromaSoftness { get; set; } = 20;
        public double ChromaSpill { get; set; } = 50;
        public double FxBlur { get; set; }
        public double FxSharpen { get; set; }
        public double FxGlow { get; set; }
        public double FxShadowX { get; set; }
        public double FxShadowY { get; set; }
        public double FxShadowBlur { get; set; }
        public double FxShadowOpacity { get; set; }
        public double FxVignette { get; set; }
        public double FxSepia { get; set; }
        public double FxPixelate { get; set; }
        public double FxNegative { get; set; }
        public string Text { get; set; } = "";
        public string TextLine1 { get; set; } = "";
        public string TextLine2 { get; set; } = "";
        public string TextColor { get; set; } = "#ffffffff";
        public string BackgroundColor { get; set; } = "#ff000000";
        public double TextFontSize { get; set; } = 64;
        public string TextFontFamily { get; set; } = "Arial";
        public bool TextShadowEnabled { get; set; }
        public string TextShadowColor { get; set; } = "#ff000000";
        public double TextShadowOffsetX { get; set; } = 3;
        public double TextShadowOffsetY { get; set; } = 3;
        public double TextShadowBlur { get; set; } = 6;
        public double StartSeconds { get; set; }
        public double EntrySeconds { get; set; }
        public bool EntryFromEnd { get; set; }
        public double OnAirSeconds { get; set; }
        public string EffectName { get; set; } = "";
        public double EffectStrength { get; set; }
    }

    public class SavedPlaylistDocument
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// Set from local time when the object is constructed. A loaded document keeps its stored
        /// timestamp when the JSON contains one.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public List<PlaylistItem> Items { get; set; } = new List<PlaylistItem>();
    }

}
