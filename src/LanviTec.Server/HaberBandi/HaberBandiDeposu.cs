/*
 * Keeps the ticker's lists, settings, deleted-item bin and history of imported texts in one
 * in-memory document, mirrored to a JSON file under the web folder. Every method that touches the
 * document takes one lock. Changes are made in place and then Kaydet runs: it prunes expired bin
 * entries, raises the version and rewrites the file. Readers get deep copies made by a JSON round
 * trip. Deleted rows move to the bin, and GeriGetir can put them back. Imports go through
 * KaynaktanEkle, which skips texts already seen using case-folded keys and can cap how many
 * sourced rows a list keeps. Settings are clamped before they are stored.
 */
using LanviTec.App.Core.IO;
using LanviTec.App.Core.Logging;
using LanviTec.Server.Altyapi;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanviTec.Server.HaberBandi;

/// Ekrandaki bantların içeriği — sunucu tarafında, JSON dosyasında tutulur. Tarayıcıda
/// tutmak yanlış olurdu: başka bir koldan giriş yapan biri aynı bandı okuyamaz.
public sealed class HaberBandiDeposu
{
    /// Bir listede en fazla kaç satır.
    public const int EnFazlaSatir = 300;
    /// Bir satırın en fazla kaç karakteri.
    public const int EnUzunMetin = 400;

    /// Silinenlerin en fazla kaçı tutulur — bunların da sınırsız büyümesi gerekmez.
    public const int EnFazlaSilinen = 1000;

    /// Silinen bir satır geri getirilebilsin diye bu kadar süre tutulur; sonra kalıcı olarak gider.
    public static readonly TimeSpan SilinenSaklamaSuresi = TimeSpan.FromHours(24);

    /// Bandın liste adları.
    public static readonly string[] Listeler = { "haber", "sondakika", "yol", "iletisim" };

    public static readonly string[] DovizTurleri = { "dolar", "euro", "sterlin", "riyal", "gram", "ceyrek", "ons", "bist100", "saat" };

    public static readonly string[] Bolumler = { "haber", "hava", "namaz", "yol" };

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. The same options serve the
    /// file and the deep copies in Belge and Silinenler, so both see the same shape.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly string _yol;
    private BantBelgesi _belge;
    /// <summary>
    /// Guards _belge and the file. Kaydet and the private helpers do not lock; they assume the
    /// caller already holds it.
    /// </summary>
    private readonly object _kilit = new();

    public HaberBandiDeposu(SunucuAyarlari ayar)
    {
        _yol = Path.Combine(ayar.WebKlasoru, "haber-bandi.json");
        _belge = Oku();
    }

    private BantBelgesi Oku()
    {
        try
        {
            // The callback accepts a text only if it deserializes to a non-null document, so
            // malformed content is not taken as valid.
            var metin = AtomicFile.ReadAllTextWithBackup(_yol, m =>
            {
                try { return JsonSerializer.Deserialize<BantBelgesi>(m, Json) != null; }
                catch { return false; }
            });
            if (metin != null)
            {
                var okunan = JsonSerializer.Deserialize<BantBelgesi>(metin, Json);
                if (okunan != null)
                {
                    // Eksik bölüm/alan varsa boş gelsin — katı bir şemaya takılmasın diye.
                    okunan.Ayarlar ??= new BantAyarlari();
                    okunan.Haber  ??= new List<BantOgesi>();
                    okunan.SonDakika ??= new List<BantOgesi>();
                    okunan.Yol ??= new List<BantOgesi>();
                    okunan.Iletisim ??= new List<BantOgesi>();
                    okunan.Alinanlar ??= new List<string>();
                    okunan.Silinenler ??= new List<SilinenOge>();
                    okunan.Ayarlar.OtoHaber ??= new OtoHaberAyarlari();
                    okunan.Ayarlar.OtoSonDakika ??= OtoHaberAyarlari.SonDakikaVarsayilan();
                    okunan.Ayarlar.OtoYol ??= new OtoYolAyarlari();
                    return okunan;
                }
            }
        }
        catch (Exception ex) { AppLog.Warn("Haber bandı dosyası okunamadı: " + ex.Message); }
        // Reached when the file is missing or unreadable, or when reading throws. The fresh
        // document starts with these contact lines and is not written until the first Kaydet.
        var yeni = new BantBelgesi();
        foreach (var v in new[] { "facebook/ornekkanal", "twitter/ornekkanal", "instagram/ornekkanal",
                                  "youtube/ornekkanal", "ornekkanal.example", "0312 555 00 00" })
            yeni.Iletisim.Add(new BantOgesi { Id = YeniId(), Metin = v, Eklendi = DateTime.Now });
        return yeni;
    }

    /// <summary>
    /// Takes the first 12 hex characters of a GUID as the row id. Clients send this id back to
    /// edit, delete, restore or reorder a row.
    /// </summary>
    private static string YeniId() => Guid.NewGuid().ToString("N")[..12];

    /// Belgenin bağımsız bir kopyası.
    public BantBelgesi Belge()
    {
        lock (_kilit)
        {
            // Serializing and then deserializing gives a deep copy, so callers can change the
            // result without touching the stored document outside the lock.
            return JsonSerializer.Deserialize<BantBelgesi>(JsonSerializer.Serialize(_belge, Json), Json)!;
        }
    }

    /// Her kayıtta artan sürüm numarası.
    public int Surum
    {
        get
        {
            lock (_kilit)
            {
                return _belge.Surum;
            }
        }
    }

    /// <summary>
    /// Returns the live list inside the document, not a copy. Unknown names throw BantHatasi, and
    /// several methods rely on this as their list-name check.
    /// </summary>
    private List<BantOgesi> Liste(BantBelgesi b, string ad) => ad switch
    {
        "haber" => b.Haber,
        "sondakika" => b.SonDakika,
        "yol" => b.Yol,
        "iletisim" => b.Iletisim,
        _ => throw new BantHatasi("Bilinmeyen liste: " + ad),
    };

    /// Boşlukları tek boşluğa indirir; çok uzun satırı reddeder.
    private static string Temizle(string metin)
    {
        // A null separator array splits on any whitespace, so "  a \n  b " becomes "a b". Null
        // input becomes an empty string, which callers treat as empty text.
        var temiz = string.Join(' ', (metin ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // The limit is checked after collapsing, so squeezed-out spaces do not count toward it.
        if (temiz.Length > EnUzunMetin)
            throw new BantHatasi($"Bir satır en fazla {EnUzunMetin} karakter olabilir.");
        return temiz;
    }

    private void Kaydet()
    {
        // Every save first drops bin entries past the retention period. The version is raised
        // before writing, so the file holds the new number.
        SuresiDolanlariAt();
        _belge.Surum++;
        AtomicFile.WriteAllText(_yol, JsonSerializer.Serialize(_belge, Json), true);
    }

    /// Zaten var olan listeye sonuna (ya da başına) metin ekler.
    public int Ekle(string liste, IEnumerable<string> metinler, string kullanici, bool basa = false)
    {
        // Cleaning runs before the lock, so one overlong line rejects the whole call. Lines that
        // are empty after cleaning are dropped silently.
        var temiz = metinler.Select(Temizle).Where(m => m.Length > 0).ToList();
        if (temiz.Count == 0) throw new BantHatasi("Yazı boş.");

        lock (_kilit)
        {
            var hedef = Liste(_belge, liste);
            // The check is all-or-nothing: with 299 rows, adding 2 lines is refused and nothing is
            // added.
            if (hedef.Count + temiz.Count > EnFazlaSatir)
                throw new BantHatasi($"Bir listede en fazla {EnFazlaSatir} satır olabilir.");

            var yeni = temiz.Select(m => new BantOgesi { Id = YeniId(), Metin = m, Eklendi = DateTime.Now, Ekleyen = kullanici }).ToList();
            // Inserting at the front keeps the given order among the new lines.
            if (basa) hedef.InsertRange(0, yeni); else hedef.AddRange(yeni);
            Kaydet();
            return yeni.Count;
        }
    }

    /// Satırı yeniden yazar. Boş yazıyı reddeder.
    public void Guncelle(string liste, string id, string metin, string kullanici)
    {
        var temiz = Temizle(metin);
        if (temiz.Length == 0) throw new BantHatasi("Yazı boş.");
        lock (_kilit)
        {
            var oge = Liste(_belge, liste).FirstOrDefault(x => x.Id == id)
                      ?? throw new BantHatasi("Satır bulunamadı (silinmiş olabilir).");
            // Only the text and the editor name change. Id and Eklendi stay, so the row keeps its
            // place and its age.
            oge.Metin = temiz;
            oge.Ekleyen = kullanici;
            Kaydet();
        }
    }

    /// Satırları listeden kaldırır; geri getirilebilsin diye silinenlere ekler.
    public int Sil(string liste, IReadOnlyCollection<string> idler, string? kullanici = null)
    {
        lock (_kilit)
        {
            var kume = Liste(_belge, liste);
            var silinecek = kume.Where(x => idler.Contains(x.Id)).ToList();
            // Ids not found in the list are ignored. When nothing matches, nothing is saved and
            // the version stays the same.
            if (silinecek.Count == 0) return 0;
            kume.RemoveAll(silinecek.Contains);
            SilinenlereEkle(liste, silinecek, kullanici, neden: "elle");

            Kaydet();
            return silinecek.Count;
        }
    }

    /// Silinenler listesinin başına ekler; en fazla `EnFazlaSilinen` tanesi tutulur.
    private void SilinenlereEkle(string liste, IEnumerable<BantOgesi> ogeler, string? kullanici, string neden)
    {
        var simdi = DateTime.Now;
        // All entries share one timestamp and go to the front, so the bin stays newest-first and
        // trimming the tail removes the oldest.
        _belge.Silinenler.InsertRange(0, ogeler.Select(o =>
            new SilinenOge { Liste = liste, Oge = o, Silindi = simdi, Silen = kullanici, Neden = neden }));
        if (_belge.Silinenler.Count > EnFazlaSilinen)
            _belge.Silinenler.RemoveRange(EnFazlaSilinen, _belge.Silinenler.Count - EnFazlaSilinen);
    }

    /// Saklama süresi dolan silinenleri temizler. `true` = liste değişti (Kaydet çağırmalı).
    private bool SuresiDolanlariAt()
    {
        // With 24-hour retention, a row deleted at 09:00 stays restorable until 09:00 the next
        // day. After that, the next save or bin read drops it.
        var sinir = DateTime.Now - SilinenSaklamaSuresi;
        return _belge.Silinenler.RemoveAll(s => s.Silindi < sinir) > 0;
    }

    /// Geri alınabilir silinenlerin listesi (en yeni başta). Okurken süresi dolanları da temizler.
    public List<SilinenOge> Silinenler()
    {
        lock (_kilit)
        {
            // Saves only if something expired, then returns a copy.
            if (SuresiDolanlariAt()) Kaydet();
            return JsonSerializer.Deserialize<List<SilinenOge>>(JsonSerializer.Serialize(_belge.Silinenler, Json), Json) ?? new();
        }
    }

    /// Silinen öğeleri GERİ GETİRİR — ait oldukları listelerin başına geri takılır. Aynı metin
    /// o arada tekrar eklenmişse o öğe geri konmaz.
    public int GeriGetir(IReadOnlyCollection<string> idler)
    {
        lock (_kilit)
        {
            var secili = _belge.Silinenler.Where(s => idler.Contains(s.Oge.Id)).ToList();
            if (secili.Count == 0) return 0;
            var etkilenen = 0;
            foreach (var grup in secili.GroupBy(s => s.Liste))
            {
                List<BantOgesi> hedef;
                try { hedef = Liste(_belge, grup.Key); }
                catch (BantHatasi) { continue; }
                // Comparison is ordinal, so a text that differs only in case from an existing row
                // is still put back.
                var varolan = hedef.Select(o => o.Metin).ToHashSet(StringComparer.Ordinal);
                // Rows whose exact text is already in the list are not reinserted, yet they also
                // leave the bin. The return value counts only reinserted rows.
                var geriKonacak = grup.Select(s => s.Oge).Where(o => !varolan.Contains(o.Metin)).ToList();
                if (hedef.Count + geriKonacak.Count > EnFazlaSatir)
                    throw new BantHatasi($"Bir listede en fazla {EnFazlaSatir} satır olabilir; önce bazı satırları silin.");
                // Restored rows keep their original Id and Eklendi and go to the top of their
                // list.
                hedef.InsertRange(0, geriKonacak);
                etkilenen += geriKonacak.Count;
            }
            _belge.Silinenler.RemoveAll(secili.Contains);
            Kaydet();
            return etkilenen;
        }
    }

    /// Silinenlerden kalıcı olarak kaldırır — verilirse yalnız verilenler, verilmezse hepsi.
    public int SilinenleriBosalt(IReadOnlyCollection<string>? idler = null)
    {
        lock (_kilit)
        {
            // Null or empty ids mean the whole bin. The count is taken before Clear, so the caller
            // learns how many entries went.
            int atilan = idler == null || idler.Count == 0 ? _belge.Silinenler.Count
                : _belge.Silinenler.RemoveAll(s => idler.Contains(s.Oge.Id));
            if (idler == null || idler.Count == 0) _belge.Silinenler.Clear();
            if (atilan > 0) Kaydet();
            return atilan;
        }
    }

    /// Bir listenin "zaten alındı" geçmişini siler; kaynaktaki aynı satırlar yeniden alınabilir.
    public int GecmisiUnut(string liste)
    {
        lock (_kilit)
        {
            Liste(_belge, liste); // bilinmeyen liste adında fırlat
            // Keys have the form "liste:text" from AlinanAnahtari, so this removes only this
            // list's history. KaynaktanEkle can then import those texts again.
            var secilen = _belge.Alinanlar.RemoveAll(a => a.StartsWith(liste + ":", StringComparison.Ordinal));
            if (secilen > 0) Kaydet();
            return secilen;
        }
    }

    /// Sürükleyip bıraktığı sırayı listeye verir. Sırada olmayan satırlar sona gider.
    public void Sirala(string liste, IReadOnlyList<string> idler)
    {
        lock (_kilit)
        {
            var kume = Liste(_belge, liste);
            var sira = idler.Select((id, i) => (id, i)).ToDictionary(x => x.id, x => x.i);
            // OrderBy is stable, so rows missing from idler keep their relative order after all
            // listed rows. Ids that are not in the list have no effect.
            var sirali = kume.OrderBy(x => sira.TryGetValue(x.Id, out var s) ? s : int.MaxValue).ToList();
            kume.Clear();
            kume.AddRange(sirali);
            Kaydet();
        }
    }

    /// Bandın ayarlarını kaydeder; kaynak ayarları KaynakAyariKaydet'teki gibi temizlenir,
    /// null gönderilenler korunur (hiç gönderilmeyen alan modelin varsayılanını alır).
    public void AyarlariKaydet(BantAyarlari a)
    {
        lock (_kilit)
        {
            var eski = _belge.Ayarlar;
            // Null Doviz and Tekrar keep the stored values. Null source settings also keep the old
            // ones, through TemizHaber and TemizYol.
            a.Doviz ??= eski.Doviz;
            a.Tekrar ??= eski.Tekrar;
            a.OtoHaber = TemizHaber(a.OtoHaber, eski.OtoHaber);
            a.OtoSonDakika = TemizHaber(a.OtoSonDakika, eski.OtoSonDakika);
            a.OtoYol = TemizYol(a.OtoYol, eski.OtoYol);
            // The passed object itself becomes the stored settings.
            _belge.Ayarlar = a;
            Kaydet();
        }
    }

    /// Bir listenin otomatik kaynak ayarını temizleyip kaydeder.
    public void KaynakAyariKaydet(string liste, OtoHaberAyarlari? haber, OtoYolAyarlari? yol)
    {
        lock (_kilit)
        {
            var ayarlar = _belge.Ayarlar;
            // The haber argument serves both news lists, and yol serves only the road list. Any
            // other name, iletisim included, throws before saving.
            if (liste == "haber") ayarlar.OtoHaber = TemizHaber(haber, ayarlar.OtoHaber);
            else if (liste == "sondakika") ayarlar.OtoSonDakika = TemizHaber(haber, ayarlar.OtoSonDakika);
            else if (liste == "yol") ayarlar.OtoYol = TemizYol(yol, ayarlar.OtoYol);
            else throw new BantHatasi("Bu listeye kaynaktan satır getirilemez: " + liste);
            Kaydet();
        }
    }

    private static OtoHaberAyarlari TemizHaber(OtoHaberAyarlari? a, OtoHaberAyarlari? eski)
    {
        // A null request keeps the old settings, or defaults if there are none.
        if (a == null) return eski ?? new OtoHaberAyarlari();
        return new OtoHaberAyarlari
        {
            Kaynaklar = (a.Kaynaklar ?? new List<string>())
                .Where(k => !string.IsNullOrWhiteSpace(k) && k.Length <= 120)
                .Select(k => k.Trim()).Distinct().Take(12).ToList(),
            Icersin = Kirp(a.Icersin, 500),
            Icermesin = Kirp(a.Icermesin, 500),
            EnFazla = Math.Clamp(a.EnFazla, 1, 30),
            EnEskiSaat = Math.Clamp(a.EnEskiSaat, 0, 240),
            OtomatikDakika = a.OtomatikDakika <= 0 ? 0 : Math.Clamp(a.OtomatikDakika, 5, 720),
            OtomatikYayin = a.OtomatikYayin,
            EnFazlaListede = Math.Clamp(a.EnFazlaListede <= 0 ? 20 : a.EnFazlaListede, 1, EnFazlaSatir),
        };
    }

    private static OtoYolAyarlari TemizYol(OtoYolAyarlari? a, OtoYolAyarlari? eski)
    {
        if (a == null) return eski ?? new OtoYolAyarlari();
        return new OtoYolAyarlari
        {
            Nedenler = (a.Nedenler ?? new List<string>())
                .Where(k => !string.IsNullOrWhiteSpace(k) && k.Length <= 60)
                .Select(k => k.Trim()).Distinct().Take(20).ToList(),
            Icersin = Kirp(a.Icersin, 500),
            EnFazla = Math.Clamp(a.EnFazla, 1, 40),
            EnEskiGun = Math.Clamp(a.EnEskiGun, 0, 3650),
            OtomatikDakika = a.OtomatikDakika <= 0 ? 0 : Math.Clamp(a.OtomatikDakika, 5, 720),
            OtomatikYayin = a.OtomatikYayin,
            EnFazlaListede = Math.Clamp(a.EnFazlaListede <= 0 ? 20 : a.EnFazlaListede, 1, EnFazlaSatir),
        };
    }

    /// <summary>
    /// Lowercasing uses Turkish rules, where "I" becomes "ı" and "İ" becomes "i". So "ANKARA" and
    /// "Ankara" both give "haber:ankara" and count as the same line.
    /// </summary>
    private static string AlinanAnahtari(string liste, string metin) =>
        liste + ":" + metin.ToLower(CultureInfo.GetCultureInfo("tr-TR"));

    /// Kaynaktan gelen satırları listenin başına ekler; daha önce alınanları atlar.
    public int KaynaktanEkle(string liste, IReadOnlyList<(string Metin, string Kaynak)> ogeler, string kullanici) =>
        KaynaktanEkle(liste, ogeler, kullanici, false, 0).Eklenen;

    /// Kaynaktan gelen satırları ekler. `yayinda` değilse kapalı eklenir; `sinir` > 0 ise kaynaktan
    /// gelen satırların en eskileri bu sayının üstünde kalanlar kadar silinir.
    public (int Eklenen, int Atilan) KaynaktanEkle(string liste, IReadOnlyList<(string Metin, string Kaynak)> ogeler,
        string kullanici, bool yayinda, int sinir)
    {
        lock (_kilit)
        {
            var hedef = Liste(_belge, liste);
            var alinan = new HashSet<string>(_belge.Alinanlar);
            // Rows already in the list also block imports, so a line typed by hand stops the same
            // text from being imported.
            var varolan = new HashSet<string>(hedef.Select(o => AlinanAnahtari(liste, o.Metin)));
            var yeni = new List<BantOgesi>();
            var simdi = DateTime.Now;
            foreach (var (ham, kaynak) in ogeler)
            {
                string metin;
                try { metin = Temizle(ham); }
                catch (BantHatasi) { metin = Temizle(ham[..Math.Min(ham.Length, EnUzunMetin)]); }
                if (metin.Length == 0) continue;
                var anahtar = AlinanAnahtari(liste, metin);
                // alinan gains each new key, so a text repeated within ogeler is added only once.
                if (alinan.Contains(anahtar) || varolan.Contains(anahtar)) continue;
                // Import stops at the list limit instead of throwing. Remaining lines are not
                // recorded as taken, so a later import can still bring them in.
                if (hedef.Count + yeni.Count >= EnFazlaSatir) break;
                alinan.Add(anahtar);
                _belge.Alinanlar.Add(anahtar);
                yeni.Add(new BantOgesi
                {
                    Id = YeniId(), Metin = metin, Eklendi = simdi, Ekleyen = kullanici,
                    Kapali = !yayinda, Kaynak = kaynak,
                });
            }
            // Alınanlar geçmişinin yalnız son 3000 kaydı tutulur.
            if (_belge.Alinanlar.Count > 3000)
                _belge.Alinanlar.RemoveRange(0, _belge.Alinanlar.Count - 3000);

            var atilan = 0;
            if (yeni.Count > 0)
            {
                hedef.InsertRange(0, yeni);
                if (sinir > 0)
                {
                    // Only rows with a source count toward sinir; hand-written rows are never
                    // removed here.
                    var kaynakli = hedef.Select((o, i) => (Oge: o, Sira: i))
                                        .Where(x => !string.IsNullOrEmpty(x.Oge.Kaynak)).ToList();
                    var fazla = kaynakli.Count - sinir;
                    if (fazla > 0)
                    {
                        // The oldest Eklendi goes first; on equal times, the lower row goes first.
                        // Example: sinir 20 with 18 sourced rows plus 5 new gives fazla 3, so the
                        // three oldest are removed.
                        var atilacak = kaynakli.OrderBy(x => x.Oge.Eklendi).ThenByDescending(x => x.Sira)
                                               .Take(fazla).Select(x => x.Oge).ToHashSet();
                        atilan = hedef.RemoveAll(atilacak.Contains);
                        // Trimmed rows go to the bin with reason "sinir", so they stay restorable
                        // during the retention period.
                        SilinenlereEkle(liste, atilacak, kullanici, "sinir");
                    }
                }
                // With no new row, the file and the version stay untouched.
                Kaydet();
            }
            return (yeni.Count, atilan);
        }
    }

    /// Verilen metinlerden henüz alınmamış ve listede olmayanları döndürür.
    public HashSet<string> YeniOlanlar(IEnumerable<string> metinler, string? liste = null)
    {
        lock (_kilit)
        {
            var alinan = new HashSet<string>(_belge.Alinanlar);
            // Without a list name, both news lists are checked. A text counts as new only if it is
            // new for every checked list, and an unknown name throws.
            var listeler = liste != null ? new[] { liste } : new[] { "haber", "sondakika" };
            var varolan = listeler.SelectMany(ad => Liste(_belge, ad).Select(o => AlinanAnahtari(ad, o.Metin))).ToHashSet();
            return metinler.Where(m =>
            {
                // Whitespace is collapsed as in Temizle, but without its length check.
                var t = string.Join(' ', m.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
                return listeler.All(ad => !alinan.Contains(AlinanAnahtari(ad, t)) && !varolan.Contains(AlinanAnahtari(ad, t)));
            }).ToHashSet(StringComparer.Ordinal);
        }
    }

    /// Satırları yayına açar ya da kapatır; değişen satır sayısını döndürür.
    public int YayinAyarla(string liste, IReadOnlyCollection<string> idler, bool acik)
    {
        lock (_kilit)
        {
            var degisen = 0;
            // Choosing rows whose Kapali equals acik selects only those whose state will change,
            // so rows already in the wanted state are not counted.
            foreach (var oge in Liste(_belge, liste).Where(x => idler.Contains(x.Id) && x.Kapali == acik))
            {
                oge.Kapali = !acik;
                degisen++;
            }
            if (degisen > 0) Kaydet();
            return degisen;
        }
    }

    private static string Kirp(string? s, int en)
    {
        // CR and LF become spaces before trimming, and the result is cut to en characters. For
        // example, a 600-character filter keeps its first 500.
        var temiz = (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        return temiz.Length <= en ? temiz : temiz[..en];
    }
}
