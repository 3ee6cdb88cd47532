/*
 * Constants, shared brushes, validation regexes, layer ranges and small private state classes used
 * across the other parts of the MainWindow partial class. Every brush is frozen and every regex is
 * compiled once at type load, so the UI can reuse them without new allocations. Two instance
 * fields, a generation counter and the stream flag, together let IsExtraStreamStale tell whether
 * extra-stream work begun earlier is out of date. The nested classes only carry data, except
 * RedundancyPeer, whose Send increments a pending counter for each message it queues for a single
 * reader.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Media;
using LanviTec.App.Models;

namespace LanviTec.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Extra-stream work records this counter when it starts; once the value has moved on, or
    /// _streamEnabled is false, IsExtraStreamStale reports that work as stale.
    /// </summary>
    private int _extraStreamGeneration;
    private bool _streamEnabled;

    // KJ sekme renkleri.
    private static readonly SolidColorBrush KjTabActiveForeground = CreateFrozenKjBrush(0xD8, 0x95, 0x49);
    private static readonly SolidColorBrush KjTabForeground = CreateFrozenKjBrush(0x8C, 0x8C, 0x8C);
    private static readonly SolidColorBrush KjTabActiveBackground = CreateFrozenKjBrush(0x1E, 0x1E, 0x1E);
    private static readonly SolidColorBrush KjTabBackground = CreateFrozenKjBrush(0x16, 0x16, 0x16);
    private static readonly SolidColorBrush KjTabActiveBorder = CreateFrozenKjBrush(0x38, 0x38, 0x38);
    private static readonly SolidColorBrush KjTabBorder = CreateFrozenKjBrush(0x26, 0x26, 0x26);
    /// <summary>
    /// Ordinal comparison, so a KJ type matches only in this exact lowercase form.
    /// </summary>
    private static readonly HashSet<string> FixedKjTypes = new(StringComparer.Ordinal) { "live_logo", "news_ticker", "normal_logo", "ad_logo" };
    /// <summary>
    /// Anchored, and allows lowercase letters and digits only, 8 to 32 of them: "ab12cd34" matches,
    /// while "AB12CD34" or a 7-character id does not.
    /// </summary>
    internal static readonly Regex TemplateIdPattern = new("^[a-z0-9]{8,32}$", RegexOptions.Compiled);
    private static readonly TimeSpan MediaAutoScanCatchUpWindow = TimeSpan.FromHours(6);
    /// <summary>
    /// Matching ignores case, so ".MP4" matches too; entries include the leading dot, so compare
    /// them with extension strings that have the dot as well.
    /// </summary>
    internal static readonly HashSet<string> SupportedVideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mov", ".mxf", ".avi", ".mkv", ".ts", ".mpg", ".mpeg"
    };

    /// <summary>
    /// Singleline lets the lazy .*? cross line breaks, so the match takes the first two adjacent
    /// &lt;time&gt; values after the first &lt;foreground&gt;;
    /// "&lt;foreground&gt;\n&lt;time&gt;0&lt;/time&gt; &lt;time&gt;12.5&lt;/time&gt;" captures "0"
    /// and "12.5". Only digits and dots are captured, so a minus sign or exponent fails the match.
    /// </summary>
    private static readonly Regex LayerTimeRegex = new(
        @"<foreground>.*?<time>([0-9.]+)</time>\s*<time>([0-9.]+)</time>",
        RegexOptions.Compiled | RegexOptions.Singleline);

    // Sık çağrılan kültür — her allocate etmemek için sabit. tr-TR.
    private static readonly CultureInfo TrCulture = CultureInfo.GetCultureInfo("tr-TR");

    // Vumetre ileri-geri sıralarında allocate etmemek için frozen brush sabitleri.
    private static readonly Brush LoudnessGray = Frozen("#8A8F94");
    private static readonly Brush LoudnessGreen = Frozen("#04BF6A");
    private static readonly Brush LoudnessOrange = Frozen("#D89549");
    private static readonly Brush LoudnessRed = Frozen("#E04848");

    /// <summary>
    /// Uses the same pattern and options as LayerTimeRegex, so it matches the same text.
    /// </summary>
    private static readonly Regex ForegroundTimeRegex = new(
        @"<foreground>.*?<time>([0-9.]+)</time>\s*<time>([0-9.]+)</time>",
        RegexOptions.Compiled | RegexOptions.Singleline);

    // Şablonun FPS'i (`<framerate>num</framerate><framerate>den</framerate>`).
    private static readonly Regex FramerateRegex = new(
        @"<framerate>(\d+)</framerate>\s*<framerate>(\d+)</framerate>",
        RegexOptions.Compiled);

    private static readonly TimeSpan GecmisSaatPayi = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Anchored; a token must be 1 to 16 ASCII letters or digits, with no separators or spaces.
    /// </summary>
    private static readonly Regex DecklinkFormatTokenRegex = new("^[A-Za-z0-9]{1,16}$", RegexOptions.Compiled);

    /// <summary>
    /// Case-insensitive property binding, so "Title" and "title" in remote JSON map to the same
    /// property.
    /// </summary>
    private static readonly JsonSerializerOptions RemoteItemJson = new() { PropertyNameCaseInsensitive = true };
    private static readonly Regex RemoteTemplateIdRegex = new("^[a-z0-9]{8,32}$", RegexOptions.Compiled);

    /// <summary>
    /// Together with UpdateCheckInterval: the first check comes one minute in, and later checks
    /// come six hours apart.
    /// </summary>
    private static readonly TimeSpan FirstUpdateCheckDelay = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromHours(6);

    // YouTube ön-ısıtma katmanları (200-299).
    private static readonly int[] YouTubeWarmLayers = Enumerable.Range(YouTubeWarmLayer, 100).ToArray();
    /// <summary>
    /// Enumerable.Range(start, count) gives 100 consecutive layers: 100–199 for web items and
    /// 300–399 for web edits, next to the YouTube warm range.
    /// </summary>
    private static readonly int[] WebItemLayers = Enumerable.Range(100, 100).ToArray();
    private static readonly int[] WebEditLayers = Enumerable.Range(300, 100).ToArray();

    /// <summary>
    /// Panel ids are compared as exact strings; "web" appears in the retired list and also in
    /// SourcePanelIds.
    /// </summary>
    private static readonly string[] RequiredPanelIds = ["program", "kontrol", "timeline", "medya", "kamera", "ndi", "playlistler", "yayin-listesi", "liste-yap", "kj", "sistem"];
    private static readonly string[] RetiredPanelIds = ["web"];

    // Kaynak panelleri (medya|kamera|ndi|playlistler|web).
    private static readonly HashSet<string> SourcePanelIds = new(StringComparer.Ordinal) { "medya", "kamera", "ndi", "playlistler", "web" };

    // Loglar sekmesi rozet renkleri (frozen brushlar).
    private static readonly SolidColorBrush LogInfoBrush = Frozen(200, 200, 200);
    private static readonly SolidColorBrush LogWarnBrush = Frozen(224, 160, 80);
    private static readonly SolidColorBrush LogErrorBrush = Frozen(255, 107, 107);

    // As-Run olay renkleri.
    private static readonly SolidColorBrush AsRunStartedBrush = Frozen(0x2E, 0x7D, 0x32);
    private static readonly SolidColorBrush AsRunSkippedBrush = Frozen(0xB7, 0x1C, 0x1C);
    private static readonly SolidColorBrush AsRunFillerBrush = Frozen(0xC7, 0x77, 0x00);
    private static readonly SolidColorBrush AsRunRecoveredBrush = Frozen(0x15, 0x65, 0xC0);
    private static readonly SolidColorBrush AsRunFaultBrush = Frozen(0x8E, 0x00, 0x00);
    private static readonly SolidColorBrush AsRunOtherBrush = Frozen(0x55, 0x55, 0x55);
    private static readonly SolidColorBrush AsRunEndedBrush = Frozen(0x2A, 0x4A, 0x2C);
    private static readonly SolidColorBrush AsRunGraphicBrush = Frozen(0x5B, 0x3F, 0x8C);
    private static readonly SolidColorBrush AsRunAdBrush = Frozen(0x8C, 0x5A, 0x1E);

    // ── REC·yayın durum rozeti ─────
    private static readonly Brush PillRed = Freeze(new SolidColorBrush(Color.FromRgb(0xB2, 0x1D, 0x1D)));

    private static readonly Brush PillYellow = Freeze(new SolidColorBrush(Color.FromRgb(0xD6, 0x9E, 0x00)));

    private static readonly Brush BadgeIdle = Freeze(new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33)));

    /// <summary>
    /// Static, so every MainWindow instance shares it; video ids are compared ignoring case.
    /// </summary>
    private static readonly Dictionary<string, int> YouTubeWarm = new(StringComparer.OrdinalIgnoreCase); // videoId → son tetikleme tick

    /// <summary>
    /// Invariant culture keeps "." as the decimal separator even where tr-TR formatting would give
    /// ","; a converted value of 0.5 is written as "0.500".
    /// </summary>
    private string FormatEngineColorValue(int value)
    {
        return PercentToEngineColorValue(value).ToString("0.000", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns true either when a newer generation has started since the caller took its value or
    /// when streaming is off, so a loop exits on restart and on disable alike.
    /// </summary>
    private bool IsExtraStreamStale(int generation)
    {
        return generation != _extraStreamGeneration || !_streamEnabled;
    }

    /// <summary>
    /// Calls the main embed method with false as its only argument, giving a parameterless form;
    /// the two methods below do the same for their screens.
    /// </summary>
    private bool TryEmbedNdiPreviewScreenQuiet()
    {
        return TryEmbedNdiPreviewScreen(false);
    }

    private bool TryEmbedDecklinkPreviewScreenQuiet()
    {
        return TryEmbedDecklinkPreviewScreen(false);
    }

    private bool TryEmbedMediaSettingsPreviewScreenQuiet()
    {
        return TryEmbedMediaSettingsPreviewScreen(false);
    }

    // Geçişin toplam süresi: gecikme + (geçiş türü varsa) süre.
    internal static double GetTransitionTotalSeconds(JsonNode? transition)
    {
        // A missing transition counts as zero seconds.
        if (transition == null)
            return 0;

        double delay = GetDouble(transition, "gecikme", 0);
        string type = GetString(transition, "tur");
        // Duration is added only for a real type. gecikme 0.5 with sure 1.0 gives 1.5, but with
        // tur "yok" or empty it gives 0.5.
        return delay + (type == "" || type == "yok" ? 0 : GetDouble(transition, "sure", 0));
    }

    /// <summary>
    /// Links a KJ to its playlist item; the two flags are mutable public fields that callers change
    /// as timing progresses.
    /// </summary>
    private sealed class TimedKj
    {
        public bool Girdi;
        public bool Bitti;
        public required MediaKjItem Kj { get; init; }
        public required PlaylistItem Item { get; init; }
    }

    /// <summary>
    /// Per-stream monitoring state. NextRetryUtc starts at MinValue, so the first retry is due at
    /// once, and BackoffSeconds starts at 5.
    /// </summary>
    private sealed class ExtraStreamState
    {
        public int Port;
        public long? LastFrame;
        public int Stalls;
        public bool Faulted;
        public StreamTarget Target = new();
        public DateTime NextRetryUtc = DateTime.MinValue;
        public int BackoffSeconds = 5;
    }

    /// <summary>
    /// Every property except Temiz is required at construction; Temiz defaults to false.
    /// </summary>
    private sealed class AcikPlanKaydi
    {
        public required string Katman { get; init; }
        public required string Yol { get; init; }
        public required DateTime Son { get; init; }
        public required DateTime Baslangic { get; init; }
        public required string Ad { get; init; }
        public bool Temiz { get; init; }
    }

    /// <summary>
    /// Filter starts as FrostedGlassFilterFor(18) to match BlurPx of 18; when changing one, keep
    /// the other consistent.
    /// </summary>
    private sealed class FrostedGlassSession
    {
        public int Channel { get; set; }
        public int TemplateLayer { get; set; }
        public int KeyLayer { get; set; }
        public PlaylistItem? ProgramItem { get; set; }
        public bool BlurActive { get; set; }
        public bool Paused { get; set; }
        public bool Starting { get; set; }
        public bool Gpu { get; set; }
        public string TemplateId { get; set; } = "";
        public string Filter { get; set; } = FrostedGlassFilterFor(18);
        public double BlurPx { get; set; } = 18;
    }

    /// <summary>
    /// TargetItem defaults to a new PlaylistItem, so it is not null unless null is assigned to it.
    /// </summary>
    private class PromoCandidate
    {
        public DateTime TargetStartTime { get; set; }
        public string PromoType { get; set; } = "";
        public PlaylistItem TargetItem { get; set; } = new();
        public string Label { get; set; } = "";
        public string Key { get; set; } = "";
    }

    private sealed class MissingPlaylistMediaInfo
    {
        public PlaylistItem? Item { get; set; }
        public string DisplayName { get; set; } = "";
        public string MissingPath { get; set; } = "";
    }

    /// <summary>
    /// Signature defaults to an empty string, while Problem defaults to null.
    /// </summary>
    private sealed class DeepProbeResult
    {
        public string? Problem { get; init; }
        public string Signature { get; init; } = "";
    }

    private sealed class PlayoutPosition
    {
        public int ItemId { get; set; }
        public double ElapsedSeconds { get; set; }
        public DateTime At { get; set; }
    }

    /// <summary>
    /// A connected redundancy peer. Outgoing messages pass through Queue, and Pending counts them.
    /// </summary>
    private sealed class RedundancyPeer
    {
        public int Pending;
        public required TcpClient Client { get; init; }
        public required string Name { get; init; }
        public required string Ip { get; init; }

        public void Send(string message)
        {
            // On an unbounded channel TryWrite fails only after the writer completes, so Pending
            // goes up only for messages that were actually queued; Interlocked keeps the increment
            // atomic with respect to other threads.
            if (Queue.Writer.TryWrite(message))
                Interlocked.Increment(ref Pending);
        }

        /// <summary>
        /// SingleReader = true tells the channel that only one consumer will read, so no more than
        /// one reader loop should drain it.
        /// </summary>
        public Channel<string> Queue { get; } = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
        /// <summary>
        /// Starts as true for each new peer.
        /// </summary>
        public bool NeedList = true;
    }

    /// <summary>
    /// Snapshot of playback and output toggles; SavedAt defaults to local time when the object is
    /// built.
    /// </summary>
    private class PlayoutSessionState
    {
        public int? CurrentPlayingItemId { get; set; }
        public double CurrentElapsedSeconds { get; set; }
        public bool WasPlaying { get; set; }
        public bool WasPaused { get; set; }
        public bool ExternalEnabled { get; set; }
        public bool NdiOutputEnabled { get; set; }
        public bool OmtOutputEnabled { get; set; }
        public bool VirtualCameraEnabled { get; set; }
        public bool FullscreenEnabled { get; set; }
        public bool RtukRecordEnabled { get; set; }
        public bool StreamEnabled { get; set; }
        public bool TerminalVisible { get; set; }
        public bool DetachedProgramScreenEnabled { get; set; }
        public List<PlaylistItem> PlaylistItems { get; set; } = new();
        public DateTime SavedAt { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// CardsById uses ordinal keys, while CardSources ignores case.
    /// </summary>
    private sealed class RemoteSanitizeContext
    {
        public List<string> MediaRoots { get; } = new();
        public Dictionary<string, KjItem> CardsById { get; } = new(StringComparer.Ordinal);
        public HashSet<string> CardSources { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// OriginalUrl keeps the item's URL from before the edit, paired with the layer the copy uses.
    /// </summary>
    private sealed class WebEditCopy
    {
        public required PlaylistItem Item { get; init; }
        public required int Layer { get; init; }
        public required string OriginalUrl { get; init; }
    }
}
