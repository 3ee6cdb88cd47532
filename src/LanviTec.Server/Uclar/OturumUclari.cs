/*
 * Maps the HTTP endpoints for session status, first-time setup, the local desktop window login,
 * self-service password change and logout, all on the cookie authentication scheme. Each handler
 * gets its services by injection: KullaniciDeposu for accounts, GirisKilidi to count failed
 * attempts per name and IP, and IslemKaydi to write an audit entry for each accepted or rejected
 * attempt. Sign-in handlers build the principal through OturumYardimcilari.Kimlik or
 * MasaustuOturumu.Kimlik and issue the cookie. The password change signs the user in again so the
 * cookie carries fresh account data.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using LanviTec.Server.Altyapi;
using LanviTec.Server.Guvenlik;

namespace LanviTec.Server.Uclar;

/// <summary>Oturum, kurulum, Masaüstü ve şifre uçları.</summary>
public static class OturumUclari
{
    /// <summary>"Beni hatırla" işaretlendiğinde oturum çerezinin yaşadığı süre.</summary>
    public static readonly TimeSpan HatirlamaSuresi = TimeSpan.FromDays(30);

    /// <summary>
    /// No authorization policy is attached to these routes, so each handler makes its own checks
    /// before doing any work.
    /// </summary>
    public static void Esle(WebApplication app)
    {
        app.MapGet("/api/oturum", (HttpContext c, KullaniciDeposu depo, SunucuAyarlari ayar) =>
        {
            // Anonymous callers get the same object shape with nulls and an empty permission list,
            // so the client reads a single format in both cases.
            var acik = c.User.Identity?.IsAuthenticated == true;
            return Results.Json(new
            {
                girisYapildi = acik,
                kullaniciAdi = acik ? OturumYardimcilari.KullaniciAdi(c) : null,
                adSoyad = acik ? c.User.FindFirst("selvabex:ad")?.Value : null,
                yetkiler = acik ? OturumYardimcilari.KullaniciYetkileri(c) : [],
                masaustuOturumu = MasaustuOturumu.MasaustuMu(c.User),
                ilkKurulumGerekli = depo.HicKullaniciYok,
                ilkKurulumBuBilgisayardan = depo.HicKullaniciYok && OturumYardimcilari.BuBilgisayardan(c),
                bilgisayarAdi = Environment.MachineName,
                // Test verisi kullanıldığı açıkça gösterilir.
                testVeriKullaniliyor = ayar.VeriKoku.Contains("testdata", StringComparison.OrdinalIgnoreCase),
                surum = typeof(OturumUclari).Assembly.GetName().Version?.ToString(3),
            });
        });

        // İlk kurulumda açılan ilk yönetici hesabı — yalnız hiç kullanıcı yokken ve yalnız
        // Playout bilgisayarından.
        app.MapPost("/api/kurulum", async (HttpContext c, KurulumIstegi g, KullaniciDeposu depo,
                                            IslemKaydi kayit) =>
        {
            // The existence check comes first, so once any account exists every caller gets 409,
            // even from this machine.
            if (!depo.HicKullaniciYok) return OturumYardimcilari.Hata("Kurulum zaten yapılmış.", StatusCodes.Status409Conflict);
            if (!OturumYardimcilari.BuBilgisayardan(c))
                return OturumYardimcilari.Hata("İlk yönetici hesabı yalnızca Playout bilgisayarından açılabilir.", StatusCodes.Status403Forbidden);

            // Takes the permission set of the last entry in HazirRoller, so this depends on the
            // administrator role staying last in that list.
            var tam = Yetkiler.HazirRoller.Last().Item2; // Son hazır rolün (yönetici) yetkileri
            // Null fields become empty strings so that Ekle does all validation; a non-null return
            // is its error message and becomes a 400.
            var hata = depo.Ekle(g.KullaniciAdi ?? "", g.AdSoyad ?? "", g.Sifre ?? "", tam, "kurulum");
            if (hata != null) return OturumYardimcilari.Hata(hata, StatusCodes.Status400BadRequest);

            // After Ekle succeeded the account is expected to exist, hence the null-forgiving
            // operators; the new administrator is signed in at once with default cookie
            // properties.
            var k = depo.Bul(g.KullaniciAdi!)!;
            await c.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, OturumYardimcilari.Kimlik(k));
            kayit.Yaz(k.KullaniciAdi, OturumYardimcilari.Ip(c), "Kurulum", "İlk yönetici hesabı oluşturuldu", "Tamam");
            return Results.Json(new { oturumAcildi = true });
        });

        // Tarayıcı girişi (kullanıcı adı + şifre). "Beni hatırla" işaretlenirse çerez
        // IsPersistent + ExpiresUtc ile HatirlamaSuresi boyunca yaşar.
        app.MapPost("/api/giris", async (HttpContext c, GirisIstegi g, KullaniciDeposu depo, GirisKilidi kilit,
                                          IslemKaydi kayit) =>
        {
            // The name is normalized once and reused, so the lock check, the store lookup and the
            // audit entry all see the same form.
            var ad = KullaniciDeposu.Normalize(g.KullaniciAdi);
            var ip = OturumYardimcilari.Ip(c);
            // Kilitli returns the time left on a lock; for example 4 min 10 s gives
            // Math.Ceiling(4.17) = 5 minutes in the message.
            if (kilit.Kilitli(ad, ip) is { } kalan)
            {
                kayit.Yaz(ad, ip, "Giriş", "Kilitliyken deneme", "Reddedildi");
                return OturumYardimcilari.Hata($"Çok fazla hatalı deneme. {Math.Ceiling(kalan.TotalMinutes)} dakika sonra tekrar deneyin.", StatusCodes.Status429TooManyRequests);
            }

            // A wrong name, a wrong password and a closed account all return null here and get the
            // same 401 text.
            var k = depo.GirisDene(ad, g.Sifre, ip);
            if (k is null)
            {
                // Every failure is counted against the name and IP pair, and the 400 ms wait slows
                // repeated guessing.
                kilit.Hatali(ad, ip);
                kayit.Yaz(ad, ip, "Giriş", "Hatalı kullanıcı adı / şifre ya da kapalı hesap", "Reddedildi");
                await Task.Delay(400); // kaba zorlamayı da yavaşlat
                return OturumYardimcilari.Hata("Kullanıcı adı ya da şifre hatalı.", StatusCodes.Status401Unauthorized);
            }
            kilit.Basarili(ad, ip);

            // A missing BeniHatirla is treated as false: the cookie is not persistent and
            // ExpiresUtc is left null, so the handler's default lifetime applies. AllowRefresh
            // lets sliding expiration renew the cookie.
            var hatirla = g.BeniHatirla == true;
            var ozellik = new AuthenticationProperties
            {
                IsPersistent = hatirla,
                ExpiresUtc = hatirla ? DateTimeOffset.UtcNow.Add(HatirlamaSuresi) : null,
                AllowRefresh = true,
            };
            await c.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, OturumYardimcilari.Kimlik(k), ozellik);
            // The audit text spells out 30 days on its own, apart from HatirlamaSuresi.
            kayit.Yaz(k.KullaniciAdi, ip, "Giriş", hatirla ? "Beni hatırla (30 gün)" : "", "Tamam");
            return Results.Json(new { oturumAcildi = true });
        });

        // Masaüstü penceresi — yalnız yerel kapıdan, şifresiz (masaüstü anahtarıyla).
        app.MapPost("/api/giris/masaustu", async (HttpContext c, MasaustuIstegi g,
                                                    MasaustuOturumu masaustu, IslemKaydi kayit) =>
        {
            // Callers that do not come through the local door are rejected before the key is
            // checked and leave no audit entry.
            if (!masaustu.YerelKapidan(c))
                return OturumYardimcilari.Hata("Bu giriş yalnızca Playout bilgisayarındaki pencerelerden yapılabilir.", StatusCodes.Status403Forbidden);
            // A wrong key is audited under a fixed label, since no user name exists here, and is
            // delayed; it is not counted in GirisKilidi.
            if (!masaustu.AnahtarDogru(g.Anahtar))
            {
                kayit.Yaz("Playout (bu bilgisayar)", OturumYardimcilari.Ip(c), "Giriş", "Masaüstü penceresi: anahtar hatalı", "Reddedildi");
                await Task.Delay(400);
                return OturumYardimcilari.Hata("Masaüstü anahtarı hatalı.", StatusCodes.Status401Unauthorized);
            }
            // The desktop session cookie is never persistent.
            await c.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, masaustu.Kimlik(),
                                new AuthenticationProperties { IsPersistent = false, AllowRefresh = true });
            kayit.Yaz("Playout (bu bilgisayar)", OturumYardimcilari.Ip(c), "Giriş", "Masaüstü penceresi (şifresiz)", "Tamam");
            return Results.Json(new { oturumAcildi = true });
        });

        // Kullanıcının kendi şifresini değiştirmesi (yetki kontrolü YOK, kendi şifresi).
        // Hatalı eski şifre denemeleri giriş kilidine sayılır.
        app.MapPost("/api/oturum/sifre", async (HttpContext c, SifreIstegi g, KullaniciDeposu depo,
                                                 GirisKilidi kilit, IslemKaydi kayit) =>
        {
            if (c.User.Identity?.IsAuthenticated != true)
                return OturumYardimcilari.Hata("Oturum açmanız gerekiyor.", StatusCodes.Status401Unauthorized);
            // Desktop sessions have no password of their own, so they are turned away before any
            // lock counting happens.
            if (MasaustuOturumu.MasaustuMu(c.User))
                return OturumYardimcilari.Hata("Bu pencere şifresiz açılır; değiştirilecek bir şifre yok. Hesap şifreleri Yönetim bölümünden değiştirilir.", StatusCodes.Status400BadRequest);

            var ad = OturumYardimcilari.KullaniciAdi(c)!;
            var ip = OturumYardimcilari.Ip(c);
            // The lock shares the login key of name and IP, so failed old passwords here and
            // failed logins add to the same count.
            if (kilit.Kilitli(ad, ip) is { } kalan)
                return OturumYardimcilari.Hata($"Çok fazla hatalı deneme. {Math.Ceiling(kalan.TotalMinutes)} dakika sonra tekrar deneyin.", StatusCodes.Status429TooManyRequests);

            if (!depo.SifreDogru(ad, g.EskiSifre))
            {
                kilit.Hatali(ad, ip);
                kayit.Yaz(ad, ip, "Şifre değiştirme", "Eski şifre hatalı", "Reddedildi");
                await Task.Delay(400);
                return OturumYardimcilari.Hata("Mevcut şifre hatalı.", StatusCodes.Status403Forbidden);
            }
            // A correct old password resets the lock before the checks below, even if the request
            // is then rejected.
            kilit.Basarili(ad, ip);

            // The comparison is ordinal, so a new password that differs only in letter case is
            // accepted.
            if (string.Equals(g.EskiSifre, g.YeniSifre, StringComparison.Ordinal))
                return OturumYardimcilari.Hata("Yeni şifre eskisiyle aynı olamaz.", StatusCodes.Status400BadRequest);

            // Only the new password is passed; a null becomes an empty string, and Guncelle's
            // non-null return is a validation message sent back as 400.
            var hata = depo.Guncelle(ad, null, null, null, g.YeniSifre ?? "");
            if (hata != null) return OturumYardimcilari.Hata(hata, StatusCodes.Status400BadRequest);

            // Oturum çerezindeki bilgiler artık eski — yeniden kur ki ekran güncel kalsın.
            var k = depo.Bul(ad);
            // If the account is no longer found, the cookie is not renewed but the response still
            // reports success.
            if (k is not null)
            {
                // Eski oturumun "hatırlama" işareti yeni çereze taşınır.
                var eski = await c.AuthenticateAsync(CookieAuthenticationDefaults.AuthenticationScheme);
                // The current cookie is read only to keep its persistence; a remembered session
                // gets a fresh full 30 days from now.
                var hatirla = eski.Properties?.IsPersistent == true;
                await c.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, OturumYardimcilari.Kimlik(k),
                                    new AuthenticationProperties
                                    {
                                        IsPersistent = hatirla,
                                        ExpiresUtc = hatirla ? DateTimeOffset.UtcNow.Add(HatirlamaSuresi) : null,
                                        AllowRefresh = true,
                                    });
            }
            kayit.Yaz(ad, ip, "Şifre değiştirme", "Kendi şifresi", "Tamam");
            return Results.Json(new { oturumAcildi = true });
        });

        // Logout is accepted without a session; only authenticated callers get an audit entry, and
        // SignOutAsync clears the cookie either way.
        app.MapPost("/api/cikis", async (HttpContext c, IslemKaydi kayit) =>
        {
            if (c.User.Identity?.IsAuthenticated == true)
                kayit.Yaz(OturumYardimcilari.KullaniciAdi(c), OturumYardimcilari.Ip(c), "Çıkış", "", "Tamam");
            await c.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            return Results.Json(new { oturumAcildi = true });
        });
    }

    /// <summary>
    /// BeniHatirla is nullable so a request without the field still binds and means no remembering.
    /// </summary>
    public sealed record GirisIstegi(string KullaniciAdi, string Sifre, bool? BeniHatirla);

    public sealed record KurulumIstegi(string KullaniciAdi, string AdSoyad, string Sifre);

    public sealed record SifreIstegi(string EskiSifre, string YeniSifre);

    public sealed record MasaustuIstegi(string Anahtar);
}
