/*
 * Holds the data models for a media playout app: library media records, playlist cards, KJ
 * graphics entries, network video sources, library browser and breadcrumb rows, saved playlists
 * and log-day labels. Most types are plain serializable property bags with defaults, plus
 * read-only properties that format values for display. PlaylistItem extends MediaFile, so its trim
 * and duration text build on the inherited DurationSeconds, FilePath and EngineName. Its KJ count,
 * badge and name properties all filter MediaKjItems through IsFixedKjType. JsonIgnore keeps
 * computed or runtime-only values out of JSON, and EngineName is read and written under the key
 * "CasparName".
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanviTec.App.Models
{
    /// <summary>
    /// Display settings for a media category; the live logo and news ticker flags start off, unlike
    /// the per-video flags on PlaylistItem, which start on.
    /// </summary>
    public class MediaCategory
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Color { get; set; } = "#4DBDE8";

        /// <summary>
        /// Kategoriye bağlı logo/etiket tipi.
        /// </summary>
        public string LogoType { get; set; } = "normal";

        public bool LiveLogoEnabled { get; set; } = false;
        public bool NewsTickerEnabled { get; set; } = false;
    }

    /// <summary>
    /// Library record for one media file; the display properties below derive from FilePath, Title
    /// and DurationSeconds alone.
    /// </summary>
    public class MediaFile
    {
        public int Id { get; set; }
        public string FilePath { get; set; } = "";
        public string FileName { get; set; } = "";
        public string? Title { get; set; }
        public double DurationSeconds { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public double Fps { get; set; }
        public string? VideoCodec { get; set; }
        public string? AudioCodec { get; set; }
        public string? ThumbnailPath { get; set; }
        public string? CategoryName { get; set; }
        public int CategoryId { get; set; }

        // Eski veritabanı ve sunucu JSON kayıtlarıyla uyumlu ad.
        [JsonPropertyName("CasparName")]
        public string EngineName { get; set; } = "";

        public string MediaType { get; set; } = "video"; // video, audio, image
        public string CategoryColor { get; set; } = "#1FBF3A";

        /// <summary>
        /// Falls back to FileName when Title is null, empty or only whitespace.
        /// </summary>
        public string DisplayTitle => string.IsNullOrWhiteSpace(Title) ? FileName : Title;

        /// <summary>
        /// Dosyanın bulunduğu klasörün adı.
        /// </summary>
        public string ParentFolderName
        {
            get
            {
                // Any exception from the path methods yields an empty string instead of failing a
                // display binding; for example "C:\Media\News\clip.mp4" gives "News", and a root
                // or bare file name gives "".
                try
                {
                    var parent = System.IO.Path.GetDirectoryName(FilePath);
                    return string.IsNullOrWhiteSpace(parent) ? "" : System.IO.Path.GetFileName(parent);
                }
                catch { return ""; }
            }
        }

        public string DurationText
        {
            get
            {
                // The last field is hundredths of a second (Milliseconds / 10, range 0–99), not a
                // video frame number; hours come from TotalHours truncated, so 90000 s shows 25
                // hours rather than wrapping at 24.
                var ts = TimeSpan.FromSeconds(DurationSeconds);
                int hours = (int)ts.TotalHours;
                int mins = ts.Minutes;
                int secs = ts.Seconds;
                int frames = ts.Milliseconds / 10;

                // Under one hour the hour field is dropped: 65.25 s gives "01:05:25", while 3725.5
                // s gives "01:02:05:50".
                if (hours > 0)
                    return $"{hours:00}:{mins:00}:{secs:00}:{frames:00}";
                return $"{mins:00}:{secs:00}:{frames:00}";
            }
        }
        public string DurationClockText
        {
            get
            {
                // Same calculation as DurationText, but the hour field is always present, so 65.25
                // s gives "00:01:05:25".
                var ts = TimeSpan.FromSeconds(DurationSeconds);
                int hours = (int)ts.TotalHours;
                int mins = ts.Minutes;
                int secs = ts.Seconds;
                int frames = ts.Milliseconds / 10;

                return $"{hours:00}:{mins:00}:{secs:00}:{frames:00}";
            }
        }
        public string SafeCategoryName
        {
            get
            {
                // Null, empty or whitespace category names become a fixed placeholder label.
                if (string.IsNullOrWhiteSpace(CategoryName)) return "Kategori Yok";
                return CategoryName;
            }
        }
    }

    /// <summary>
    /// A discovered NDI or OMT network source; IsOmt switches both the display name and the engine
    /// address between the two forms.
    /// </summary>
    public class NdiSourceItem
    {
        public string RawLine { get; set; } = "";
        public string ComputerName { get; set; } = "";
        public string SourceName { get; set; } = "";
        public string IpAddress { get; set; } = "";
        public bool IsOmt { get; set; } = false;
        public string OmtName { get; set; } = "";

        /// <summary>
        /// For NDI, computer "STUDIO1" and source "CAM 1" show as "STUDIO1 (CAM 1)", and the IP is
        /// appended after a space when present; for OMT only OmtName is shown, after a fixed
        /// prefix.
        /// </summary>
        public string DisplayName =>
            IsOmt ? "OMT · " + OmtName :
            (string.IsNullOrWhiteSpace(IpAddress)
             ? $"{ComputerName} ({SourceName})"
             : $"{ComputerName} ({SourceName}) {IpAddress}");

        public string EngineUri => IsOmt ? "omt:" + OmtName : "ndi://" + ComputerName + "/" + SourceName;
        public override string ToString() => DisplayName;
    }

    /// <summary>Medyadan üretilen veya yayın sırasına doğrudan konmuş KJ girdisi.</summary>
    public class MediaKjItem
    {
        /// <summary>
        /// A SourceKjId that begins with this exact prefix (ordinal, case-sensitive) makes IsCustom
        /// true, meaning the entry is not tied to a pool KJ item.
        /// </summary>
        public const string CustomSourcePrefix = "custom:";

        /// <summary>
        /// A new GUID in the default hyphenated form is generated for each instance; KjItem uses
        /// the 32-character "N" form instead.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();
        /// <summary>Kaynak KJ öğesinin Id'si.</summary>
        public string SourceKjId { get; set; } = "";

        /// <summary>Kaynak havuzuna bağlı olmayan, yayın sırasına özel KJ öğesi.</summary>
        [JsonIgnore]
        public bool IsCustom => SourceKjId != null
                                && SourceKjId.StartsWith(CustomSourcePrefix, StringComparison.Ordinal);
        public bool IsEnabled { get; set; }
        public bool IsLoop { get; set; }
        public string Type { get; set; } = "";
        public string Name { get; set; } = "";
        public string Source { get; set; } = "";
        public string ThumbnailPath { get; set; } = "";
        /// <summary>
        /// Defaults to channel 5 and layer 100, whereas a new KjItem defaults to channel 1.
        /// </summary>
        public int Channel { get; set; } = 5;
        public int Layer { get; set; } = 100;

        public double Opacity { get; set; } = 1.0;
        public double Zoom { get; set; } = 1.0;
        public double ZoomX { get; set; } = 1.0;
        public double ZoomY { get; set; } = 1.0;
        public double PanX { get; set; } = 0;
        public double PanY { get; set; } = 0;
        public double Rotation { get; set; } = 0;
        public double CropX1 { get; set; } = 0;
        public double CropY1 { get; set; } = 0;
        /// <summary>
        /// Crop end values default to 1.0 here but to 1920 and 1080 on KjItem, so code copying crop
        /// values between the two types must keep that difference in mind.
        /// </summary>
        public double CropX2 { get; set; } = 1.0;
        public double CropY2 { get; set; } = 1.0;
        public int Alpha { get; set; } = 255;
        public int Red { get; set; }
        public int Green { get; set; }
        public int Blue { get; set; }
        public int Saturation { get; set; }
        public double Hue { get; set; } = 0;
        public double Temperature { get; set; } = 0;
        public double Tint { get; set; } = 0;
        public string? Lut { get; set; } = null;
        public double LutStrength { get; set; } = 100.0;
        public string ChromaColor { get; set; } = "green";
        public double ChromaTolerance { get; set; } = 40.0;
        public double ChromaSoftness { get; set; } = 20.0;
        public double ChromaSpill { get; set; } = 50.0;
        public bool ChromaEnabled { get; set; } = false;

        public string Text { get; set; } = "";
        public string TextLine1 { get; set; } = "";
        public string TextLine2 { get; set; } = "";
        /// <summary>
        /// Colours here default to eight-digit hex strings with the alpha byte first; KjItem
        /// defaults to six-digit strings.
        /// </summary>
        public string TextColor { get; set; } = "#ffffffff";
        public string BackgroundColor { get; set; } = "#ff000000";
        public double TextFontSize { get; set; } = 64.0;
        public string TextFontFamily { get; set; } = "Arial";

        public double FxBlur { get; set; } = 0.0;
        public double FxSharpen { get; set; } = 0.0;
        public double FxGlow { get; set; } = 0.0;
        public double FxShadowX { get; set; } = 0.0;
        public double FxShadowY { get; set; } = 0.0;
        public double FxShadowBlur { get; set; } = 0.0;
        public double FxShadowOpacity { get; set; } = 0.0;
        public double FxVignette { get; set; } = 0.0;
        public double FxSepia { get; set; } = 0.0;
        public double FxPixelate { get; set; } = 0.0;
        public double FxNegative { get; set; } = 0.0;
        public string TextShadowColor { get; set; } = "#ff000000";
        public double TextShadowOffsetX { get; set; } = 3.0;
        public double TextShadowOffsetY { get; set; } = 3.0;
        public double TextShadowBlur { get; set; } = 6.0;
        public bool TextShadowEnabled { get; set; } = false;

        public double StartSeconds { get; set; } = 0;
        public double EntrySeconds { get; set; } = 0;
        public bool EntryFromEnd { get; set; }
        public double OnAirSeconds { get; set; } = 0;

        public string EffectName { get; set; } = "";
        public double EffectStrength { get; set; }

        public string TemplateData { get; set; } = "";
        public string? TemplateDataPattern { get; set; }
        public int TemplateOutMs { get; set; } = 0;
    }

    /// <summary>Yayın sırasındaki tek kart. NDI/web/kamera/VOD/YouTube da aynı liste yapısını kullanır.</summary>
    public class PlaylistItem : MediaFile
    {
        public int SortOrder { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? FixedStart { get; set; }
        public bool IsPlaying { get; set; } = false;
        /// <summary>
        /// Runtime-only media check result that is never saved to JSON; HasMediaProblem is true for
        /// any non-empty text.
        /// </summary>
        [JsonIgnore] public string? MediaProblem { get; set; } = null;
        [JsonIgnore] public bool MediaProblemIsQuick { get; set; } = false; // hızlı (dosya yok) tespitinde true
        [JsonIgnore] public bool HasMediaProblem => !string.IsNullOrEmpty(MediaProblem);
        /// <summary>
        /// Only "kesin" and "yumusak" let FixedStart take effect; "sirali" or any other value makes
        /// IsFixedStart false even when FixedStart is set.
        /// </summary>
        public string StartMode { get; set; } = "sirali"; // sirali, yumusak, kesin
        /// <summary>
        /// Requires both a FixedStart value and one of the two fixed modes; IsHardFixedStart is the
        /// narrower "kesin"-only case, which StartTimeText marks with ◆ instead of ◇.
        /// </summary>
        [JsonIgnore] public bool IsFixedStart => FixedStart.HasValue && (StartMode == "kesin" || StartMode == "yumusak");
        [JsonIgnore] public bool IsHardFixedStart => FixedStart.HasValue && StartMode == "kesin";
        // ◇ yumuşak sabit başlangıç; ◆ kesin sabit başlangıç
        public string StartTimeText => !StartTime.HasValue
            ? ""
            : StartTime.Value.ToString("HH:mm:ss") + (IsHardFixedStart ? " ◆" : IsFixedStart ? " ◇" : "");

        /// <summary>
        /// -1 means no stream chosen; HasAudioOverride is true when a stream index of 0 or more is
        /// set or AudioMap is not blank.
        /// </summary>
        public int AudioStream { get; set; } = -1;
        public string AudioMap { get; set; } = "";
        public bool SignLanguage { get; set; }
        public bool AudioDescription { get; set; }
        [JsonIgnore] public bool HasAudioOverride => AudioStream >= 0 || !string.IsNullOrWhiteSpace(AudioMap);

        public string SubtitlePath { get; set; } = "";
        public string SubtitleMode { get; set; } = "";
        public string AgeRating { get; set; } = "";
        public List<string> ContentWarnings { get; set; } = new();

        /// <summary>
        /// Decides which branch of DisplayGroupTitle applies; file cards fall through to the folder
        /// and category names.
        /// </summary>
        public string SourceType { get; set; } = "file"; // file, ndi, decklink, web
        public string SourceName { get; set; } = "";
        public string SourceFormat { get; set; } = "";

        /// <summary>
        /// A TrimEndSeconds of 0 means no end trim, so the item plays to its full DurationSeconds.
        /// </summary>
        public double TrimStartSeconds { get; set; } = 0;
        public double TrimEndSeconds { get; set; } = 0;
        public string VideoStartText => FormatTrimTime(TrimStartSeconds);
        /// <summary>
        /// With no end trim set and a known duration, the full length is shown; for example, a 125
        /// s clip with TrimEndSeconds 0 shows "00:02:05".
        /// </summary>
        public string VideoEndText => FormatTrimTime(TrimEndSeconds <= 0 && DurationSeconds > 0 ? DurationSeconds : TrimEndSeconds);
        /// <summary>
        /// An end trim counts only if it is positive and not past the duration; with a duration of
        /// 120 s, a TrimEndSeconds of 150 gives 120 and 90 gives 90.
        /// </summary>
        public double EffectiveTrimEndSeconds => TrimEndSeconds > 0 && TrimEndSeconds <= DurationSeconds ? TrimEndSeconds : DurationSeconds;
        public double EffectiveDurationSeconds
        {
            get
            {
                // A negative start is clamped to 0, and if the effective end is at or before the
                // start the full duration is returned instead of zero or a negative value: start
                // 30 and end 90 give 60, start 130 on a 120 s clip gives 120.
                var start = Math.Max(0, TrimStartSeconds);
                var end = EffectiveTrimEndSeconds;
                return end <= start ? DurationSeconds : end - start;
            }
        }
        private static string FormatTrimTime(double seconds)
        {
            // Negative input shows as zero; the output has no hundredths field, and hours can
            // exceed 23.
            if (seconds < 0) seconds = 0;

            var ts = TimeSpan.FromSeconds(seconds);
            return $"{(int)ts.TotalHours:00}:{ts.Minutes:00}:{ts.Seconds:00}";
        }

        /// <summary>
        /// True when either trim point is set, even if EffectiveTrimEndSeconds later ignores an end
        /// trim that lies past the duration.
        /// </summary>
        public bool HasTrim => TrimStartSeconds > 0 || TrimEndSeconds > 0;

        public int ManualDurationSeconds { get; set; } = 3600;
        public string Note { get; set; } = "";

        /// <summary>
        /// These per-video overlay flags default to on, unlike the MediaCategory flags.
        /// </summary>
        public bool VideoLiveLogoEnabled { get; set; } = true;
        public bool VideoNewsTickerEnabled { get; set; } = true;
        public string VideoLogoMode { get; set; } = "auto";
        public string VideoKjNote { get; set; } = "";

        public double VideoVolume { get; set; } = 1.0;
        public double VideoOpacity { get; set; } = 1.0;
        public double VideoZoom { get; set; } = 1.0;
        public double VideoZoomX { get; set; } = 1.0;
        public double VideoZoomY { get; set; } = 1.0;
        public double VideoPanX { get; set; } = 0;
        public double VideoPanY { get; set; } = 0;
        public double VideoRotation { get; set; } = 0;
        public double VideoCropX1 { get; set; } = 0;
        public double VideoCropY1 { get; set; } = 0;
        public double VideoCropX2 { get; set; } = 1.0;
        public double VideoCropY2 { get; set; } = 1.0;
        /// <summary>
        /// Colour and alpha adjustments are doubles here, while MediaKjItem and KjItem store Alpha,
        /// Red, Green, Blue and Saturation as ints.
        /// </summary>
        public double VideoAlpha { get; set; } = 255;
        public double VideoRed { get; set; }
        public double VideoGreen { get; set; }
        public double VideoBlue { get; set; }
        public double VideoSaturation { get; set; }
        public double VideoHue { get; set; } = 0;
        public double VideoTemperature { get; set; } = 0;
        public double VideoTint { get; set; } = 0;
        public string? VideoLut { get; set; } = null;
        public double VideoLutStrength { get; set; } = 100.0;

        public string VideoChromaColor { get; set; } = "green";
        public double VideoChromaTolerance { get; set; } = 40.0;
        public double VideoChromaSoftness { get; set; } = 20.0;
        public double VideoChromaSpill { get; set; } = 50.0;
        public bool VideoChromaEnabled { get; set; } = false;

        /// <summary>
        /// Bu kart oynatılırken çıkışa çağrılacak KJ girdileri.
        /// </summary>
        public List<MediaKjItem> MediaKjItems { get; set; } = new();

        /// <summary>
        /// This property and the three after it all read EnabledCustomKjItems, which builds a new
        /// filtered list on each access.
        /// </summary>
        [JsonIgnore]
        public bool HasEnabledKj => EnabledCustomKjItems.Count > 0;

        /// <summary>
        /// With two enabled non-fixed entries this reads "K2"; with none it reads "K0".
        /// </summary>
        [JsonIgnore]
        public string EnabledKjBadge => "K" + EnabledKjCount;

        [JsonIgnore]
        public int EnabledKjCount => EnabledCustomKjItems.Count;

        /// <summary>
        /// The names of the enabled non-fixed entries are joined with ", " after a fixed prefix;
        /// with no such entries only the prefix remains.
        /// </summary>
        [JsonIgnore]
        public string EnabledKjNames => "Öğeye özel KJ: " +
            string.Join(", ", EnabledCustomKjItems.ConvertAll(x => x.Name));

        /// <summary>
        /// A null MediaKjItems counts as empty; disabled entries and the four fixed logo and ticker
        /// types are left out.
        /// </summary>
        private List<MediaKjItem> EnabledCustomKjItems =>
            (MediaKjItems ?? new()).FindAll(x => x.IsEnabled && !IsFixedKjType(x.Type));

        /// <summary>
        /// Exact, case-sensitive match against four type strings; null or any other value returns
        /// false.
        /// </summary>
        public static bool IsFixedKjType(string? type) =>
            type == "live_logo" || type == "news_ticker" || type == "normal_logo" || type == "ad_logo";

        /// <summary>Kaynak tipine göre kartın grup başlığı.</summary>
        public string DisplayGroupTitle
        {
            get
            {
                // For "ndi" sources, EngineName prefixes are checked first (case-insensitive, null
                // treated as empty) to tell OMT, YouTube, stream and web-VOD entries apart before
                // the plain NDI test.
                if (SourceType == "ndi" && (EngineName ?? "").StartsWith("omt:", StringComparison.OrdinalIgnoreCase))
                    return "OMT KAYNAĞI";
                if (SourceType == "ndi" && (EngineName ?? "").StartsWith("yt:", StringComparison.OrdinalIgnoreCase))
                    return "YOUTUBE CANLI";
                if (SourceType == "ndi" && (EngineName ?? "").StartsWith("stream:", StringComparison.OrdinalIgnoreCase))
                    return "CANLI YAYIN";
                if (SourceType == "ndi" && (EngineName ?? "").StartsWith("vod:", StringComparison.OrdinalIgnoreCase))
                    return "WEB VİDEO";
                if (SourceType == "ndi")
                    return !(EngineName ?? "").Contains("://", StringComparison.Ordinal) ||
                           (EngineName ?? "").StartsWith("ndi://", StringComparison.OrdinalIgnoreCase)
                        ? "NDI KAYNAĞI"
                        : "AĞ KAYNAĞI";
                if (SourceType == "decklink")
                    return "KAMERA GİRİŞİ";
                if (SourceType == "web")
                    return "WEB GİRİŞİ";

                // File and other source types group by parent folder name, then by category name,
                // then under an empty title.
                return string.IsNullOrWhiteSpace(ParentFolderName)
                    ? (string.IsNullOrWhiteSpace(CategoryName) ? "" : CategoryName)
                    : ParentFolderName;
            }
        }

        /// <summary>
        /// Defaults to the symbol for a card without KJ; the inline comment gives the symbol for a
        /// card with KJ.
        /// </summary>
        public string KjText { get; set; } = "▭"; // ◧ KJ'li | ▭ KJ'siz
    }

    /// <summary>Medya kütüphanesindeki video, ses veya görsel kaydı ya da klasör.</summary>
    public class MediaBrowserItem
    {
        public string Name { get; set; } = "";
        public string FullPath { get; set; } = "";
        public bool IsFolder { get; set; }
        public MediaFile? Media { get; set; }

        /// <summary>
        /// Folders and entries without Media show Name; for media, folder "News" and title "Intro"
        /// give "News - Intro", or just the title when the parent folder name is empty.
        /// </summary>
        public string DisplayName => IsFolder
            ? Name
            : (Media == null
                ? Name
                : (!string.IsNullOrWhiteSpace(Media.ParentFolderName)
                    ? Media.ParentFolderName + " - " + Media.DisplayTitle
                    : Media.DisplayTitle));
        public string IconText => IsFolder ? "📁" : "";
        public string DurationText => IsFolder || Media == null ? "" : Media.DurationText;
        /// <summary>
        /// Null for folders and for entries without Media, so bindings show no image for them.
        /// </summary>
        public string? ThumbnailPath => IsFolder || Media == null ? null : Media.ThumbnailPath;
    }

    /// <summary>Breadcrumb gezinme öğesi.</summary>
    public class BreadcrumbItem
    {
        public string Name { get; set; } = "";
        public string FullPath { get; set; } = "";
        /// <summary>
        /// Marks the final crumb of the path.
        /// </summary>
        public bool IsLast { get; set; }
    }

    /// <summary>
    /// A pool KJ graphic definition; Type selects its label, icon glyph and icon colour through the
    /// switch properties below.
    /// </summary>
    public class KjItem
    {
        /// <summary>
        /// The GUID is formatted as 32 hex digits without hyphens.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Besides the values in the inline comment, the display switches also handle "stream",
        /// "normal_logo" and "ad_logo"; any other value falls back to defaults.
        /// </summary>
        public string Type { get; set; } = "text"; // video, image, color, text, web_page, camera, ndi, live_logo, news_ticker, sablon
        public string Name { get; set; } = "";
        public string Source { get; set; } = "";
        public string ThumbnailPath { get; set; } = "";

        public int Channel { get; set; } = 1;
        public int Layer { get; set; } = 100;
        public bool IsLoop { get; set; } = true;

        public double Opacity { get; set; } = 1.0;
        public double Zoom { get; set; } = 1.0;
        public double ZoomX { get; set; } = 1.0;
        public double ZoomY { get; set; } = 1.0;
        public double PanX { get; set; } = 0;
        public double PanY { get; set; } = 0;
        public double Rotation { get; set; } = 0;
        public double CropX1 { get; set; } = 0;
        public double CropY1 { get; set; } = 0;
        /// <summary>
        /// Crop end defaults are 1920 and 1080, unlike the 1.0 defaults on MediaKjItem and
        /// PlaylistItem.
        /// </summary>
        public double CropX2 { get; set; } = 1920;
        public double CropY2 { get; set; } = 1080;
        public int Alpha { get; set; } = 255;
        public int Red { get; set; }
        public int Green { get; set; }
        public int Blue { get; set; }
        public int Saturation { get; set; }
        public double Hue { get; set; } = 0;
        public double Temperature { get; set; } = 0;
        public double Tint { get; set; } = 0;
        public string? Lut { get; set; }
        public double LutStrength { get; set; } = 100.0;
        public string ChromaColor { get; set; } = "green";
        public double ChromaTolerance { get; set; } = 40.0;
        public double ChromaSoftness { get; set; } = 20.0;
        public double ChromaSpill { get; set; } = 50.0;
        public bool ChromaEnabled { get; set; } = false;

        public double FxBlur { get; set; } = 0.0;
        public double FxSharpen { get; set; } = 0.0;
        public double FxGlow { get; set; } = 0.0;
        public double FxShadowX { get; set; } = 0.0;
        public double FxShadowY { get; set; } = 0.0;
        public double FxShadowBlur { get; set; } = 0.0;
        public double FxShadowOpacity { get; set; } = 0.0;
        public double FxVignette { get; set; } = 0.0;
        public double FxSepia { get; set; } = 0.0;
        public double FxPixelate { get; set; } = 0.0;
        public double FxNegative { get; set; } = 0.0;

        public string Text { get; set; } = "";
        public string TextLine1 { get; set; } = "";
        public string TextLine2 { get; set; } = "";
        public string TextColor { get; set; } = "#FFFFFF";
        public string BackgroundColor { get; set; } = "#000000";
        public double TextFontSize { get; set; } = 64.0;
        public string TextFontFamily { get; set; } = "Arial";
        public string TextShadowColor { get; set; } = "#ff000000";
        public double TextShadowOffsetX { get; set; } = 3.0;
        public double TextShadowOffsetY { get; set; } = 3.0;
        public double TextShadowBlur { get; set; } = 6.0;
        public bool TextShadowEnabled { get; set; } = false;

        public string EffectName { get; set; } = "";
        public double EffectStrength { get; set; }
        /// <summary>
        /// Right and bottom effect crops default to 1.0 and left and top to 0.
        /// </summary>
        public double EffectCropRight { get; set; } = 1.0;
        public double EffectCropBottom { get; set; } = 1.0;
        public double Blur { get; set; } = 0.0;
        public double Glow { get; set; } = 0.0;
        public double ShadowX { get; set; } = 0.0;
        public double ShadowY { get; set; } = 0.0;
        public double EffectCropLeft { get; set; }
        public double EffectCropTop { get; set; }

        public string TemplateData { get; set; } = "";
        public int TemplateOutMs { get; set; } = 0;

        /// <summary>
        /// Drives both StatusText and StatusColor.
        /// </summary>
        public bool IsOnAir { get; set; } = false;
        public double StartSeconds { get; set; } = 0;

        public string DisplayType
        {
            get
            {
                // Unknown types are returned unchanged, so an unnamed item with an unknown type
                // shows its raw type string through SafeName.
                return Type switch
                {
                    "video" => "Video",
                    "camera" => "Kamera",
                    "ndi" => "NDI",
                    "stream" => "Stream",
                    "web_page" => "Web Sayfası",
                    "image" => "Resim",
                    "color" => "Renk",
                    "text" => "Yazı",
                    "live_logo" => "Canlı Logo",
                    "news_ticker" => "Haber Bandı",
                    "normal_logo" => "Normal Logo",
                    "ad_logo" => "Reklam Logo",
                    "sablon" => "KJ Şablonu",
                    _ => Type
                };
            }
        }

        /// <summary>
        /// Whitespace-only names also fall back to the type label.
        /// </summary>
        public string SafeName => string.IsNullOrWhiteSpace(Name) ? DisplayType : Name;

        public string StatusText => IsOnAir ? "YAYINDA" : "HAZIR";

        public string StatusColor => IsOnAir ? "#B21D1D" : "#333333";

        [JsonIgnore]
        public string TypeIconGlyph
        {
            get
            {
                // "image" and "normal_logo" share one glyph; any unlisted type gets the final
                // fallback glyph.
                return Type switch
                {
                    "video" => "\uE714",
                    "image" => "\uE91B",
                    "color" => "\uE790",
                    "text" => "\uE8D2",
                    "web_page" => "\uE774",
                    "stream" => "\uE8B2",
                    "camera" => "\uE722",
                    "ndi" => "\uE7F4",
                    "live_logo" => "\uE93E",
                    "normal_logo" => "\uE91B",
                    "ad_logo" => "\uE789",
                    "news_ticker" => "\uED1E",
                    "sablon" => "\uE8A1",
                    _ => "\uE7F0"
                };
            }
        }

        [JsonIgnore]
        public string TypeIconColor
        {
            get
            {
                // Several types share a colour (video and stream, image and normal_logo, camera
                // and ndi); unlisted types get the fallback colour.
                return Type switch
                {
                    "video" => "#4DBDE8",
                    "stream" => "#4DBDE8",
                    "image" => "#04BF6A",
                    "normal_logo" => "#04BF6A",
                    "color" => "#E06BD8",
                    "text" => "#F2C94C",
                    "web_page" => "#7FA7FF",
                    "camera" => "#2FD08A",
                    "ndi" => "#2FD08A",
                    "live_logo" => "#1F8FEB",
                    "ad_logo" => "#FF8A4C",
                    "news_ticker" => "#D97706",
                    "sablon" => "#A78BFA",
                    _ => "#D89549"
                };
            }
        }

    }

    public class PlaylistFileItem
    {
        public string FileName { get; set; } = "";
        public string FullPath { get; set; } = "";
        /// <summary>
        /// Same value as FileName, offered under the name used by the other list rows.
        /// </summary>
        public string DisplayName => FileName;
    }

    /// <summary>
    /// Init-only row for the playlist builder view; Index, the text fields and Item are fixed once
    /// the object initializer finishes.
    /// </summary>
    public sealed class PlaylistBuilderRow
    {
        public int Index { get; init; }
        /// <summary>
        /// Declared non-null but starts as null, so every creator has to set it in the initializer.
        /// </summary>
        public PlaylistItem Item { get; init; } = null!;
        public string DurationText { get; init; } = "";
        public string OffsetText { get; init; } = "";
    }

    /// <summary>
    /// Kaydedilmiş oynatma listesi.
    /// </summary>
    public class SavedPlaylistDocument
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// Set from local time when the instance is built; when loaded from JSON, a stored
        /// CreatedAt value overwrites it.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public List<PlaylistItem> Items { get; set; } = new();
    }

    public sealed class SystemLogDay
    {
        /// <summary>
        /// Read-only after construction; the files list is kept as the same reference that was
        /// passed in.
        /// </summary>
        public DateTime Date { get; }
        public List<string> Files { get; }
        public SystemLogDay(DateTime date, List<string> files)
        {
            Date = date;
            Files = files;
        }
        public override string ToString()
        {
            // Uses a day.month.year label with invariant culture; the "today" and "yesterday"
            // suffixes need Date to equal the midnight value exactly, so a Date that has a time of
            // day gets only the bare label.
            var label = Date.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
            if (Date == DateTime.Today) return label + " (bugün)";
            if (Date == DateTime.Today.AddDays(-1)) return label + " (dün)";
            return label;
        }
    }
}
