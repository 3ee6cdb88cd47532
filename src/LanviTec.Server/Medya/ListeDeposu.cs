/*
 * Stores saved playlists as one JSON file per name in the configured list folder, and lets callers
 * list, read, create, copy, rename, delete and bulk-edit them. A list's version is a short hash of
 * its file bytes. Reads return it, and save, rename and delete take it back, refusing with 409
 * when the file has changed since. Changes run one at a time under a single process-wide
 * semaphore, while listing and reading take no lock. Failures surface as ListeHatasi, some
 * carrying a status such as 404, 409 or 422.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using LanviTec.App.Models;
using LanviTec.Server.Altyapi;

namespace LanviTec.Server.Medya;

/// <summary>
/// Kayıtlı oynatma listeleri: SunucuAyarlari.ListeKlasoru altında ad.json dosyaları,
/// playout'un okuduğu SavedPlaylistDocument biçiminde. Sürüm, dosya içeriğinin özetidir
/// (iyimser kilit).
/// </summary>
public sealed class ListeDeposu(SunucuAyarlari ayar)
{
    /// <summary>Playout'un okuduğu biçim (varsayılan ad düzeni).</summary>
    public static readonly JsonSerializerOptions PlayoutJson = new();

    /// <summary>İstekten gelen öğeler; alan adlarında büyük/küçük harf ayrılmaz.</summary>
    public static readonly JsonSerializerOptions OkumaJson = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Static, so every instance in the process shares one gate. Each writer holds it across its
    /// existence or version check and its write, which makes check and write one step.
    /// </summary>
    private static readonly SemaphoreSlim Kilit = new(1, 1);

    public sealed record Ozet(string Ad, int OgeSayisi, double ToplamSure, DateTime Degisti, string? Surum, bool Bozuk);

    /// <summary>Boş ya da dosya adına uymayan adları reddeder; kırpılmış adı döner.</summary>
    public static string AdDogrula(string? ad)
    {
        var a = (ad ?? "").Trim();
        if (a.Length == 0) throw new ListeHatasi("Liste adı boş olamaz.");
        if (a.Length > 120) throw new ListeHatasi("Liste adı en fazla 120 karakter olabilir.");
        // The explicit character list is checked besides the platform's set because on Unix-like
        // systems GetInvalidFileNameChars holds only '\0' and '/'. Rejecting a leading dot also
        // rules out "." and "..".
        if (a.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || a.IndexOfAny(['/', '\\', ':', '*', '?', '"', '<', '>', '|']) >= 0
            || a.StartsWith('.'))
            throw new ListeHatasi("Liste adında geçersiz karakter var.");
        return a;
    }

    string Yol(string ad) => Path.Combine(ayar.ListeKlasoru, AdDogrula(ad) + ".json");

    /// <summary>
    /// The first 8 bytes of the SHA-256 of the raw bytes, as 16 lowercase hex digits; any byte
    /// change, even whitespace, gives a new version.
    /// </summary>
    static string Surum(byte[] icerik) => Convert.ToHexString(SHA256.HashData(icerik), 0, 8).ToLowerInvariant();

    /// <summary>
    /// Malformed JSON gives null instead of throwing, and callers treat null as a corrupt file.
    /// </summary>
    static SavedPlaylistDocument? Coz(byte[] icerik)
    {
        try { return JsonSerializer.Deserialize<SavedPlaylistDocument>(icerik, OkumaJson); }
        catch (JsonException) { return null; }
    }

    public async Task<List<Ozet>> TumuAsync()
    {
        var sonuc = new List<Ozet>();
        foreach (var dosya in Directory.GetFiles(ayar.ListeKlasoru, "*.json"))
        {
            var ad = Path.GetFileNameWithoutExtension(dosya);
            byte[] icerik;
            // A file that vanishes or is locked between listing and reading is left out rather
            // than failing the whole listing.
            try { icerik = await File.ReadAllBytesAsync(dosya); }
            catch (IOException) { continue; }
            var belge = Coz(icerik);
            // A corrupt file is still listed, with zero items and zero duration; null items count
            // toward OgeSayisi but add nothing to ToplamSure.
            var ogeler = belge?.Items ?? new List<PlaylistItem>();
            sonuc.Add(new Ozet(ad, ogeler.Count, ogeler.Where(o => o != null).Sum(o => o.EffectiveDurationSeconds),
                File.GetLastWriteTime(dosya), Surum(icerik), belge == null));
        }
        return sonuc.OrderBy(x => x.Ad, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Belge, öğeleri JSON olarak ve sürümü; yoksa 404.</summary>
    public async Task<(SavedPlaylistDocument belge, JsonArray dizi, string surum)> GetirAsync(string ad)
    {
        var yol = Yol(ad);
        if (!File.Exists(yol)) throw new ListeHatasi("Liste bulunamadı.", 404);
        var icerik = await File.ReadAllBytesAsync(yol);
        var belge = Coz(icerik) ?? throw new ListeHatasi("Liste dosyası okunamadı (bozuk).", 422);
        // A document without Items is answered as an empty list; the version still comes from the
        // bytes read, so a save sending it back matches.
        belge.Items ??= new List<PlaylistItem>();
        var dizi = JsonSerializer.SerializeToNode(belge.Items, PlayoutJson) as JsonArray ?? new JsonArray();
        return (belge, dizi, Surum(icerik));
    }

    /// <summary>
    /// Var olan listenin içeriğini bir kez okur ve sürümünü denetler: yoksa 404, verilen sürüm
    /// (varsa) güncel değilse 409.
    /// </summary>
    static byte[] SurumDenetleyerekOku(string yol, string? beklenen)
    {
        if (!File.Exists(yol)) throw new ListeHatasi("Liste bulunamadı.", 404);
        var icerik = File.ReadAllBytes(yol);
        // A null expected version skips the check. The bytes returned are the ones hashed, so the
        // version checked and the content later parsed are the same.
        if (beklenen != null && beklenen != Surum(icerik))
            throw new ListeHatasi("Liste başka biri tarafından değiştirilmiş; yeniden yükleyin.", 409);
        return icerik;
    }

    static string Yaz(string yol, SavedPlaylistDocument belge)
    {
        var metin = JsonSerializer.Serialize(belge, PlayoutJson);
        LanviTec.App.Core.IO.AtomicFile.WriteAllText(yol, metin);
        // AtomicFile writes the text as UTF-8 without a BOM, so these are the bytes on disk.
        return Surum(Encoding.UTF8.GetBytes(metin));
    }

    /// <summary>
    /// yeni=true: ad boşta olmalı. yeni=false: liste var olmalı ve verilen sürüm (varsa)
    /// güncel olmalı. Yeni sürümü döner.
    /// </summary>
    public async Task<string> KaydetAsync(string ad, List<PlaylistItem> ogeler, string? surum, bool yeni)
    {
        var yol = Yol(ad);
        await Kilit.WaitAsync();
        try
        {
            SavedPlaylistDocument belge;
            if (yeni)
            {
                // Checked under the lock, so of two concurrent creations of one name the second
                // gets 409.
                if (File.Exists(yol)) throw new ListeHatasi("Bu adda bir liste zaten var.", 409);
                belge = new SavedPlaylistDocument { Name = AdDogrula(ad) };
            }
            else
            {
                // Other fields of the stored document are kept and only Items is replaced; a file
                // that exists but is corrupt is overwritten with a fresh document instead of
                // failing.
                belge = Coz(SurumDenetleyerekOku(yol, surum)) ?? new SavedPlaylistDocument { Name = AdDogrula(ad) };
            }
            belge.Items = ogeler;
            return Yaz(yol, belge);
        }
        finally { Kilit.Release(); }
    }

    public async Task<string> CogaltAsync(string kaynak, string ad)
    {
        // Only the source's items carry over, into a new document named after ad; yeni=true makes
        // this fail with 409 if that name is taken.
        var (belge, _, _) = await GetirAsync(kaynak);
        return await KaydetAsync(ad, belge.Items, null, true);
    }

    public async Task<string> YenidenAdlandirAsync(string ad, string yeniAd, string? surum)
    {
        var yol = Yol(ad);
        var hedef = Yol(yeniAd);
        await Kilit.WaitAsync();
        try
        {
            var icerik = SurumDenetleyerekOku(yol, surum);
            // Renaming a list to its own name, even with other letter case, is not a conflict; any
            // other existing target gives 409.
            if (File.Exists(hedef) && !string.Equals(yol, hedef, StringComparison.OrdinalIgnoreCase))
                throw new ListeHatasi("Bu adda bir liste zaten var.", 409);
            var belge = Coz(icerik) ?? throw new ListeHatasi("Liste dosyası okunamadı (bozuk).", 422);
            belge.Name = AdDogrula(yeniAd);
            var yeniSurum = Yaz(hedef, belge);
            // The new file is written before the old one is deleted, so a failing write leaves the
            // original; identical paths mean an in-place rewrite with nothing to delete.
            if (!string.Equals(yol, hedef, StringComparison.Ordinal)) File.Delete(yol);
            return yeniSurum;
        }
        finally { Kilit.Release(); }
    }

    public async Task SilAsync(string ad, string? surum)
    {
        var yol = Yol(ad);
        await Kilit.WaitAsync();
        try
        {
            // The file is not parsed, so a corrupt list can still be deleted; a null version
            // deletes without a check.
            SurumDenetleyerekOku(yol, surum);
            File.Delete(yol);
        }
        finally { Kilit.Release(); }
    }

    /// <summary>Bu medya dosyasını içeren kayıtlı listelerin adları.</summary>
    public async Task<List<string>> GectigiListelerAsync(string? dosyaYolu)
    {
        var sonuc = new List<string>();
        if (string.IsNullOrWhiteSpace(dosyaYolu)) return sonuc;
        foreach (var dosya in Directory.GetFiles(ayar.ListeKlasoru, "*.json"))
        {
            var belge = Coz(await File.ReadAllBytesAsync(dosya));
            if (belge?.Items?.Any(o => o != null && string.Equals(o.FilePath, dosyaYolu, StringComparison.OrdinalIgnoreCase)) == true)
                sonuc.Add(Path.GetFileNameWithoutExtension(dosya));
        }
        return sonuc.OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Her listenin her öğesine degistir uygulanır; true dönen öğesi olan liste yeniden yazılır.
    /// Dönüş: (değişen liste, değişen öğe) sayısı.
    /// </summary>
    public async Task<(int listeler, int ogeler)> OgeleriGuncelleAsync(Func<PlaylistItem, bool> degistir)
    {
        int listeler = 0, ogeler = 0;
        await Kilit.WaitAsync();
        try
        {
            foreach (var dosya in Directory.GetFiles(ayar.ListeKlasoru, "*.json"))
            {
                var belge = Coz(await File.ReadAllBytesAsync(dosya));
                if (belge?.Items == null) continue;
                // degistir edits an item in place and reports whether it changed it; Count calls
                // it on every non-null item, so all matching items change, not just the first.
                // Example: two changed items in list A and one in B give (2, 3).
                int sayi = belge.Items.Count(o => o != null && degistir(o));
                if (sayi == 0) continue;
                // Only changed lists are rewritten; their version changes, so a client holding the
                // old one gets 409 on its next save.
                Yaz(dosya, belge);
                listeler++;
                ogeler += sayi;
            }
        }
        finally { Kilit.Release(); }
        return (listeler, ogeler);
    }
}
