/*
 * Stores templates and lists as one JSON file per id in two configured folders, and stores
 * template preview images as PNG files beside the templates. Every write runs the incoming record
 * through KjDogrulama.Temizle, then stamps the id, version and audit fields on the server side.
 * Additions, updates and deletions run under one per-instance lock, while reads are not locked.
 * Updates use optimistic versioning: the caller sends the version it last saw, and a mismatch
 * returns the stored record instead of writing.
 */
namespace LanviTec.Server.Kj;

using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using LanviTec.Server.Altyapi;
using LanviTec.App.Core.IO;

/// <summary>
/// KJ şablon ve liste deposu. Tüm yazımlar atomik; her kayıt <see cref="KjDogrulama.Temizle"/>
/// geçer.
/// </summary>
public sealed class KjDeposu
{
    private readonly SunucuAyarlari _ayar;
    /// <summary>
    /// Serialises id allocation, version checks and deletions within this instance so that two
    /// callers cannot pick the same new id or both pass the same version check.
    /// </summary>
    private readonly object _kilit = new();

    /// <summary>
    /// Shared by reads, writes and the parse check in Gecerli. Allowing all Unicode ranges in the
    /// encoder keeps non-ASCII text readable in the files instead of escaped.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true, WriteIndented = true,
        Encoder = JavaScriptEncoder.Create(System.Text.Unicode.UnicodeRanges.All),
    };

    public KjDeposu(SunucuAyarlari ayar) { _ayar = ayar; }

    /// <summary>
    /// Eight random bytes become 16 lowercase hex characters. Callers still loop on file existence
    /// because collisions are not impossible.
    /// </summary>
    public static string YeniKimlik() => Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
    private string SablonYolu(string id) => Path.Combine(_ayar.KjSablonKlasoru, id + ".json");
    public string KucukResimYolu(string id) => Path.Combine(_ayar.KjSablonKlasoru, id + ".png");
    private string ListeYolu(string id) => Path.Combine(_ayar.KjListeKlasoru, id + ".json");

    // --- Şablonlar ------------------------------------------------------------------------

    public List<KjSablon> Sablonlar()
    {
        var liste = new List<KjSablon>();
        // Files whose name fails the id rule are skipped, so stray files in the folder never
        // surface as templates.
        foreach (var f in Directory.GetFiles(_ayar.KjSablonKlasoru, "*.json"))
        {
            var id = Path.GetFileNameWithoutExtension(f);
            if (!KjDogrulama.KimlikKurali.IsMatch(id)) continue;
            var s = Sablon(id);
            if (s != null) liste.Add(s);
        }
        // Sorts by category first, then by name using a case-insensitive Turkish-culture comparer,
        // so dotted and dotless i compare by Turkish rules.
        return liste.OrderBy(x => x.Kategori)
                    .ThenBy(x => x.Ad, StringComparer.Create(new System.Globalization.CultureInfo("tr-TR"), true))
                    .ToList();
    }

    public KjSablon? Sablon(string id)
    {
        if (!KjDogrulama.KimlikKurali.IsMatch(id)) return null;
        // Gecerli<KjSablon> is handed to the reader as the test of whether a text is usable. A
        // missing or unusable file gives null here, and the method also returns null on a parse
        // failure, so callers see "absent" in every case.
        var metin = AtomicFile.ReadAllTextWithBackup(SablonYolu(id), Gecerli<KjSablon>);
        if (metin == null) return null;
        try { return JsonSerializer.Deserialize<KjSablon>(metin, Json); }
        catch { return null; }
    }

    /// <summary>
    /// Counts text as valid only if it deserialises to a non-null object. Both a literal "null" and
    /// malformed JSON count as invalid.
    /// </summary>
    private static bool Gecerli<T>(string metin)
    { try { return JsonSerializer.Deserialize<T>(metin, Json) != null; } catch { return false; } }

    /// <summary>Yeni şablon — kimlik sunucuda üretilir, çakışmaz. Oluşturan/değiştiren: giriş sahibi.</summary>
    public KjSablon Ekle(KjSablon gelen, string kullanici)
    {
        // Cleaning runs outside the lock. Only id allocation and the write need to be serialised.
        var s = KjDogrulama.Temizle(gelen);
        lock (_kilit)
        {
            // Ids are drawn until no template file with that name exists. Holding the lock means
            // no other Ekle in this instance can claim the same id between the check and Yaz.
            do { s.Id = YeniKimlik(); } while (File.Exists(SablonYolu(s.Id)));
            s.Surum = 1;
            s.Olusturuldu = s.Guncellendi = DateTime.Now;
            s.Olusturan = s.Guncelleyen = kullanici;
            Yaz(s);
        }
        return s;
    }

    /// <summary>
    /// Paketle gelen hazır şablon yoksa ya da okunamıyorsa kaynak dosyadan kurulur. Varsa yalnızca
    /// ad başındaki "Calsafen " yazımı "selvabex " olarak düzeltilir.
    /// </summary>
    public void HazirSablonuGarantile(string id, string kaynakDosya)
    {
        // The method does nothing if the id breaks the id rule or if the bundled source file is
        // missing.
        if (!KjDogrulama.KimlikKurali.IsMatch(id) || !File.Exists(kaynakDosya)) return;
        lock (_kilit)
        {
            if (File.Exists(SablonYolu(id)))
            {
                // If the file exists but cannot be read, mevcut is null and control falls through,
                // so the damaged template is rebuilt from the source.
                var mevcut = Sablon(id);
                if (mevcut != null)
                {
                    // A readable existing template keeps its content. Only a fixed name prefix is
                    // swapped, and the file is rewritten only when that prefix is present.
                    if (mevcut.Ad.StartsWith("Calsafen ", StringComparison.Ordinal))
                    {
                        mevcut.Ad = "selvabex " + mevcut.Ad["Calsafen ".Length..];
                        Yaz(mevcut);
                    }
                    return;
                }
            }
            var seed = JsonSerializer.Deserialize<KjSablon>(File.ReadAllText(kaynakDosya), Json);
            if (seed == null) return;
            // The id comes from the caller, not from the source file, so the template always lands
            // at the expected path.
            var hazir = KjDogrulama.Temizle(seed); hazir.Id = id;
            hazir.Surum = 1; hazir.Olusturuldu = hazir.Guncellendi = DateTime.Now;
            hazir.Olusturan = hazir.Guncelleyen = "sistem";
            Yaz(hazir);
        }
    }

    /// <summary>Sürüm çakışmalarında yazma reddedilir ve mevcut kayıt döner.</summary>
    public (Sonuc sonuc, KjSablon? mevcut) Guncelle(string id, KjSablon gelen, long beklenenSurum, string kullanici)
    {
        lock (_kilit)
        {
            // Sablon also applies the id rule, so a malformed id ends up as Sonuc.Yok.
            var mevcut = Sablon(id);
            if (mevcut == null) return (Sonuc.Yok, null);
            // Example: the stored version is 3. A caller expecting 3 writes version 4, while a
            // caller still expecting 2 gets Cakisma together with the version-3 record.
            if (mevcut.Surum != beklenenSurum) return (Sonuc.Cakisma, mevcut);
            var s = KjDogrulama.Temizle(gelen);
            s.Id = id;
            s.Surum = mevcut.Surum + 1;
            // Creation time and creator come from the stored record, so a client cannot overwrite
            // them.
            s.Olusturuldu = mevcut.Olusturuldu;
            s.Olusturan = mevcut.Olusturan;
            s.Guncellendi = DateTime.Now;
            s.Guncelleyen = kullanici;
            Yaz(s);
            return (Sonuc.Tamam, s);
        }
    }

    public bool Sil(string id)
    {
        lock (_kilit)
        {
            var yol = SablonYolu(id);
            // The id is checked before any file operation, so only names that pass the id rule are
            // ever deleted.
            if (!KjDogrulama.KimlikKurali.IsMatch(id) || !File.Exists(yol)) return false;
            File.Delete(yol);
            // The backup and the preview image are removed best-effort. Failures there do not
            // change the true result once the main file is gone.
            Silmeyi(AtomicFile.BackupPathFor(yol));
            Silmeyi(KucukResimYolu(id));
            return true;
        }
    }

    private static void Silmeyi(string yol) { try { if (File.Exists(yol)) File.Delete(yol); } catch { } }

    private void Yaz(KjSablon s)
    {
        AtomicFile.WriteAllText(SablonYolu(s.Id), JsonSerializer.Serialize(s, Json), true);
    }

    /// <summary>Şablon önizlemesini (PNG) kaydeder.</summary>
    public void KucukResimKaydet(string id, string dataUrl)
    {
        const string on = "data:image/png;base64,";
        // Accepts only PNG data URLs up to 3,000,000 characters. Anything else is ignored
        // silently.
        if (string.IsNullOrEmpty(dataUrl) || !dataUrl.StartsWith(on, StringComparison.Ordinal) || dataUrl.Length > 3_000_000) return;
        try
        {
            var b = Convert.FromBase64String(dataUrl[on.Length..]);
            // The first four bytes must match the start of the PNG signature (137, 'P', 'N', 'G').
            if (b.Length < 8 || b[0] != 137 || b[1] != 80 || b[2] != 78 || b[3] != 71) return;
            var yol = KucukResimYolu(id);
            // The image is written to a .tmp file and then moved over the target, so readers never
            // see a half-written preview. Every error is swallowed.
            File.WriteAllBytes(yol + ".tmp", b);
            File.Move(yol + ".tmp", yol, true);
        }
        catch { }
    }

    // --- Listeler -------------------------------------------------------------------------

    public List<KjListe> Listeler()
    {
        var liste = new List<KjListe>();
        foreach (var f in Directory.GetFiles(_ayar.KjListeKlasoru, "*.json"))
        {
            var id = Path.GetFileNameWithoutExtension(f);
            // The id rule is enforced inside Liste, which returns null for names that fail it, so
            // those files drop out.
            var l = Liste(id); if (l != null) liste.Add(l);
        }
        return liste.OrderBy(x => x.Ad, StringComparer.Create(new System.Globalization.CultureInfo("tr-TR"), true)).ToList();
    }

    public KjListe? Liste(string id)
    {
        if (!KjDogrulama.KimlikKurali.IsMatch(id)) return null;
        var metin = AtomicFile.ReadAllTextWithBackup(ListeYolu(id), Gecerli<KjListe>);
        if (metin == null) return null;
        try { return JsonSerializer.Deserialize<KjListe>(metin, Json); }
        catch { return null; }
    }

    public KjListe ListeEkle(string ad, string kullanici)
    {
        // A new list is built from the name alone and cleaned like any incoming list.
        var l = KjDogrulama.Temizle(new KjListe { Ad = ad });
        lock (_kilit)
        {
            do { l.Id = YeniKimlik(); } while (File.Exists(ListeYolu(l.Id)));
            l.Surum = 1; l.Guncellendi = DateTime.Now; l.Guncelleyen = kullanici;
            AtomicFile.WriteAllText(ListeYolu(l.Id), JsonSerializer.Serialize(l, Json), true);
        }
        return l;
    }

    public (Sonuc sonuc, KjListe? mevcut) ListeGuncelle(string id, KjListe gelen, long beklenenSurum, string kullanici)
    {
        lock (_kilit)
        {
            var mevcut = Liste(id);
            if (mevcut == null) return (Sonuc.Yok, null);
            if (mevcut.Surum != beklenenSurum) return (Sonuc.Cakisma, mevcut);
            var l = KjDogrulama.Temizle(gelen);
            // Lists carry no creation fields, so only the id, the incremented version and the
            // updater are stamped.
            l.Id = id; l.Surum = mevcut.Surum + 1; l.Guncellendi = DateTime.Now; l.Guncelleyen = kullanici;
            AtomicFile.WriteAllText(ListeYolu(id), JsonSerializer.Serialize(l, Json), true);
            return (Sonuc.Tamam, l);
        }
    }

    public bool ListeSil(string id)
    {
        lock (_kilit)
        {
            var yol = ListeYolu(id);
            if (!KjDogrulama.KimlikKurali.IsMatch(id) || !File.Exists(yol)) return false;
            File.Delete(yol);
            Silmeyi(AtomicFile.BackupPathFor(yol));
            return true;
        }
    }

    /// <summary>
    /// Yok means no readable record, Cakisma means a version mismatch, and Tamam means the write
    /// happened.
    /// </summary>
    public enum Sonuc { Tamam, Yok, Cakisma }
}
