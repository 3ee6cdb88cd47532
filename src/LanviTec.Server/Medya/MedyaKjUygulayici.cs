/*
 * Validates requests to assign or remove KJ items on media, builds the items from Playout cards or
 * templates, and applies them to three targets: the defaults JSON file, saved playlists through
 * ListeDeposu, and the active broadcast list on Playout through channel commands. Hazirla returns
 * the items, their identities and the resolved mode. Kisisellestir turns them into a per-media
 * dictionary keyed by normalized path, which is the input every apply method takes. Writes to the
 * defaults and program files share one process-wide semaphore, so a read, merge and save never
 * interleaves with another inside this process. KjDurumu reads the same files to summarise which
 * KJs are active across a media set.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using LanviTec.App.Core.Media;
using LanviTec.App.Core.Remote;
using LanviTec.App.Models;
using LanviTec.Server.Altyapi;

namespace LanviTec.Server.Medya;

/// <summary>
/// Medya KJ atama ve kaldırma işlemlerinin merkezi: varsayılan dosyaya, kayıtlı
/// listelere ve playout'taki yayın listesine aynı kurallarla uygular.
/// </summary>
public sealed class MedyaKjUygulayici
{
    /// <summary>
    /// Upper bound on distinct media ids per request, checked in Hazirla after duplicates are
    /// removed and shown in the error text with thousands formatting.
    /// </summary>
    public const int EnFazlaMedya = 20000;
    /// <summary>
    /// Upper bound on KJ selections per Hazirla request, counted after null selections are dropped.
    /// </summary>
    public const int EnFazlaKj = 10;

    private readonly SunucuAyarlari _ayar;
    private readonly OgeKjKaynagi _kaynak;

    // Varsayılan ve program dosyalarının okuma-değiştirme-yazma işlemlerini
    // aynı süreç içinde sıraya dizer.
    private static readonly SemaphoreSlim DosyaKilidi = new(1, 1);

    public MedyaKjUygulayici(SunucuAyarlari ayar, OgeKjKaynagi kaynak)
    {
        _ayar = ayar;
        _kaynak = kaynak;
    }

    /// <summary>
    /// Both file paths hang off DataKlasoru, and the program file path is derived from this one, so
    /// the two files always sit in the same folder.
    /// </summary>
    public string VarsayilanDosyasi => Path.Combine(_ayar.DataKlasoru, "medya-kj-varsayilan.json");

    /// <summary>medya-kj-varsayilan.json'daki kayıtları okur.</summary>
    public Dictionary<string, MediaKjDefaults.Entry> Varsayilanlar() => MediaKjDefaults.Load(VarsayilanDosyasi);

    /// <summary>Program adı kural dosyası (medya-kj-varsayilan.json'ın yanında).</summary>
    public string ProgramDosyasi => ProgramNames.FileNextTo(VarsayilanDosyasi);

    /// <summary>
    /// Kullanıcının seçtiği KJ'lerden (karttan ya da şablondan) uygulanacak
    /// MediaKjItem'ları üretir. Bulunamayan kart, logo/bant kartı ya da geçersiz
    /// kaynak işlemi hatayla iptal eder.
    /// </summary>
    public (List<MediaKjItem> kjler, string? hata) KjleriOlustur(IEnumerable<KjSecimi>? secimler)
    {
        // Items are built in selection order, and the card list is fetched once per call. The
        // first failure returns an empty list with a message, so callers never receive a partial
        // set.
        var kjler = new List<MediaKjItem>();
        var kartlar = _kaynak.Kartlar();
        foreach (var s in secimler ?? Enumerable.Empty<KjSecimi>())
        {
            // Null selections are skipped rather than treated as an invalid source.
            if (s == null) continue;
            if (string.Equals(s.Kaynak, "kart", StringComparison.OrdinalIgnoreCase))
            {
                var kart = kartlar.FirstOrDefault(k => (string?)k["Id"] == s.KartId);
                if (kart == null)
                    return (new List<MediaKjItem>(), "KJ kartı bulunamadı (Playout'ta silinmiş olabilir).");
                var kj = OgeKjKaynagi.KarttanOgeKj(kart, true);
                // Fixed types (logo and news band, per the error text) are rejected even when the
                // card exists, because those are managed through the media's own logo and band
                // settings.
                if (MediaKjDefaults.IsFixedType(kj.Type))
                    return (new List<MediaKjItem>(), "Logo ve haber bandı KJ olarak eklenemez.");
                kjler.Add(kj);
                continue;
            }
            if (string.Equals(s.Kaynak, "sablon", StringComparison.OrdinalIgnoreCase))
            {
                // The layers of the items accepted so far are handed to the template source in
                // order, so the second template sees the first one's layer.
                var (kj, hata) = _kaynak.SablondanOgeKj(s.SablonId ?? "", s.SablonAdi ?? "", s.Veri, kjler.Select(x => x.Layer));
                if (kj == null) return (new List<MediaKjItem>(), hata ?? "Şablon KJ'si oluşturulamadı.");
                kjler.Add(kj);
                continue;
            }
            // Any source other than "kart" or "sablon" (case-insensitive), including null, aborts
            // the whole build.
            return (new List<MediaKjItem>(), "KJ kaynağı geçersiz.");
        }
        return (kjler, null);
    }

    /// <summary>
    /// Program adı kurallarını ve KJ'lerini kaydeder. En fazla 2000 kural, bir
    /// programa en fazla 5 otomatik KJ; aynı klasör iki kez yazılamaz.
    /// </summary>
    public async Task<string?> ProgramAdlariniKaydetAsync(List<ProgramKuraliIstegi> istekler, string kullanici)
    {
        const int enFazlaKural = 2000;
        const int enFazlaProgramKj = 5;
        // The count is checked before blank folders are skipped, so empty rows also count toward
        // the 2000 limit.
        if (istekler.Count > enFazlaKural)
            return $"En fazla {enFazlaKural} program olabilir.";
        var kurallar = new List<ProgramNames.Rule>();
        // Duplicate folders are detected on ProgramNames.Key of the trimmed folder with ordinal
        // comparison, so two spellings that Key maps to the same value are rejected as duplicates.
        var gorulen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var k in istekler)
        {
            var klasor = (k.Klasor ?? "").Trim();
            if (klasor.Length == 0) continue;
            if (!gorulen.Add(ProgramNames.Key(klasor)))
                return $"\"{klasor}\" klasörü iki kez yazılmış.";
            // The limit applies to the raw selection count, nulls included, before any item is
            // built.
            if ((k.Kjler?.Count ?? 0) > enFazlaProgramKj)
                return $"Bir programa en fazla {enFazlaProgramKj} otomatik KJ eklenebilir.";
            var (kjler, hata) = KjleriOlustur(k.Kjler);
            // Build errors are prefixed with the folder, e.g. "Haber: KJ kaynağı geçersiz.".
            if (hata != null) return klasor + ": " + hata;
            kurallar.Add(new ProgramNames.Rule
            {
                Folder = klasor,
                Name = (k.Ad ?? "").Trim(),
                KjItems = kjler,
                UpdatedAt = DateTime.Now,
                UpdatedBy = kullanici,
            });
        }
        // Save runs only after every request has passed validation, so any error returns before
        // the file is touched. The lock is taken only around the write.
        await DosyaKilidi.WaitAsync();
        try { ProgramNames.Save(ProgramDosyasi, kurallar); }
        finally { DosyaKilidi.Release(); }
        return null;
    }

    /// <summary>Yeni eklenen yayın akışı öğesine medyanın varsayılan ayarlarını uygular.</summary>
    public void YeniOgeyeUygula(PlaylistItem oge) => MediaKjDefaults.ApplyToNewPlaylistItem(oge, VarsayilanDosyasi);

    /// <summary>
    /// Uygulama isteğini doğrular ve uygulanacak KJ listesini, bunların
    /// kimliklerini ve kipi üretir. Hata durumunda listeler boş döner, son öğe
    /// hatanın açıklamasını taşır.
    /// </summary>
    public (List<MediaKjItem> kjler, List<string> kimlikler, string kip, string? hata) Hazirla(KjUygulaIstegi i)
    {
        // A null mode defaults to "ekle", and trimming plus lowering means " Degistir " is
        // accepted as "degistir".
        var kip = (i.Kip ?? "ekle").Trim().ToLowerInvariant();
        if (kip != "ekle" && kip != "degistir" && kip != "kaldir")
            return (new List<MediaKjItem>(), new List<string>(), kip, "Geçersiz kip.");
        // Duplicates are removed before the size check, so 20001 ids containing one repeat still
        // pass.
        var idler = (i.Idler ?? new List<int>()).Distinct().ToList();
        if (idler.Count == 0)
            return (new List<MediaKjItem>(), new List<string>(), kip, "Medya seçilmedi.");
        if (idler.Count > EnFazlaMedya)
            return (new List<MediaKjItem>(), new List<string>(), kip, $"Tek seferde en fazla {EnFazlaMedya:N0} medya.");
        // At least one of the three targets must be chosen.
        if (!i.Varsayilan && !i.KayitliListeler && !i.YayinListesi)
            return (new List<MediaKjItem>(), new List<string>(), kip, "Nereye uygulanacağını seçin.");
        var secimler = (i.Kjler ?? new List<KjSecimi>()).Where(x => x != null).ToList();
        if (secimler.Count > EnFazlaKj)
            return (new List<MediaKjItem>(), new List<string>(), kip, $"Bir seferde en fazla {EnFazlaKj} KJ uygulanabilir.");
        // KJ'siz işlemler: yalnız görüntü / yalnız logo-bant / yalnız kaldırma yapılabilir;
        // hiçbiri verilmemesi hatadır.
        var bantVar = i.Bant != null && !i.Bant.Clean().IsEmpty;
        var kaldirVar = (i.Kaldir?.Count ?? 0) > 0;
        // Kip verilmediyse ve kaldırma listesi verildiyse kip "ekle" olur.
        if (i.Kaldir != null && i.Kip == null)
            kip = "ekle";
        // With no KJ selections, an image, band or removal request forces the mode to "ekle". For
        // example, "kaldir" plus an image becomes "ekle". With none of these, only "kaldir"
        // passes, and it returns empty item and identity lists.
        if (secimler.Count == 0 && (i.Goruntu != null || bantVar || kaldirVar))
            kip = "ekle";
        else if (secimler.Count == 0 && kip != "kaldir")
            return (new List<MediaKjItem>(), new List<string>(), kip, "KJ, görüntü ya da logo / bant ayarı seçilmedi.");
        var kjler = new List<MediaKjItem>();
        var kartlar = _kaynak.Kartlar();
        foreach (var s in secimler)
        {
            if (string.Equals(s.Kaynak, "kart", StringComparison.OrdinalIgnoreCase))
            {
                // Kart Playout'ta silinmiş olabilir; bu durumda işlem reddedilir.
                var kart = kartlar.FirstOrDefault(k => (string?)k["Id"] == s.KartId);
                // Cards are matched by their "Id" string, and the list comes from a single Kartlar
                // call made before the loop.
                if (kart == null) return (new List<MediaKjItem>(), new List<string>(), kip, "KJ kartı bulunamadı (Playout'ta silinmiş olabilir).");
                var kj = OgeKjKaynagi.KarttanOgeKj(kart, true);
                if (MediaKjDefaults.IsFixedType(kj.Type))
                    return (new List<MediaKjItem>(), new List<string>(), kip, "Logo ve haber bandı medyanın Logo ve Bant ayarlarıyla yönetilir; KJ olarak uygulanamaz.");
                kjler.Add(kj);
                continue;
            }
            if (string.Equals(s.Kaynak, "sablon", StringComparison.OrdinalIgnoreCase))
            {
                var (kj, hata) = _kaynak.SablondanOgeKj(s.SablonId ?? "", s.SablonAdi ?? "", s.Veri, kjler.Select(x => x.Layer));
                if (kj == null) return (new List<MediaKjItem>(), new List<string>(), kip, hata ?? "Şablon KJ'si oluşturulamadı.");
                kjler.Add(kj);
                continue;
            }
            return (new List<MediaKjItem>(), new List<string>(), kip, "KJ kaynağı geçersiz.");
        }
        // Two selections that yield the same identity are rejected. For example, the same card
        // picked twice gives 2 items but only 1 distinct identity.
        var kimlikler = kjler.Select(MediaKjDefaults.Identity).Distinct().ToList();
        if (kimlikler.Count != kjler.Count)
            return (new List<MediaKjItem>(), new List<string>(), kip, "Aynı KJ iki kez seçilmiş.");
        return (kjler, kimlikler, kip, null);
    }

    /// <summary>
    /// Taban KJ'leri her medya için (ve program dosyası verildiyse program adına
    /// göre) kişiselleştirir; anahtar normalize edilmiş dosya yoludur.
    /// </summary>
    public static Dictionary<string, (MediaFile Medya, List<MediaKjItem> Kjler)> Kisisellestir(
        IEnumerable<MediaFile> medyalar, List<MediaKjItem> taban, string? programDosyasi = null)
    {
        // Keys are compared case-insensitively. Media whose paths normalize to the same key
        // overwrite each other, and the last one wins.
        var hedef = new Dictionary<string, (MediaFile, List<MediaKjItem>)>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in medyalar)
            if (!string.IsNullOrWhiteSpace(m.FilePath))
            {
                // The program name is looked up per media file only when a program file path was
                // given. Otherwise Personalize receives null.
                var program = programDosyasi == null ? null : ProgramNames.ProgramName(programDosyasi, m.FilePath);
                hedef[MediaKjDefaults.NormalizeKey(m.FilePath)] =
                    (m, taban.Select(k => MediaKjDefaults.Personalize(k, m, program)).ToList());
            }
        return hedef;
    }

    /// <summary>
    /// Hedeflenen her medyanın varsayılan kaydını okur, kipe göre yeniden kurar
    /// ve dosyaya (kilit altında, değişmediyse dokunmadan) geri yazar.
    /// Dönüş: değiştirilen medya sayısı.
    /// </summary>
    public async Task<int> VarsayilanaUygulaAsync(
        Dictionary<string, (MediaFile Medya, List<MediaKjItem> Kjler)> hedef,
        string kip, List<string> kimlikler, string kullanici,
        MediaVideoSettings? goruntu = null, MediaOverlaySettings? bant = null,
        IReadOnlyCollection<string>? kaldir = null)
    {
        // The image setting is clamped once up front, and an empty band is treated as absent so it
        // causes no overlay change.
        goruntu = goruntu?.Clamped();
        if (bant != null && bant.Clean().IsEmpty) bant = null;
        await DosyaKilidi.WaitAsync();
        try
        {
            var mevcut = MediaKjDefaults.Load(VarsayilanDosyasi, true);
            // Card layers are read before the loop and passed to conflict resolution as reserved
            // for every media file.
            var ayrilmis = KartKatmanlari();
            var sayi = 0;
            foreach (var (anahtar, (medya, taban)) in hedef)
            {
                // A media file with no stored entry starts from an empty item list.
                mevcut.TryGetValue(anahtar, out var eski);
                var mevcutKjler = eski?.KjItems ?? new List<MediaKjItem>();
                // The steps run in this order: merge the stored and base items for the mode, drop
                // the explicit removals, resolve layer conflicts, then keep at most 20 items.
                var yeni = MediaKjDefaults.Merge(mevcutKjler, taban.Select(MediaKjDefaults.Clone), kip, kimlikler);
                Cikar(yeni, kaldir);
                MediaKjDefaults.ResolveLayerConflicts(yeni, ayrilmis);
                if (yeni.Count > 20) yeni = yeni.Take(20).ToList();
                // A null image setting keeps the stored one, a default-valued setting clears it,
                // and anything else replaces it.
                var video = goruntu == null ? eski?.Video : (goruntu.IsDefault ? null : goruntu);
                var grafigi = MediaOverlaySettings.Merge(eski?.Overlay, bant);
                // Değişmiyorsa yazma.
                if (mevcutKjler.Count == yeni.Count && mevcutKjler.Count > 0 && goruntu == null && bant == null && taban.Count == 0 &&
                    mevcutKjler.Select(MediaKjDefaults.Identity).SequenceEqual(yeni.Select(MediaKjDefaults.Identity)))
                    continue;
                // When there were no items before or after and no image or band was given, nothing
                // is written, so no empty entries are created.
                if (mevcutKjler.Count == 0 && yeni.Count == 0 && goruntu == null && bant == null)
                    continue;
                // Non-empty symbol settings from the old entry are kept, since this method never
                // changes them.
                var isaret = eski?.Symbols is { IsEmpty: false } eskiIsaret ? eskiIsaret : null;
                // Hiçbir ayar kalmadıysa kayıt tümüyle düşer.
                if (yeni.Count == 0 && video == null && grafigi == null && isaret == null)
                    mevcut.Remove(anahtar);
                else
                    mevcut[anahtar] = new MediaKjDefaults.Entry
                    {
                        FilePath = medya.FilePath,
                        UpdatedAt = DateTime.Now,
                        UpdatedBy = kullanici,
                        KjItems = yeni,
                        Video = video,
                        Overlay = grafigi,
                        Symbols = isaret,
                    };
                // The count includes entries that were removed as well as entries that were
                // rewritten.
                sayi++;
            }
            // The file is saved once per call, even when no entry changed.
            MediaKjDefaults.Save(VarsayilanDosyasi, mevcut);
            return sayi;
        }
        finally { DosyaKilidi.Release(); }
    }

    /// <summary>
    /// Verilen yollardaki medyaların varsayılan kaydına işaret ayarını (kilit
    /// altında) yazar. Dönüş: yazılan medya sayısı.
    /// </summary>
    public async Task<int> AkilliIsaretUygulaAsync(
        IEnumerable<string> yollar, MediaSymbolSettings isaret, string kullanici)
    {
        await DosyaKilidi.WaitAsync();
        try
        {
            // The symbol write uses the same lock as the KJ writes, so it cannot overlap a merge
            // of the same file within this process.
            return MediaKjDefaults.SetSymbols(VarsayilanDosyasi, yollar, isaret, kullanici);
        }
        finally { DosyaKilidi.Release(); }
    }

    /// <summary>
    /// Kayıtlı listelerdeki dosya öğelerine KJ, görüntü ve logo/bant ayarlarını
    /// uygular. Dönüş: (değiştirilen liste, değiştirilen öğe) sayısı.
    /// </summary>
    public async Task<(int listeler, int ogeler)> KayitliListelereUygulaAsync(
        ListeDeposu depo, Dictionary<string, (MediaFile Medya, List<MediaKjItem> Kjler)> hedef,
        string kip, List<string> kimlikler, MediaVideoSettings? goruntu = null,
        MediaOverlaySettings? bant = null, IReadOnlyCollection<string>? kaldir = null)
    {
        // Reserved card layers are read once, before the store walks its items.
        var ayrilmis = KartKatmanlari();
        return await depo.OgeleriGuncelleAsync(oge =>
        {
            // Items with no source type are treated as files. Any other type is left unchanged and
            // reported as not modified.
            if (!string.Equals(oge.SourceType ?? "file", "file", StringComparison.OrdinalIgnoreCase)) return false;
            if (!hedef.TryGetValue(MediaKjDefaults.NormalizeKey(oge.FilePath), out var giris)) return false;
            var taban = giris.Kjler.Select(k =>
            {
                var yeni = MediaKjDefaults.Clone(k);
                // Every list item gets fresh Guid ids for its new items, so two lists holding the
                // same media do not share item ids.
                yeni.Id = Guid.NewGuid().ToString();
                return yeni;
            });
            var yeniKjler = MediaKjDefaults.Merge(oge.MediaKjItems, taban, kip, kimlikler);
            Cikar(yeniKjler, kaldir);
            MediaKjDefaults.ResolveLayerConflicts(yeniKjler, ayrilmis);
            oge.MediaKjItems = yeniKjler;
            // The image and band settings are applied only to matched items. Returning true tells
            // the store that this item changed.
            goruntu?.ApplyTo(oge);
            bant?.Clean().ApplyTo(oge);
            return true;
        });
    }

    /// <summary>
    /// Playout'taki aktif yayın listesinde bulunan hedef medyalara KJ ayarlarını
    /// "liste.kj-uygula" komutuyla uygular; listede olmayan medyalar atlanır.
    /// Dönüş: (değiştirilen öğe sayısı, hata açıklaması/null).
    /// </summary>
    public static async Task<(int sayi, string? hata)> YayinListesineUygulaAsync(
        PlayoutKanali kanal, Dictionary<string, (MediaFile Medya, List<MediaKjItem> Kjler)> hedef,
        string kip, List<string> kimlikler, string kullanici, string ip,
        MediaVideoSettings? goruntu = null, MediaOverlaySettings? bant = null,
        IReadOnlyCollection<string>? kaldir = null)
    {
        // The current list is fetched with a 10-second timeout and an empty user and ip. Failure
        // ends the call with the channel's error or a default message.
        var liste = await kanal.GonderAsync("liste", null, "", "", TimeSpan.FromSeconds(10));
        if (!liste.Ok) return (0, liste.Hata ?? "Playout'a ulaşılamadı.");
        var listede = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only entries with a non-blank string "dosyaYolu" are counted. They are normalized like
        // the keys of hedef, so the lookup below compares like with like.
        if (liste.Veri?["ogeler"] is JsonArray ogeler)
            foreach (var n in ogeler)
                if (n?["dosyaYolu"] is JsonValue v && v.TryGetValue<string>(out var ham) && !string.IsNullOrWhiteSpace(ham))
                    listede.Add(MediaKjDefaults.NormalizeKey(ham));
        var ogeHaritasi = new JsonObject();
        foreach (var (anahtar, (medya, taban)) in hedef)
            if (listede.Contains(anahtar))
                ogeHaritasi[medya.FilePath] = JsonSerializer.SerializeToNode(taban, ControlProtocol.Json);
        // When no target media file is in the list, no command is sent, and the result is zero
        // with no error.
        if (ogeHaritasi.Count == 0) return (0, null);
        var veri = new JsonObject
        {
            ["kip"] = kip,
            ["kaldirilacak"] = new JsonArray(kimlikler.Select(k => (JsonNode)JsonValue.Create(k)!).ToArray()),
            ["ogeler"] = ogeHaritasi,
        };
        // The image and band settings are sent in the same clamped and cleaned form the defaults
        // path stores.
        if (goruntu != null) veri["goruntu"] = JsonSerializer.SerializeToNode(goruntu.Clamped(), ControlProtocol.Json);
        if (bant != null && !bant.Clean().IsEmpty) veri["bant"] = JsonSerializer.SerializeToNode(bant.Clean(), ControlProtocol.Json);
        if (kaldir != null && kaldir.Count > 0)
            veri["kaldir"] = new JsonArray(kaldir.Select(k => (JsonNode)JsonValue.Create(k)!).ToArray());
        // The apply command gets a longer 30-second timeout and carries the user and ip for the
        // Playout side.
        var yanit = await kanal.GonderAsync("liste.kj-uygula", veri, kullanici, ip, TimeSpan.FromSeconds(30));
        if (!yanit.Ok) return (0, yanit.Hata ?? "Playout komutu tamamlayamadı.");
        // The count comes from "guncellenen". If it is missing or not an int, the result is 0 with
        // no error.
        return (yanit.Veri?["guncellenen"] is JsonValue sj && sj.TryGetValue<int>(out var sayi) ? sayi : 0, null);
    }

    /// <summary>Playout kartlarının kullandığı katmanlar (çakışma çözümünde ayrılmış sayılır).</summary>
    private List<int> KartKatmanlari()
    {
        var katmanlar = new List<int>();
        foreach (var k in _kaynak.Kartlar())
        {
            // A Layer value is accepted as an int or as a double truncated toward zero (3.7 gives
            // 3). Cards with any other or missing Layer value are ignored.
            if (k["Layer"] is JsonValue v && v.TryGetValue<int>(out var kat)) katmanlar.Add(kat);
            else if (k["Layer"] is JsonValue f && f.TryGetValue<double>(out var doub)) katmanlar.Add((int)doub);
        }
        return katmanlar;
    }

    /// <summary>Kimliği kaldırılacaklar arasında olan KJ'leri listeden siler.</summary>
    private static void Cikar(List<MediaKjItem> kjler, IReadOnlyCollection<string>? kaldir)
    {
        // A null or empty removal list leaves the items untouched.
        if (kaldir == null || kaldir.Count == 0) return;
        var kume = new HashSet<string>(kaldir, StringComparer.Ordinal);
        // Removal matches on MediaKjDefaults.Identity with ordinal comparison, and every matching
        // item is removed.
        kjler.RemoveAll(x => kume.Contains(MediaKjDefaults.Identity(x)));
    }

    /// <summary>
    /// Medya Yöneticisi'nin KJ durum özeti: kart KJ'lerinin ve şablon KJ'lerinin
    /// kaç medyada etkin olduğu, program kurallarından gelen şablon KJ'leri ve
    /// kayıtlı görüntü ayarlarının tutarlılığı.
    /// </summary>
    public object KjDurumu(IEnumerable<MediaFile> medyalar)
    {
        // Stored entries are read without taking the lock.
        var kayitlar = Varsayilanlar();
        var kjSayisi = new Dictionary<string, int>(StringComparer.Ordinal);
        // Şablon kimliği → ad, veri, adet ve katman.
        var sablonSayilari = new Dictionary<string, (string Ad, string Veri, int Adet, int Layer)>(StringComparer.Ordinal);
        var toplam = 0;
        // KJ'si olan program kuralları, klasör anahtarına göre.
        var kurallar = new Dictionary<string, ProgramNames.Rule>(StringComparer.Ordinal);
        try
        {
            // Only rules that have items are kept, keyed by ProgramNames.Key. A later rule with
            // the same key replaces an earlier one.
            foreach (var r in ProgramNames.Load(ProgramDosyasi).Where(r => r.KjItems.Count > 0))
                kurallar[ProgramNames.Key(r.Folder)] = r;
        }
        catch { /* dosya okunamazsa program kuralları sayılmaz */ }
        // Program kurallarından gelen şablon KJ'leri ve geçtikleri programlar.
        var kjKumeleri = new Dictionary<string, (string Ad, string Veri, int Adet, int Layer, SortedSet<string> Programlar)>(StringComparer.Ordinal);
        // Kayıtlı görüntü ayarı: ilk örnek, kaç medyada bulunduğu ve tutarsız olup olmadığı.
        MediaVideoSettings? gorunumSablon = null;
        string? gorunumJson = null;
        var gorunumAdedi = 0;
        var gorunumTutarsiz = false;
        foreach (var oge in medyalar)
        {
            toplam++;
            // Each media file is matched to a rule through the key of its folder. Every enabled
            // template item of that rule adds one to the count for its Source.
            if (kurallar.Count > 0 && kurallar.TryGetValue(ProgramNames.Key(ProgramNames.FolderOf(oge.FilePath)), out var kural))
                foreach (var k in kural.KjItems.Where(x => x.IsEnabled && string.Equals(x.Type, "sablon", StringComparison.OrdinalIgnoreCase)))
                {
                    var anahtar = k.Source ?? "";
                    // A program is labelled by its name, or by its folder when the name is empty.
                    var program = kural.Name.Length > 0 ? kural.Name : kural.Folder;
                    if (kjKumeleri.TryGetValue(anahtar, out var toplamSatir))
                    {
                        toplamSatir.Programlar.Add(program);
                        // The tuple is a value, so it is stored again with Adet + 1. The SortedSet
                        // is shared and was already updated in place.
                        kjKumeleri[anahtar] = (toplamSatir.Ad, toplamSatir.Veri, toplamSatir.Adet + 1, toplamSatir.Layer, toplamSatir.Programlar);
                    }
                    else
                        kjKumeleri[anahtar] = (k.Name ?? "", k.TemplateData ?? "", 1, k.Layer,
                            new SortedSet<string>(StringComparer.CurrentCulture) { program });
                }
            // A media file without a stored entry marks the image state as inconsistent if an
            // earlier file had a custom image.
            if (!kayitlar.TryGetValue(MediaKjDefaults.NormalizeKey(oge.FilePath), out var kayit))
            {
                gorunumTutarsiz |= gorunumAdedi > 0;
                continue;
            }
            // Image settings are compared through their serialized JSON against the first one
            // seen. For example, X then Y marks them inconsistent, and X then no image does too.
            if (kayit.Video is { IsDefault: false } v)
            {
                var json = JsonSerializer.Serialize(v);
                if (gorunumAdedi == 0) { gorunumSablon = v; gorunumJson = json; }
                else if (json != gorunumJson) gorunumTutarsiz = true;
                gorunumAdedi++;
            }
            else gorunumTutarsiz |= gorunumAdedi > 0;
            foreach (var k in kayit.KjItems.Where(x => x.IsEnabled))
            {
                if (string.Equals(k.Type, "sablon", StringComparison.OrdinalIgnoreCase))
                {
                    var anahtar = k.Source ?? "";
                    // The pattern is preferred over the concrete template data, so personalized
                    // copies of one template group under the same data.
                    var veri = k.TemplateDataPattern ?? k.TemplateData ?? "";
                    sablonSayilari[anahtar] = sablonSayilari.TryGetValue(anahtar, out var eski)
                        ? (eski.Ad, eski.Veri, eski.Adet + 1, eski.Layer)
                        : (k.Name ?? "", veri, 1, k.Layer);
                }
                else if (!string.IsNullOrWhiteSpace(k.SourceKjId))
                    kjSayisi[k.SourceKjId] = kjSayisi.TryGetValue(k.SourceKjId, out var eski) ? eski + 1 : 1;
            }
        }
        // The summary is an anonymous object. Template data strings are decoded into dictionaries
        // through VeriyiCoz.
        return new
        {
            toplam,
            kjSayisi,
            goruntuVarsayilani = gorunumSablon,
            goruntuAdedi = gorunumAdedi,
            goruntuTutarli = gorunumTutarsiz || gorunumAdedi > 0 && gorunumAdedi < toplam,
            SablonSayisi = sablonSayilari.Select(x => new { kimlik = x.Key, ad = x.Value.Ad, veri = VeriyiCoz(x.Value.Veri), adet = x.Value.Adet, layer = x.Value.Layer }),
            KjKumeleri = kjKumeleri.Select(x => new { kimlik = x.Key, ad = x.Value.Ad, veri = VeriyiCoz(x.Value.Veri), adet = x.Value.Adet, layer = x.Value.Layer, programlar = x.Value.Programlar.ToList() }),
        };
    }

    /// <summary>
    /// Parses template data as a flat string-to-string JSON object. A blank string, a JSON null or
    /// any parse failure, such as a numeric value, yields an empty dictionary.
    /// </summary>
    internal static Dictionary<string, string> VeriyiCoz(string json)
    {
        try
        {
            return string.IsNullOrWhiteSpace(json)
                ? new Dictionary<string, string>()
                : JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
        }
        catch
        {
            return new Dictionary<string, string>();
        }
    }
}
