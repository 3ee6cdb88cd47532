using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace Selvabex.Lisanslama;

/// <summary>LisansMotoru'nun ürüne göre ayarları.</summary>
public sealed class LisansSecenekleri
{
    public string Urun { get; init; } = "";
    /// <summary>Dosya ve kayıt değeri adlarının öneki.</summary>
    public string Onek { get; init; } = "";
    public string VeriKoku { get; init; } = "";
    /// <summary>HKCU altında denemenin bir kopyası; null ise yazılmaz.</summary>
    public string? KayitYolu { get; init; }
    /// <summary>Yerel uygulama verisi altında denemenin bir kopyası; null ise yazılmaz.</summary>
    public string? YerelKlasor { get; init; }
    public string Surum { get; init; } = "";
    public string Adres { get; init; } = "";
    /// <summary>Sunucunun açık anahtarı (PEM, secp256r1).</summary>
    public string AcikAnahtar { get; init; } = "";
    public Action<string>? Gunluk { get; init; }
    public Func<string> BosYanit { get; init; } = () => "Boş yanıt";
    public Func<string> ImzaHatasi { get; init; } = () => "İmza doğrulanamadı";
    /// <summary>Verilirse bilgisayarın kendi izleri yerine kullanılır.</summary>
    public DonanimIzleri? TestIzleri { get; init; }
    /// <summary>Bu kopya lisansın ücretsiz yedek yerini mi istiyor.</summary>
    public Func<bool>? YedekIstegi { get; init; }
    /// <summary>Şimdiki an (Unix saniyesi); verilmezse sistem saati.</summary>
    public Func<long>? Simdi { get; init; }
}

/// <summary>Sunucunun imzaladığı lisans: a anahtar, o sahip, b belirtecin bitişi, lb lisansın bitişi (0: süresiz),
/// g güncelleme hakkının bitişi (0: sınırsız), y ücretsiz yedek yer, u ürün, m makine kimliği. Anlar Unix saniyesi.</summary>
public sealed record LisansBelirteci(string a, string o, long b, long lb, long g, bool y, string u, string m);

/// <summary>
/// Lisans ve deneme durumu.
/// Lisans: sunucunun imzalı yanıtı `&lt;veri&gt;/&lt;önek&gt;.lisans` dosyasında olduğu gibi saklanır, her yüklemede açık
/// anahtarla yeniden doğrulanır; bu ürüne ve bu bilgisayara verilmiş, süresi dolmamış belirteç, saat son görülmeden
/// (lisanslıyken de tutulur) geri alınmamışsa lisanslı sayılır.
/// Deneme (30 gün): ilk açılış, son görülme ve sunucu onayı bu bilgisayarda üç yerde (veri kökü, kayıt defteri,
/// yerel klasör) makineye bağlı HMAC ile tutulur; en eski başlangıç ve en geç görülme geçerlidir. Denemenin
/// başlaması için sunucu bir kez onaylamalıdır.
/// Sunucuya istek: POST JSON {islem, urun, surum, anahtar, makine, pc, yedek, ilk}; yanıt: {veri: base64 JSON,
/// imza: base64 DER ECDSA-SHA256 (veri baytları üzerine)}. İmzası tutmayan yanıt hiçbir şeyi değiştirmez.
/// </summary>
public sealed class LisansMotoru
{
    public const int DenemeGun = 30;
    private const long Gun = 86400;
    /// <summary>Saatin son görülmeden bu kadar geride olmasına göz yumulur.</summary>
    private const long SaatPayi = 3600;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly LisansSecenekleri _s;
    private readonly DonanimIzleri _izler;
    private readonly byte[] _denemeAnahtari;
    private readonly object _kilit = new();
    /// <summary>Saklanan belirtecin verildiği an ve son imzalı yanıttaki sunucu saati.</summary>
    private long _verildi;
    private long? _sunucuAn;

    public LisansMotoru(LisansSecenekleri s)
    {
        _s = s;
        _izler = s.TestIzleri ?? DonanimIzleri.Oku();
        MakineKimligi = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("selvabex-makine-1|" + _izler.Kimlik)))[..32];
        _denemeAnahtari = SHA256.HashData(Encoding.UTF8.GetBytes("selvabex-deneme-1|" + s.Urun + "|" + MakineKimligi));
        Yukle();
    }

    public LisansDurumu Durum { get; private set; } = LisansDurumu.DenemeBitti;
    public DenemeEngeli Engel { get; private set; } = DenemeEngeli.SureDoldu;
    /// <summary>Saklanan, imzası tutan belirteç (süresi dolmuş olabilir).</summary>
    public LisansBelirteci? Gecerli { get; private set; }
    public int DenemeKalanGun { get; private set; }
    public string BilgisayarAdi => Environment.MachineName;
    public string MakineKimligi { get; }
    public string KayitliAnahtar => Gecerli?.a ?? "";
    public bool YedekLisans => Durum == LisansDurumu.Lisansli && Gecerli?.y == true;
    public DateTime? GuncellemeBitis => Gecerli is { g: > 0 } b ? DateTimeOffset.FromUnixTimeSeconds(b.g).LocalDateTime : null;
    public bool GuncellemeHakkiVar => Durum != LisansDurumu.DenemeBitti && (GuncellemeBitis is not DateTime g || g >= DateTime.Now);

    private long Simdi => _s.Simdi?.Invoke() ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    private string LisansDosyasi => Path.Combine(_s.VeriKoku, _s.Onek + ".lisans");
    private void Gunluk(string m) => _s.Gunluk?.Invoke(m);

    /// <summary>Saklanan lisansı ve denemeyi okuyup durumu yeniden belirler.</summary>
    public void Yukle()
    {
        lock (_kilit)
        {
            var simdi = Simdi;
            Yanit? y = null;
            try { if (File.Exists(LisansDosyasi)) y = Coz(File.ReadAllText(LisansDosyasi)); } catch { }
            Gecerli = y?.belirtec is { } b && b.u == _s.Urun && b.m == MakineKimligi ? b : null;
            _verildi = y?.an ?? 0;
            var d = DenemeOku(simdi);
            // Sunucunun imzalı saati bu saati tutuyorsa saat doğrudur: ileride kalmış bir son görülme düzeltilir.
            if (_sunucuAn is long an && Math.Abs(an - simdi) < SaatPayi) d = d with { son = simdi };
            // Son görülmeden geri alınmış saat ne denemeyi ne saklanan lisansı geçerli kılar.
            var saatYanlis = simdi + SaatPayi < d.son;
            // Geri alınmış saat son görülmeyi geri çekmez.
            DenemeYaz(d with { son = Math.Max(d.son, simdi) });
            if (Gecerli is { } l && !saatYanlis && l.b > simdi && (l.lb <= 0 || l.lb > simdi))
            {
                Durum = LisansDurumu.Lisansli; Engel = DenemeEngeli.Yok; DenemeKalanGun = 0;
                return;
            }
            Engel = _izler.SanalMakine ? DenemeEngeli.SanalMakine
                : saatYanlis ? DenemeEngeli.SaatYanlis
                : simdi >= d.ilk + DenemeGun * Gun ? DenemeEngeli.SureDoldu
                : !d.onay ? DenemeEngeli.InternetGerekli
                : DenemeEngeli.Yok;
            Durum = Engel == DenemeEngeli.Yok ? LisansDurumu.Deneme : LisansDurumu.DenemeBitti;
            DenemeKalanGun = (int)Math.Clamp((d.ilk + DenemeGun * Gun - simdi + Gun - 1) / Gun, 0, DenemeGun);
        }
    }

    /// <summary>Açılışta sunucuya danışır: lisans varsa yeniler, yoksa (ya da her açılışta) denemeyi eşitler.</summary>
    public async Task AcilisAsync(bool herAcilista = false)
    {
        if (Gecerli != null) await YenileAsync(herAcilista);
        else if (herAcilista || Durum != LisansDurumu.Deneme) await DenemeyiEsitleAsync();
        Yukle();
    }

    public async Task<LisansSonucu> EtkinlestirAsync(string anahtar)
    {
        var (s, _) = await IstekAsync("etkinlestir", anahtar.Trim());
        Yukle();
        // "tamam" deyip bu ürüne ya da bu bilgisayara ait olmayan belirteç geçersizdir.
        return s.Durum == "tamam" && Durum != LisansDurumu.Lisansli ? s with { Durum = "gecersiz" } : s;
    }

    /// <summary>Lisansı yeniler; belirtecin ömrünün yarısı geçmemişse <paramref name="zorla"/> olmadan sunucuya gidilmez.
    /// Döner: sunucu lisansı bu bilgisayarda reddettiyse nedeni, yoksa null (ulaşılamazsa belirteç süresince sürer).</summary>
    public async Task<string?> YenileAsync(bool zorla = false)
    {
        var b = Gecerli;
        if (b == null) return null;
        // Sunucuya gidilmese de yükleme son görülmeyi ileri taşır.
        if (!zorla && Simdi < _verildi + (b.b - _verildi) / 2) { Yukle(); return null; }
        var (s, y) = await IstekAsync("yenile", b.a);
        if (y == null || y.durum == "tamam") { Yukle(); return null; }
        lock (_kilit) try { File.Delete(LisansDosyasi); } catch { }
        Yukle();
        return s.Mesaj.Length > 0 ? s.Mesaj : s.Durum;
    }

    /// <summary>Denemeyi sunucuyla eşitler: sunucu bu bilgisayarın denemesini onaylar (daha önce başlamışsa o anı
    /// bildirir) ya da bitmiş sayar.</summary>
    public async Task DenemeyiEsitleAsync()
    {
        long ilk;
        lock (_kilit) ilk = DenemeOku(Simdi).ilk;
        var (_, y) = await IstekAsync("deneme", "", ilk);
        lock (_kilit)
        {
            var d = DenemeOku(Simdi);
            if (y?.durum == "tamam" && y.ilk > 0) DenemeYaz(d with { ilk = Math.Min(d.ilk, y.ilk), onay = true });
            else if (y?.durum == "suresi-doldu") DenemeYaz(d with { ilk = 0 });
        }
        Yukle();
    }

    /// <summary>Lisansı bu bilgisayardan bırakır; sunucu "birakildi" derse saklanan lisans silinir.</summary>
    public async Task<LisansSonucu> BirakAsync()
    {
        var (s, y) = await IstekAsync("birak", KayitliAnahtar);
        if (y?.durum == "birakildi") lock (_kilit) try { File.Delete(LisansDosyasi); } catch { }
        Yukle();
        return s;
    }

    // ---- Sunucu ----

    private async Task<(LisansSonucu, Yanit?)> IstekAsync(string islem, string anahtar, long ilk = 0)
    {
        try
        {
            using var cevap = await Http.PostAsJsonAsync(_s.Adres, new
            {
                islem, urun = _s.Urun, surum = _s.Surum, anahtar, makine = MakineKimligi, pc = BilgisayarAdi,
                yedek = _s.YedekIstegi?.Invoke() ?? false, ilk,
            });
            var metin = await cevap.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(metin)) return (LisansSonucu.Hata(_s.BosYanit()), null);
            var y = Coz(metin);
            if (y == null)
            {
                Gunluk("Lisans sunucusu (" + islem + "): imza doğrulanamadı.");
                return (LisansSonucu.Hata(_s.ImzaHatasi()), null);
            }
            Gunluk("Lisans sunucusu (" + islem + "): " + y.durum);
            _sunucuAn = y.an;
            if (y.durum == "tamam" && y.belirtec != null)
                lock (_kilit) { Directory.CreateDirectory(_s.VeriKoku); File.WriteAllText(LisansDosyasi, metin); }
            var makineler = (y.makineler ?? new()).Select(m => new LisansMakinesi(m.pc ?? "", DateTimeOffset.FromUnixTimeSeconds(m.son).LocalDateTime)).ToList();
            return (new LisansSonucu(y.durum ?? "", y.mesaj ?? "", makineler, y.tasima), y);
        }
        catch (Exception ex)
        {
            Gunluk("Lisans sunucusuna ulaşılamadı (" + islem + "): " + ex.Message);
            return (LisansSonucu.Hata(ex.Message), null);
        }
    }

    /// <summary>Zarfı açar; imza açık anahtarla tutmuyorsa ya da yanıt başka bir bilgisayar içinse null.</summary>
    private Yanit? Coz(string metin)
    {
        try
        {
            var z = JsonSerializer.Deserialize<Zarf>(metin)!;
            var veri = Convert.FromBase64String(z.veri);
            using var ec = ECDsa.Create();
            ec.ImportFromPem(_s.AcikAnahtar);
            if (!ec.VerifyData(veri, Convert.FromBase64String(z.imza), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                return null;
            var y = JsonSerializer.Deserialize<Yanit>(veri);
            return y?.makine == MakineKimligi ? y : null;
        }
        catch { return null; }
    }

    private sealed record Zarf(string veri, string imza);
    private sealed record Yanit(string? durum, string? mesaj, long an, string? makine, LisansBelirteci? belirtec, List<Makine>? makineler, string? tasima, long ilk);
    private sealed record Makine(string? pc, long son);

    // ---- Deneme kaydı ----

    private sealed record Deneme(long ilk, long son, bool onay);

    private string DenemeDegeri => _s.Onek + "Deneme";

    private IEnumerable<string> DenemeDosyalari()
    {
        yield return Path.Combine(_s.VeriKoku, "." + _s.Onek + ".deneme");
        if (_s.YerelKlasor != null)
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), _s.YerelKlasor, "." + _s.Onek + ".deneme");
    }

    private Deneme DenemeOku(long simdi)
    {
        var kopyalar = new List<string>();
        foreach (var f in DenemeDosyalari())
            try { if (File.Exists(f)) kopyalar.Add(File.ReadAllText(f)); } catch { }
        if (_s.KayitYolu != null && OperatingSystem.IsWindows())
            try { using var k = Registry.CurrentUser.OpenSubKey(_s.KayitYolu); if (k?.GetValue(DenemeDegeri) is string v) kopyalar.Add(v); } catch { }
        // Hiçbir kopya yoksa deneme şimdi, onaysız başlar.
        if (kopyalar.Count == 0) return new(simdi, simdi, false);
        // İmzası tutmayan kopya (elle değiştirilmiş ya da başka bilgisayardan gelmiş) bitmiş deneme sayılır.
        var hepsi = kopyalar.Select(k => Ac(k) ?? new Deneme(0, 0, false)).ToList();
        return new(hepsi.Min(d => d.ilk), hepsi.Max(d => d.son), hepsi.Any(d => d.onay));
    }

    private string Imza(string govde) => Convert.ToHexString(HMACSHA256.HashData(_denemeAnahtari, Encoding.UTF8.GetBytes(govde)));

    private Deneme? Ac(string metin)
    {
        var p = metin.Trim().Split(';');
        if (p.Length != 4 || p[3] != Imza(string.Join(';', p[..3]))) return null;
        return new(long.Parse(p[0]), long.Parse(p[1]), p[2] == "1");
    }

    private void DenemeYaz(Deneme d)
    {
        var govde = $"{d.ilk};{d.son};{(d.onay ? 1 : 0)}";
        var metin = govde + ";" + Imza(govde);
        foreach (var f in DenemeDosyalari())
            try { Directory.CreateDirectory(Path.GetDirectoryName(f)!); File.WriteAllText(f, metin); }
            catch (Exception ex) { Gunluk("Deneme kaydı yazılamadı: " + ex.Message); }
        if (_s.KayitYolu != null && OperatingSystem.IsWindows())
            try { using var k = Registry.CurrentUser.CreateSubKey(_s.KayitYolu); k.SetValue(DenemeDegeri, metin); } catch { }
    }
}
