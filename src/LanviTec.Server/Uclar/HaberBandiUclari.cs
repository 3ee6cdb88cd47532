/*
 * Serves a news ticker over HTTP: one public read-only feed plus a group of console routes that
 * edit, publish, order, delete and restore its list items. ServisleriEkle must run during service
 * registration so that HaberBandiDeposu and BantVeriServisi exist as singletons before Esle maps
 * routes that inject them. The public feed reads the stored document, filters each list by its
 * settings switch and by item state, and merges in weather, prayer and currency data from
 * BantVeriServisi. Console routes take small nullable request records, default missing fields,
 * call the store, write an audit entry through IslemKaydi and answer with a JSON `tamam` flag.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using LanviTec.Server.Altyapi;
using LanviTec.Server.Guvenlik;
using LanviTec.Server.HaberBandi;
using LanviTec.Server.Veri;
using Microsoft.AspNetCore.Builder;

namespace LanviTec.Server.Uclar;

/// <summary>Haber bandı uçları: dışa açık bant verisi ve konsol için getir, ekle, düzenle,
/// sil, yayın ve ayar işlemleri.</summary>
public static class HaberBandiUclari
{
    /// <summary>Yol durumu nedenleri.</summary>
    public static readonly string[] YolNedenleri =
        { "Kar ve Tipi", "Heyelan", "Sel Tahribatı", "Çökme", "Yol Çalışması", "Baraj Çalışması", "Diğer" };

    public static void ServisleriEkle(Microsoft.Extensions.DependencyInjection.IServiceCollection s)
    {
        s.AddSingleton<HaberBandiDeposu>();
        s.AddSingleton<BantVeriServisi>();
        // The factory returns the already registered singleton, so the hosted background work and
        // the endpoints share one BantVeriServisi instance.
        s.AddHostedService(sp => sp.GetRequiredService<BantVeriServisi>());
    }

    public static void Esle(WebApplication app)
    {
        // ---- dışa açık bant verisi ----
        app.MapGet("/api/bant/veri", async (HttpContext c, HaberBandiDeposu depo, BantVeriServisi veri, CancellationToken t) =>
        {
            // Any origin may read this route with GET, so pages on other origins can fetch the
            // feed. The console group below does not set these headers.
            c.Response.Headers.AccessControlAllowOrigin = "*";
            c.Response.Headers.AccessControlAllowMethods = "GET";
            veri.Kullanildi();
            var b = depo.Belge();
            var saat = TurkiyeSaati(DateTime.UtcNow);
            // When weather is off, a pair of empty arrays keeps both the `hava` and `havaIkon`
            // keys present with the same shape.
            var hava = b.Ayarlar.Hava ? veri.Hava() : (new JsonArray(), new JsonArray());
            // Haber, yol and iletisim are each gated by their own switch and then by AcikMetinler.
            // SonDakika has no switch here and is always filtered only by item state. The currency
            // lookup is awaited with the request's cancellation token.
            var doc = new JsonObject
            {
                ["surum"] = b.Surum,
                ["saat"] = saat.ToString("HH:mm"),
                ["ayarlar"] = JsonSerializer.SerializeToNode(b.Ayarlar, new JsonSerializerOptions(JsonSerializerDefaults.Web)),
                ["haber"] = b.Ayarlar.Haber ? AcikMetinler(b.Haber) : new JsonArray(),
                ["sonDakika"] = AcikMetinler(b.SonDakika),
                ["yol"] = b.Ayarlar.Yol ? AcikMetinler(b.Yol) : new JsonArray(),
                ["iletisim"] = b.Ayarlar.Iletisim ? AcikMetinler(b.Iletisim) : new JsonArray(),
                ["hava"] = hava.Item1,
                ["havaIkon"] = hava.Item2,
                // Namaz kapalıysa boş başlık ve boş liste gider.
                ["namaz"] = b.Ayarlar.Namaz ? veri.Namaz(DateTime.UtcNow) : new JsonObject { ["baslik"] = "", ["liste"] = new JsonArray() },
                ["doviz"] = await veri.DovizAsync(b.Ayarlar.Doviz, t),
            };
            // The JsonObject is serialized once and sent as raw text with an explicit UTF-8
            // content type.
            return Results.Text(doc.ToJsonString(), "application/json; charset=utf-8");
        });

        // ---- konsol ----
        var g = app.MapGroup("/api/bant");
        // Unlike the public feed, this returns the whole stored document, closed items included,
        // plus the lookup lists the console needs. It requires the "izle" permission.
        g.MapGet("", (HaberBandiDeposu depo, SunucuAyarlari ayar, VeriServisi veriServisi) => Results.Json(new
        {
            belge = depo.Belge(),
            dovizTurleri = HaberBandiDeposu.DovizTurleri,
            azamiUzunluk = HaberBandiDeposu.EnUzunMetin,
            tekSatir = HaberBandiSablonu.Secili(ayar),
            haberKaynaklari = veriServisi.HaberKaynaklariListesi().Select(k => new { ad = k.Item1, url = k.Item2 }),
            yolNedenleri = YolNedenleri,
        })).Yetki("izle");

        g.MapPost("/getir", async (HttpContext c, GetirIstegi i, HaberBandiDeposu depo,
            BantVeriServisi veri, IslemKaydi kayit, CancellationToken t) =>
        {
            // Cancellation is rethrown so it is not reported as a 400. Only BantHatasi, VeriHatasi
            // and HttpRequestException become 400 responses; other exceptions propagate.
            try
            {
                var liste = i.Liste ?? "";
                // Source settings are saved only when at least one is supplied, and before
                // fetching, so the fetch runs with them.
                if (i.Haber != null || i.Yol != null) depo.KaynakAyariKaydet(liste, i.Haber, i.Yol);
                var (sayi, silinen) = await veri.KaynaktanGetirAsync(liste, c.KullaniciAdi(), t);
                // Yeni satırların yayında olup olmadığı listenin otomatik yayın ayarına bağlıdır.
                var ayarlar = depo.Belge().Ayarlar;
                // "yol" maps to OtoYol and "sondakika" to OtoSonDakika; any other value, including
                // "haber" and "", falls back to OtoHaber. The flag is read after the fetch, from
                // the current document.
                var acik = liste == "yol" ? ayarlar.OtoYol.OtomatikYayin
                    : liste == "sondakika" ? ayarlar.OtoSonDakika.OtomatikYayin
                    : ayarlar.OtoHaber.OtomatikYayin;
                // Example: list "yol", sayi 3, silinen 2, publishing off gives "Yol durumu: 3 yeni
                // satır (kapalı), 2 eski satır silindi". The suffix is omitted when silinen is 0.
                kayit.Yaz(c.KullaniciAdi(), c.Ip(), "Haber bandı: kaynaktan getir",
                    $"{ListeAdi(liste)}: {sayi} yeni satır ({(acik ? "yayında" : "kapalı")})" +
                    (silinen > 0 ? $", {silinen} eski satır silindi" : ""), "Tamam");
                return Results.Json(new { tamam = true, sayi, silinen, yayinda = acik });
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e) when (e is BantHatasi or VeriHatasi or HttpRequestException)
            { return Results.Json(new { hata = e.Message }, statusCode: 400); }
        }).Yetki("haber_bandi");

        // Kaynak ayarını getirmeden yalnızca kaydeder.
        g.MapPost("/kaynak-ayari", (GetirIstegi i, HaberBandiDeposu depo) => Guvenli(() =>
        { depo.KaynakAyariKaydet(i.Liste ?? "", i.Haber, i.Yol); return Results.Json(new { tamam = true }); })).Yetki("haber_bandi");

        g.MapPost("/yayin", (HttpContext c, YayinIstegi i, HaberBandiDeposu depo, IslemKaydi kayit) => Guvenli(() =>
        {
            // A missing Acik counts as false, so a request without it removes the items from
            // publication.
            int say = depo.YayinAyarla(i.Liste ?? "", i.Idler ?? new (), i.Acik ?? false);
            kayit.Yaz(c.KullaniciAdi(), c.Ip(), (i.Acik ?? false) ? "Haber bandı: yayına aç" : "Haber bandı: yayından kaldır", $"{ListeAdi(i.Liste)}: {say} satır", "Tamam");
            return Results.Json(new { tamam = true, sayi = say });
        })).Yetki("haber_bandi");

        g.MapPost("/ekle", (HttpContext c, EkleIstegi i, HaberBandiDeposu depo, IslemKaydi kayit) => Guvenli(() =>
        {
            // Example: "a\r\n   \r\n b " becomes ["a", "b"]. CRs are dropped, each line is
            // trimmed, and blank lines are discarded.
            var satirlar = (i.Metin ?? "").Replace("\r", "").Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            int sayi = depo.Ekle(i.Liste ?? "", satirlar, c.KullaniciAdi(), i.Basa ?? false);
            // Only the first added line is logged, shortened by Kisalt. With no lines,
            // FirstOrDefault gives null, which Kisalt turns into "".
            kayit.Yaz(c.KullaniciAdi(), c.Ip(), "Haber bandı: ekle", $"{ListeAdi(i.Liste)}: {sayi} satır — {Kisalt(satirlar.FirstOrDefault())}", "Tamam");
            return Results.Json(new { tamam = true, sayi });
        })).Yetki("haber_bandi");

        g.MapPost("/guncelle", (HttpContext c, GuncelleIstegi i, HaberBandiDeposu depo, IslemKaydi kayit) => Guvenli(() =>
        {
            depo.Guncelle(i.Liste ?? "", i.Id ?? "", i.Metin ?? "", c.KullaniciAdi());
            kayit.Yaz(c.KullaniciAdi(), c.Ip(), "Haber bandı: düzenle", ListeAdi(i.Liste) + ": " + Kisalt(i.Metin), "Tamam");
            return Results.Json(new { tamam = true });
        })).Yetki("haber_bandi");

        g.MapPost("/sil", (HttpContext c, SilIstegi i, HaberBandiDeposu depo, IslemKaydi kayit) => Guvenli(() =>
        {
            int say = depo.Sil(i.Liste ?? "", i.Idler ?? new (), c.KullaniciAdi());
            // The retention figure in this log text is fixed and is not read from
            // HaberBandiDeposu.SilinenSaklamaSuresi.
            kayit.Yaz(c.KullaniciAdi(), c.Ip(), "Haber bandı: sil", $"{ListeAdi(i.Liste)}: {say} satır (24 saat Silinenler'de)", "Tamam");
            return Results.Json(new { tamam = true, sayi = say });
        })).Yetki("haber_bandi");

        // Silinenler: listele, geri getir, kalıcı sil.
        g.MapGet("/silinenler", (HaberBandiDeposu depo) => Results.Json(new { ogeler = depo.Silinenler(), saatlik = (int)HaberBandiDeposu.SilinenSaklamaSuresi.TotalHours }))
            .Yetki("izle");
        g.MapPost("/silinenler/geri", (HttpContext c, SilinenIstegi i, HaberBandiDeposu depo, IslemKaydi kayit) => Guvenli(() =>
        {
            int say = depo.GeriGetir(i.Idler ?? new());
            kayit.Yaz(c.KullaniciAdi(), c.Ip(), "Haber bandı: silineni geri getir", $"{say} satır", "Tamam");
            return Results.Json(new { tamam = true, sayi = say });
        })).Yetki("haber_bandi");
        g.MapPost("/silinenler/bosalt", (HttpContext c, SilinenIstegi i, HaberBandiDeposu depo, IslemKaydi kayit) => Guvenli(() =>
        {
            // Idler is passed through as is, null included, unlike the restore route, which
            // replaces null with an empty list.
            int say = depo.SilinenleriBosalt(i.Idler);
            kayit.Yaz(c.KullaniciAdi(), c.Ip(), "Haber bandı: silinenleri kalıcı sil", $"{say} satır", "Tamam");
            return Results.Json(new { tamam = true, sayi = say });
        })).Yetki("haber_bandi");

        // Bu listenin getirme geçmişini sıfırlar.
        g.MapPost("/gecmisi-unut", (HttpContext c, GecmisIstegi i, HaberBandiDeposu depo, IslemKaydi kayit) => Guvenli(() =>
        {
            int say = depo.GecmisiUnut(i.Liste ?? "");
            kayit.Yaz(c.KullaniciAdi(), c.Ip(), "Haber bandı: getirme geçmişini unut", $"{ListeAdi(i.Liste)}: {say} kayıt", "Tamam");
            return Results.Json(new { tamam = true, sayi = say });
        })).Yetki("haber_bandi");

        // Reordering writes no audit entry, unlike the other editing routes.
        g.MapPost("/sirala", (HttpContext c, SiralaIstegi i, HaberBandiDeposu depo) => Guvenli(() =>
        {
            depo.Sirala(i.Liste ?? "", i.Idler ?? new ());
            return Results.Json(new { tamam = true });
        })).Yetki("haber_bandi");

        // The body is a whole BantAyarlari object handed to the store; the audit entry records
        // only the speed.
        g.MapPut("/ayarlar", (HttpContext c, BantAyarlari a, HaberBandiDeposu depo, IslemKaydi kayit) => Guvenli(() =>
        {
            depo.AyarlariKaydet(a);
            kayit.Yaz(c.KullaniciAdi(), c.Ip(), "Haber bandı: ayarlar", $"hız {a.Hiz}", "Tamam");
            return Results.Json(new { tamam = true });
        })).Yetki("haber_bandi");
    }

    // Doğrulama hataları (BantHatasi) 500 değil 400 ile düşsün.
    private static IResult Guvenli(Func<IResult> is_)
    {
        // Only BantHatasi is turned into a 400; any other exception propagates to the host.
        try { return is_(); }
        catch (BantHatasi e) { return OturumYardimcilari.Hata(e.Message, 400); }
    }

    /// <summary>
    /// Unknown list keys are echoed unchanged, and null becomes "".
    /// </summary>
    private static string ListeAdi(string? l) => l switch
    {
        "haber" => "Haberler", "sondakika" => "Son dakika", "yol" => "Yol durumu", "iletisim" => "İletişim", _ => l ?? "",
    };

    /// <summary>
    /// Text of 80 characters or fewer is returned as is. Example: a 100-character string becomes
    /// its first 80 characters plus "…" (81 in all), and null becomes "".
    /// </summary>
    private static string Kisalt(string? s) => s == null || s.Length <= 80 ? s ?? "" : s[..80] + "…";

    /// <summary>UTC'yi Türkiye saatine çevirir; saat dilimi bulunamazsa UTC+3.</summary>
    private static DateTime TurkiyeSaati(DateTime utc)
    {
        // If the time zone id cannot be found or loaded, the bare catch falls back to a fixed
        // offset of UTC plus three hours with no daylight rule.
        try { return TimeZoneInfo.ConvertTimeFromUtc(utc, TimeZoneInfo.FindSystemTimeZoneById("Turkey Standard Time")); }
        catch { return utc.AddHours(3); }
    }

    /// <summary>Kapalı olmayan öğelerin metinleri.</summary>
    internal static JsonArray AcikMetinler(List<BantOgesi> l) =>
        new JsonArray(l.Where(o => !o.Kapali).Select(o => (JsonNode?)JsonValue.Create(o.Metin)).ToArray());

    // ---- istek biçimleri ----
    public sealed record EkleIstegi(string? Liste, string? Metin, bool? Basa);
    public sealed record GuncelleIstegi(string? Liste, string? Id, string? Metin);
    public sealed record SilIstegi(string? Liste, List<string>? Idler);
    public sealed record SiralaIstegi(string? Liste, List<string>? Idler);
    /// <summary>liste + isteğe bağlı kaynak ayarı.</summary>
    public sealed record GetirIstegi(string? Liste, OtoHaberAyarlari? Haber, OtoYolAyarlari? Yol);
    /// <summary>
    /// A null Acik is treated as false by the /yayin route.
    /// </summary>
    public sealed record YayinIstegi(string? Liste, List<string>? Idler, bool? Acik);
    /// <summary>
    /// Shared by the restore and the permanent-delete routes.
    /// </summary>
    public sealed record SilinenIstegi(List<string>? Idler);
    public sealed record GecmisIstegi(string? Liste);
}
