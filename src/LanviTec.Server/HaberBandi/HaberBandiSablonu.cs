/*
 * Picks the ticker template id from NewsTicker.KjTemplateId in the data folder's settings.json,
 * parsed with trailing commas and comments allowed. A missing file or key, a non-string or
 * malformed id, a missing template file or any exception all give the default Kimlik.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using LanviTec.Server.Altyapi;

namespace LanviTec.Server.HaberBandi;

/// Haber bandının ekranda kullandığı şablonun kimliği. Ayarlarda geçerli bir şablon
/// seçilmemişse varsayılan kimlik kullanılır.
public static class HaberBandiSablonu
{
    public const string Kimlik = "ikrahaberbandi";

    public static string Secili(SunucuAyarlari ayar)
    {
        try
        {
            var yol = Path.Combine(ayar.DataKlasoru, "settings.json");
            if (!File.Exists(yol)) return Kimlik;
            using var belge = JsonDocument.Parse(File.ReadAllText(yol), new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
            });
            if (!Ozellik(belge.RootElement, "NewsTicker", out var ticker) ||
                !Ozellik(ticker, "KjTemplateId", out var kimlik) ||
                kimlik.ValueKind != JsonValueKind.String)
                return Kimlik;
            var secili = (kimlik.GetString() ?? "").Trim();
            // Only 6 to 64 lowercase ASCII letters and digits pass, so the id has no path
            // characters when it is joined into a file name below.
            if (secili.Length == 0 || !Regex.IsMatch(secili, "^[a-z0-9]{6,64}$")) return Kimlik;
            // Seçilen şablon dosyası yoksa (silinmiş) varsayılana düş.
            return File.Exists(Path.Combine(ayar.KjSablonKlasoru, secili + ".json")) ? secili : Kimlik;
        }
        catch { return Kimlik; }
    }

    /// <summary>
    /// Matches property names case-insensitively and returns the first match. A non-object element
    /// gives false and a default value.
    /// </summary>
    private static bool Ozellik(JsonElement e, string ad, out JsonElement deger)
    {
        deger = default;
        if (e.ValueKind != JsonValueKind.Object) return false;
        foreach (var p in e.EnumerateObject())
            if (string.Equals(p.Name, ad, StringComparison.OrdinalIgnoreCase))
            {
                deger = p.Value;
                return true;
            }

        return false;
    }
}
