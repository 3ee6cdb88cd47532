/*
 * Computes local prayer times and Hijri dates for named places and turns them into JSON objects
 * for the panel and the news band. A name goes through Coz and YerBul, which match it against
 * per-country region lists loaded lazily from the data folder, and the result gets coordinates and
 * a time zone picked from a zone table by distance. Gun converts the zone into a UTC offset and
 * hands the coordinates to NamazHesabi, and Vakitler formats the minute counts. Settings are read
 * once, cached in _ayarlar and replaced by AyarlariKaydet; _kilit guards that cache and the zone
 * list, while concurrent dictionaries cache country lists and resolved zones.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using LanviTec.App.Core.Logging;
using LanviTec.Server.Altyapi;
using Microsoft.AspNetCore.Hosting;

namespace LanviTec.Server.Veri;

/// <summary>
/// Yerel namaz vakti hesabı. Yer listeleri ve saat dilimi tablosu veri klasöründen
/// (wwwroot/namaz-veri/) okunur; Türkiye listesi yoksa yerleşik il listesi kullanılır.
/// </summary>
public sealed class NamazServisi
{
    /// <summary>Dosya yazıp okuyan tüm yerlerde tek seçenek: web varsayılanları, girintili.</summary>
    public static JsonSerializerOptions JsonSecenekleri => Json;

    /// <summary>
    /// Turkish culture, used for uppercasing short names and for the long date text in Vakitler.
    /// </summary>
    private static readonly CultureInfo Tr = Iller.Tr;
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching on read, for the
    /// settings file and the list files alike.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Guards the lazy settings, the lazy zone list and the settings file write; C# lock is
    /// reentrant, so Ayarlar can reach DilimListesi on the same thread without deadlocking.
    /// </summary>
    private readonly object _kilit = new();
    private readonly SunucuAyarlari _ayar;
    private readonly string _veriKlasoru;
    /// <summary>
    /// Null until the first Ayarlar call; after that every caller gets this same instance until a
    /// save replaces it.
    /// </summary>
    private NamazAyarlari? _ayarlar;
    // ── Ülke bazlı yer ───────────────────────────────────────────────────────
    // Kayıt 2 harfli ülke kodu taşır; varsayılan/bant yerlerinde kod yoksa TR.
    // Her ülkenin il/ilçe listesi ayrı dosyada, ilk çağrıda okunup önbelleğe alınır.
    private readonly ConcurrentDictionary<string, List<Bolge>> _ulkeler = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled once; an empty list is cached too when the file is missing or unreadable, so it is
    /// not retried while the process runs.
    /// </summary>
    private List<DilimKaydi>? _dilimListesi;
    // Çözülen saat dilimleri (bulunamayanlar da) önbelleğe alınır.
    private readonly ConcurrentDictionary<string, TimeZoneInfo?> _dilimler = new(StringComparer.OrdinalIgnoreCase);
    // Diyanet'in hicri ay başları tablosu.
    private static readonly (int Yil, int Ay, DateOnly Bas)[] DiyanetAylari = [
        (1447, 7, new DateOnly(2025, 12, 21)), (1447, 8, new DateOnly(2026, 1, 20)), (1447, 9, new DateOnly(2026, 2, 19)), (1447, 10, new DateOnly(2026, 3, 20)),
        (1447, 11, new DateOnly(2026, 4, 18)), (1447, 12, new DateOnly(2026, 5, 18)),
        (1448, 1, new DateOnly(2026, 6, 16)), (1448, 2, new DateOnly(2026, 7, 15)), (1448, 3, new DateOnly(2026, 8, 14)), (1448, 4, new DateOnly(2026, 9, 12)), (1448, 5, new DateOnly(2026, 10, 12)), (1448, 6, new DateOnly(2026, 11, 10)), (1448, 7, new DateOnly(2026, 12, 10)), (1448, 8, new DateOnly(2027, 1, 9)), (1448, 9, new DateOnly(2027, 2, 8)), (1448, 10, new DateOnly(2027, 3, 9)),
    ];

    /// <summary>
    /// Data lives under the web root; when WebRootPath is null, a wwwroot folder next to the
    /// binaries is used instead.
    /// </summary>
    public NamazServisi(SunucuAyarlari ayar, IWebHostEnvironment ortam)
    {
        _ayar = ayar;
        _veriKlasoru = Path.Combine(ortam.WebRootPath ?? Path.Combine(AppContext.BaseDirectory, "wwwroot"), "namaz-veri");
    }

    /// <summary>
    /// Takes the data folder as given, with no wwwroot lookup.
    /// </summary>
    public NamazServisi(SunucuAyarlari ayar, string veriKlasoru)
    {
        _ayar = ayar;
        _veriKlasoru = veriKlasoru;
    }
    /// <summary>
    /// The settings file sits in the web folder from SunucuAyarlari, not in the data folder.
    /// </summary>
    private string AyarDosyasi => Path.Combine(_ayar.WebKlasoru, "namaz-ayarlari.json");

    /// <summary>
    /// TR always comes first, then the other two-letter file names from the ulkeler folder,
    /// uppercased and sorted ordinally; on an I/O error only what was gathered so far, at least TR,
    /// is returned.
    /// </summary>
    public IReadOnlyList<string> UlkeKodlari()
    {
        var kodlar = new List<string> { "TR" };
        try
        {
            var klas = Path.Combine(_veriKlasoru, "ulkeler");
            if (Directory.Exists(klas))
                kodlar.AddRange(Directory.EnumerateFiles(klas, "??.json")
                    .Select(d => Path.GetFileNameWithoutExtension(d).ToUpperInvariant())
                    .Where(k => k != "TR")
                    .OrderBy(k => k, StringComparer.Ordinal));
        }
        catch (Exception hata) { AppLog.Warn("Namaz: ülke listesi okunamadı: " + hata.Message); }
        return kodlar;
    }

    public IReadOnlyList<Bolge> Ulke(string kod)
    {
        // Null becomes empty; anything other than exactly two ASCII letters returns an empty list
        // without touching the cache.
        kod = (kod ?? "").Trim().ToUpperInvariant();
        if (kod.Length != 2 || !kod.All(c => c is >= 'A' and <= 'Z')) return Array.Empty<Bolge>();
        // The result is cached per code even when empty, so a file that failed to parse stays
        // empty until restart.
        return _ulkeler.GetOrAdd(kod, k =>
        {
            // Turkey's list is in the data root, all others under ulkeler.
            var dosya = k == "TR" ? Path.Combine(_veriKlasoru, "TR.json") : Path.Combine(_veriKlasoru, "ulkeler", k + ".json");
            try
            {
                if (File.Exists(dosya))
                    return JsonSerializer.Deserialize<List<Bolge>>(File.ReadAllText(dosya), Json) ?? new List<Bolge>();
            }
            catch (Exception hata) { AppLog.Warn("Namaz: yer verisi okunamadı (" + k + "): " + hata.Message); }
            // Listenin kendisi yoksa gömülü il merkez listesi yalnız Türkiye için kullanılır.
            if (k != "TR") return new List<Bolge>();
            // Fallback entries carry only province centres, with empty district lists.
            return Iller.Tumu.Select(i => new Bolge { Il = i.Ad, Enlem = i.Enlem, Boylam = i.Boylam }).ToList();
        });
    }


    /// <summary>Liste araması için Türkçe harf katlama: büyük İ ve küçük ı I olur,
    /// tüm birleştirici işaretler atılır. Kullanıcı "isparta" yazabilsin, büyük/küçük
    /// fark etmesin.</summary>
    public static string Katla(string s)
    {
        // Null, empty and whitespace-only input all fold to an empty string, which callers treat
        // as "not given".
        if (string.IsNullOrWhiteSpace(s)) return "";
        var b = new StringBuilder(s.Length);
        // FormD splits accented letters into base plus mark and the marks are dropped, so
        // "Üsküdar" becomes "USKUDAR"; spaces and punctuation are dropped too, so "Afyon
        // Karahisar" matches "Afyonkarahisar".
        foreach (var c in s.Normalize(NormalizationForm.FormD))
        {
            if (c is 'İ' or 'ı') b.Append('I');
            else if (char.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(c))
                b.Append(char.ToUpperInvariant(c));
        }
        return b.ToString();
    }

    /// <summary>
    /// Returns only ids from the zone table for that country that also resolve on this machine.
    /// </summary>
    public IReadOnlyList<string> UlkeDilimleri(string ulke)
        => DilimListesi().Where(d => d.Ulke == (ulke ?? "").ToUpperInvariant()).Select(d => d.Id).Where(id => DilimNesnesi(id) != null).ToList();

    /// <summary>
    /// Tries NamazDilimleri.Bul first, then the nearest resolvable table entry; returns "" only
    /// when the table is empty.
    /// </summary>
    public string DilimBul(string ulke, string bolge, double enlem, double boylam)
    {
        // Elle bilinen hazır liste önce.
        ulke = (ulke ?? "").ToUpperInvariant();
        if (NamazDilimleri.Bul(ulke, bolge, enlem, boylam) is { } elle && DilimNesnesi(elle) != null) return elle;
        var liste = DilimListesi();
        var ayni = liste.Where(d => d.Ulke == ulke).ToList();
        // When the country has no rows, every row in the table is searched.
        if (ayni.Count == 0) ayni = liste;                       // ülke listede yoksa genel arama
        if (ayni.Count == 0) return "";
        // Squared distance with the longitude gap wrapped across 180° and shrunk by cos(latitude):
        // at latitude 60 a 10° gap counts as 5. The nearest resolvable id wins; if none resolve,
        // the nearest id is returned anyway.
        return ayni.OrderBy(d => { var dl = Math.Abs(d.Boylam - boylam); if (dl > 180) dl = 360 - dl; dl *= Math.Cos(enlem * Math.PI / 180); return (d.Enlem - enlem) * (d.Enlem - enlem) + dl * dl; })
                .Select(d => d.Id).FirstOrDefault(id => DilimNesnesi(id) != null)
               ?? ayni.MinBy(d => { var dl = Math.Abs(d.Boylam - boylam); if (dl > 180) dl = 360 - dl; dl *= Math.Cos(enlem * Math.PI / 180); return (d.Enlem - enlem) * (d.Enlem - enlem) + dl * dl; })!.Id;
    }

    private List<DilimKaydi> DilimListesi()
    {
        lock (_kilit)
        {
            // Later calls reuse the cached list, even an empty one.
            if (_dilimListesi != null) return _dilimListesi;
            var liste = new List<DilimKaydi>();
            try
            {
                var dosya = Path.Combine(_veriKlasoru, "dilimler.json");
                // Each row is expected as an array [id, country, latitude, longitude]; shorter
                // rows are skipped.
                if (File.Exists(dosya) && JsonNode.Parse(File.ReadAllText(dosya)) is JsonArray dizi)
                    foreach (JsonNode? n in dizi)
                        if (n is JsonArray sütun && sütun.Count >= 4)
                            liste.Add(new DilimKaydi((string)sütun[0]!, (string)sütun[1]!, (double)sütun[2]!, (double)sütun[3]!));
            }
            catch (Exception ex) { AppLog.Warn("Namaz: saat dilimi listesi okunamadı: " + ex.Message); }
            return _dilimListesi = liste;
        }
    }
    /// <summary>Önce tam ad, olmazsa eski/yeni karşı isim denenir.</summary>
    private TimeZoneInfo? DilimNesnesi(string id)
        => string.IsNullOrWhiteSpace(id) ? null : _dilimler.GetOrAdd(id, k =>
    {
        // The direct lookup is tried first; its exception is swallowed so the alias can be tried.
        try { return TimeZoneInfo.FindSystemTimeZoneById(k); } catch { }
        // EskiAdlar is searched both ways: by key, or else for an entry whose value equals the id,
        // taking its key; no match yields null.
        var diger = NamazDilimleri.EskiAdlar.TryGetValue(k, out var d) ? d
            : NamazDilimleri.EskiAdlar.FirstOrDefault(x => string.Equals(x.Value, k, StringComparison.OrdinalIgnoreCase)).Key;
        try { if (diger != null) return TimeZoneInfo.FindSystemTimeZoneById(diger); } catch { }
        // Null is cached as well, so the warning appears once per id.
        AppLog.Warn("Namaz: saat dilimi bu bilgisayarda bulunamadı: " + k);
        return null;
    });

    /// <summary>
    /// Uses the zone's offset at the given instant, so summer time is included when the zone has
    /// it.
    /// </summary>
    public TimeSpan Ofset(NamazYeri y, DateTime utc)
    {
        var tz = DilimNesnesi(y.Dilim);
        if (tz != null) return tz.GetUtcOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc));
        // An unresolved zone in Turkey, or either of these two ids, gets a fixed UTC+3.
        if (y.Ulke == "TR" || y.Dilim == "Europe/Istanbul" || y.Dilim == "Asia/Riyadh") return TimeSpan.FromHours(3);
        // Math.Round rounds halves to even: longitude 37.5 gives 2.5 and so 2 hours, longitude 100
        // gives 7.
        return TimeSpan.FromHours(Math.Round(y.Boylam / 15));            // boylamdan kaba — son çare
    }

    /// <summary>
    /// Shared templates; Varsayilan copies them through Kopya so edits to settings never touch
    /// these instances.
    /// </summary>
    public static readonly IReadOnlyList<NamazYeri> HazirYerler = new[]
    {
        new NamazYeri { Ad = "Mekke", KisaAd = "MEKKE", Ulke = "SA", Il = "Mekke", Enlem = 21.4325, Boylam = 39.8075, Dilim = "Asia/Riyadh" },
        new NamazYeri { Ad = "Medine", KisaAd = "MEDİNE", Ulke = "SA", Il = "Medine", Enlem = 24.4622, Boylam = 39.6141, Dilim = "Asia/Riyadh" },
        new NamazYeri { Ad = "Kudüs", KisaAd = "KUDÜS", Ulke = "PS", Il = "Kudüs", Enlem = 31.7780, Boylam = 35.2166, Dilim = "Asia/Hebron" },
    };

    /// <summary>
    /// The default location has no coordinates; Ayarlar fills them from the list.
    /// </summary>
    private static NamazAyarlari Varsayilan() => new()
    {
        Konum = new NamazYeri { Ad = "İstanbul", KisaAd = "İSTANBUL", Ulke = "TR", Il = "İstanbul", Dilim = "Europe/Istanbul" },
        BantYerleri = HazirYerler.Select(Kopya).ToList(),
    };
    private static NamazYeri Kopya(NamazYeri y) => new() { Ad = y.Ad, KisaAd = y.KisaAd, Ulke = y.Ulke, Il = y.Il, Ilce = y.Ilce, Enlem = y.Enlem, Boylam = y.Boylam, Dilim = y.Dilim };

    /// <summary>
    /// Loads once under the lock, then repairs missing parts so callers can rely on Konum,
    /// BantYerleri and six corrections.
    /// </summary>
    public NamazAyarlari Ayarlar()
    {
        lock (_kilit)
        {
            if (_ayarlar != null) return _ayarlar;
            NamazAyarlari? a = null;
            try { if (File.Exists(AyarDosyasi)) a = JsonSerializer.Deserialize<NamazAyarlari>(File.ReadAllText(AyarDosyasi), Json); }
            catch (Exception hata) { AppLog.Warn("Namaz ayarları okunamadı; varsayılanlar kullanılıyor: " + hata.Message); }
            a ??= Varsayilan();
            a.Konum ??= Varsayilan().Konum;
            a.BantYerleri ??= new List<NamazYeri>();
            if (a.Duzeltme == null || a.Duzeltme.Length != 6) a.Duzeltme = new int[6];
            // Konumun koordinatı yoksa listedeki koordinatlarla doldur.
            if (a.Konum.Enlem == 0 && a.Konum.Boylam == 0)
                try { a.Konum = YerBul(a.Konum.Ulke, a.Konum.Il, a.Konum.Ilce); }
                catch { a.Konum = new NamazYeri { Ad = "İstanbul", KisaAd = "İSTANBUL", Ulke = "TR", Il = "İstanbul", Enlem = 41.0128, Boylam = 28.9683, Dilim = "Europe/Istanbul" }; }
            return _ayarlar = a;
        }
    }

    /// <summary>Panelden geleni doğrular, atomik yazar. Hata varsa Türkçe mesaj döner.</summary>
    public string? AyarlariKaydet(NamazAyarlari gelen)
    {
        if (gelen == null) return "Ayarlar okunamadı.";
        // The method is stored as "otomatik" or as NamazHesabi's own code, empty when unknown,
        // which the next check rejects.
        var a = new NamazAyarlari
        {
            Yontem = string.Equals(gelen.Yontem, "otomatik", StringComparison.OrdinalIgnoreCase) ? "otomatik"
                : NamazHesabi.Bul(gelen.Yontem)?.Kod ?? "",
            Hanefi = gelen.Hanefi,
            HicriKaydirma = Math.Clamp(gelen.HicriKaydirma, -2, 2),
            BantIller = gelen.BantIller,
        };
        if (a.Yontem.Length == 0) return "Hesap yöntemi tanınmadı: " + gelen.Yontem;
        // Missing entries become 0 and extras are ignored; each is clamped to ±60, so [5, 90]
        // becomes [5, 60, 0, 0, 0, 0].
        var d = gelen.Duzeltme ?? new int[6];
        for (int i = 0; i < 6; i++) a.Duzeltme[i] = i < d.Length ? Math.Clamp(d[i], -60, 60) : 0;
        try
        {
            a.Konum = YerDogrula(gelen.Konum ?? throw new VeriHatasi("Varsayılan konum seçilmedi."));
            var gorulen = new HashSet<string>();
            // Only the first 40 band places are taken, and a repeated folded name rejects the
            // whole save.
            foreach (var y in (gelen.BantYerleri ?? new()).Take(40))
            {
                var dogrulanan = YerDogrula(y);
                if (!gorulen.Add(Katla(dogrulanan.Ad))) return "Haber bandı yerlerinde aynı ad iki kez var: " + dogrulanan.Ad;
                a.BantYerleri.Add(dogrulanan);
            }
        }
        catch (VeriHatasi ex) { return ex.Message; }
        lock (_kilit)
        {
            // Writing to a temporary file and moving it over the old one replaces the settings
            // file in one step; I/O errors are not caught here and reach the caller.
            var gecici = AyarDosyasi + ".tmp";
            File.WriteAllText(gecici, JsonSerializer.Serialize(a, Json), new UTF8Encoding(false));
            File.Move(gecici, AyarDosyasi, true);
            _ayarlar = a;
        }
        return null;
    }

    /// <summary>
    /// Drops control characters, trims and cuts to the limit: "  Ankara\n" gives "Ankara".
    /// </summary>
    private static string Tek(string? s, int enFazla)
    {
        s = new string((s ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        return s.Length <= enFazla ? s : s[..enFazla];
    }

    /// <summary>
    /// Rebuilds a place from input, keeping only checked values; throws VeriHatasi with a user
    /// message on bad input.
    /// </summary>
    private NamazYeri YerDogrula(NamazYeri y)
    {
        var ulke = Tek(y.Ulke, 2).ToUpperInvariant();
        if (ulke.Length != 2 || !ulke.All(c => c is >= 'A' and <= 'Z')) throw new VeriHatasi("Ülke seçilmedi.");
        var il = Tek(y.Il, 80);
        var ilce = Tek(y.Ilce, 80);
        // Koordinat verilmişse liste araması atlanır.
        var koordinatVar = (y.Enlem != 0 || y.Boylam != 0) && Math.Abs(y.Enlem) <= 90 && Math.Abs(y.Boylam) <= 180 && !double.IsNaN(y.Enlem) && !double.IsNaN(y.Boylam);
        NamazYeri d;
        if (koordinatVar)
        {
            var ad = Tek(y.Ad, 80);
            // Without a name, "İl / İlçe" or the province alone is used.
            if (ad.Length == 0) ad = ilce.Length > 0 ? il + " / " + ilce : il;
            if (ad.Length == 0) throw new VeriHatasi("Yer adı yazılmadı.");
            d = new NamazYeri { Ad = ad, Ulke = ulke, Il = il, Ilce = ilce, Enlem = Math.Round(y.Enlem, 4), Boylam = Math.Round(y.Boylam, 4) };
        }
        else
        {
            // The list supplies name, coordinates and zone; a name typed by the user still
            // overrides the list name.
            d = YerBul(ulke, il, ilce);
            var ad = Tek(y.Ad, 80); if (ad.Length > 0) d.Ad = ad;
        }
        // Short name is limited to 24 characters and derived from the name when empty.
        d.KisaAd = Tek(y.KisaAd, 24); if (d.KisaAd.Length == 0) d.KisaAd = KisaAd(d.Ad);
        var istenen = Tek(y.Dilim, 60);
        // A requested zone is kept only if it is in the country's resolvable list, stored with the
        // table's spelling; otherwise one is chosen by location.
        d.Dilim = istenen.Length > 0 && UlkeDilimleri(d.Ulke).Contains(istenen, StringComparer.OrdinalIgnoreCase) ? UlkeDilimleri(d.Ulke).First(dd => string.Equals(dd, istenen, StringComparison.OrdinalIgnoreCase)) : DilimBul(d.Ulke, d.Il, d.Enlem, d.Boylam);
        return d;
    }

    /// <summary>
    /// Two long province names get fixed abbreviations; others are uppercased with Turkish rules,
    /// so "İzmir" gives "İZMİR".
    /// </summary>
    public static string KisaAd(string ad) => ad switch { "Afyonkarahisar" => "A.KARAHİSAR", "Kahramanmaraş" => "K.MARAŞ", _ => ad.ToUpper(Tr) };

    /// <summary>Ülke içinde yer bul; il bulunamazsa ve ilçe verilmediyse ad ilçelerde aranır.</summary>
    public NamazYeri YerBul(string ulke, string? il, string? ilce)
    {
        // An empty country defaults to TR.
        ulke = string.IsNullOrWhiteSpace(ulke) ? "TR" : ulke.Trim().ToUpperInvariant();
        var liste = Ulke(ulke);
        if (liste.Count == 0) throw new VeriHatasi("Bu ülkenin yer listesi yok: " + ulke);
        // Katla maps null to "", so a missing province triggers the message below.
        var ilK = Katla(il!);
        var ilceK = Katla(ilce!);
        if (ilK.Length == 0) throw new VeriHatasi("Yer yazılmadı (ör. İstanbul ya da İstanbul/Üsküdar).");
        var b = liste.FirstOrDefault(x => Katla(x.Il) == ilK);
        if (b == null)                                                        // il adı yoksa ilçeyle dene
        {
            // With no district given, the text is also tried as a district name in every province,
            // so "Üsküdar" alone resolves.
            if (ilceK.Length == 0)
                foreach (var bolge in liste)
                    if (bolge.Ilceler.FirstOrDefault(s => Katla(s.Ad) == ilK) is { } hedef)
                        return Yer(ulke, bolge, hedef);
            throw new VeriHatasi((ulke == "TR" ? "İl bulunamadı: " : "Yer bulunamadı: ") + il);
        }
        // A district that is empty, equal to the province or "Merkez" means the province centre.
        if (ilceK.Length == 0 || ilceK == ilK || ilceK == "MERKEZ") return Yer(ulke, b, null);
        var s = b.Ilceler.FirstOrDefault(x => Katla(x.Ad) == ilceK);
        if (s == null) throw new VeriHatasi($"{(ulke == "TR" ? "İlçe" : "Şehir")} bulunamadı: {ilce} ({b.Il})");
        return Yer(ulke, b, s);
    }

    /// <summary>
    /// Turkish names read "İl / İlçe", other countries use the city name alone; coordinates come
    /// from the district, else the province.
    /// </summary>
    private NamazYeri Yer(string ulke, Bolge b, Sehir? s)
    {
        var y = new NamazYeri
        {
            Ulke = ulke, Il = b.Il, Ilce = s?.Ad ?? "",
            Ad = s == null ? b.Il : ulke == "TR" ? b.Il + " / " + s.Ad : s.Ad,
            Enlem = s?.Enlem ?? b.Enlem, Boylam = s?.Boylam ?? b.Boylam,
        };
        y.KisaAd = KisaAd(y.Ad);
        y.Dilim = DilimBul(ulke, b.Il, y.Enlem, y.Boylam);
        return y;
    }

    /// <summary>İsim verilen yer: panele eklenmiş yer adı, "SA:Mekke" ya da "İl/İlçe".
    /// Boşsa varsayılan.</summary>
    public NamazYeri Coz(string yer)
    {
        yer = (yer ?? "").Trim();
        var ayar = Ayarlar();
        var key = Katla(yer);
        // Empty input and the keywords "varsayılan" or "ayar", folded, return the saved default
        // place.
        if (key.Length == 0 || key == "VARSAYILAN" || key == "AYAR") return ayar.Konum;
        if (yer.Length > 120) throw new VeriHatasi("Yer adı çok uzun.");
        // "XX:Province/District" form: two letters and a colon select the country, and the rest
        // splits at the first slash.
        if (yer.Length > 3 && yer[2] == ':' && char.IsLetter(yer[0]) && char.IsLetter(yer[1]))
        {
            var p = yer[3..].Split('/', 2, StringSplitOptions.TrimEntries);
            return YerBul(yer[..2], p[0], p.Length > 1 ? p[1] : null);
        }
        var parca = yer.Split('/', 2, StringSplitOptions.TrimEntries);
        // Tek kelime: panele elle eklenen ad, hazır şablon adı ya da kısa adı (ör. "MEKKE"); aynı adlı il yoksa.
        if (parca.Length == 1)
        {
            // Single names are matched against band places first, then templates, by full or short
            // name.
            var ozel = ayar.BantYerleri.Concat(HazirYerler).FirstOrDefault(y => Katla(y.Ad) == key || Katla(y.KisaAd) == key);
            // A Turkish province with the same folded name takes precedence over a custom place.
            if (ozel != null && !Ulke("TR").Any(b => Katla(b.Il) == key)) return ozel;
        }
        return YerBul("TR", parca[0], parca.Length > 1 ? parca[1] : null);
    }

    private static string SaatMetni(int dakika)
    {
        // Wraps into one day: -30 gives 23:30 and 1500 gives 01:00.
        dakika = (dakika % 1440 + 1440) % 1440;
        return (dakika / 60).ToString("00", CultureInfo.InvariantCulture) + ":" + (dakika % 60).ToString("00", CultureInfo.InvariantCulture);
    }

    /// <summary>Bir yer ve tarih için 6 vakit (imsak, güneş, öğle, ikindi, akşam, yatsı);
    /// yöntem boşsa ayardaki.</summary>
    public int[] Gun(NamazYeri y, DateOnly tarih, string? yontemKodu = null, bool? hanefi = null, IReadOnlyList<int>? duzeltme = null)
    {
        var ayar = Ayarlar();
        var yontem = NamazHesabi.Sec(yontemKodu ?? ayar.Yontem, y.Ulke);
        // The offset is read at local noon: noon UTC minus the offset, e.g. 09:00 UTC for UTC+3,
        // so a summer-time switch that day uses the midday offset.
        var ofset = Ofset(y, tarih.ToDateTime(new TimeOnly(12, 0), DateTimeKind.Utc) - Ofset(y, tarih.ToDateTime(new TimeOnly(12, 0), DateTimeKind.Utc))).TotalHours;
        return NamazHesabi.Dakikalar(tarih, y.Enlem, y.Boylam, ofset, yontem, hanefi ?? ayar.Hanefi, duzeltme ?? ayar.Duzeltme);
    }

    /// <summary>Hicri tarih: Diyanet'in ay tablosu aralık içindeyse ondan,
    /// değilse Ümmü'l-Kurâ takviminden. Kaydırma ayarı tarihe eklenir.</summary>
    public (int Gun, int Ay, int Yil)? HicriGun(DateOnly tarih)
    {
        try
        {
            // The saved shift of -2 to 2 days moves the date before lookup.
            var t = tarih.AddDays(Ayarlar().HicriKaydirma);
            // The table is used from its first month start up to 29 days after its last one.
            if (t >= DiyanetAylari[0].Bas && t < DiyanetAylari[^1].Bas.AddDays(29))
            {
                // Day is the distance from the latest month start not after t, plus one, so the
                // start date itself is day 1.
                var ay = DiyanetAylari.Last(a => a.Bas <= t);
                return (t.DayNumber - ay.Bas.DayNumber + 1, ay.Ay, ay.Yil);
            }
            // Outside the table the Umm al-Qura calendar is used; a date beyond its supported
            // range throws and yields null.
            var ta = new UmAlQuraCalendar();
            var d = t.ToDateTime(TimeOnly.MinValue);
            return (ta.GetDayOfMonth(d), ta.GetMonth(d), ta.GetYear(d));
        }
        catch { return null; }
    }
    /// <summary>
    /// Formats "day month-name year" and gives an empty string when no Hijri date is available.
    /// </summary>
    public string Hicri(DateOnly tarih)
    {
        var h = HicriGun(tarih);
        return h is null ? "" : h.Value.Gun.ToString(CultureInfo.InvariantCulture) + " " + HicriAylar[h.Value.Ay - 1] + " " + h.Value.Yil.ToString(CultureInfo.InvariantCulture);
    }
    private static readonly string[] HicriAylar = { "Muharrem", "Safer", "Rebiulevvel", "Rebiulahir", "Cemaziyelevvel", "Cemaziyelahir", "Recep", "Şaban", "Ramazan", "Şevval", "Zilkade", "Zilhicce" };
    /// <summary>
    /// JSON key and display name, in the order of Gun's six results.
    /// </summary>
    private static readonly (string Alan, string Ad)[] VakitAdlari = { ("imsak", "İmsak"), ("gunes", "Güneş"), ("ogle", "Öğle"), ("ikindi", "İkindi"), ("aksam", "Akşam"), ("yatsi", "Yatsı") };

    /// <summary>
    /// Resolves the name through Coz first; its VeriHatasi reaches the caller.
    /// </summary>
    public System.Text.Json.Nodes.JsonObject Vakitler(string yer, string? yontemKodu = null, bool? hanefi = null, DateTime? utcSimdi = null)
        => Vakitler(Coz(yer), yontemKodu, hanefi, utcSimdi, null);

    /// <summary>
    /// Validates the place the same way saving does and computes times without storing anything.
    /// </summary>
    public System.Text.Json.Nodes.JsonObject Onizle(NamazYeri yer, string? yontemKodu, bool? hanefi, IReadOnlyList<int>? duzeltme)
    {
        var y = YerDogrula(yer ?? throw new VeriHatasi("Yer seçilmedi."));
        // Null keeps the saved corrections; otherwise values are clamped like on save.
        var d = duzeltme == null ? null : Enumerable.Range(0, 6).Select(i => i < duzeltme.Count ? Math.Clamp(duzeltme[i], -60, 60) : 0).ToArray();
        var kod = string.IsNullOrWhiteSpace(yontemKodu) ? null : yontemKodu;

        if (kod != null && !string.Equals(kod, "otomatik", StringComparison.OrdinalIgnoreCase) && NamazHesabi.Bul(kod) is null) throw new VeriHatasi("Hesap yöntemi tanınmadı: " + kod);

        var o = Vakitler(y, kod, hanefi, null, d);
        // The checked record is returned so the panel can send it back unchanged when saving.
        o["yerKaydi"] = JsonSerializer.SerializeToNode(y, Json);             // kaydedilecek tam kayıt panelden geri okunsun
        o["dilimler"] = new JsonArray(UlkeDilimleri(y.Ulke).Select(x => (JsonNode)JsonValue.Create(x)!).ToArray());
        return o;
    }
    public System.Text.Json.Nodes.JsonObject Vakitler(NamazYeri y, string? yontemKodu = null, bool? hanefi = null, DateTime? utcSimdi = null, IReadOnlyList<int>? duzeltme = null)
    {
        var ayar = Ayarlar();
        var utc = utcSimdi ?? DateTime.UtcNow;
        var u = Ofset(y, utc);
        // Today is the date at the place, taken from the current UTC time plus its offset.
        var bugun = DateOnly.FromDateTime(utc + u);
        // The method is resolved once so today and tomorrow use the same code.
        var yontem = NamazHesabi.Sec(yontemKodu ?? ayar.Yontem, y.Ulke);
        var bugunD = Gun(y, bugun, yontem.Kod, hanefi, duzeltme);
        var yarinD = Gun(y, bugun.AddDays(1), yontem.Kod, hanefi, duzeltme);
        var vakitler = new System.Text.Json.Nodes.JsonArray();
        var sonuc = new System.Text.Json.Nodes.JsonObject
        {
            ["yer"] = y.Ad,
            ["tarih"] = bugun.ToString("dd MMMM yyyy dddd", Tr),
            ["hicri"] = Hicri(bugun),
        };
        for (var i = 0; i < 6; i++)
        {
            var saat = SaatMetni(bugunD[i]);
            sonuc[VakitAdlari[i].Alan] = saat;
            vakitler.Add(new System.Text.Json.Nodes.JsonObject { ["ad"] = VakitAdlari[i].Ad, ["saat"] = saat });
        }
        sonuc["vakitler"] = vakitler;
        // Tomorrow's imsak and akşam are entries 0 and 4 of the next day's result.
        sonuc["yarinImsak"] = SaatMetni(yarinD[0]);
        sonuc["yarinAksam"] = SaatMetni(yarinD[4]);
        sonuc["yontem"] = yontem.Kod;
        sonuc["yontemAdi"] = yontem.Ad;
        sonuc["utcDakika"] = (int)Math.Round(u.TotalMinutes);
        sonuc["dilim"] = y.Dilim;
        sonuc["kaynak"] = "Yerel hesap (" + yontem.Ad + ")";
        sonuc["eski"] = false;
        // The server's own clock, not the place's local time.
        sonuc["guncellendi"] = DateTime.Now.ToString("HH:mm", Tr);
        return sonuc;
    }

    /// <summary>Haber bandındaki vakit yerleri: önce (isteğe bağlı) Türkiye'nin illeri,
    /// sonra ayarlardaki yerler; aynı ad bir kez.</summary>
    public IReadOnlyList<NamazYeri> BantYerleri()
    {
        var ayar = Ayarlar();
        var liste = new List<NamazYeri>();
        if (ayar.BantIller)
            foreach (var b in Ulke("TR"))
                liste.Add(new NamazYeri { Ad = b.Il, KisaAd = KisaAd(b.Il), Ulke = "TR", Il = b.Il, Enlem = b.Enlem, Boylam = b.Boylam, Dilim = "Europe/Istanbul" });
        var gorulen = new HashSet<string>(liste.Select(y => Katla(y.Ad)));
        foreach (var y in ayar.BantYerleri)
            if (gorulen.Add(Katla(y.Ad))) liste.Add(y);
        return liste;
    }

    /// <summary>
    /// District or city entry read from the list files.
    /// </summary>
    public sealed class Sehir
    {
        public double Enlem { get; set; }
        public double Boylam { get; set; }
        public string Ad { get; set; } = "";
    }

    /// <summary>
    /// Province or region with its centre coordinates and its districts or cities.
    /// </summary>
    public sealed class Bolge
    {
        public double Enlem { get; set; }
        public double Boylam { get; set; }
        public string Il { get; set; } = "";
        public List<Sehir> Ilceler { get; set; } = new List<Sehir>();
    }

    /// <summary>
    /// One zone table row: zone id, country code and reference coordinates.
    /// </summary>
    private sealed record DilimKaydi(string Id, string Ulke, double Enlem, double Boylam);
}
