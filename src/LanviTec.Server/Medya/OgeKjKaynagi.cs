/*
 * Reads the graphic cards kept as a JSON array in kj/kj_settings.json under the data folder and
 * turns them into player KJ items. Kartlar loads the array and falls back to a backup copy when
 * needed. KarttanOgeKj maps one card field by field, using the Metin, Sayi, Tam and Mantik readers
 * for defaults. SablondanOgeKj builds an item from a saved template: it checks the id, requires
 * the template's published HTML, picks a free layer and trims the template data.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using LanviTec.App.Core.IO;
using LanviTec.App.Models;
using LanviTec.Server.Altyapi;

namespace LanviTec.Server.Medya;

/// <summary>
/// KJ Studio'da yönetilen grafik kartlarını okur ve oynayıcının KJ ögelerine
/// çevirir. Kartlar kj_settings.json dosyasında tutulur.
/// </summary>
public sealed class OgeKjKaynagi
{
    /// <summary>Şablondan üretilen ögelerin kaynak kimliği önekidir.</summary>
    public const string SablonOneki = "custom:sablon-";

    /// <summary>
    /// Supplies DataKlasoru for the card file and KjCikisKlasoru for published template HTML.
    /// </summary>
    private readonly SunucuAyarlari _ayar;

    public OgeKjKaynagi(SunucuAyarlari ayar)
    {
        _ayar = ayar;
    }

    private string KartDosyasi => Path.Combine(_ayar.DataKlasoru, "kj", "kj_settings.json");

    /// <summary>Sürekli çalışan sabit grafik türleri.</summary>
    private static readonly HashSet<string> SabitTurler = new(StringComparer.OrdinalIgnoreCase)
    {
        "live_logo", "news_ticker", "normal_logo", "ad_logo"
    };

    /// <summary>
    /// Null is treated as empty and surrounding spaces are trimmed before a case-insensitive match,
    /// so " News_Ticker " counts as a fixed type.
    /// </summary>
    public static bool SabitTur(string tur) => SabitTurler.Contains((tur ?? "").Trim());

    public List<JsonObject> Kartlar()
    {
        // Any exception while reading or parsing yields an empty list, so callers see no cards
        // rather than an error.
        try
        {
            // Dosya geçerli bir JSON dizisi değilse yedeğinden okunur.
            string? ham = AtomicFile.ReadAllTextWithBackup(KartDosyasi, metin =>
            {
                // Text passes this check only if it parses to a JSON array; a parse exception
                // counts as invalid.
                try { return System.Text.Json.Nodes.JsonNode.Parse(metin) is JsonArray; }
                catch { return false; }
            });
            if (ham == null) return new List<JsonObject>();
            // The text is parsed again here, and anything that is not an array becomes an empty
            // one.
            if (JsonNode.Parse(ham) is not JsonArray dizi) dizi = new JsonArray();
            // Non-object entries are dropped, as are cards whose Id is missing, not a string, or
            // blank.
            return dizi.OfType<JsonObject>().Where(k => !string.IsNullOrWhiteSpace(Metin(k, "Id"))).ToList();
        }
        catch { return new List<JsonObject>(); }
    }

    /// <summary>Bir KJ kartını oynayıcının MediaKjItem modeline çevirir.</summary>
    public static MediaKjItem KarttanOgeKj(JsonObject k, bool acik)
    {
        // Alpha is read first so that zero or negative values can be replaced with 255 below: 0
        // becomes 255, while 128 stays 128.
        int alfa = Tam(k, "Alpha", 255);
        // Each call makes a new Guid Id, so converting the same card twice gives two items that
        // share one SourceKjId. ChromaColor becomes "blue" only on an exact, case-sensitive match,
        // so "Blue" becomes "green". A blank Lut becomes null.
        return new()
        {
            Id = Guid.NewGuid().ToString(),
            SourceKjId = Metin(k, "Id"),
            Type = Metin(k, "Type"),
            Name = Metin(k, "Name"),
            Source = Metin(k, "Source"),
            ThumbnailPath = Metin(k, "ThumbnailPath"),
            Channel = 5,
            Layer = Tam(k, "Layer", 100),
            IsEnabled = acik,
            IsLoop = Mantik(k, "IsLoop"),
            Opacity = Sayi(k, "Opacity", 1),
            Zoom = Sayi(k, "Zoom", 1),
            ZoomX = Sayi(k, "ZoomX", 1),
            ZoomY = Sayi(k, "ZoomY", 1),
            PanX = Sayi(k, "PanX", 0),
            PanY = Sayi(k, "PanY", 0),
            Rotation = Sayi(k, "Rotation", 0),
            CropX1 = Sayi(k, "CropX1", 0),
            CropY1 = Sayi(k, "CropY1", 0),
            CropX2 = Sayi(k, "CropX2", 1),
            CropY2 = Sayi(k, "CropY2", 1),
            Red = Tam(k, "Red", 0),
            Green = Tam(k, "Green", 0),
            Blue = Tam(k, "Blue", 0),
            Saturation = Tam(k, "Saturation", 0),
            Hue = Sayi(k, "Hue", 0),
            Temperature = Sayi(k, "Temperature", 0),
            Tint = Sayi(k, "Tint", 0),
            Lut = string.IsNullOrWhiteSpace(Metin(k, "Lut")) ? null : Metin(k, "Lut"),
            LutStrength = Sayi(k, "LutStrength", 100),
            ChromaEnabled = Mantik(k, "ChromaEnabled"),
            ChromaColor = Metin(k, "ChromaColor", "green") == "blue" ? "blue" : "green",
            ChromaTolerance = Sayi(k, "ChromaTolerance", 40),
            ChromaSoftness = Sayi(k, "ChromaSoftness", 20),
            ChromaSpill = Sayi(k, "ChromaSpill", 50),
            Alpha = alfa <= 0 ? 255 : alfa,
            Text = Metin(k, "Text"),
            TextLine1 = Metin(k, "TextLine1"),
            TextLine2 = Metin(k, "TextLine2"),
            TextColor = Metin(k, "TextColor", "#ffffffff"),
            BackgroundColor = Metin(k, "BackgroundColor", "#ff000000"),
            TextFontSize = Sayi(k, "TextFontSize", 64),
            TextFontFamily = Metin(k, "TextFontFamily", "Arial"),
            TextShadowEnabled = Mantik(k, "TextShadowEnabled"),
            TextShadowColor = Metin(k, "TextShadowColor", "#ff000000"),
            TextShadowOffsetX = Sayi(k, "TextShadowOffsetX", 3),
            TextShadowOffsetY = Sayi(k, "TextShadowOffsetY", 3),
            TextShadowBlur = Sayi(k, "TextShadowBlur", 6),
            StartSeconds = Sayi(k, "StartSeconds", 0),
            EffectName = Metin(k, "EffectName"),
            EffectStrength = Sayi(k, "EffectStrength", 0),
            TemplateData = Metin(k, "TemplateData"),
            TemplateOutMs = Tam(k, "TemplateOutMs", 0)
        };
    }

    /// <summary>
    /// KJ Studio'da kaydedilmiş bir şablonu (<paramref name="sablonId"/>) KJ
    /// ögesine çevirir. <paramref name="veri"/> şablona geçirilecek
    /// anahtar/değerlerdir. <paramref name="ogeninKatmanlari"/>: kaynaktaki diğer
    /// ögelerin kullandığı KJ katmanları; öge bunlarla çakışmayan, 100–579
    /// aralığındaki bir katmana yerleştirilir.
    /// </summary>
    public (MediaKjItem? Oge, string? Hata) SablondanOgeKj(
        string sablonId,
        string sablonAdi,
        IReadOnlyDictionary<string, string> veri,
        IEnumerable<int> ogeninKatmanlari)
    {
        // A null id becomes empty and fails the check. Only 8 to 32 lowercase letters or digits
        // pass, which also keeps path separators out of the file name built next.
        if (!SablonKimligi.IsMatch(sablonId ?? ""))
            return (null, "Geçersiz şablon kimliği.");
        // Şablonun yayın dosyası yoksa öge oluşturulmaz.
        string yayinDosyasi = Path.Combine(_ayar.KjCikisKlasoru, sablonId + ".html");
        if (!File.Exists(yayinDosyasi))
            return (null, "Şablonun yayın dosyası bulunamadı. KJ Studio'da şablonu bir kez kaydedin.");

        // Cards are read from disk again on every call.
        var kartlar = Kartlar();
        var sablonKarti = kartlar.FirstOrDefault(k =>
            Metin(k, "Type") == "sablon" && Metin(k, "Source") == sablonId);

        // Şablonun bir kartı varsa ve katmanı boşsa o katman kullanılır;
        // yoksa 100'den başlayarak ilk boş katman alınır.
        int katman;
        var aktifOgeKatmanlari = new HashSet<int>(ogeninKatmanlari ?? Array.Empty<int>());
        // A card with no Layer counts as 100. If a card has Layer 120 and an active item already
        // uses 120, the code falls through to the free-layer search. This branch checks only
        // active items, not other cards.
        if (sablonKarti != null && !aktifOgeKatmanlari.Contains(Tam(sablonKarti, "Layer", 100)))
        {
            katman = Tam(sablonKarti, "Layer", 100);
        }
        else
        {
            // A card with no Layer counts as 0 here, which is outside the searched range and so
            // blocks nothing.
            var dolu = new HashSet<int>(kartlar.Select(k => Tam(k, "Layer", 0)));
            dolu.UnionWith(aktifOgeKatmanlari);
            // The range covers 100 through 579. FirstOrDefault returns 0 when every layer is
            // taken, and since 0 is outside the range it signals exhaustion. With 100 and 101
            // occupied, the result is 102.
            katman = Enumerable.Range(100, 480)
                .FirstOrDefault(l => !dolu.Contains(l));
            if (katman == 0) return (null, "Boş KJ katmanı kalmadı (100–579).");
        }

        // Anahtarlar 64, değerler 4000 karakterle sınırlanır.
        var sade = new JsonObject();
        foreach (var (anahtar, deger) in veri ?? new Dictionary<string, string>())
        {
            // Blank keys and keys longer than 64 characters are skipped without an error.
            if (string.IsNullOrWhiteSpace(anahtar) || anahtar.Length > 64) continue;
            // A null value is stored as an empty string, and a 5000-character value keeps only its
            // first 4000 characters.
            sade[anahtar] = (deger ?? "").Length <= 4000 ? (deger ?? "") : (deger ?? "")[..4000];
        }

        string ad = string.IsNullOrWhiteSpace(sablonAdi) ? "KJ Şablonu" : sablonAdi.Trim();
        if (ad.Length > 120) ad = ad[..120];

        // SourceKjId is the prefix plus a new 32-hex Guid, so it differs on every call. Fields not
        // set here keep the MediaKjItem defaults.
        var oge = new MediaKjItem
        {
            Id = Guid.NewGuid().ToString(),
            SourceKjId = SablonOneki + Guid.NewGuid().ToString("N"),
            Type = "sablon",
            Name = ad,
            Source = sablonId,
            Channel = 5,
            Layer = katman,
            IsEnabled = true,
            TemplateData = sade.ToJsonString(),
            TemplateOutMs = 0
        };
        // On success the error is null; every failure path returns a null item with a message.
        return (oge, null);
    }

    private static string Metin(JsonObject o, string ad, string varsayilan = "")
    {
        // The default is returned when the key is missing, the node is not a JSON value, or the
        // value is not a string; numbers are not converted to text.
        if (o[ad] is not JsonValue v || !v.TryGetValue<string>(out var s)) return varsayilan;
        return s ?? varsayilan;
    }

    private static double Sayi(JsonObject o, string ad, double varsayilan)
    {
        // A value that cannot be read as a double, such as a string, falls back to the default.
        if (o[ad] is not JsonValue v || !v.TryGetValue<double>(out var d)) return varsayilan;
        return d;
    }

    private static int Tam(JsonObject o, string ad, int varsayilan)
    {
        if (o[ad] is not JsonValue v) return varsayilan;
        if (v.TryGetValue<int>(out var i)) return i;
        // Doubles are truncated toward zero, so 99.9 becomes 99 and -1.5 becomes -1.
        if (v.TryGetValue<double>(out var d)) return (int)d;
        return varsayilan;
    }

    /// <summary>
    /// Only a real JSON true gives true; a missing key or the string "true" gives false.
    /// </summary>
    private static bool Mantik(JsonObject o, string ad) =>
        o[ad] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    private static readonly Regex SablonKimligi = new("^[a-z0-9]{8,32}$", RegexOptions.Compiled);
}
