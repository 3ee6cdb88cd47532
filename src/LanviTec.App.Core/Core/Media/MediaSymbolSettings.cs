/*
 * Holds the symbols assigned to a media file (an age value, warning keys, a screen corner, a
 * timing choice and a duration) and turns them into a display plan or summary text. Clean builds a
 * normalized copy. Decide, SummaryParts and Summary work on that cleaned copy, while Symbols reads
 * the fields as they are. In Decide, symbols produced for the item itself take precedence over the
 * media settings.
 */
using System.Text.Json.Serialization;
using LanviTec.App.Core.Playout;

namespace LanviTec.App.Core.Media;

/// <summary>
/// Medyaya atanabilen sabit semboller ve görünüm ayarları. Otomatik uyarılardan ayrıdır.
/// </summary>
public sealed class MediaSymbolSettings
{
    /// <summary>
    /// Accepted When values. Clean maps anything other than the start-and-return value to
    /// WhenStart, and WhenName gives each one its label.
    /// </summary>
    public const string WhenStart = "bas";
    public const string WhenStartAndReturn = "bas-donus";
    public const string DefaultPosition = "sag-ust";
    public const int DefaultSeconds = 10;
    public const int MinSeconds = 1;
    /// <summary>
    /// Clean turns zero or a negative number into DefaultSeconds (10) rather than MinSeconds. Other
    /// values are clamped, so 900 becomes 600.
    /// </summary>
    public const int MaxSeconds = 600;

    /// <summary>
    /// Accepted corner keys. Clean replaces any other Position with DefaultPosition, but Decide
    /// uses "sol-ust" for an unknown global position.
    /// </summary>
    public static readonly string[] Positions = ["sol-ust", "sag-ust", "sol-alt", "sag-alt"];

    /// <summary>false = semboller gösterilmez (<see cref="Symbols"/> boş döner).</summary>
    public bool Show { get; set; }

    public string Age { get; set; } = "";
    public List<string> Warnings { get; set; } = new();
    public string Position { get; set; } = DefaultPosition;
    public string When { get; set; } = WhenStart;
    public int Seconds { get; set; } = DefaultSeconds;

    [JsonIgnore]
    public bool IsEmpty => !Show && string.IsNullOrWhiteSpace(Age) && (Warnings is null || Warnings.Count == 0);

    public MediaSymbolSettings Clean()
    {
        var age = (Age ?? "").Trim().ToLowerInvariant();
        var position = (Position ?? "").Trim().ToLowerInvariant();
        var when = (When ?? "").Trim().ToLowerInvariant();
        // The set merges case and whitespace variants, so ["Siddet", "siddet "] becomes one entry.
        // The output order then follows WarningOrder, not the input order, and unknown keys are
        // dropped.
        var selected = new HashSet<string>((Warnings ?? new List<string>()).Select(x => (x ?? "").Trim().ToLowerInvariant()));
        return new MediaSymbolSettings
        {
            Show = Show,
            Age = SmartSymbols.AgeOrder.Contains(age) ? age : "",
            Warnings = SmartSymbols.WarningOrder.Where(selected.Contains).ToList(),
            Position = Positions.Contains(position) ? position : DefaultPosition,
            When = when == WhenStartAndReturn ? WhenStartAndReturn : WhenStart,
            Seconds = Seconds <= 0 ? DefaultSeconds : Math.Clamp(Seconds, MinSeconds, MaxSeconds)
        };
    }

    /// <summary>Gösterim kapalıysa (Show=false) boş liste, açıksa yaş ve uyarılardan
    /// üretilen sembolleri döndürür.</summary>
    public List<string> Symbols()
        => Show ? SmartSymbols.Symbols(Age, Warnings) : new List<string>();

    /// <summary>Öğenin otomatik sembolleri önceliklidir; yoksa medyaya atanmış sembollerden
    /// bir gösterim planı çıkarır. Gösterilecek bir şey yoksa null döner.</summary>
    public static Plan? Decide(string? itemAge, IEnumerable<string>? itemWarnings,
        MediaSymbolSettings? media, bool globalEnabled, string? globalPosition,
        int globalStartSeconds, int globalReturnSeconds, bool fromStart)
    {
        // Öğenin otomatik sembolleri önceliklidir.
        var auto = SmartSymbols.Symbols(itemAge, itemWarnings);
        // When the item has its own symbols, the media settings are never consulted. Only the
        // global switch, position and durations apply.
        if (auto.Count > 0)
        {
            if (!globalEnabled) return null;
            var pos = Positions.Contains(globalPosition ?? "") ? globalPosition! : "sol-ust";
            // fromStart chooses between the start and return durations. A global value of 0 is
            // clamped up to 1 second.
            var seconds = fromStart ? globalStartSeconds : globalReturnSeconds;
            return new Plan(auto, pos, Math.Clamp(seconds, MinSeconds, MaxSeconds));
        }

        // At program start the media's own position and seconds are used. On return a plan exists
        // only for the start-and-return choice, and it uses the global return duration, not the
        // media's Seconds.
        if (media is null) return null;
        var s = media.Clean();
        var symbols = s.Symbols();
        if (symbols.Count == 0) return null;
        if (fromStart) return new Plan(symbols, s.Position, s.Seconds);
        if (s.When != WhenStartAndReturn) return null;
        return new Plan(symbols, s.Position, Math.Clamp(globalReturnSeconds, MinSeconds, MaxSeconds));
    }

    public static string DisplayName(string symbol) => symbol switch
    {
        "genel" => "Genel izleyici",
        "7" => "7 yaş ve üzeri",
        "13" => "13 yaş ve üzeri",
        "18" => "18 yaş ve üzeri",
        "siddet" => "Şiddet / korku",
        "cinsellik" => "Cinsellik",
        "olumsuz" => "Olumsuz örnek oluşturabilecek davranışlar",
        _ => symbol
    };

    /// <summary>
    /// Unknown keys fall through to "Sağ üst", which matches DefaultPosition.
    /// </summary>
    public static string PositionName(string position) => position switch
    {
        "sol-ust" => "Sol üst",
        "sol-alt" => "Sol alt",
        "sag-alt" => "Sağ alt",
        _ => "Sağ üst"
    };

    public static string WhenName(string when)
        => when == WhenStartAndReturn ? "Program başında ve aradan dönüşte" : "Program başında";

    /// <summary>Arayüzde tekrar seçim açmadan neyin gösterileceğini açıklar.</summary>
    public List<string> SummaryParts()
    {
        // Cleaning first keeps the text in line with what Decide would show. Unknown symbols keep
        // their raw text through DisplayName.
        var s = Clean();
        var symbols = s.Symbols();
        if (symbols.Count == 0) return new List<string> { "Gösterilmiyor" };
        var parts = symbols.Select(DisplayName).ToList();
        parts.Add(PositionName(s.Position));
        parts.Add(WhenName(s.When));
        parts.Add(s.Seconds + " sn");
        return parts;
    }

    public string Summary() => string.Join(" • ", SummaryParts());

    public sealed record Plan(List<string> Symbols, string Position, int Seconds);
}
