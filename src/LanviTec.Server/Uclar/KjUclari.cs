/*
 * Registers the KJ (lower third) services and maps every HTTP endpoint under /api/kj. The
 * endpoints cover template storage with version checks, thumbnails, .ikrakj package export and
 * import with base64-embedded assets, the HTML and asset files served to the playout engine, asset
 * and font uploads and listings, KJ lists, and live commands sent over PlayoutKanali. Esle first
 * seeds the ready-made templates and re-exports each stored template, then maps the routes. Most
 * write endpoints save to KjDeposu, then call DisaAktar to rewrite the engine file, then record
 * the outcome through IslemKaydi. All live commands except status, colour and remove-all go
 * through CanliKomut.
 */
using System.Text;
using System.Security.Claims;

namespace LanviTec.Server.Uclar;

using System.Collections.Concurrent;

using System.Globalization;

using System.IO;

using LanviTec.App.Core.Logging;

using LanviTec.App.Core.Remote;

using LanviTec.Server.Altyapi;

using LanviTec.Server.Guvenlik;

using LanviTec.Server.Kj;

using LanviTec.Server.Promo;

using Microsoft.AspNetCore.Builder;

using Microsoft.AspNetCore.Http;

using Microsoft.AspNetCore.Http.Features;

using Microsoft.Extensions.DependencyInjection;

using System.Text.Json;

using System.Text.Json.Serialization;

/// <summary>KJ/Lower Third uçları — tasarım (şablon) ve canlı yayın (playout) ucu.</summary>
public static class KjUclari
{
    /// <summary>
    /// Each store is added as a singleton, so every request handler that asks for one by parameter
    /// injection gets the same instance; Esle resolves KjDeposu and KjDisaAktarim from
    /// app.Services, so this must run before Esle.
    /// </summary>
    public static void ServisleriEkle(IServiceCollection s)
    {
        s.AddSingleton<KjDeposu>();
        s.AddSingleton<KjVarliklar>();
        s.AddSingleton<KjFontlar>();
        s.AddSingleton<KjDisaAktarim>();
    }

    /// <summary>OKUMA uçları: tasarımcı ya da yayıncı olan herkes.</summary>
    private static RouteHandlerBuilder KjOkuma(this RouteHandlerBuilder b) => b.AddEndpointFilter(async (ctx, next) =>
    {
        // This filter runs before the route handler. The authentication check comes first, so an
        // anonymous caller gets 401 rather than 403.
        HttpContext c = ctx.HttpContext;
        if (c.User.Identity?.IsAuthenticated != true)
        {
            return Results.Json(new { error = "Oturum açmanız gerekiyor." }, statusCode: 401);
        }

        // Either permission is enough for read endpoints; a caller with neither gets 403 and the
        // handler never runs.
        if (!OturumYardimcilari.YetkisiVar(c, "kj_tasarim") && !OturumYardimcilari.YetkisiVar(c, "kj_yayin"))
        {
            return Results.Json(new { error = "Bu işlem için yetkiniz yok." }, statusCode: 403);
        }

        return await next(ctx);
    });

    /// <summary>
    /// Shared 404 result for any template id that the store cannot find.
    /// </summary>
    private static IResult Yok() => OturumYardimcilari.Hata("Şablon bulunamadı.", 404);

    /// <summary>
    /// Summary row for the template list. alanlar takes only layers whose Alan is set. kucukResim
    /// is just a flag, computed by checking the thumbnail file on disk for every template on each
    /// call.
    /// </summary>
    private static object Ozet(KjSablon s, KjDeposu d) => new
    {
        id = s.Id,
        ad = s.Ad,
        kategori = s.Kategori,
        surum = s.Surum,
        guncellendi = s.Guncellendi,
        guncelleyen = s.Guncelleyen,
        katmanSayisi = s.Katmanlar.Count,
        alanlar = s.Katmanlar.Where(k => k.Alan != null)
            .Select(k => new { anahtar = k.Alan.Anahtar, etiket = k.Alan.Etiket, tur = k.Tur }),
        kucukResim = File.Exists(d.KucukResimYolu(s.Id))
    };

    /// <summary>
    /// Startup work runs before any route is mapped. Its failures are only logged, so the routes
    /// below are mapped even if seeding or re-export fails.
    /// </summary>
    public static void Esle(WebApplication app)
    {
        // Hazır şablonlar yoksa yazılır, kayıtlı şablonlar yayın motoru için yeniden dışa aktarılır.
        try
        {
            // The built-in font folder is a static path under the web root; it is set here before
            // any font endpoint can use it.
            KjFontlar.YerlesikKlasor = Path.Combine(app.Environment.WebRootPath, "kj-yazi-tipleri");
            KjDeposu depo = app.Services.GetRequiredService<KjDeposu>();
            KjDisaAktarim cikis = app.Services.GetRequiredService<KjDisaAktarim>();
            // Each ready-made template is given a fixed id and the path of its JSON file under
            // kj-hazir; the promo templates follow the same pattern from PromoSablonlari.Hazirlar.
            depo.HazirSablonuGarantile("ikrahaberbandi", Path.Combine(app.Environment.WebRootPath, "kj-hazir", "selvabex-haber-bandi.json"));
            foreach ((string id, string dosya) h in PromoSablonlari.Hazirlar)
            {
                depo.HazirSablonuGarantile(h.id, Path.Combine(app.Environment.WebRootPath, "kj-hazir", h.dosya));
            }
            // Each template is exported inside its own try, so one bad template is logged and
            // skipped without stopping the export of the others.
            foreach (KjSablon s in depo.Sablonlar())
            {
                try
                {
                    cikis.Yaz(s);
                }
                catch (Exception ex)
                {
                    AppLog.Warn(ex, "KJ şablonu yeniden dışa aktarılamadı: " + s.Id);
                }
            }
        }
        catch (Exception ex)
        {
            // This outer catch handles failures in service resolution, seeding, or listing
            // templates.
            AppLog.Warn(ex, "KJ şablonları yeniden dışa aktarılamadı.");
        }

        // Every route below shares the /api/kj prefix. Each route attaches its own check: KjOkuma,
        // or Yetki with a permission name.
        var g = app.MapGroup("/api/kj");

        // --- Şablonlar ---
        g.MapGet("/sablonlar", (KjDeposu d) => Results.Json(new
        {
            sablonlar = d.Sablonlar().Select(s => Ozet(s, d)),
            alanTurleri = KjDogrulama.Kategoriler
        })).KjOkuma();

        // Returns the full template, serialised with the store's own JSON options. It needs the
        // "izle" permission, while the list only needs KjOkuma.
        g.MapGet("/sablonlar/{id}", (string id, KjDeposu d) =>
        {
            KjSablon? s = d.Sablon(id);
            return s == null ? Yok() : Results.Json(s, KjDeposu.Json);
        }).Yetki("izle");

        // Şablonun küçük resmi (PNG).
        g.MapGet("/sablonlar/{id}/kucuk-resim", (string id, KjDeposu d) =>
        {
            // The id is matched against KimlikKurali before it is turned into a file path, so ids
            // that fail the rule never reach KucukResimYolu.
            if (!KjDogrulama.KimlikKurali.IsMatch(id))
            {
                return Yok();
            }
            string yol = d.KucukResimYolu(id);
            // A missing thumbnail file gives a bare 404 with no JSON error body, unlike Yok.
            return File.Exists(yol) ? Results.File(yol, "image/png") : Results.NotFound();
        }).Yetki("izle");

        // The id and version come from what Ekle returns, not from the request. An export failure
        // does not fail the request: it is returned as uyari and recorded in the audit entry as
        // "Uyarı: …".
        g.MapPost("/sablonlar", (HttpContext c, SablonKaydi k, KjDeposu d, KjDisaAktarim cikis, IslemKaydi kayit) =>
        {
            if (k.Sablon == null)
            {
                return OturumYardimcilari.Hata("Şablon verisi yok.", 400);
            }

            KjSablon s = d.Ekle(k.Sablon, OturumYardimcilari.KullaniciAdi(c));
            d.KucukResimKaydet(s.Id, k.KucukResim);
            string? uyari = DisaAktar(cikis, s);
            kayit.Yaz(OturumYardimcilari.KullaniciAdi(c), OturumYardimcilari.Ip(c), "KJ şablonu oluştur",
                s.Ad + " (" + s.Id + ")", uyari == null ? "Tamam" : "Uyarı: " + uyari);
            return Results.Json(new { id = s.Id, surum = s.Surum, uyari });
        }).Yetki("kj_tasarim");

        g.MapPut("/sablonlar/{id}", (HttpContext c, string id, SablonKaydi k, KjDeposu d, KjDisaAktarim cikis, IslemKaydi kayit) =>
        {
            if (k.Sablon == null)
            {
                return OturumYardimcilari.Hata("Şablon verisi yok.", 400);
            }

            // Taban sürüm istemciden gelir; arada başkası kaydettiyse çakışma döner.
            (KjDeposu.Sonuc sonuc, KjSablon guncel) = d.Guncelle(id, k.Sablon, k.Sablon.Surum, OturumYardimcilari.KullaniciAdi(c));
            // Guncelle gives one of three outcomes. Only the path past the Yok and Cakisma checks
            // saves the thumbnail and exports.
            if (sonuc == KjDeposu.Sonuc.Yok)
            {
                return Yok();
            }

            // The conflict message names the user and time taken from the stored copy that won,
            // not from the caller's copy.
            if (sonuc == KjDeposu.Sonuc.Cakisma)
            {
                return OturumYardimcilari.Hata(
                    $"Bu şablon siz açtıktan sonra {guncel.Guncelleyen} tarafından {guncel.Guncellendi:HH:mm} saatinde değiştirilmiş. " +
                    "Değişikliklerinizi kaybetmemek için \"Farklı kaydet\" ile yeni şablon olarak kaydedin ya da sayfayı yenileyin.", 409);
            }

            // The thumbnail and the export use guncel, the copy the store returned after saving,
            // not the request body.
            d.KucukResimKaydet(id, k.KucukResim);
            string? uyari = DisaAktar(cikis, guncel);

            kayit.Yaz(OturumYardimcilari.KullaniciAdi(c), OturumYardimcilari.Ip(c), "KJ şablonu kaydet",
                $"{guncel.Ad} ({id}) sürüm {guncel.Surum}", uyari == null ? "Tamam" : "Uyarı: " + uyari);
            return Results.Json(new { id, surum = guncel.Surum, uyari });
        }).Yetki("kj_tasarim");

        // Replaces only the thumbnail. The template must exist, its version does not change, and
        // no audit entry is written.
        g.MapPost("/sablonlar/{id}/kucuk-resim", (string id, SablonKaydi k, KjDeposu d) =>
        {
            if (d.Sablon(id) == null)
            {
                return Yok();
            }
            d.KucukResimKaydet(id, k.KucukResim);
            return Results.Json(new { ok = true });
        }).Yetki("kj_tasarim");

        g.MapPost("/sablonlar/{id}/kopyala", (HttpContext c, string id, AdIstegi a, KjDeposu d,
            KjDisaAktarim cikis, IslemKaydi kayit) =>
        {
            KjSablon? kaynak = d.Sablon(id);
            if (kaynak == null)
            {
                return Yok();
            }

            // The new name is the one supplied, or the source name plus " (kopya)" when the
            // supplied name is null or blank. It is set on the object d.Sablon returned, before
            // Ekle is called.
            kaynak.Ad = string.IsNullOrWhiteSpace(a.Ad) ? kaynak.Ad + " (kopya)" : a.Ad;
            // Ekle gives the copy its own id and version; the response returns these, not the
            // source's.
            KjSablon yeni = d.Ekle(kaynak, OturumYardimcilari.KullaniciAdi(c));
            {
                string kaynakResim = d.KucukResimYolu(id);
                if (File.Exists(kaynakResim))
                {
                    // The source thumbnail, if present, is copied with overwrite on to the copy's
                    // thumbnail path.
                    File.Copy(kaynakResim, d.KucukResimYolu(yeni.Id), true);
                }
            }
            // The export result is ignored here, so the copy reports success even if the engine
            // file could not be written.
            DisaAktar(cikis, yeni);
            kayit.Yaz(OturumYardimcilari.KullaniciAdi(c), OturumYardimcilari.Ip(c), "KJ şablonu kopyala",
                $"{id} → {yeni.Id} ({yeni.Ad})", "Tamam");
            return Results.Json(new { id = yeni.Id, surum = yeni.Surum });
        }).Yetki("kj_tasarim");

        g.MapPost("/sablonlar/{id}/ad", (HttpContext c, string id, AdIstegi a, KjDeposu d, KjDisaAktarim cikis, IslemKaydi kayit) =>
        {
            KjSablon? s = d.Sablon(id);
            if (s == null)
            {
                return Yok();
            }

            string eski = s.Ad;
            // A null name becomes an empty string.
            s.Ad = a.Ad ?? "";
            (KjDeposu.Sonuc sonuc, KjSablon guncel) = d.Guncelle(id, s, s.Surum, OturumYardimcilari.KullaniciAdi(c));
            // The version passed is the one just read. Any result other than Tamam, whether the
            // template vanished or a save came in between, is reported as 409.
            if (sonuc != KjDeposu.Sonuc.Tamam)
            {
                return OturumYardimcilari.Hata("Şablon adı değiştirilemedi.", 409);
            }
            DisaAktar(cikis, guncel);
            kayit.Yaz(OturumYardimcilari.KullaniciAdi(c), OturumYardimcilari.Ip(c), "KJ şablonu yeniden adlandır", eski + " → " + guncel.Ad, "Tamam");
            return Results.Json(new { id, surum = guncel.Surum });
        }).Yetki("kj_tasarim");

        g.MapDelete("/sablonlar/{id}", (HttpContext c, string id, KjDeposu d, KjDisaAktarim cikis, IslemKaydi kayit) =>
        {
            // The template is read before deletion so its name is still available for the audit
            // entry; Sil returning false is also reported as 404.
            KjSablon? silinecek = d.Sablon(id);
            if (silinecek == null || !d.Sil(id))
            {
                return Yok();
            }
            // The engine output is removed only after the store delete has succeeded.
            cikis.Sil(id);
            kayit.Yaz(OturumYardimcilari.KullaniciAdi(c), OturumYardimcilari.Ip(c), "KJ şablonu sil", silinecek.Ad + " (" + id + ")", "Tamam");
            return Results.Json(new { ok = true });
        }).Yetki("kj_tasarim");

        // --- Dışa / içe aktarma ---
        g.MapGet("/sablonlar/{id}/disa-aktar", (string id, KjDeposu d, KjVarliklar v) =>
        {
            KjSablon? s = d.Sablon(id);
            if (s == null)
            {
                return Yok();
            }

            // Şablonun kullandığı varlıklar pakete gömülür.
            var kullanilan = KullanilanVarliklar(s);
            // Maps each asset name to its file content in base64. Names for which Yol returns null
            // are left out of the package without any error.
            var varliklar = new Dictionary<string, string>();
            foreach (string ad in kullanilan)
            {
                string? yol = v.Yol(ad);
                if (yol != null)
                {
                    varliklar[ad] = Convert.ToBase64String(File.ReadAllBytes(yol));
                }
            }

            // The package carries the format tag "ikrakj" and package version 1, which the import
            // endpoint checks through Bicim.
            byte[] paket = JsonSerializer.SerializeToUtf8Bytes(new IkrakjDosyasi("ikrakj", 1, s, varliklar), KjDeposu.Json);
            // Characters that are invalid in file names are replaced with '_'; for example,
            // "Haber: Son" becomes "Haber_ Son.ikrakj" where ':' is invalid.
            string dosyaAdi = new(s.Ad.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray());
            return Results.File(paket, "application/json", dosyaAdi + ".ikrakj");
        }).KjOkuma();

        g.MapPost("/ice-aktar", async (HttpContext c, KjDeposu d, KjVarliklar v, KjDisaAktarim cikis, KjFontlar f, IslemKaydi kayit) =>
        {
            IkrakjDosyasi? paket;
            try
            {
                // Any deserialisation exception, whatever its type, is turned into a 400.
                paket = await JsonSerializer.DeserializeAsync<IkrakjDosyasi>(c.Request.Body, KjDeposu.Json);
            }
            catch
            {
                return OturumYardimcilari.Hata("Dosya okunamadı. Geçerli bir .ikrakj dosyası seçin.", 400);
            }

            // When deserialisation yields null, paket?.Bicim is null and fails this check too.
            if (paket?.Bicim != "ikrakj" || paket.Sablon == null)
            {
                return OturumYardimcilari.Hata("Bu bir selvabex KJ şablon dosyası (.ikrakj) değil.", 400);
            }

            // atlanan counts assets that IceAktar declined or whose base64 or write threw. The
            // import goes on, and the count is returned and logged.
            int atlanan = 0;
            foreach ((string ad, string icerik) in paket.Varliklar ?? new Dictionary<string, string>())
            {
                try { if (!v.IceAktar(ad, Convert.FromBase64String(icerik))) { atlanan++; } } catch { atlanan++; }
            }
            // KjFontlar.Gecersiz is called once after all assets are written, as the upload
            // endpoint does for font assets, since a package may carry fonts.
            f.Gecersiz();

            // The imported template is always added as a new template through Ekle, so it never
            // replaces an existing one.
            KjSablon s = d.Ekle(paket.Sablon, OturumYardimcilari.KullaniciAdi(c));
            DisaAktar(cikis, s);
            kayit.Yaz(OturumYardimcilari.KullaniciAdi(c), OturumYardimcilari.Ip(c), "KJ şablonu içe aktar",
                s.Ad + " (" + s.Id + ")", atlanan == 0 ? "Tamam" : $"{atlanan} varlık atlandı");
            return Results.Json(new { id = s.Id, ad = s.Ad, atlanan });
        }).Yetki("kj_tasarim");

        // --- Yayın motoru için dışa aktarılan dosyalar ---
        g.MapGet("/cikis/{dosya}", (HttpContext c, string dosya, KjDisaAktarim cikis, KjDeposu d) =>
        {
            // Only names ending in ".html" are served; the comparison is ordinal and
            // case-sensitive.
            if (!dosya.EndsWith(".html", StringComparison.Ordinal))
            {
                return Results.NotFound();
            }

            // Strips the five characters of ".html", so "haber.html" gives id "haber"; the id must
            // then exist in the store.
            string id = dosya[..^5];
            if (d.Sablon(id) == null)
            {
                return Results.NotFound();
            }
            // Dışa aktarılmış dosya yoksa şimdi üretilir.
            if (!File.Exists(cikis.HtmlYolu(id)))
            {
                // The export result is not checked here; the file is served from the same path
                // right after.
                DisaAktar(cikis, d.Sablon(id)!);
            }

            // Şablon gövdesi kum havuzunda (sandbox) çalışır.
            c.Response.Headers.ContentSecurityPolicy = "sandbox allow-scripts; default-src 'self'; script-src 'unsafe-inline'; style-src 'unsafe-inline'; img-src 'self' data: blob:; media-src 'self' blob:; font-src 'self' data:";
            return Results.File(cikis.HtmlYolu(id), "text/html; charset=utf-8");
        }).KjOkuma();

        // Dışa aktarılan varlıklar; klasörün dışına çıkan yollar reddedilir.
        g.MapGet("/cikis/varliklar/{**yol}", (string yol, KjDisaAktarim cikis) =>
        {
            // Both paths are made absolute. The resolved path must start with the root plus a
            // separator, so a "../" path that resolves outside the folder, or the root itself,
            // gets 404. The check ignores case.
            string kok = Path.GetFullPath(cikis.VarlikKlasoru);
            string tam = Path.GetFullPath(Path.Combine(kok, yol));
            if (!tam.StartsWith(kok + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(tam))
            {
                return Results.NotFound();
            }

            // The content type is looked up as an asset type first, and as a font type when that
            // gives null.
            string icerik = KjVarliklar.IcerikTuru(tam) ?? KjFontlar.IcerikTuru(tam);
            return Results.File(tam, icerik, enableRangeProcessing: true);
        }).KjOkuma();

        // Varlık yükle — görsel, font, video, şerit (SVG) ya da hazır KJ paketi (.ikrakj)
        g.MapPost("/varliklar", async (HttpContext c, KjVarliklar v, KjFontlar f, IslemKaydi kayit) =>
        {
            // The per-request body limit is raised only when the server allows it to be changed.
            // The extra megabyte leaves room for the multipart framing around a file of exactly
            // EnBuyukYukleme bytes.
            if (c.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } e)
            {
                e.MaxRequestBodySize = KjVarliklar.EnBuyukYukleme + 1024 * 1024;
            }
            // 500 MB'a kadar dosya; istek sınırı form sınırının biraz üstünde tutulur.
            if (!c.Request.HasFormContentType)
            {
                return OturumYardimcilari.Hata("Dosya gönderilmedi.", 400);
            }

            IFormCollection form;
            try
            {
                // The multipart limit is exactly EnBuyukYukleme. Every form-read failure, oversize
                // or not, is reported as 413.
                form = await c.Request.ReadFormAsync(new FormOptions { MultipartBodyLengthLimit = KjVarliklar.EnBuyukYukleme }, c.RequestAborted);
            }
            catch (Exception)
            {
                return OturumYardimcilari.Hata("Dosya alınamadı (çok büyük olabilir).", 413);
            }

            // Only the first uploaded file is used; any others are ignored.
            IFormFile? dosya = form.Files.FirstOrDefault();
            if (dosya == null)
            {
                return OturumYardimcilari.Hata("Dosya gönderilmedi.", 400);
            }

            try
            {
                await using Stream ak = dosya.OpenReadStream();
                (string ad, string tur, long boyut) = await v.KaydetAsync(ak, dosya.FileName, c.RequestAborted);
                // A font upload triggers KjFontlar.Gecersiz, as the import does.
                if (tur == "yazitipi")
                {
                    f.Gecersiz();
                }

                kayit.Yaz(OturumYardimcilari.KullaniciAdi(c), OturumYardimcilari.Ip(c), "KJ varlık yükle", dosya.FileName + " → " + ad, "Tamam");
                // cozumGerek is the uploaded name with any directory part removed.
                return Results.Json(new { ad, tur, boyut, cozumGerek = Path.GetFileName(dosya.FileName) });
            }
            catch (InvalidDataException ex)
            {
                // Only InvalidDataException from KaydetAsync becomes a 400 with its message; other
                // exceptions are not caught here.
                return OturumYardimcilari.Hata(ex.Message, 400);
            }
        }).Yetki("kj_tasarim");

        // Varlıkları önizlemek için.
        g.MapGet("/varliklar/{ad}", (HttpContext c, string ad, KjVarliklar v) =>
        {
            // Yol returning null for the name gives 404.
            string? yol = v.Yol(ad);
            if (yol == null)
            {
                return Results.NotFound();
            }
            // Marked immutable for a year, so a browser that has fetched an asset name keeps using
            // its cached copy.
            c.Response.Headers.CacheControl = "private, max-age=31536000, immutable";
            // Falls back to a generic binary type when the name's type is unknown.
            return Results.File(yol, KjVarliklar.IcerikTuru(ad) ?? "application/octet-stream", enableRangeProcessing: true);
        }).Yetki("izle");

        // --- Fontlar ---
        g.MapGet("/fontlar", (KjFontlar f) =>
        {
            // Yüklenen fontlar aileye göre gruplanır; aynı adda yüklenmiş aile yoksa yerleşik aileler eklenir.
            var aileler = f.Tumu().GroupBy(x => x.Aile).Select(a => new
            {
                aile = a.Key,
                stiller = a.Select(x => new { id = x.Id, agirlik = x.Agirlik, italik = x.Italik, tamAd = x.TamAd, varlik = x.Varlik }).ToList(),
                yerlesik = false
            }).ToList();
            // A built-in family is added only when no uploaded family has the same name, ignoring
            // case. Its style ids look like "yerlesik-open-sans-700" for family "Open Sans" at
            // weight 700, and its varlik is false.
            foreach ((string aile, int[] stil) in KjFontlar.YerlesikAileler())
            {
                if (!aileler.Any(x => string.Equals(x.aile, aile, StringComparison.OrdinalIgnoreCase)))
                {
                    aileler.Add(new
                    {
                        aile,
                        stiller = stil.Select(w => new { id = "yerlesik-" + aile.ToLowerInvariant().Replace(' ', '-') + "-" + w, agirlik = w, italik = false, tamAd = aile, varlik = false }).ToList(),
                        yerlesik = true
                    });
                }
            }
            // Families are sorted by name with a Turkish-culture comparer that ignores case.
            return Results.Json(new { aileler = aileler.OrderBy(x => x.aile, StringComparer.Create(new CultureInfo("tr-TR"), true)).ToList() });
        }).KjOkuma();

        // The generated CSS is cached for ten minutes.
        g.MapGet("/fontlar.css", (HttpContext c, KjFontlar f) =>
        {
            c.Response.Headers.CacheControl = "private, max-age=600";
            return Results.Text(f.Css(), "text/css; charset=utf-8", Encoding.UTF8);
        }).Yetki("izle");

        // An unknown id or a missing file gives 404. The font is cached for one day and served
        // without range support.
        g.MapGet("/fontlar/dosya/{id}", (HttpContext c, string id, KjFontlar f) =>
        {
            KjFontStili? s = f.Bul(id);
            if (s == null || !File.Exists(s.Yol))
            {
                return Results.NotFound();
            }

            c.Response.Headers.CacheControl = "private, max-age=86400";
            return Results.File(s.Yol, KjFontlar.IcerikTuru(s.Yol), enableRangeProcessing: false);
        }).Yetki("izle");

        // --- KJ listesi deposu ---
        g.MapGet("/listeler", (KjDeposu d) => Results.Json(new
        {
            listeler = d.Listeler().Select(l => new
            {
                id = l.Id,
                ad = l.Ad,
                surum = l.Surum,
                guncellendi = l.Guncellendi,
                guncelleyen = l.Guncelleyen,
                girdiSayisi = l.Girdiler.Count
            })
        })).KjOkuma();

        // A full list is returned with the store's JSON options; an unknown id gives a JSON 404.
        g.MapGet("/listeler/{id}", (string id, KjDeposu d) =>
        {
            KjListe? l = d.Liste(id);
            return l == null ? OturumYardimcilari.Hata("Liste bulunamadı.", 404) : Results.Json(l, KjDeposu.Json);
        }).KjOkuma();

        // A null name becomes an empty string. The response is the whole new list, not a summary.
        g.MapPost("/listeler", (HttpContext c, AdIstegi a, KjDeposu d, IslemKaydi kayit) =>
        {
            KjListe l = d.ListeEkle(a.Ad ?? "", OturumYardimcilari.KullaniciAdi(c));
            kayit.Yaz(OturumYardimcilari.KullaniciAdi(c), OturumYardimcilari.Ip(c), "KJ listesi oluştur", l.Ad, "Tamam");
            return Results.Json(l, KjDeposu.Json);
        }).Yetki("kj_yayin");

        // Lists use the same version check as templates. The version comes from the body the
        // client sent, and on conflict l holds the stored list that won.
        g.MapPut("/listeler/{id}", (HttpContext c, string id, KjListe gelen, KjDeposu d, IslemKaydi kayit) =>
        {
            (KjDeposu.Sonuc sonuc, KjListe l) = d.ListeGuncelle(id, gelen, gelen.Surum, OturumYardimcilari.KullaniciAdi(c));
            // Unknown list id.
            if (sonuc == KjDeposu.Sonuc.Yok)
            {
                return OturumYardimcilari.Hata("Liste bulunamadı.", 404);
            }
            // On conflict the message names whoever last changed the stored list.
            if (sonuc == KjDeposu.Sonuc.Cakisma)
            {
                return OturumYardimcilari.Hata("Bu liste " + l.Guncelleyen + " tarafından az önce değiştirildi. Liste yeniden yüklenecek.", 409);
            }
            kayit.Yaz(OturumYardimcilari.KullaniciAdi(c), OturumYardimcilari.Ip(c), "KJ listesi kaydet", $"{l.Ad} ({l.Girdiler.Count} satır)", "Tamam");
            return Results.Json(l, KjDeposu.Json);
        }).Yetki("kj_yayin");

        // As with templates, the list is read first so its name is available for the audit entry.
        g.MapDelete("/listeler/{id}", (HttpContext c, string id, KjDeposu d, IslemKaydi kayit) =>
        {
            KjListe? l = d.Liste(id);
            if (l == null || !d.ListeSil(id))
            {
                return OturumYardimcilari.Hata("Liste bulunamadı.", 404);
            }
            kayit.Yaz(OturumYardimcilari.KullaniciAdi(c), OturumYardimcilari.Ip(c), "KJ listesi sil", l.Ad, "Tamam");
            return Results.Json(new { ok = true });
        }).Yetki("kj_yayin");

        // --- Canlı yayın ---
        // Yayındaki KJ'lerin durumu motordan sorulur.
        g.MapGet("/canli/durum", async (PlayoutKanali k, CancellationToken t) =>
        {
            // The status query sends no arguments and an empty user and IP. It has a 5-second
            // timeout and is bound to the request's cancellation token, and it is not audited.
            ControlResponse r = await k.GonderAsync("kj.liste", null, "", "", TimeSpan.FromSeconds(5), t);
            return YayinUclari.Cevap(r);
        }).KjOkuma();

        // "Take to air" sends the template id, name, data, the exit wait from CikisBeklemesi, and
        // the colour. yerinde is true only when the template's Yayindayken setting is exactly
        // "yerinde".
        g.MapPost("/canli/al", (HttpContext c, CanliIstegi i, KjDeposu d, KjDisaAktarim cikis, PlayoutKanali k, IslemKaydi kayit) =>
            CanliKomut(c, i, d, cikis, k, kayit, "kj.al", "KJ yayına al",
                (s, veri, renk) => new { sablonId = s.Id, ad = s.Ad, veri, cikis = CikisBeklemesi(s), yerinde = s.Ayarlar.Yayindayken == "yerinde", renk })).Yetki("kj_yayin");

        // Update sends only the id, the new data and the colour; it has no exit wait.
        g.MapPost("/canli/guncelle", (HttpContext c, CanliIstegi i, KjDeposu d, KjDisaAktarim cikis, PlayoutKanali k, IslemKaydi kayit) =>
            CanliKomut(c, i, d, cikis, k, kayit, "kj.guncelle", "KJ güncelle",
                (s, veri, renk) => new { sablonId = s.Id, veri, renk })).Yetki("kj_yayin");

        // Remove ignores the data and colour and sends the id and exit wait, so the engine can let
        // the exit animation finish.
        g.MapPost("/canli/kaldir", (HttpContext c, CanliIstegi i, KjDeposu d, KjDisaAktarim cikis, PlayoutKanali k, IslemKaydi kayit) =>
            CanliKomut(c, i, d, cikis, k, kayit, "kj.kaldir", "KJ kaldır",
                (s, _, _) => new { sablonId = s.Id, cikis = CikisBeklemesi(s) })).Yetki("kj_yayin");

        // Önizleme: programa dokunmadan önizleme katmanına boya.
        g.MapPost("/canli/onizle", (HttpContext c, CanliIstegi i, KjDeposu d, KjDisaAktarim cikis, PlayoutKanali k, IslemKaydi kayit) =>
            CanliKomut(c, i, d, cikis, k, kayit, "kj.onizle", "KJ önizle (Playout)",
                (s, veri, _) => new { sablonId = s.Id, ad = s.Ad, veri })).Yetki("kj_yayin");

        // Renk ayarları motora gönderilir; aynı kullanıcı ve şablon için denetim kaydı en çok 30 saniyede
        // bir yazılır, hata her zaman yazılır.
        g.MapPost("/canli/renk", async (HttpContext c, RenkIstegi i, KjDeposu d, PlayoutKanali k, IslemKaydi kayit) =>
        {
            // A missing SablonId and an unknown id both give 404.
            KjSablon? s = i.SablonId == null ? null : d.Sablon(i.SablonId);
            if (s == null)
            {
                return Yok();
            }
            if (i.Renk == null)
            {
                return OturumYardimcilari.Hata("Renk ayarları gelmedi.", 400);
            }
            (KjRenk? renk, string? hata) = i.Renk.Temiz();
            // Temiz returns either a cleaned colour or an error text; a null colour with no text
            // gets a generic message.
            if (renk == null)
            {
                return OturumYardimcilari.Hata(hata ?? "Renk ayarları geçersiz.", 400);
            }
            ControlResponse r = await k.GonderAsync("kj.renk", new { sablonId = s.Id, ad = s.Ad, renk },
                OturumYardimcilari.KullaniciAdi(c), OturumYardimcilari.Ip(c), TimeSpan.FromSeconds(15));
            string anahtar = OturumYardimcilari.KullaniciAdi(c) + "|" + s.Id;
            DateTime simdi = DateTime.UtcNow;
            // An audit entry is written when the send failed, when this user and template have no
            // earlier entry, or when more than 30 seconds have passed. For example, saves at 0 s,
            // 20 s and 31 s log at 0 s and 31 s only.
            if (!r.Ok || !SonRenkKaydi.TryGetValue(anahtar, out DateTime son) || simdi - son > TimeSpan.FromSeconds(30))
            {
                // The timestamp is updated whenever an entry is written, including an entry for a
                // failure.
                SonRenkKaydi[anahtar] = simdi;
                kayit.Yaz(OturumYardimcilari.KullaniciAdi(c), OturumYardimcilari.Ip(c), "KJ renk ayarları", s.Ad,
                    r.Ok ? "Tamam" : "Hata: " + r.Hata);
            }
            return YayinUclari.Cevap(r);
        }).Yetki("kj_yayin");

        // Remove-all has a 30-second timeout and is audited on both success and failure.
        g.MapPost("/canli/hepsini-kaldir", async (HttpContext c, PlayoutKanali k, IslemKaydi kayit) =>
        {
            ControlResponse r = await k.GonderAsync("kj.hepsini_kaldir", null, OturumYardimcilari.KullaniciAdi(c),
                OturumYardimcilari.Ip(c), TimeSpan.FromSeconds(30));
            kayit.Yaz(OturumYardimcilari.KullaniciAdi(c), OturumYardimcilari.Ip(c), "Bütün KJ'leri kaldır", "",
                r.Ok ? "Tamam" : "Hata: " + r.Hata);
            return YayinUclari.Cevap(r);
        }).Yetki("kj_yayin");
    }

    // Renk ayarlarının son denetim kaydı zamanları (kullanıcı|şablon).
    private static readonly ConcurrentDictionary<string, DateTime> SonRenkKaydi = new();

    /// <summary>
    /// Shared body of the live commands. It finds the template, checks the optional colour, makes
    /// sure the engine HTML exists, prepares assets, sends komut with the payload built by
    /// argumanlar, and audits the reply. An early return means nothing is sent.
    /// </summary>
    private static async Task<IResult> CanliKomut(HttpContext c, CanliIstegi i, KjDeposu d, KjDisaAktarim cikis,
        PlayoutKanali k, IslemKaydi kayit, string komut, string islemAdi, Func<KjSablon, Dictionary<string, string>, KjRenk?, object> argumanlar)
    {
        // A missing SablonId and an unknown id both give 404.
        KjSablon? s = i.SablonId == null ? null : d.Sablon(i.SablonId);
        if (s == null)
        {
            return Yok();
        }

        // Renk ayarları geldiyse önce doğrulanır.
        KjRenk? renk = null;
        // Colour is optional; when present it must pass Temiz, otherwise a 400 is returned and
        // nothing is sent.
        if (i.Renk != null)
        {
            (KjRenk? r, string? hata) = i.Renk.Temiz();
            if (r == null)
            {
                return OturumYardimcilari.Hata(hata ?? "Renk ayarları geçersiz.", 400);
            }
            renk = r;
        }

        // The engine file is exported on demand only if it is missing; an export failure stops the
        // command with 500.
        if (!File.Exists(cikis.HtmlYolu(s.Id)))
        {
            string? hata = DisaAktar(cikis, s);
            if (hata != null)
            {
                return OturumYardimcilari.Hata("Şablon yayın motoru için hazırlanamadı: " + hata, 500);
            }
        }

        // Every data value, text or not, is passed to VarlikHazirla, which receives each one as a
        // candidate asset name.
        Dictionary<string, string> veri = KjDogrulama.Veri(i.Veri);
        foreach (string ad in veri.Values)
        {
            cikis.VarlikHazirla(ad);
        }

        ControlResponse cevap = await k.GonderAsync(komut, argumanlar(s, veri, renk),
            OturumYardimcilari.KullaniciAdi(c), OturumYardimcilari.Ip(c), TimeSpan.FromSeconds(30));

        // The audit detail is the template name plus the first non-blank value, cut to 60
        // characters; a 75-character value contributes its first 60 characters.
        string ilkDeger = veri.Values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "";
        kayit.Yaz(OturumYardimcilari.KullaniciAdi(c), OturumYardimcilari.Ip(c), islemAdi,
            s.Ad + (ilkDeger.Length == 0 ? "" : " — " + (ilkDeger.Length > 60 ? ilkDeger[..60] : ilkDeger)),
            cevap.Ok ? "Tamam" : "Hata: " + cevap.Hata);
        return YayinUclari.Cevap(cevap);
    }

    /// <summary>Şablonun çıkış süresinden çıkış beklemesi.</summary>
    public static int CikisBeklemesi(KjSablon s)
    {
        // Adds a 500 ms margin to a positive exit time, so 800 becomes 1300, while zero or
        // negative becomes 0.
        int cikis = KjDogrulama.CikisSuresiMs(s);
        return cikis > 0 ? cikis + 500 : 0;
    }

    /// <summary>
    /// Names the distinct, non-empty media asset names across all layers; layers without Medya are
    /// skipped.
    /// </summary>
    private static IEnumerable<string> KullanilanVarliklar(KjSablon s) =>
        s.Katmanlar.Select(k => k.Medya?.Varlik).Where(a => !string.IsNullOrEmpty(a)).Distinct()!;

    /// <summary>Şablonu yayın motoru için dışa aktarır; başarısız olursa uyarı metnini döndürür.</summary>
    private static string? DisaAktar(KjDisaAktarim cikis, KjSablon s)
    {
        // Returns null on success. On failure it logs the error and returns a warning text that
        // includes the exception message, which the callers pass back to the client.
        try
        {
            cikis.Yaz(s);
            return null;
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "KJ şablonu yayın motoru için yazılamadı: " + s.Id);
            return "Yayın motoru dosyası yazılamadı (" + ex.Message + ")";
        }
    }

    /// <summary>
    /// Body for template create and update; KucukResim is the optional thumbnail handed to
    /// KucukResimKaydet.
    /// </summary>
    public sealed record SablonKaydi(KjSablon Sablon, string? KucukResim);

    public sealed record AdIstegi(string Ad);

    /// <summary>
    /// Body for the live commands; Veri holds the field values and Renk the optional colour
    /// settings.
    /// </summary>
    public sealed record CanliIstegi(string SablonId, Dictionary<string, string> Veri, KjRenk? Renk = null);

    public sealed record RenkIstegi(string SablonId, KjRenk Renk);

    /// <summary>
    /// Package shape for .ikrakj files; Varliklar maps asset names to base64 content.
    /// </summary>
    public sealed record IkrakjDosyasi(string Bicim, int Surum, KjSablon Sablon, Dictionary<string, string> Varliklar);
}
