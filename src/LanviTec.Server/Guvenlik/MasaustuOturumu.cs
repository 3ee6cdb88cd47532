/*
 * Gives the desktop window on this machine a sign-in without a password. A random key is kept in a
 * file under the web folder, presented by the window and checked with AnahtarDogru. Kimlik then
 * builds a cookie identity carrying a stamp derived from that key. OturumuDogrula later rejects
 * the cookie if the request is off the local port or the key, and so the stamp, has changed.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Authentication.Cookies;
using LanviTec.Server.Altyapi;

namespace LanviTec.Server.Guvenlik;

/// <summary>Bu bilgisayardaki masaüstü penceresi için yerel oturum. Rastgele bir anahtar dosyaya yazılır;
/// masaüstü pencere bunu sunucuya verir. Uzak bilgisayarlar bu anahtarı bilmediği için bu kimliği kullanamaz.</summary>
public sealed class MasaustuOturumu
{
    public const string KullaniciAdi = "Playout (bu bilgisayar)";
    public const string AdSoyad = "Bu bilgisayar";
    public const string DosyaAdi = "masaustu-anahtari.txt";

    private readonly string _dosya;
    private readonly int _yerelPort;
    private readonly object _kilit = new();
    private string? _anahtar;

    public MasaustuOturumu(SunucuAyarlari ayarlar)
    {
        _dosya = Path.Combine(ayarlar.WebKlasoru, DosyaAdi);
        _yerelPort = ayarlar.YerelHttpPort;
        // Creates or loads the key file at startup so it exists before any window reads it.
        Anahtar();
    }

    public string Anahtar()
    {
        lock (_kilit)
        {
            // The cached key is reused only while the file still exists. Deleting the file forces
            // a reload or a new key, which invalidates desktop cookies.
            if (_anahtar is not null && File.Exists(_dosya)) return _anahtar;
            try
            {
                if (File.Exists(_dosya))
                {
                    var mevcut = File.ReadAllText(_dosya).Trim();
                    if (Gecerli(mevcut)) return _anahtar = mevcut;
                }
            }
            catch { }
            // 32 random bytes become 64 uppercase hex characters, the shape Gecerli requires.
            var yeni = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            try
            {
                // Written to a temporary file and then moved over, so a reader never sees a
                // half-written key. If writing fails, the key still lives in memory.
                File.WriteAllText(_dosya + ".tmp", yeni, new UTF8Encoding(false));
                File.Move(_dosya + ".tmp", _dosya, true);
            }
            catch { }
            return _anahtar = yeni;
        }
    }

    private static bool Gecerli(string s) => s.Length == 64 && s.All(Uri.IsHexDigit);

    /// <summary>İstemci kimliğine gömülen damga: anahtar her yeniden üretildiğinde otomatik geçersizleşir.</summary>
    public string Damga() => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("selvabex-masaustu:" + Anahtar()))).Substring(0, 24);

    /// <summary>İstek bu bilgisayardan ve sunucunun yerel HTTP portundan gelmeli; başka porttan gelen istekler
    /// masaüstü kimliği sayılmaz.</summary>
    public bool YerelKapidan(HttpContext c) => c.BuBilgisayardan() && c.Connection.LocalPort == _yerelPort;

    /// <summary>Anahtarı sabit zamanlı karşılaştırır.</summary>
    public bool AnahtarDogru(string? gelen)
    {
        var a = (gelen ?? "").Trim();
        if (!Gecerli(a)) return false;
        // Both sides are uppercased so hex case does not matter, and both are 64 bytes after the
        // Gecerli check.
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(a.ToUpperInvariant()), Encoding.ASCII.GetBytes(Anahtar().ToUpperInvariant()));
    }

    public static bool MasaustuMu(ClaimsPrincipal? p) =>
        p is not null && (p.Identity?.IsAuthenticated ?? false) && p.Identity.Name == KullaniciAdi;

    public ClaimsPrincipal Kimlik()
    {
        var talep = new List<Claim>
        {
            new(ClaimTypes.Name, KullaniciAdi),
            new(OturumYardimcilari.AdSoyadClaim, AdSoyad),
            new(OturumYardimcilari.YetkiClaim, string.Join(',', Yetkiler.HazirRoller.Last().Item2)),
            new(OturumYardimcilari.DamgaClaim, Damga()),
        };
        return new ClaimsPrincipal(new ClaimsIdentity(talep, CookieAuthenticationDefaults.AuthenticationScheme));
    }
}
