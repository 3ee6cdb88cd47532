/*
 * Maps the HTTP endpoints used to edit stored playlists and to push items onto the running playout
 * list. Every handler is registered through OturumYardimcilari.Yetki with a permission name
 * ("izle", "liste" or "yayin"), and most bodies run inside MedyaUclari.Guvenli. Changes to stored
 * lists go through ListeDeposu with a version token (surum) and are written to IslemKaydi.
 * Incoming item arrays pass through OgeleriOku, which applies the EnFazlaOge cap, and text-heavy
 * replies go through JsonCevap so non-ASCII characters are not escaped.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using LanviTec.App.Core.Remote;
using LanviTec.App.Models;
using LanviTec.Server.Altyapi;
using LanviTec.Server.Guvenlik;
using LanviTec.Server.Kj;
using LanviTec.Server.Medya;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace LanviTec.Server.Uclar;

/// <summary>
/// Web'de liste düzenleme ve yayın yönetimi ucları (/api/listeler-*). Liste kaydetme
/// ve adlandırmada iyimser kilit (surum) kullanılır; yayın listesine ekleme ise
/// çalışan playout uygulamasına komut iletir.
/// </summary>
public static class ListeUclari
{
    /// <summary>Tek seferde eklenebilecek en fazla öğe (isteği boğmayı önler).</summary>
    public const int EnFazlaOge = 5000;

    /// <summary>
    /// Registers every route on app: the first six share the /api/listeler group, and the rest use
    /// separate /api/listeler-* paths.
    /// </summary>
    public static void Esle(WebApplication app)
    {
        var g = app.MapGroup("/api/listeler");

        OturumYardimcilari.Yetki(g.MapGet("", (ListeDeposu d) => MedyaUclari.Guvenli(async () =>
        {
            // Each summary carries surum, the token a client sends back on a later save, rename or
            // delete of that list.
            var ozet = await d.TumuAsync();
            return Results.Json(ozet.Select(x => new
            {
                ad = x.Ad, ogeSayisi = x.OgeSayisi, toplamSure = x.ToplamSure,
                degisti = x.Degisti, surum = x.Surum, bozuk = x.Bozuk
            }));
        })), "izle");

        OturumYardimcilari.Yetki(g.MapGet("/{ad}", (string ad, ListeDeposu d) =>
            MedyaUclari.Guvenli(async () =>
            {
                var (belge, dizi, surum) = await d.GetirAsync(ad);
                return JsonCevap(new JsonObject
                {
                    ["ad"] = string.IsNullOrEmpty(belge.Name) ? ListeDeposu.AdDogrula(ad) : belge.Name,
                    ["olusturuldu"] = belge.CreatedAt,
                    ["surum"] = surum,
                    ["ogeler"] = dizi
                });
            })), "izle");

        OturumYardimcilari.Yetki(g.MapPost("", (
            HttpContext c, YeniListeIstegi i, ListeDeposu d, IslemKaydi kayit) =>
            MedyaUclari.Guvenli(async () =>
            {
                var ad = ListeDeposu.AdDogrula(i.Ad);
                string surum;
                // A non-blank Kaynak means copy an existing list under the new name, and any
                // Ogeler in the request are then ignored; otherwise the given items are saved as a
                // new list.
                if (!string.IsNullOrWhiteSpace(i.Kaynak))
                {
                    surum = await d.CogaltAsync(i.Kaynak, ad);
                    kayit.Yaz(c.KullaniciAdi(), c.Ip(), "Liste çoğalt", $"{i.Kaynak} → {ad}", "Tamam");
                }
                else
                {
                    var ogeler = OgeleriOku(i.Ogeler);
                    // No expected version is passed here, and the final flag is true; the PUT save
                    // passes false.
                    surum = await d.KaydetAsync(ad, ogeler, null, true);
                    kayit.Yaz(c.KullaniciAdi(), c.Ip(), "Liste oluştur", $"{ad} ({ogeler.Count} öğe)", "Tamam");
                }
                return Results.Json(new { ok = true, ad, surum });
            })), "liste");

        OturumYardimcilari.Yetki(g.MapPut("/{ad}", (
            HttpContext c, string ad, KaydetIstegi i, ListeDeposu d, IslemKaydi kayit) =>
            MedyaUclari.Guvenli(async () =>
            {
                var ogeler = OgeleriOku(i.Ogeler);
                // A ListeHatasi from the save is logged as rejected and then rethrown, so the
                // error still reaches the caller. A ListeHatasi from OgeleriOku is raised before
                // this try and is not logged.
                try
                {
                    var surum = await d.KaydetAsync(ad, ogeler, i.Surum, false);
                    kayit.Yaz(c.KullaniciAdi(), c.Ip(), "Liste kaydet", $"{ad} ({ogeler.Count} öğe)", "Tamam");
                    return Results.Json(new { ok = true, surum });
                }
                catch (ListeHatasi ex)
                {
                    kayit.Yaz(c.KullaniciAdi(), c.Ip(), "Liste kaydet", ad, "Reddedildi: " + ex.Message);
                    throw;
                }
            })), "liste");

        OturumYardimcilari.Yetki(g.MapPost("/{ad}/ad-degistir", (
            HttpContext c, string ad, AdIstegi i, ListeDeposu d, IslemKaydi kayit) =>
            MedyaUclari.Guvenli(async () =>
            {
                var yeniAd = ListeDeposu.AdDogrula(i.YeniAd);
                var surum = await d.YenidenAdlandirAsync(ad, yeniAd, i.Surum);
                kayit.Yaz(c.KullaniciAdi(), c.Ip(), "Liste yeniden adlandır", $"{ad} → {yeniAd}", "Tamam");
                return Results.Json(new { ok = true, ad = yeniAd, surum });
            })), "liste");

        OturumYardimcilari.Yetki(g.MapDelete("/{ad}", (
            HttpContext c, string ad, string? surum, ListeDeposu d, IslemKaydi kayit) =>
            MedyaUclari.Guvenli(async () =>
            {
                // An empty surum query value is turned into null, so it counts as no version
                // rather than an empty token.
                await d.SilAsync(ad, string.IsNullOrEmpty(surum) ? null : surum);
                kayit.Yaz(c.KullaniciAdi(), c.Ip(), "Liste sil", ad, "Tamam");
                return Results.Json(new { ok = true });
            })), "liste");

        // — Öğe yardımcıları —
        OturumYardimcilari.Yetki(app.MapPost("/api/listeler-oge", (
            OgeIstegi i, MedyaVeritabani db, MedyaKjUygulayici uygulayici) =>
            MedyaUclari.Guvenli(async () =>
            {
                // A missing id list is treated as empty. Both an empty list and one longer than
                // EnFazlaOge are answered with 400 before any database work.
                var idler = i.MedyaIdleri ?? new List<int>();
                if (idler.Count == 0)
                    return OturumYardimcilari.Hata("Medya seçilmedi.", 400);
                if (idler.Count > EnFazlaOge)
                    return OturumYardimcilari.Hata($"Tek seferde en fazla {EnFazlaOge} öğe eklenebilir.", 400);

                // Loads the whole media table into a map keyed by Id. Requested ids not found are
                // skipped silently, so the result can be shorter than the request, while repeated
                // ids give repeated items in request order.
                var medyalar = (await db.MedyalarAsync()).ToDictionary(x => x.Medya.Id, x => x.Medya);
                var kategoriler = await db.KategorilerAsync();
                var ogeler = new List<PlaylistItem>();
                foreach (var id in idler)
                {
                    if (!medyalar.TryGetValue(id, out var z)) continue;
                    // A new item plays the whole file: the trim runs from 0 to the full duration,
                    // volume is 1.0 and the source type is "file".
                    var oge = new PlaylistItem
                    {
                        Id = z.Id, FilePath = z.FilePath, FileName = z.FileName, EngineName = z.EngineName,
                        Title = z.Title, MediaType = z.MediaType, DurationSeconds = z.DurationSeconds,
                        Width = z.Width, Height = z.Height, Fps = z.Fps, VideoCodec = z.VideoCodec,
                        AudioCodec = z.AudioCodec, ThumbnailPath = z.ThumbnailPath,
                        CategoryName = z.CategoryName, CategoryColor = z.CategoryColor,
                        CategoryId = z.CategoryId, Note = "", KjText = "▭",
                        TrimStartSeconds = 0, TrimEndSeconds = z.DurationSeconds,
                        VideoVolume = 1.0, VideoKjNote = "", SourceType = "file"
                    };
                    // The first category whose name matches SafeCategoryName, ignoring case,
                    // supplies the logo and ticker settings. A blank LogoType becomes "normal",
                    // and any other value is trimmed and lowercased, so " Live " becomes "live".
                    var kat = kategoriler.FirstOrDefault(k => string.Equals(k.Name, oge.SafeCategoryName, StringComparison.OrdinalIgnoreCase));
                    if (kat is not null)
                    {
                        oge.VideoLogoMode = string.IsNullOrWhiteSpace(kat.LogoType) ? "normal" : kat.LogoType.Trim().ToLowerInvariant();
                        oge.VideoLiveLogoEnabled = kat.LiveLogoEnabled;
                        oge.VideoNewsTickerEnabled = kat.NewsTickerEnabled;
                    }
                    // Runs after the category settings are copied, so the applier sees the item's
                    // final logo and ticker flags.
                    uygulayici.YeniOgeyeUygula(oge);
                    ogeler.Add(oge);
                }
                return JsonCevap(new JsonObject
                {
                    ["ogeler"] = JsonSerializer.SerializeToNode(ogeler, ListeDeposu.PlayoutJson)
                });
            })), "izle");

        // — KJ seçenekleri: mevcut kartlar + şablonlar (alan anahtarlarıyla) —
        OturumYardimcilari.Yetki(app.MapGet("/api/listeler-kj-secenekleri", (OgeKjKaynagi kaynak, IServiceProvider sp) =>
            MedyaUclari.Guvenli(() => Task.FromResult(KjSecenekleri(kaynak, sp)))), "izle");

        OturumYardimcilari.Yetki(app.MapGet("/api/listeler-kj-kart-dosya", async (
            HttpContext c, string kart, OgeKjKaynagi kaynak, OnizlemeVekili vekil) =>
        {
            // The card is looked up by Id. It answers 404 unless the card exists, is an image or
            // video, and has a fully qualified path to a file that exists.
            var bilgi = kaynak.Kartlar().FirstOrDefault(x => (string?)x["Id"] == kart);
            var tur = (string?)bilgi?["Type"] ?? "";
            var yol = (string?)bilgi?["Source"] ?? "";
            if (bilgi is null || !(tur == "image" || tur == "video") ||
                string.IsNullOrWhiteSpace(yol) || !Path.IsPathFullyQualified(yol) || !File.Exists(yol))
                return Results.NotFound();
            var tip = MedyaUclari.OynatmaTuru(yol);
            if (tur == "image" && !tip.StartsWith("image/", StringComparison.Ordinal))
                return Results.NotFound();
            // Videos go through the preview response. Images are served directly with a ten-minute
            // private cache, the file's last-write time for conditional requests, and range
            // requests enabled.
            if (tur == "video")
                return await MedyaUclari.OnizlemeCevabi(c, yol, vekil);
            c.Response.Headers.CacheControl = "private, max-age=600";
            return Results.File(yol, tip, null, File.GetLastWriteTimeUtc(yol), null, true);
        }), "izle");

        OturumYardimcilari.Yetki(app.MapPost("/api/listeler-kj-sablon", (SablonKjIstegi i, OgeKjKaynagi kaynak) =>
            MedyaUclari.Guvenli(() =>
            {
                // Missing template id or name become empty strings. A null item is answered with
                // 400, using the returned message or a default one.
                var (oge, hata) = kaynak.SablondanOgeKj(i.SablonId ?? "", i.SablonAdi ?? "", i.Veri, i.Katmanlar);
                return Task.FromResult(oge is null
                    ? OturumYardimcilari.Hata(hata ?? "Şablon KJ'si oluşturulamadı.", 400)
                    : JsonCevap(JsonSerializer.SerializeToNode(oge, ListeDeposu.PlayoutJson)));
            })), "izle");

        // — Yayın listesine toplu ekleme: playout uygulamasına liste.ekle komutu —
        OturumYardimcilari.Yetki(app.MapPost("/api/listeler-yayina-ekle", (
            HttpContext c, YayinaEkleIstegi i, PlayoutKanali kanal, YayinDurumOnbellegi onbellek, IslemKaydi kayit) =>
            MedyaUclari.Guvenli(async () =>
            {
                // Items are parsed and capped like saved lists. Their playing flag and start time
                // are then cleared, and "konum" = "son" asks for them to be appended at the end.
                // This payload uses ControlProtocol.Json, while the other replies here use
                // ListeDeposu.PlayoutJson.
                var ogeler = OgeleriOku(i.Ogeler);
                if (ogeler.Count == 0)
                    return OturumYardimcilari.Hata("Eklenecek öğe yok.", 400);
                // Oynatma durumunu sıfırla
                foreach (var o in ogeler) { o.IsPlaying = false; o.StartTime = null; }
                var veri = new JsonObject
                {
                    ["ogeler"] = JsonSerializer.SerializeToNode(ogeler, ControlProtocol.Json),
                    ["konum"] = "son"
                };
                // Waits up to 30 seconds for the command. The status cache is invalidated whether
                // or not it succeeded, and a failure is answered with 503.
                var sonuc = await kanal.GonderAsync("liste.ekle", veri,
                    c.KullaniciAdi(), c.Ip(), TimeSpan.FromSeconds(30));
                onbellek.Gecersiz();
                // For example, ListeAdi "Sabah" with 3 items gives "Sabah: 3 öğe yayın listesinin
                // sonuna"; a blank name drops the prefix.
                var ayrinti = $"{(string.IsNullOrWhiteSpace(i.ListeAdi) ? "" : i.ListeAdi + ": ")}{ogeler.Count} öğe yayın listesinin sonuna";
                kayit.Yaz(c.KullaniciAdi(), c.Ip(), "Yayın listesine ekle", ayrinti,
                    sonuc.Ok ? "Tamam" : "Hata: " + sonuc.Hata);
                return sonuc.Ok
                    ? Results.Json(new { ok = true, sayi = ogeler.Count })
                    : OturumYardimcilari.Hata(sonuc.Hata ?? "Playout komutu tamamlayamadı.", 503);
            })), "yayin");
    }

    // — Yardımcılar —

    /// <summary>İstek dizisi → PlaylistItem listesi (büyüklük sınırı + doğrulama).</summary>
    public static List<PlaylistItem> OgeleriOku(JsonArray? dizi)
    {
        // A null array gives an empty list. The size check comes before deserialization, so an
        // oversized array is never turned into objects.
        if (dizi is null) return new List<PlaylistItem>();
        if (dizi.Count > EnFazlaOge)
            throw new ListeHatasi($"Bir listede en fazla {EnFazlaOge} öğe olabilir.", 400);
        try
        {
            var ogeler = dizi.Deserialize<List<PlaylistItem>>(ListeDeposu.OkumaJson) ?? new List<PlaylistItem>();
            // A JSON null element is rejected. Each remaining item gets a non-null MediaKjItems,
            // and a blank SourceType becomes "file". A file item without a FilePath is rejected.
            if (ogeler.Any(o => o is null))
                throw new ListeHatasi("Listede boş öğe var.", 400);
            foreach (var o in ogeler)
            {
                o.MediaKjItems ??= new List<MediaKjItem>();
                o.SourceType = string.IsNullOrWhiteSpace(o.SourceType) ? "file" : o.SourceType;
                if (string.Equals(o.SourceType, "file", StringComparison.OrdinalIgnoreCase)
                    && string.IsNullOrWhiteSpace(o.FilePath))
                    throw new ListeHatasi("Dosya yolu olmayan öğe var.", 400);
            }
            return ogeler;
        }
        catch (JsonException)
        {
            throw new ListeHatasi("Liste öğeleri okunamadı (biçim hatalı).", 400);
        }
    }

    /// <summary>
    /// Builds the KJ picker data: every existing card as a ready item, plus each template's
    /// fillable fields.
    /// </summary>
    private static IResult KjSecenekleri(OgeKjKaynagi kaynak, IServiceProvider sp)
    {
        var kartlar = new JsonArray();
        foreach (var info in kaynak.Kartlar())
        {
            var oge = OgeKjKaynagi.KarttanOgeKj(info, true);
            kartlar.Add(new JsonObject
            {
                ["kartId"] = oge.SourceKjId,
                ["ad"] = string.IsNullOrWhiteSpace(oge.Name) ? oge.Type : oge.Name,
                ["tur"] = oge.Type,
                ["katman"] = oge.Layer,
                ["sabit"] = OgeKjKaynagi.SabitTur(oge.Type),
                ["oge"] = JsonSerializer.SerializeToNode(oge, ListeDeposu.PlayoutJson)
            });
        }

        var sablonlar = new JsonArray();
        // KjDeposu is resolved optionally; if it is not registered, the template list is empty.
        // Templates are sorted by name with Turkish culture rules, ignoring case.
        if (sp.GetService(typeof(KjDeposu)) is KjDeposu kj)
        {
            foreach (var s in kj.Sablonlar().OrderBy(x => x.Ad, StringComparer.Create(
                         System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), true)))
            {
                var alanlar = new JsonArray();
                // Only layers with a field that has a non-blank key count. When several layers
                // share a key, the first one wins.
                foreach (var katman in s.Katmanlar.Where(x => x.Alan is not null
                             && !string.IsNullOrWhiteSpace(x.Alan!.Anahtar)))
                {
                    if (alanlar.OfType<JsonObject>()
                        .Any(a => (string?)a["anahtar"] == katman.Alan!.Anahtar)) continue;
                    alanlar.Add(new JsonObject
                    {
                        ["anahtar"] = katman.Alan!.Anahtar,
                        ["etiket"] = string.IsNullOrWhiteSpace(katman.Alan!.Etiket)
                            ? katman.Alan!.Anahtar : katman.Alan!.Etiket,
                        ["tur"] = katman.Tur,
                        ["varsayilan"] = katman.Yazi?.Metin ?? ""
                    });
                }
                sablonlar.Add(new JsonObject
                {
                    ["id"] = s.Id,
                    ["ad"] = s.Ad,
                    ["kategori"] = s.Kategori,
                    ["alanlar"] = alanlar
                });
            }
        }
        return JsonCevap(new JsonObject { ["kartlar"] = kartlar, ["sablonlar"] = sablonlar });
    }

    private static IResult JsonCevap(System.Text.Json.Nodes.JsonNode node)
        => Results.Text(node.ToJsonString(new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.Create(System.Text.Unicode.UnicodeRanges.All)
        }), "application/json; charset=utf-8");

    /// <summary>
    /// Request bodies bound by the endpoints above; every member is nullable, and the handlers
    /// supply their own defaults.
    /// </summary>
    public sealed record YeniListeIstegi(string? Ad, string? Kaynak, JsonArray? Ogeler);
    public sealed record KaydetIstegi(string? Surum, JsonArray? Ogeler);
    public sealed record AdIstegi(string? YeniAd, string? Surum);
    public sealed record OgeIstegi(List<int>? MedyaIdleri);
    public sealed record YayinaEkleIstegi(JsonArray? Ogeler, string? ListeAdi);
    public sealed record SablonKjIstegi(string? SablonId, string? SablonAdi,
        Dictionary<string, string>? Veri, List<int>? Katmanlar);
}
