/*
 * Registers the administrator endpoints for managing users and for reading the operation log, and
 * passes each one to OturumYardimcilari.Yetki with "yonetici". The create, update and delete
 * handlers follow the same flow. Each calls a KullaniciDeposu method that returns an error string
 * or null. It then writes an IslemKaydi entry with the acting user, client IP, action, a summary
 * and either the error or "Tamam". Finally it returns that error with status 400, or JSON {ok =
 * true}. The entry is written whether or not the change succeeded.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http.HttpResults;
using LanviTec.Server.Altyapi;
using LanviTec.Server.Guvenlik;

namespace LanviTec.Server.Uclar;

/// <summary>Kullanıcı yönetimi uçları — sadece "yonetici" rolü.</summary>
public static class KullaniciUclari
{
    public static void Esle(WebApplication app)
    {
        var g = app.MapGroup("/api/kullanicilar");

        // Users are sorted by name, and only the listed fields are sent, so no password data is
        // included. The permission catalogue and preset roles come with them so the client can
        // build its editing form.
        OturumYardimcilari.Yetki(g.MapGet("", (KullaniciDeposu depo) => Results.Json(new
        {
            kullanicilar = depo.Tumu().OrderBy(x => x.KullaniciAdi).Select(k => new
            {
                k.KullaniciAdi, k.AdSoyad, k.Yetkiler, k.Aktif, k.Olusturuldu, k.Olusturan, k.SonGiris, k.SonGirisIp
            }),
            yetkiler = Yetkiler.Tumu.Select(y => new { anahtar = y.Anahtar, ad = y.Ad, aciklama = y.Aciklama }),
            roller = Yetkiler.HazirRoller.Select(r => new { ad = r.Ad, yetkiler = r.Yetki }),
        })), "yonetici");

        OturumYardimcilari.Yetki(g.MapPost("", (HttpContext c, YeniKullanici y, KullaniciDeposu depo, IslemKaydi kayit) =>
        {
            // Missing body fields are replaced with empty strings or an empty list, leaving
            // validation to the store, and the caller's name is stored as the creator.
            var hata = depo.Ekle(y.KullaniciAdi ?? "", y.AdSoyad ?? "", y.Sifre ?? "",
                y.Yetkiler ?? new List<string>(), OturumYardimcilari.KullaniciAdi(c));
            var ad = KullaniciDeposu.Normalize(y.KullaniciAdi);
            kayit.Yaz(OturumYardimcilari.KullaniciAdi(c), OturumYardimcilari.Ip(c), "Kullanıcı ekle",
                ad + " [" + string.Join(",", Yetkiler.Temizle(y.Yetkiler)) + "]", hata ?? "Tamam");
            return hata != null ? OturumYardimcilari.Hata(hata, 400) : Results.Json(new { ok = true });
        }), "yonetici");

        OturumYardimcilari.Yetki(g.MapPut("/{ad}", (HttpContext c, string ad, KullaniciDegisikligi d, KullaniciDeposu depo, IslemKaydi kayit) =>
        {
            // An empty new password is sent to Guncelle as null. The summary lists only the
            // supplied fields, so a body holding just Aktif=false gives "<name> kapatıldı".
            var s = d.YeniSifre ?? "";
            var hata = depo.Guncelle(ad, d.AdSoyad, d.Yetkiler, d.Aktif, string.IsNullOrEmpty(s) ? null : s);
            var ozet = new List<string> { KullaniciDeposu.Normalize(ad) };
            if (d.Yetkiler != null) ozet.Add("yetkiler=" + string.Join(",", Yetkiler.Temizle(d.Yetkiler)));
            if (d.Aktif.HasValue) ozet.Add(d.Aktif.Value ? "açıldı" : "kapatıldı");
            if (!string.IsNullOrEmpty(s)) ozet.Add("şifre değiştirildi");
            kayit.Yaz(OturumYardimcilari.KullaniciAdi(c), OturumYardimcilari.Ip(c), "Kullanıcı düzenle",
                string.Join(" ", ozet), hata ?? "Tamam");
            return hata != null ? OturumYardimcilari.Hata(hata, 400) : Results.Json(new { ok = true });
        }), "yonetici");

        OturumYardimcilari.Yetki(g.MapDelete("/{ad}", (HttpContext c, string ad, KullaniciDeposu depo, IslemKaydi kayit) =>
        {
            // Sil receives both the target name and the caller's name.
            var hata = depo.Sil(ad, OturumYardimcilari.KullaniciAdi(c));
            kayit.Yaz(OturumYardimcilari.KullaniciAdi(c), OturumYardimcilari.Ip(c), "Kullanıcı sil",
                KullaniciDeposu.Normalize(ad), hata ?? "Tamam");
            return hata != null ? OturumYardimcilari.Hata(hata, 400) : Results.Json(new { ok = true });
        }), "yonetici");

        // --- İşlem Kaydı (log) ---
        OturumYardimcilari.Yetki(app.MapGet("/api/islem-kaydi", (string? gun, IslemKaydi kayit) =>
        {
            // If no day is given, today's server-local date in yyyy-MM-dd form is used, and a
            // given day is passed through unchanged.
            var secili = string.IsNullOrWhiteSpace(gun) ? DateTime.Now.ToString("yyyy-MM-dd") : gun!;
            return Results.Json(new { gunler = kayit.Gunler(), gun = secili, satirlar = kayit.Oku(secili, 2000) });
        }), "yonetici");
    }

    /// <summary>
    /// Although these fields are declared non-nullable, JSON can leave them null, which is why the
    /// handlers use ?? and null checks.
    /// </summary>
    public sealed record YeniKullanici(string KullaniciAdi, string AdSoyad, string Sifre, List<string> Yetkiler);
    public sealed record KullaniciDegisikligi(string AdSoyad, List<string> Yetkiler, bool? Aktif, string YeniSifre);
}
