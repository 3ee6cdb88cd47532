/*
 * Maps the HTTP endpoints under /api/veri and shapes their JSON replies. The read endpoints
 * (piyasa, hava, namaz, haber) all go through Cevapla, which adds cross-origin headers and turns
 * VeriHatasi into a 503. The province and district lookups add the same headers themselves. The
 * prayer-time settings and preview endpoints check login and roles inline. The data-source
 * endpoints leave role checks to OturumYardimcilari.Yetki.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using LanviTec.Server.Altyapi;
using LanviTec.Server.Guvenlik;
using LanviTec.Server.Veri;
using Microsoft.AspNetCore.Http.HttpResults;

namespace LanviTec.Server.Uclar;

public static class VeriUclari
{
    public static void Esle(WebApplication app)
    {
        var b = app.MapGroup("/api/veri");

        b.MapGet("/piyasa", (HttpContext c, VeriServisi v, System.Threading.CancellationToken t) =>
            Cevapla(c, () => v.PiyasaAsync(t)));

        b.MapGet("/hava", (HttpContext c, string yer, VeriServisi v, System.Threading.CancellationToken t) =>
            Cevapla(c, () => v.HavaAsync(yer, t)));

        // A blank or whitespace yontem becomes null. Vakitler runs inside the delegate that
        // Cevapla calls within its try block, so a VeriHatasi from it still becomes a 503.
        b.MapGet("/namaz", async (HttpContext c, string yer, string? yontem, bool? hanefi, NamazServisi n) => await Cevapla(c,
            () => Task.FromResult(n.Vakitler(yer, string.IsNullOrWhiteSpace(yontem) ? null : yontem, hanefi))));

        b.MapGet("/haber", (HttpContext c, string? kaynak, VeriServisi v, System.Threading.CancellationToken t) =>
            Cevapla(c, () => v.HaberAsync(kaynak, t)));

        // --- Namaz konumu: ülkedeki illerin ilçeleri ---
        b.MapGet("/iller", (HttpContext c) =>
        {
            Izinler(c);
            return Results.Json(new { iller = Iller.Tumu.Select(i => i.Ad) });
        });

        // The il parameter and each stored province name are both passed through Katla before
        // comparing, so the match uses folded forms rather than exact text. Only the "TR" list is
        // searched, and the first match wins.
        b.MapGet("/ilceler", (HttpContext c, string il, NamazServisi n) =>
        {
            Izinler(c);
            var tumu = n.Ulke("TR");
            string ara = NamazServisi.Katla(il);
            var bulunan = tumu.FirstOrDefault(
                x => NamazServisi.Katla(x.Il) == ara);
            // When no province matches, the reply is a 503 with a message rather than an empty
            // list.
            return bulunan != null
                ? Results.Json(new { ilceler = bulunan.Ilceler.Select(x => x.Ad) })
                : Results.Json(new { hata = "İl bulunamadı." }, statusCode: StatusCodes.Status503ServiceUnavailable);
        });

        // --- Namaz vakti ayarları (hazır yerler, ülkeler, yöntemler) ---
        b.MapGet("/namaz-ayarlari", (HttpContext c, NamazServisi n) =>
        {
            // Any signed-in user may read the settings; yetkili tells the client whether a save
            // would pass NamazAyariYetkisi.
            if (c.User.Identity?.IsAuthenticated != true)
                return Results.Json(new { hata = "Oturum açmanız gerekiyor." }, statusCode: StatusCodes.Status401Unauthorized);
            return Results.Json(new
            {
                ayar = n.Ayarlar(),
                yontemler = NamazHesabi.Yontemler.Select(y => new { y.Kod, y.Ad }),
                ulkeler = n.UlkeKodlari(),
                hazirYerler = NamazServisi.HazirYerler,
                yetkili = NamazAyariYetkisi(c),
            }, NamazServisi.JsonSecenekleri);
        });

        b.MapPut("/namaz-ayarlari", (HttpContext c, NamazAyarlari a, NamazServisi n, IslemKaydi kayit) =>
        {
            // The login check runs before the role check, so an anonymous caller gets 401 and a
            // signed-in caller without a role gets 403.
            if (c.User.Identity?.IsAuthenticated != true)
                return Results.Json(new { hata = "Oturum açmanız gerekiyor." }, statusCode: StatusCodes.Status401Unauthorized);
            if (!NamazAyariYetkisi(c))
                return Results.Json(new { hata = "Bu işlem için yetkiniz yok." }, statusCode: StatusCodes.Status403Forbidden);
            string? hata = n.AyarlariKaydet(a);
            // The audit entry is written whether the save succeeded or failed. On success its
            // detail is read back through Ayarlar() after saving, so it shows the stored place and
            // method. On failure the detail is empty and the error text becomes the result.
            kayit.Yaz(OturumYardimcilari.KullaniciAdi(c), OturumYardimcilari.Ip(c), "Namaz vakti ayarları",
                hata == null ? n.Ayarlar().Konum.Ad + ", yöntem: " + n.Ayarlar().Yontem : "",
                hata ?? "Tamam");
            if (hata != null) return OturumYardimcilari.Hata(hata, 400);
            return Results.Json(new { basarili = true, ayar = n.Ayarlar() },
                NamazServisi.JsonSecenekleri);
        });

        // --- Anlaşılır vakit önizlemesi ---
        // Seçilen yer/yöntem/mezhep ve düzeltme için vakitleri önizler.
        b.MapPost("/namaz-onizle", (HttpContext c, NamazOnizlemeIstegi istek, NamazServisi n) =>
        {
            // Preview needs only a login, not a role, and does not add the cross-origin headers.
            if (c.User.Identity?.IsAuthenticated != true)
                return Results.Json(new { hata = "Oturum açmanız gerekiyor." }, statusCode: StatusCodes.Status401Unauthorized);
            try
            {
                var sonuc = n.Onizle(istek.Yer, istek.Yontem, istek.Hanefi, istek.Duzeltme);
                return Results.Text(sonuc.ToJsonString(), "application/json; charset=utf-8");
            }
            catch (VeriHatasi ex)
            {
                // VeriHatasi here becomes a 400, unlike the 503 that Cevapla returns.
                return OturumYardimcilari.Hata(ex.Message, 400);
            }
        });

        // --- Veri kaynakları (ayrı yetki: kj_tasarim) ---
        OturumYardimcilari.Yetki(b.MapGet("/haber-kaynaklari", (VeriServisi v) =>
            Results.Json(new { kaynaklar = v.Ayarlar().HaberKaynaklari.Select(k => k.Ad) })), "kj_tasarim");

        OturumYardimcilari.Yetki(b.MapGet("/ayarlar", (VeriServisi v) =>
            Results.Json(new { ayar = v.Ayarlar(), durum = v.Durum() })), "yonetici");

        // The log detail counts the submitted news sources, using 0 when the list is null, even
        // when saving then fails.
        OturumYardimcilari.Yetki(b.MapPut("/ayarlar", (HttpContext c, VeriAyarlari a, VeriServisi v, IslemKaydi kayit) =>
        {
            string? hata = v.AyarlariKaydet(a);
            kayit.Yaz(OturumYardimcilari.KullaniciAdi(c), OturumYardimcilari.Ip(c), "Veri kaynakları ayarı",
                $"{a.HaberKaynaklari?.Count ?? 0} haber kaynağı", hata ?? "Tamam");
            if (hata != null) return OturumYardimcilari.Hata(hata, 400);
            return Results.Json(new { basarili = true });
        }), "yonetici");
    }

    // --- Yardımcılar ---

    private static bool NamazAyariYetkisi(HttpContext c)
        => OturumYardimcilari.YetkisiVar(c, "yonetici") || OturumYardimcilari.YetkisiVar(c, "kj_tasarim")
              || OturumYardimcilari.YetkisiVar(c, "haber_bandi");

    /// <summary>
    /// Allows any origin and only GET. It is called before the reply is built, so the headers go
    /// out with both success and error replies.
    /// </summary>
    private static void Izinler(HttpContext c)
    {
        c.Response.Headers["Access-Control-Allow-Origin"] = "*";
        c.Response.Headers["Access-Control-Allow-Methods"] = "GET";
    }

    // --- Vakit önizleme isteği ---

    /// <summary>
    /// Önizleme isteği — yer, yöntem, mezhep ve düzeltme dizisi.
    /// </summary>
    private sealed record NamazOnizlemeIstegi(NamazYeri Yer, string Yontem, bool? Hanefi, int[] Duzeltme);

    /// <summary>
    /// The JsonObject is written as raw JSON text with an explicit UTF-8 content type. Only
    /// VeriHatasi is caught, so any other exception propagates out of the endpoint.
    /// </summary>
    private static async Task<IResult> Cevapla(HttpContext c, Func<Task<JsonObject>> al)
    {
        Izinler(c);
        try
        {
            var sonuc = await al();
            return Results.Text(sonuc.ToJsonString(), "application/json; charset=utf-8");
        }
        catch (VeriHatasi ex)
        {
            return Results.Json(new { hata = ex.Message }, statusCode: StatusCodes.Status503ServiceUnavailable);
        }
    }
}
