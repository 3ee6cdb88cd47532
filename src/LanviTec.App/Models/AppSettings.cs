/*
 * Holds the application's configuration as a tree of plain mutable objects: a root class with one
 * sub-object per feature area, each created with built-in defaults so a newly constructed settings
 * object can be used without loading anything. System.Text.Json attributes control how some
 * properties map to JSON: one property is stored under a key different from its name, and a
 * computed display name is left out. Almost everything here is data. The only logic is in the news
 * ticker settings, which check a template id against a pattern and optionally against a file on
 * disk before building a prefixed source string from it.
 */
using System.Text.Json.Serialization;
using LanviTec.App.Core.Playout;

namespace LanviTec.App.Models;

/// <summary>
/// Each section property starts as a new instance holding its defaults. A section missing from a
/// JSON file therefore keeps those defaults when the object is deserialized with System.Text.Json,
/// but an explicit null in the file would replace it.
/// </summary>
public class AppSettings
{
    /// <summary>
    /// Tek aktif medya kök klasörü (geriye dönük uyumluluk).
    /// İlk liste öğesiyle eşleştirilir.
    /// </summary>
    public string? MediaRootFolder { get; set; }

    /// <summary>
    /// Medya kütüphanesi tarayıcısına kayıt edilmiş TÜM kök klasörler.
    /// Boş kalırsa yalnız <see cref="MediaRootFolder"/> tarayıcıya verilir.
    /// </summary>
    public List<string> MediaRootFolders { get; set; } = new();

    public ExternalSettings External { get; set; } = new();

    public NdiOutputSettings NdiOutput { get; set; } = new();

    public FullscreenSettings Fullscreen { get; set; } = new();

    public RtukRecordSettings RtukRecord { get; set; } = new();
    public StreamSettings Stream { get; set; } = new();

    public LogoSettings Logos { get; set; } = new();

    public LiveLogoSettings LiveLogo { get; set; } = new();

    public NewsTickerSettings NewsTicker { get; set; } = new();

    public AutoBannerOverlaySettings AutoBannerOverlay { get; set; } = new();

    public PromoOverlaySettings PromoOverlay { get; set; } = new();

    public RemoteScheduleSyncSettings RemoteScheduleSync { get; set; } = new();
    public UiCustomizationSettings UiCustomization { get; set; } = new();

    public UpdateSettings Updates { get; set; } = new();

    public PlayoutSafetySettings PlayoutSafety { get; set; } = new();

    /// <summary>Medya Kütüphanesi: zamanlanmış otomatik tarama.</summary>
    public MediaLibrarySettings MediaLibrary { get; set; } = new();

    public WebServerSettings WebServer { get; set; } = new();

    /// <summary>FFmpeg replay motoru: spiker kanalı normalize + otomatik mix düşmesi.</summary>
    public AudioLoudnessSettings Loudness { get; set; } = new();

    /// <summary>Çok açılı ingest + çok açılı arşiv kaydı.</summary>
    public MulticorderSettings Multicorder { get; set; } = new();

    public RedundancySettings Redundancy { get; set; } = new();

    /// <summary>EIA-608 (CEA) + Teletext sayfa 888 altyazısı.</summary>
    public SubtitleSettings Subtitles { get; set; } = new();

    /// <summary>Haber haritası: sembol gösterimi.</summary>
    public SmartSymbolSettings SmartSymbols { get; set; } = new();
    public SpeechSettings Speech { get; set; } = new();
}

/// <summary>
/// Captions and dubbing are independent switches, each with its own language string; captions
/// default to on and dubbing to off. Two separate port numbers are kept, with the consecutive
/// defaults 8790 and 8791.
/// </summary>
public class SpeechSettings
{
    public bool Captions { get; set; } = true;            // kapalı yazı (varsayılan açık)
    public string CaptionLanguage { get; set; } = "tr";
    public bool Dub { get; set; } = false;                 // dublaj (varsayılan kapalı)
    public string DubLanguage { get; set; } = "en";
    public string DubVoice { get; set; } = "kadin-1";
    public double DubDuckDb { get; set; } = -20;
    public int ServicePort { get; set; } = 8790;
    public int AudioPort { get; set; } = 8791;
}

/// <summary>
/// Mode is a plain string with the default "kapali", and this class does not restrict it to any set
/// of values. Both output formats have their own switch and both are on by default; TeletextPage
/// and NationalOption are plain integers with no range check here.
/// </summary>
public class SubtitleSettings
{
    public string Mode { get; set; } = "kapali";
    public bool AutoFind { get; set; } = true;
    public bool Cea608 { get; set; } = true;
    public bool Teletext { get; set; } = true;
    public int TeletextPage { get; set; } = 888;
    public int NationalOption { get; set; } = 3;
    public int FontSize { get; set; } = 46;
    public int BottomPercent { get; set; } = 8;
}
/// <summary>
/// Disabled by default with an empty Folder. StartSeconds and ReturnSeconds are separate timings
/// (10 and 5 by default), and Layer has a fixed literal default rather than one taken from
/// EngineLayers.
/// </summary>
public class SmartSymbolSettings
{
    public bool Enabled { get; set; } = false;
    public string Folder { get; set; } = "";
    public int StartSeconds { get; set; } = 10;
    public int ReturnSeconds { get; set; } = 5;
    public int Layer { get; set; } = 585;
    /// <summary>
    /// Only the four strings in the trailing comment are listed as values, but the property accepts
    /// any string.
    /// </summary>
    public string Position { get; set; } = "sol-ust"; // sol-ust | sol-alt | sag-ust | sag-alt
}

/// <summary>
/// Role defaults to "bagimsiz", one of the three strings in its trailing comment; nothing here
/// rejects other strings.
/// </summary>
public class RedundancySettings
{
    public string Role { get; set; } = "bagimsiz"; // ana | yedek | bagimsiz
    public string MainAddress { get; set; } = "";
    public int Port { get; set; } = 8770;
    public string PairingKey { get; set; } = "";
    public int TakeoverSeconds { get; set; } = 5;
    /// <summary>
    /// MaxDriftSeconds is a double so that sub-second tolerances such as the default 0.25 can be
    /// stored, while TakeoverSeconds holds whole numbers.
    /// </summary>
    public double MaxDriftSeconds { get; set; } = 0.25;
    public bool MirrorOverlays { get; set; } = true;
}

/// <summary>
/// The program, camera and NDI recordings are on by default, while RecordCleanProgram and
/// HalfFrameRate default to false. OutputFolder starts as null.
/// </summary>
public class MulticorderSettings
{
    public bool RecordProgram { get; set; } = true;
    public bool RecordCamera { get; set; } = true;
    public bool RecordNdi { get; set; } = true;
    public string? OutputFolder { get; set; }
    public bool RecordCleanProgram { get; set; }
    /// <summary>
    /// Codec is expected to hold one of the three strings in the trailing comment, but only by
    /// convention.
    /// </summary>
    public string Codec { get; set; } = "auto"; // auto | h264 | hevc
    public int BitrateKbps { get; set; } = 20000;
    public bool HalfFrameRate { get; set; }
}

public class AudioLoudnessSettings
{
    /// <summary>Kapalıyken hiçbir ses filtresi eklenmez — eski davranış birebir.</summary>
    public bool NormalizeEnabled { get; set; } = false;
    /// <summary>
    /// Level and threshold values are doubles and DuckReleaseMs is an integer; none of them is
    /// range-checked in this class.
    /// </summary>
    public double TargetLufs { get; set; } = -23;
    public double MaxTruePeak { get; set; } = -1;
    public bool LimiterEnabled { get; set; } = true;
    public double LimiterCeilingDb { get; set; } = -1;
    public double AnnouncerGainDb { get; set; } = 0;
    public string AnnouncerDevice { get; set; } = "";
    /// <summary>Spiker konuşurken (sidechain) program sesi otomatik kısılır.</summary>
    public bool DuckEnabled { get; set; } = true;
    public double DuckDepthDb { get; set; } = -15;
    public double DuckThresholdDb { get; set; } = -45;
    public int DuckReleaseMs { get; set; } = 600;
}

public class WebServerSettings
{
    public bool Enabled { get; set; } = true;
    public int Port { get; set; } = 8750;
    public bool OnlyThisComputer { get; set; } = false;
}

/// <summary>Medya Kütüphanesi: zamanlanmış otomatik tarama.</summary>
public class MediaLibrarySettings
{
    public bool AutoScanEnabled { get; set; } = true;
    /// <summary>
    /// AutoScanTime is a clock-style string such as the default "03:30", not a TimeSpan, and
    /// nothing in this class parses or validates it.
    /// </summary>
    public string AutoScanTime { get; set; } = "03:30";
    /// <summary>
    /// Has no value on a new settings object.
    /// </summary>
    public DateTime? LastAutoScanLocal { get; set; }
    public string LastAutoScanSummary { get; set; } = "";
}

public class PlayoutSafetySettings
{
    /// <summary>
    /// The timing fields are integers, and the skip, watchdog, health-monitor and live-failover
    /// switches all default to on.
    /// </summary>
    public string FillerPath { get; set; } = "";
    public bool AutoSkipFailedItems { get; set; } = true;
    public int NetworkFaultAutoRecoverSeconds { get; set; } = 60;
    public int NetworkFaultConfirmChecks { get; set; } = 3;

    /// <summary>
    /// The JSON key comes from the attribute, not from the property name, so a settings file must
    /// use that key; renaming the property in code does not change the file format.
    /// </summary>
    [JsonPropertyName("CasparWatchdogEnabled")]
    public bool EngineWatchdogEnabled { get; set; } = true;
    public bool HealthMonitorEnabled { get; set; } = true;
    public bool RecoveryResumeFromLastFrame { get; set; } = true;
    public int BlackAlarmSeconds { get; set; } = 5;
    public int FreezeAlarmSeconds { get; set; } = 15;
    public int SilenceAlarmSeconds { get; set; } = 10;
    public bool LiveFailoverEnabled { get; set; } = true;
    public int LiveFailoverSeconds { get; set; } = 5;
    public int LiveReturnSeconds { get; set; } = 3;
    public bool LiveFailoverAutoReturn { get; set; } = true;
}

public class ExternalSettings
{
    public int DecklinkDevice { get; set; } = 1;

    public string Keyer { get; set; } = "default";

    public bool LowLatency { get; set; } = false;

    public bool EmbeddedAudio { get; set; } = true;

    public bool Vanc { get; set; } = false;

    /// <summary>
    /// Format and ChannelVideoMode are both free strings: Format defaults to "1080i5000" while
    /// ChannelVideoMode is nullable and starts as null. ExtraPorts starts empty.
    /// </summary>
    public string Format { get; set; } = "1080i5000";
    public List<ExternalExtraPort> ExtraPorts { get; set; } = new();
    public string? ChannelVideoMode { get; set; }
}

/// <summary>
/// Each extra port pairs a device number, 0 unless set, with a source string that defaults to
/// "program".
/// </summary>
public class ExternalExtraPort
{
    public int Device { get; set; }
    public string Source { get; set; } = "program";
}

public class NdiOutputSettings
{
    public string Name { get; set; } = "selvabexTV Onair";

    public bool AllowFields { get; set; } = true;

    public bool VirtualCameraEnabled { get; set; } = false;
}

public class FullscreenSettings
{
    public int MonitorIndex { get; set; } = 1;
}

/// <summary>
/// Segment length, retention and minimum free space are integers with the defaults 60, 365 and 50.
/// No logic in this class links RetentionDays to RetentionEnabled.
/// </summary>
public class RtukRecordSettings
{
    public string Codec { get; set; } = "auto";
    public string Resolution { get; set; } = "1920x1080";

    public int BitrateKbps { get; set; } = 4000;

    public int SegmentMinutes { get; set; } = 60;

    public string FileNamePrefix { get; set; } = "RtukKaydi";

    public int RetentionDays { get; set; } = 365;

    public bool RetentionEnabled { get; set; } = true;

    public bool DateSubfolders { get; set; } = true;

    public int MinFreeGb { get; set; } = 50;
    // replaysistemi ile aynı codec taksonomisi; eski true/false değerleri
    // açılışta "auto"/"mjpeg" olarak taşınır (AppState.NormalizeAllCodecSettings).
    public bool CodecAutoMigrated { get; set; }
    /// <summary>
    /// Starts as null, and AlwaysOn starts as false.
    /// </summary>
    public string? OutputFolder { get; set; }

    public bool AlwaysOn { get; set; }
}

/// <summary>
/// Every field except Enabled and BitrateKbps is nullable, so a target read from JSON may lack a
/// name, URL, key, codec or resolution. BitrateKbps is 0 unless set.
/// </summary>
public class StreamTarget
{
    public string? Name { get; set; } = "";
    public string? Url { get; set; }
    public string? StreamKey { get; set; }
    public bool Enabled { get; set; } = true;
    public string? Codec { get; set; }
    public string? Resolution { get; set; }
    public int BitrateKbps { get; set; }

    [JsonIgnore]
    public string DisplayName =>
        !string.IsNullOrWhiteSpace(Name) ? Name! : Url ?? "";
}

/// <summary>
/// The main target is described by RtmpUrl and StreamKey directly on this class. Further targets
/// sit in ExtraTargets, each with its own optional codec, resolution and bitrate.
/// </summary>
public class StreamSettings
{
    // replaysistemi ile aynı codec taksonomisi; eski true/false değerleri
    // açılışta "auto"/"mjpeg" olarak taşınır (AppState.NormalizeAllCodecSettings).
    public bool CodecAutoMigrated { get; set; }
    public string Codec { get; set; } = "auto";
    public string Resolution { get; set; } = "1920x1080";
    public int BitrateKbps { get; set; } = 2000;
    public string? RtmpUrl { get; set; }
    public string? StreamKey { get; set; }
    public string? CheckUrl { get; set; }
    public List<StreamTarget> ExtraTargets { get; set; } = new();
    /// <summary>
    /// The watchdog defaults to on, with a 10-second restart delay and a 30-second check interval.
    /// </summary>
    public bool WatchdogEnabled { get; set; } = true;
    public int RestartDelaySeconds { get; set; } = 10;
    public int CheckIntervalSeconds { get; set; } = 30;
}

/// <summary>
/// Both logo paths start as null. Layer takes its default from EngineLayers.Logo, so a change to
/// that constant changes this default.
/// </summary>
public class LogoSettings
{
    public string? NormalLogoPath { get; set; }

    public string? ReklamLogoPath { get; set; }

    public int Layer { get; set; } = EngineLayers.Logo;

    public int FadeFrames { get; set; } = 10;
}

public class LiveLogoSettings
{
    public string? LogoPath { get; set; }
}

/// <summary>
/// Apart from the two constants, the only stored value is KjTemplateId. The two methods work it out
/// again on every call and cache nothing.
/// </summary>
public class NewsTickerSettings
{
    /// <summary>Uygulamayla gelen tek hazır bant; kütüphanede seçilmemişse kullanılır.</summary>
    public const string SelvabexTemplateId = "ikrahaberbandi";

    /// <summary>Bant kaynağı dosya yolu yerine bu önek ve kimlikle adreslenir.</summary>
    public const string TemplateSourcePrefix = "selvabex-kj:";

    /// <summary>KJ kütüphanesindeki hazır bant kimliği; boşsa varsayılan.</summary>
    public string? KjTemplateId { get; set; }

    /// <summary>Doğrulanmış kimlik; geçersiz, boş veya motorun şablon klasöründe
    /// fiziksel dosyası bulunmuyorsa varsayılan bantla kalınır.</summary>
    public string EffectiveTemplateId(string? engineTemplateDirectory = null)
    {
        // Null, empty and whitespace-only ids all become an empty string here and fall back to the
        // built-in id.
        var candidate = (KjTemplateId ?? "").Trim();
        // Only lowercase ASCII letters and digits, 6 to 64 characters long, pass. "abc123" passes,
        // while "Abc123" (uppercase), "abc" (too short) and "../abc123" (other characters) all
        // fall back to the built-in id. Trimming first also removes any trailing newline that "$"
        // would otherwise allow.
        if (candidate.Length == 0 || !System.Text.RegularExpressions.Regex.IsMatch(candidate, "^[a-z0-9]{6,64}$"))
            return SelvabexTemplateId;
        // The file is checked on disk only when a template directory is given, and never for the
        // built-in template. For example, id "abc123" is accepted only if selvabex-kj/abc123.html
        // exists under that directory.
        if (!string.IsNullOrWhiteSpace(engineTemplateDirectory)
            && candidate != SelvabexTemplateId
            && !System.IO.File.Exists(System.IO.Path.Combine(engineTemplateDirectory, "selvabex-kj", candidate + ".html")))
            return SelvabexTemplateId;
        // Reached when the id passes the pattern and either no directory was given, the id is the
        // built-in one, or the file exists.
        return candidate;
    }

    /// <summary>
    /// Produces a source such as "selvabex-kj:ikrahaberbandi" instead of a file path.
    /// </summary>
    public string ResolveSource(string engineTemplateDirectory)
        => TemplateSourcePrefix + EffectiveTemplateId(engineTemplateDirectory);
}

/// <summary>
/// Disabled by default, with an empty BannerFolder and no categories enabled. The timings default
/// to 90, 420 and 60 seconds, and Layer comes from EngineLayers.AutoBanner.
/// </summary>
public class AutoBannerOverlaySettings
{
    public bool Enabled { get; set; } = false;

    public string BannerFolder { get; set; } = "";

    public List<string> EnabledCategories { get; set; } = new();

    public int FirstDelaySeconds { get; set; } = 90;

    public int IntervalSeconds { get; set; } = 420;

    public int MinRemainingSeconds { get; set; } = 60;

    public int Layer { get; set; } = EngineLayers.AutoBanner;

    public bool RandomPlay { get; set; } = true;

    public bool PreventSameAdBackToBack { get; set; } = true;
}

public class PromoOverlaySettings
{
    /// <summary>
    /// These two constants are the named template ids. KjTemplateId below starts at
    /// DefaultKjTemplateId; unlike the news ticker's id, it is non-nullable and not validated in
    /// this class.
    /// </summary>
    public const string LegacyHtmlTemplateId = "html";
    public const string DefaultKjTemplateId = "ikrapromo";

    public bool Enabled { get; set; } = false;
    public int BaseMovLayer { get; set; } = EngineLayers.PromoMov;

    public int HtmlLayer { get; set; } = EngineLayers.PromoHtml;

    public List<string> EnabledOnAirCategories { get; set; } = new();

    public List<string> InVideoPromoCategories { get; set; } = new();

    public int RepeatPromoAfterStartSeconds { get; set; } = 30;

    public int RepeatPromoBeforeEndSeconds { get; set; } = 30;

    public int UpNextBeforeEndSeconds { get; set; } = 20;

    public int InVideoPromoFirstDelaySeconds { get; set; } = 180;

    public int InVideoPromoIntervalSeconds { get; set; } = 600;

    public int MinRemainingSecondsForInVideoPromo { get; set; } = 90;

    public int LookAheadHours { get; set; } = 24;

    public int CacheDeleteAfterDays { get; set; } = 7;

    public bool PreventSamePromoSameDay { get; set; } = true;

    /// <summary>
    /// A clock-style string like the default "03:00"; this class does not parse it.
    /// </summary>
    public string InVideoPromoUntilTime { get; set; } = "03:00";
    public bool UseDynamicPromoTimeLabel { get; set; } = true;

    public string BaseMovPath { get; set; } = "";

    public string HtmlTemplatePath { get; set; } = "";

    public string KjTemplateId { get; set; } = DefaultKjTemplateId;
}
