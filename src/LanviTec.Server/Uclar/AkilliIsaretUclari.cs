/*
 * Registers three endpoints for media "smart symbols". The first GET returns the saved symbol
 * settings for one media path, whether a user may write, and which symbol images can be found. The
 * POST cleans and checks a batch of paths, applies one symbol setting to all of them through the
 * applier, and logs the result. The second GET serves a symbol PNG. Image lookup tries the folder
 * read from settings.json (cached for five seconds under a lock), then a packaged Assets copy.
 */
using System.Text.Json;
using LanviTec.App.Core.Media;
using LanviTec.App.Core.Playout;
using LanviTec.Server.Altyapi;
using LanviTec.Server.Guvenlik;
using LanviTec.Server.Medya;
using Microsoft.Net.Http.Headers;

namespace LanviTec.Server.Uclar;

/// <summary>Akıllı İşaret: medya grupları için toplu kapak ve saat işareti ayarı.</summary>
public static class AkilliIsaretUclari
{
    // settings.json — her istekte diskten okuma; 5 sn'lik tazele.
    private static readonly object AyarKilidi = new();
    /// <summary>
    /// Holds the settings file path, the UTC time it was read and the folder found there. It is
    /// null until the first read, and the path is part of the key, so a different data folder
    /// forces a new read.
    /// </summary>
    private static (string Yol, DateTime Zaman, string Klasor)? _ayarOnbellegi;

    // Çok büyük liste — istek başı en çok bu kadar.
    public const int EnFazlaMedya = 2_000;

    /// <summary>
    /// POST body: the media paths and one symbol setting for all of them. Either may arrive as
    /// null, and the handler below deals with both.
    /// </summary>
    public sealed record KaydetIstegi(List<string> Yollar, MediaSymbolSettings Isaret);

    public static void Esle(WebApplication app)
    {
        // Each route is passed to OturumYardimcilari.Yetki with "izle"; the POST also checks write
        // rights itself through Yazabilir.
        OturumYardimcilari.Yetki(
            app.MapGet(
                "/api/medya/akilli-isaret",
                (HttpContext c, string yol, SunucuAyarlari ayar, MedyaKjUygulayici uygulayici) =>
                {
                    // Kayıtlıysa o, yoksa boş ayar.
                    var kayitli = MediaKjDefaults.SymbolsFor(uygulayici.VarsayilanDosyasi, yol);
                    // gorseller lists age symbols first, then warning symbols, keeping only names
                    // whose image resolves. Each request runs that file lookup for every name.
                    return Results.Json(new
                    {
                        isaret = kayitli ?? new MediaSymbolSettings(),
                        kayitli = kayitli != null,
                        yazabilir = Yazabilir(c),
                        gorseller = SmartSymbols.AgeOrder.Concat(SmartSymbols.WarningOrder)
                            .Where(x => GorselYolu(ayar, x) != null),
                    });
                }
            ),
            "izle"
        );

        // Kaydet ve değişenleri anında uygula — hepsi, tek işlemde.
        OturumYardimcilari.Yetki(
            app.MapPost(
                "/api/medya/akilli-isaret",
                async (HttpContext c, KaydetIstegi i, MedyaKjUygulayici uygulayici, IslemKaydi kayit) =>
                {
                    if (!Yazabilir(c))
                        return OturumYardimcilari.Hata("Bu işlem için medya, liste ya da yayın yetkisi gerekir.", 403);
                    // Blank entries are dropped and the rest trimmed, then duplicates are removed
                    // ignoring case, keeping the first. For example ["C:\a.mp4", " c:\A.MP4 ", ""]
                    // becomes one path, so the limits below count distinct paths.
                    var yollar = (i.Yollar ?? [])
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Select(x => x.Trim())
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    if (yollar.Count == 0)
                        return OturumYardimcilari.Hata("Medya seçilmedi.", 400);
                    if (yollar.Count > EnFazlaMedya)
                        return OturumYardimcilari.Hata($"Tek seferde en fazla {EnFazlaMedya:N0} medya.", 400);
                    // Every path is checked before anything is applied, so one invalid path
                    // rejects the whole batch.
                    if (yollar.Any(y => !TamYol(y)))
                        return OturumYardimcilari.Hata("Dosya yolu geçersiz.", 400);
                    // A missing setting becomes the default, and the Clean() result is what gets
                    // applied, logged and returned.
                    var isaret = (i.Isaret ?? new MediaSymbolSettings()).Clean();
                    var degisen = await uygulayici.AkilliIsaretUygulaAsync(
                        yollar,
                        isaret,
                        OturumYardimcilari.KullaniciAdi(c)
                    );
                    // The log detail names the file when there is one path, otherwise the count,
                    // e.g. "3 medya: <summary> | değişen 2".
                    kayit.Yaz(
                        OturumYardimcilari.KullaniciAdi(c),
                        OturumYardimcilari.Ip(c),
                        "Medya: akıllı işaret",
                        $"{(yollar.Count == 1 ? Path.GetFileName(yollar[0]) : yollar.Count + " medya")}: {isaret.Summary()} | değişen {degisen}",
                        "Tamam"
                    );
                    return Results.Json(new
                    {
                        ok = true,
                        degisen,
                        isaret,
                    });
                }
            ),
            "izle"
        );

        // İşaret görseli — önizlemeye kapak bindirmek için.
        OturumYardimcilari.Yetki(
            app.MapGet(
                "/api/medya/akilli-isaret/gorsel/{ad}",
                (HttpContext c, string ad, SunucuAyarlari ayar) =>
                {
                    var yol = GorselYolu(ayar, ad);
                    if (yol == null)
                        return Results.NotFound();
                    // Lets the browser keep the image privately for 300 seconds.
                    c.Response.Headers.CacheControl = "private, max-age=300";
                    return Results.File(yol, "image/png", lastModified: File.GetLastWriteTimeUtc(yol));
                }
            ),
            "izle"
        );
    }

    private static bool Yazabilir(HttpContext c)
    {
        // Medya, liste ya da yayın yetkisi olan herkes.
        return OturumYardimcilari.YetkisiVar(c, "medya")
            || OturumYardimcilari.YetkisiVar(c, "liste")
            || OturumYardimcilari.YetkisiVar(c, "yayin");
    }

    /// <summary>
    /// Accepts only fully qualified paths of at most 1024 characters with no NUL character. Any
    /// exception counts as invalid.
    /// </summary>
    private static bool TamYol(string yol)
    {
        // Göreli ve NUL içeren yolları keser.
        try
        {
            return yol.Length <= 1024
                && yol.IndexOf('\0') < 0
                && Path.IsPathFullyQualified(yol);
        }
        catch
        {
            return false;
        }
    }

    private static string? GorselYolu(SunucuAyarlari ayar, string ad)
    {
        // Only names in the two symbol lists are accepted, so the file looked up is always one of
        // those names plus ".png".
        if (
            !SmartSymbols.AgeOrder.Contains(ad)
            && !SmartSymbols.WarningOrder.Contains(ad)
        )
            return null;
        try
        {
            // ResolveFolder is given the settings.json folder (possibly empty) and the default
            // folder under VeriKoku.
            var dosya = Path.Combine(
                SmartSymbols.ResolveFolder(AyardakiKlasor(ayar), SmartSymbols.DefaultFolder(ayar.VeriKoku)),
                ad + ".png"
            );
            if (File.Exists(dosya))
                return dosya;
            // Yedek — bu sürümle gelen dosya.
            var paketDosyasi = Path.GetFullPath(
                Path.Combine(AppContext.BaseDirectory, "..", "Assets", "akilli-isaretler", ad + ".png")
            );
            return File.Exists(paketDosyasi) ? paketDosyasi : null;
        }
        catch
        {
            // Any I/O or path error counts as "no image": the route answers 404 and the name is
            // left out of gorseller.
            return null;
        }
    }

    /// <summary>Akıllı İşaret'in settings.json'daki klasörü; yoksa boş.</summary>
    private static string AyardakiKlasor(SunucuAyarlari ayar)
    {
        // settings.json'u her istekte diskten okumaya gerek yok.
        var yol = Path.Combine(ayar.DataKlasoru, "settings.json");
        // A cache hit needs the same path and an entry younger than five seconds. The lock only
        // guards reading the tuple.
        lock (AyarKilidi)
        {
            if (
                _ayarOnbellegi is { } onb
                && onb.Yol == yol
                && (DateTime.UtcNow - onb.Zaman).TotalSeconds < 5
            )
                return onb.Klasor;
        }
        // The file is read outside the lock, so concurrent misses may each read it, and the last
        // one writes the cache.
        var klasor = "";
        try
        {
            if (File.Exists(yol))
            {
                using var doc = JsonDocument.Parse(
                    File.ReadAllText(yol),
                    new JsonDocumentOptions
                    {
                        AllowTrailingCommas = true,
                        CommentHandling = JsonCommentHandling.Skip,
                    }
                );
                // Only a string SmartSymbols.Folder is used. A missing key, a wrong type or
                // malformed JSON leaves the empty string.
                if (
                    doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("SmartSymbols", out var s)
                    && s.ValueKind == JsonValueKind.Object
                    && s.TryGetProperty("Folder", out var f)
                    && f.ValueKind == JsonValueKind.String
                )
                    klasor = (f.GetString() ?? "").Trim();
            }
        }
        catch
        {
            // Yedek yola düşülür.
        }
        // The empty result is cached too, so a missing file is not re-read for five seconds.
        lock (AyarKilidi)
            _ayarOnbellegi = (yol, DateTime.UtcNow, klasor);
        return klasor;
    }
}
