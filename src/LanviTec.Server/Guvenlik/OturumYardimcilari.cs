/*
 * Builds cookie identities for users, revalidates them on each cookie check, and gates endpoints
 * by permission. Kimlik packs the name, display name, comma-joined permissions and OturumDamgasi
 * into claims. OturumuDogrula compares that stamp with the live record or, for the desktop
 * identity, with MasaustuOturumu. Yetki reads the permission claim back through YetkisiVar.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;

namespace LanviTec.Server.Guvenlik;

/// <summary>Çerezli oturum + istek doğrulama yardımcıları.</summary>
public static class OturumYardimcilari
{
    public const string YetkiClaim = "selvabex:yetkiler";
    public const string DamgaClaim = "selvabex:damga";
    public const string AdSoyadClaim = "selvabex:ad";

    public const string IstekBasligi = "X-Selvabex-Istek";

    /// <summary>
    /// Returns an empty string for anonymous requests rather than null.
    /// </summary>
    public static string KullaniciAdi(this HttpContext c) => c.User.Identity?.IsAuthenticated ?? false ? (c.User.Identity.Name ?? "") : "";

    /// <summary>
    /// Splits the list joined by Kimlik; a missing claim yields an empty list.
    /// </summary>
    public static IReadOnlyList<string> KullaniciYetkileri(this HttpContext c) =>
        (c.User.FindFirst(YetkiClaim)?.Value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);

    public static bool YetkisiVar(this HttpContext c, string yetki) =>
        (c.User.Identity?.IsAuthenticated ?? false) && Yetkiler.Var(c.KullaniciYetkileri(), yetki);

    public static string Ip(this HttpContext c)
    {
        var ip = c.Connection.RemoteIpAddress;
        if (ip is not null && ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        return ip?.ToString() ?? "";
    }

    /// <summary>Bu isteğin gerçekten bu bilgisayardan (loopback) gelip gelmediği.</summary>
    public static bool BuBilgisayardan(this HttpContext c)
    {
        var ip = c.Connection.RemoteIpAddress;
        return ip is not null && System.Net.IPAddress.IsLoopback(ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip);
    }

    public static ClaimsPrincipal Kimlik(Kullanici k)
    {
        var talep = new List<Claim>
        {
            new(ClaimTypes.Name, k.KullaniciAdi),
            new(AdSoyadClaim, k.AdSoyad),
            new(YetkiClaim, string.Join(',', k.Yetkiler)),
            new(DamgaClaim, k.OturumDamgasi),
        };
        return new ClaimsPrincipal(new ClaimsIdentity(talep, CookieAuthenticationDefaults.AuthenticationScheme));
    }

    /// <summary>Cookie doğrulama anında çerezdeki damgayı canlı kayıttaki damgayla karşılaştırır: şifre/yetki
    /// değiştiğinde ya da hesap kapatıldığında eski çerez artık geçerli olmaz.</summary>
    public static async Task OturumuDogrula(CookieValidatePrincipalContext ctx)
    {
        var depo = ctx.HttpContext.RequestServices.GetRequiredService<KullaniciDeposu>();
        var ad = ctx.Principal?.Identity?.Name;
        var damga = ctx.Principal?.FindFirst(DamgaClaim)?.Value;
        // The desktop identity has no stored account, so it is checked against the current key
        // stamp and the local port instead of the store.
        if (ad == MasaustuOturumu.KullaniciAdi)
        {
            var m = ctx.HttpContext.RequestServices.GetRequiredService<MasaustuOturumu>();
            if (!m.YerelKapidan(ctx.HttpContext) || m.Damga() != damga)
            {
                ctx.RejectPrincipal();
                await ctx.HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            }
            return;
        }
        // A missing name normalizes to an empty string, finds nothing and is rejected.
        var k = depo.Bul(ad!);
        if (k is null || !k.Aktif || k.OturumDamgasi != damga)
        {
            // Rejecting drops the principal for this request, and signing out clears the cookie as
            // well.
            ctx.RejectPrincipal();
            await ctx.HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        }
    }

    public static RouteHandlerBuilder Yetki(this RouteHandlerBuilder b, string yetki)
        => b.AddEndpointFilter(async (ctx, next) =>
        {
            var c = ctx.HttpContext;
            // No session gives 401 and a session lacking the permission gives 403; only then does
            // the handler run.
            if (c.User.Identity?.IsAuthenticated != true) return Results.Json(new { hata = "Oturum açmanız gerekiyor." }, statusCode: 401);
            if (!c.YetkisiVar(yetki)) return Results.Json(new { hata = "Bu işlem için yetkiniz yok." }, statusCode: 403);
            return await next(ctx);
        });

    public static IResult Hata(string mesaj, int kod = 400) => Results.Json(new { hata = mesaj }, statusCode: kod);
}
