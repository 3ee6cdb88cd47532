/*
 * Holds user accounts in memory as Kullanici records and writes the whole list to one JSON file
 * through AtomicFile after every change. Every public member of KullaniciDeposu reads or changes
 * the list under one lock object, and reads return copies, so callers cannot edit stored records
 * directly. Names are normalized before every lookup. Changes to password, permissions or active
 * state replace OturumDamgasi, so existing cookies stop validating.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using LanviTec.App.Core.IO;
using LanviTec.Server.Altyapi;

namespace LanviTec.Server.Guvenlik;

/// <summary>Bir kullanıcı hesabı. Şifre düz metin saklanmaz.</summary>
public sealed class Kullanici
{
    public string KullaniciAdi { get; set; } = "";
    public string AdSoyad { get; set; } = "";
    public string SifreOzeti { get; set; } = "";
    public List<string> Yetkiler { get; set; } = new();
    public bool Aktif { get; set; } = true;
    public DateTime Olusturuldu { get; set; } = DateTime.Now;
    public string Olusturan { get; set; } = "";
    public DateTime? SonGiris { get; set; }
    public string? SonGirisIp { get; set; }

    /// <summary>Çerezdeki oturum damgasıyla karşılaştırılır; kullanıcı şifresi/yetkileri değişince yeni değer
    /// üretilir ve açık oturumlar geçersiz sayılır.</summary>
    public string OturumDamgasi { get; set; } = NewStamp();

    /// <summary>
    /// Twelve random bytes as uppercase hex give a 24-character stamp. A fresh one is made for each
    /// new account and whenever Guncelle sees a security-relevant change.
    /// </summary>
    public static string NewStamp() => Convert.ToHexString(RandomNumberGenerator.GetBytes(12));
}

/// <summary>
/// Kullanıcı hesaplarının saklandığı ve yönetildiği depo. Hesaplar JSON dosyasında tutulur; şifrelerin
/// yalnız türetilmiş özeti saklanır.
/// </summary>
public sealed class KullaniciDeposu
{
    /// <summary>
    /// Matched against the already normalized name, so uppercase input is accepted after lowering
    /// while spaces inside the name are still rejected.
    /// </summary>
    private static readonly Regex AdKurali = new("^[a-z0-9._-]{3,32}$", RegexOptions.Compiled);
    private static readonly JsonSerializerOptions JsonAyar = new() { WriteIndented = true };

    private readonly string _dosya;
    private readonly object _kilit = new();
    private List<Kullanici> _liste = new();

    public KullaniciDeposu(SunucuAyarlari ayarlar)
    {
        _dosya = ayarlar.KullaniciDosyasi;
        Yukle();
    }

    private void Yukle()
    {
        // Dosya yarım yazılmışsa ve okunamıyorsa yedekten dönülür.
        var metin = AtomicFile.ReadAllTextWithBackup(_dosya, metin =>
        {
            // The validator accepts a file only if it parses to a non-null list; a parse exception
            // counts as unreadable instead of escaping.
            try { return JsonSerializer.Deserialize<List<Kullanici>>(metin) is not null; }
            catch { return false; }
        });
        // With no readable file or backup the store starts empty, which makes HicKullaniciYok
        // true.
        _liste = metin is null ? new List<Kullanici>() : JsonSerializer.Deserialize<List<Kullanici>>(metin) ?? new();
    }

    public bool HicKullaniciYok { get { lock (_kilit) return _liste.Count == 0; } }

    /// <summary>
    /// Serializes the entire list, so it must run inside the lock after the change has been
    /// applied.
    /// </summary>
    private void Kaydet() => AtomicFile.WriteAllText(_dosya, JsonSerializer.Serialize(_liste, JsonAyar), true);

    public List<Kullanici> Tumu() { lock (_kilit) return _liste.Select(Kopya).ToList(); }

    public Kullanici? Bul(string ad) { var a = Normalize(ad); lock (_kilit) return _liste.FirstOrDefault(x => x.KullaniciAdi == a) is { } k ? Kopya(k) : null; }

    /// <summary>Küçük harfli tutulur; trim de yapılır.</summary>
    public static string Normalize(string ad) => (ad ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// Expects a normalized name: given "Ali" it fails, given "ali" it passes.
    /// </summary>
    public static string? AdHatasi(string ad) =>
        AdKurali.IsMatch(ad) ? null : "Kullanıcı adı 3-32 karakter olmalı; yalnızca küçük harf (a-z), rakam, nokta, tire ve alt çizgi.";

    public bool SifreDogru(string ad, string sifre)
    {
        var a = Normalize(ad);
        lock (_kilit)
        {
            var k = _liste.FirstOrDefault(x => x.KullaniciAdi == a);
            // Inactive or unknown accounts fail here without touching SonGiris, unlike GirisDene.
            return k is not null && k.Aktif && SifreOzeti.Dogrula(sifre ?? "", k.SifreOzeti);
        }
    }

    /// <summary>Giriş denemesi ve başarıda IP/son-giriş damgası. Hesap yoksa da şifre doğrulaması yapılır:
    /// zamanlamadan kullanıcı adının varlığı anlaşılamaz.</summary>
    public Kullanici? GirisDene(string ad, string sifre, string ip)
    {
        var a = Normalize(ad);
        lock (_kilit)
        {
            var k = _liste.FirstOrDefault(x => x.KullaniciAdi == a);
            if (k is null)
            {
                // Runs a full PBKDF2 check against a fixed value in the stored format and discards
                // the result. An unknown name therefore costs about as much time as a wrong
                // password.
                SifreOzeti.Dogrula(sifre ?? "", "pbkdf2-sha256$210000$AAAAAAAAAAAAAAAAAAAAAA==$AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=");
                return null;
            }
            if (!k.Aktif || !SifreOzeti.Dogrula(sifre ?? "", k.SifreOzeti)) return null;
            k.SonGiris = DateTime.Now;
            k.SonGirisIp = ip;
            // Each successful login rewrites the file to keep the new SonGiris and IP.
            Kaydet();
            return Kopya(k);
        }
    }

    public string? Ekle(string ad, string adSoyad, string sifre, IEnumerable<string> yetkiler, string olusturan)
    {
        var a = Normalize(ad);
        // Both rule checks run before taking the lock; only the duplicate test needs the list.
        if (AdHatasi(a) is { } e) return e;
        if (SifreOzeti.KuralHatasi(sifre) is { } s) return s;
        lock (_kilit)
        {
            if (_liste.Any(x => x.KullaniciAdi == a)) return "Bu kullanıcı adı zaten var.";
            _liste.Add(new Kullanici
            {
                KullaniciAdi = a,
                AdSoyad = (adSoyad ?? "").Trim(),
                SifreOzeti = SifreOzeti.Olustur(sifre),
                Yetkiler = Yetkiler.Temizle(yetkiler),
                Olusturan = olusturan,
            });
            Kaydet();
        }
        return null;
    }

    /// <summary>Kullanıcıyı günceller: gönderilen alanlar içindir (null ise dokunulmaz).</summary>
    public string? Guncelle(string ad, string? adSoyad, IEnumerable<string>? yetkiler, bool? aktif, string? yeniSifre)
    {
        var a = Normalize(ad);
        if (yeniSifre is not null && SifreOzeti.KuralHatasi(yeniSifre) is { } s) return s;
        lock (_kilit)
        {
            var k = _liste.FirstOrDefault(x => x.KullaniciAdi == a);
            if (k is null) return "Kullanıcı bulunamadı.";
            var y = yetkiler is null ? k.Yetkiler : Yetkiler.Temizle(yetkiler);
            var akt = aktif ?? k.Aktif;
            // The count includes this account itself. With two active admins, demoting one passes
            // (2 > 1); with only this one left, the change is refused.
            if (k.Yetkiler.Contains("yonetici") && k.Aktif && (!y.Contains("yonetici") || !akt) && AktifYoneticiSayisi() <= 1)
                return "Son yönetici hesabı kapatılamaz ve yöneticilikten çıkarılamaz.";
            // Yetki kaldırma/hesap kapatma/şifre değişikliği yürüyen oturumları düşürür.
            var yetkiDegisti = yeniSifre is not null || !akt || !y.OrderBy(x => x).SequenceEqual(k.Yetkiler.OrderBy(x => x));
            if (adSoyad is not null) k.AdSoyad = adSoyad.Trim();
            k.Yetkiler = y;
            k.Aktif = akt;
            if (yeniSifre is not null) k.SifreOzeti = SifreOzeti.Olustur(yeniSifre);
            if (yetkiDegisti) k.OturumDamgasi = Kullanici.NewStamp();
            Kaydet();
        }
        return null;
    }

    public string? Sil(string ad, string silen)
    {
        var a = Normalize(ad);
        lock (_kilit)
        {
            var k = _liste.FirstOrDefault(x => x.KullaniciAdi == a);
            if (k is null) return "Kullanıcı bulunamadı.";
            // Existence is checked first, so a missing name reports not found even when it matches
            // the caller.
            if (a == Normalize(silen)) return "Kendi hesabınızı silemezsiniz.";
            if (k.Yetkiler.Contains("yonetici") && k.Aktif && AktifYoneticiSayisi() <= 1) return "Son yönetici hesabı silinemez.";
            _liste.Remove(k);
            Kaydet();
        }
        return null;
    }

    /// <summary>
    /// Reads the list without locking, so it is only called from inside a locked block.
    /// </summary>
    private int AktifYoneticiSayisi() => _liste.Count(x => x.Aktif && x.Yetkiler.Contains("yonetici"));

    /// <summary>Kaydedilen nesnenin dışarıya verilen kopyası: çağıranın değişiklikleri kalıcı kaydı değiştirmez.</summary>
    private static Kullanici Kopya(Kullanici k) => new()
    {
        KullaniciAdi = k.KullaniciAdi, AdSoyad = k.AdSoyad, SifreOzeti = k.SifreOzeti,
        Yetkiler = k.Yetkiler.ToList(), Aktif = k.Aktif, Olusturuldu = k.Olusturuldu,
        Olusturan = k.Olusturan, SonGiris = k.SonGiris, SonGirisIp = k.SonGirisIp,
        OturumDamgasi = k.OturumDamgasi,
    };
}
