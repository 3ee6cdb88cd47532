using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Selvabex.Lisanslama;

/// <summary>Çökme sonrası kendi kendine açılan oturumun lisans sorusunu atlatması için geçici, imzalı bir anlaşma.</summary>
/// <remarks>
/// Çökme sonrası oturum `--cokme-sonrasi &lt;gizli&gt;` ile yeniden başlatılır.
/// Zaman damgası (Unix saniyesi) + HMAC-SHA256; anahtar = SHA256("selvabex-cokme-1|" + makine_kimliği) — yalnız bu bilgisayarda geçerli.
/// Çalışma = { özet (16B rastgele gizlinin hex metninin SHA256'sı), an (Unix saniyesi), onay (lisans|deneme), imza }; `<veri>/.calisma` → açışta okunur, 30 dk'da biter.
/// </remarks>
public sealed class CokmeIzni
{
    /// <summary>
    /// Permit lifetime in seconds: 1800 s is 30 minutes. The one-minute rewrite in Baslat keeps the
    /// stamp far younger than this while the app runs.
    /// </summary>
    private const long Omur = 1800;

    /// <summary>Yeniden başlatma komut satırına verilen rastgele gizli (hex).
    /// Çalışmada yalnız özetini (gizlinin SHA256'sı) yazıyoruz.</summary>
    private readonly string _gizli = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    private readonly string _yol;
    private readonly byte[] _anahtar;
    private readonly Func<long> _simdi;
    private readonly object _kilit = new();
    private System.Threading.Timer? _zamanlayici;
    private bool _kapali;
    private string _onay = "";

    public CokmeIzni(string veriKoku, string makineKimligi, Func<long>? simdi = null)
    {
        _yol = Path.Combine(veriKoku, ".calisma");
        // The key is derived from the machine id, so a permit file copied to another computer
        // fails the signature check in Dogrula.
        _anahtar = SHA256.HashData(Encoding.UTF8.GetBytes("selvabex-cokme-1|" + makineKimligi));
        _simdi = simdi ?? (() => DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    /// <summary>
    /// The signature covers digest, time and grant joined with "|". Changing any field, for example
    /// "deneme" to "lisans", invalidates it.
    /// </summary>
    private string Imza(string ozet, long an, string onay)
        => Convert.ToHexString(HMACSHA256.HashData(_anahtar, Encoding.UTF8.GetBytes(ozet + "|" + an + "|" + onay)));

    private static string Ozet(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)));

    /// <summary>Geçerli (imzalı, süresi dolmamış, gizlisi tutan) bir çalışmaysa onayı verir ve siler; değilse null.</summary>
    public string? Dogrula(string gizli)
    {
        Belge? b = null;
        // A missing, unreadable or malformed file leaves b null, so the method returns null rather
        // than throwing.
        try { if (File.Exists(_yol)) b = JsonSerializer.Deserialize<Belge>(File.ReadAllText(_yol)); } catch { }
        // Only the digest of the secret is stored on disk. The command-line secret must hash to
        // it, so the file alone is not enough to pass.
        if (b is null || string.IsNullOrEmpty(gizli) || b.ozet != Ozet(gizli) ||
            b.imza != Imza(b.ozet, b.an, b.onay))
            return null;
        var yas = _simdi() - b.an;
        // Up to 120 s of future stamp is tolerated for clock skew. Otherwise the permit must be no
        // older than Omur and carry one of the two known grants.
        if (yas < -120 || yas > Omur || b.onay is not ("lisans" or "deneme"))
            return null;
        // The file is deleted on success, so a permit is consumed once. The new session must call
        // Baslat again to create its own.
        Sil();
        return b.onay;
    }

    /// <summary>Onayı saklar ve yürürken tazeler. <paramref name="onay"/>: "lisans" veya "deneme". Döner: başlatıcıya verilecek gizli.</summary>
    public string Baslat(string onay)
    {
        _onay = onay;
        // The file is written immediately so a crash before the first timer tick still leaves a
        // valid permit.
        Yaz();
        _zamanlayici = new System.Threading.Timer(_ => Yaz(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        return _gizli;
    }

    /// <summary>Çalışmayı kapatır ve hemen siler. Program sınırlama (deneme bitti ekranı, lisans kapısı vb.) kararı verdiğinde çağrılır:
    /// otomatik yeniden açılış lisans sorusunu aşmasın.</summary>
    public void GeriAl()
    {
        // _kapali is set under the same lock Yaz uses, so a tick already waiting cannot rewrite
        // the file after it is deleted here.
        lock (_kilit) { _kapali = true; _zamanlayici?.Dispose(); Sil(); }
    }

    public void Kapat() => GeriAl();

    private void Yaz()
    {
        lock (_kilit)
        {
            // After GeriAl, timer callbacks become no-ops even if they were already queued.
            if (_kapali) return;
            try
            {
                var ozet = Ozet(_gizli);
                var an = _simdi();
                Directory.CreateDirectory(Path.GetDirectoryName(_yol)!);
                // Writing to a side file and then moving it over the target means a reader never
                // sees a half-written permit.
                var gecici = _yol + ".yeni";
                File.WriteAllText(gecici, JsonSerializer.Serialize(new Belge(ozet, an, _onay, Imza(ozet, an, _onay))));
                File.Move(gecici, _yol, overwrite: true);
            }
            catch { }
        }
    }

    private void Sil()
    {
        try { File.Delete(_yol); } catch { }
    }

    private sealed record Belge(string ozet, long an, string onay, string imza);
}
