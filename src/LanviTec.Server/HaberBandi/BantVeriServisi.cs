/*
 * A background service feeds a news ticker with headlines, prayer times, weather and currency. Two
 * loops run side by side: one refreshes per-location weather every five minutes while the ticker
 * is in use, and the other pulls the news, breaking-news and road lists from their sources into
 * the store at the configured intervals. The public methods build the JSON the front end reads:
 * weather comes from the cache, prayer times are cached per minute, and currency is fetched on
 * each call. Callers must call Kullanildi on each request, or the weather loop goes idle after
 * fifteen minutes. One lock guards all shared state.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json.Nodes;
using LanviTec.App.Core.Logging;
using LanviTec.Server.Veri;

namespace LanviTec.Server.HaberBandi;

/// <summary>
/// Bandın veri akışı: haber başlıkları, namaz vakitleri, hava durumu ve döviz/altın.
/// Yazılımın topladığı verileri alıp ön yüzün beklediği dizilere çevirir.
///
/// Önbellek: havayı bu servis kendisi yeniler; biri bandı kullanırken hava 5 dakikada
/// bir, namaz vakitleri dakikada bir hesaplanır.
/// </summary>
public sealed class BantVeriServisi : BackgroundService
{
    /// <summary>
    /// Turkish culture used to format numbers, to parse currency values and to match text
    /// case-insensitively with Turkish casing rules.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    private readonly VeriServisi _veri;
    private readonly NamazServisi _namaz;
    private readonly HaberBandiDeposu _depo;

    /// <summary>
    /// The last prayer result, keyed by its UTC minute, so every call within the same minute reuses
    /// one computation.
    /// </summary>
    private (DateTime Dakika, JsonObject Veri)? _namazOnbellek;
    /// <summary>
    /// Guards _sonIstek, _hava, _namazOnbellek and _uyarilar; no code in this class holds it across
    /// an await.
    /// </summary>
    private readonly object _kilit = new();
    /// <summary>
    /// Weather text and icon keyed by location Ad; entries are only overwritten, never removed, so
    /// a failed fetch leaves the previous reading in place.
    /// </summary>
    private readonly Dictionary<string, (string Metin, string Ikon)> _hava = new();

    /// <summary>Son kullanım zamanı. Son 15 dakikada soran olmadıysa hava yenilemesi durur.</summary>
    private DateTime _sonIstek = DateTime.MinValue;
    /// <summary>
    /// Starts at zero; Kullanildi releases it to wake the idle weather loop before its one-minute
    /// wait ends.
    /// </summary>
    private readonly SemaphoreSlim _uyandir = new(0);

    /// <summary>Aynı uyarı 15 dakikada bir kereden fazla loglanmasın.</summary>
    private readonly Dictionary<string, DateTime> _uyarilar = new();

    /// <summary>
    /// Indexes into the day array from NamazServisi.Gun, in ascending order; index 1 is not listed,
    /// so it is never chosen as the next time.
    /// </summary>
    private static readonly (int Sira, string Baslik)[] Vakitler =
    [
        (0, "İmsak Vakti"),
        (2, "Öğle Namazı"),
        (3, "İkindi Namazı"),
        (4, "Akşam Namazı"),
        (5, "Yatsı Namazı"),
    ];

    /// <summary>
    /// Basamak is the number of decimal places shown; zero means the value is truncated to a whole
    /// number before formatting.
    /// </summary>
    private static readonly Dictionary<string, (string Simge, int Basamak)> DovizBicimi = new()
    {
        ["dolar"] = ("$", 4),
        ["euro"] = ("€", 4),
        ["sterlin"] = ("£", 4),
        ["riyal"] = ("SAR", 4),
        ["gram"] = ("altin", 0),
        ["ceyrek"] = ("ÇEYREK", 0),
        ["ons"] = ("ONS $", 0),
        ["bist100"] = ("BIST", 0),
    };

    public BantVeriServisi(VeriServisi veri, NamazServisi namaz, HaberBandiDeposu depo)
    {
        _veri = veri;
        _namaz = namaz;
        _depo = depo;
    }

    /// <summary>
    /// Read from NamazServisi on every access, so weather, Hava and prayer output all follow the
    /// current location list.
    /// </summary>
    private IReadOnlyList<NamazYeri> Yerler => _namaz.BantYerleri();

    /// <summary>Bandı biri istiyor; kaynakları yeniden sormaya başla.
    /// On beş dakika sessizlikten sonra yine susar.</summary>
    public void Kullanildi()
    {
        bool ilk;
        lock (_kilit)
        {
            // True on the first call ever, because _sonIstek starts at MinValue, and after any gap
            // longer than fifteen minutes.
            ilk = DateTime.UtcNow - _sonIstek > TimeSpan.FromMinutes(15);
            _sonIstek = DateTime.UtcNow;
        }
        // Bir döngü uyurken istek geldiyse hemen uyansın; döngü bu anahtarı hiç
        // tüketmemiş olabilir (zaten yenileme sırasındaydı).
        if (ilk && _uyandir.CurrentCount == 0) _uyandir.Release();
    }

    private bool Kullaniliyor
    {
        get { lock (_kilit) return DateTime.UtcNow - _sonIstek < TimeSpan.FromMinutes(15); }
    }

    /// <summary>
    /// Both loops run for the service's lifetime; each returns quietly when the token is cancelled.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken iptal)
        => Task.WhenAll(HavaNamazDongusu(iptal), KaynakDongusu(iptal));

    /// <summary>Otomatik haber / sondakika / yol listelerini, her biri için ayarlanan
    /// dakikada bir kaynaktan tazeler.</summary>
    private async Task KaynakDongusu(CancellationToken iptal)
    {
        // Time of the last attempt per list; it is stored before fetching, so a failed fetch also
        // waits the full interval.
        var son = new Dictionary<string, DateTime>();
        try { await Task.Delay(TimeSpan.FromSeconds(30), iptal); }
        catch (OperationCanceledException) { return; }
        while (!iptal.IsCancellationRequested)
        {
            var ayarlar = _depo.Belge().Ayarlar;
            // Settings are re-read on every one-minute tick, so interval changes apply without a
            // restart. With dk = 10, a list is fetched at most once per ten minutes, usually on
            // the first tick after that.
            foreach (var (liste, dk) in new (string, int)[]
                { ("haber", ayarlar.OtoHaber.OtomatikDakika),
                  ("sondakika", ayarlar.OtoSonDakika.OtomatikDakika),
                  ("yol", ayarlar.OtoYol.OtomatikDakika) })
            {
                // A zero or negative interval disables automatic fetching for that list.
                if (dk <= 0 || (son.TryGetValue(liste, out var onceki)
                        && DateTime.UtcNow - onceki < TimeSpan.FromMinutes(dk)))
                    continue;
                son[liste] = DateTime.UtcNow;
                try
                {
                    var (eklenen, atilan) = await KaynaktanGetirAsync(liste, "otomatik", iptal);
                    if (eklenen > 0)
                        AppLog.Info($"Haber bandı: kaynaktan {eklenen} yeni satır getirildi ({liste})"
                            + (atilan > 0 ? $", {atilan} eski satır silindi; yayında." : "; yayına açılmayı bekliyor."));
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex) { UyariBir("oto:" + liste, $"Haber bandı: kaynaktan getirilemedi ({liste}): {ex.Message}"); }
            }
            try { await Task.Delay(TimeSpan.FromMinutes(1), iptal); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Belirtilen listeye kaynaktan satır getirip ekler. Otomatik yayın açıksa
    /// listede tutulacak en fazla satır sınırı da uygulanır. Otomatik yenileme de aynı
    /// metodu "otomatik" kullanıcısıyla çağırır.</summary>
    public async Task<(int Eklenen, int Atilan)> KaynaktanGetirAsync(string liste, string kullanici, CancellationToken iptal)
    {
        var ayarlar = _depo.Belge().Ayarlar;
        // An unknown list name throws BantHatasi before any source is read.
        var satirlar = liste switch
        {
            "haber" => await HaberGetirAsync(ayarlar.OtoHaber, iptal),
            "sondakika" => await HaberGetirAsync(ayarlar.OtoSonDakika, iptal),
            "yol" => await YolGetirAsync(ayarlar.OtoYol, iptal),
            _ => throw new BantHatasi("Bu listeye kaynaktan satır getirilemez: " + liste),
        };
        var onay = liste switch
        {
            "yol" => (Aktif: ayarlar.OtoYol.OtomatikYayin, Ust: ayarlar.OtoYol.EnFazlaListede),
            "sondakika" => (Aktif: ayarlar.OtoSonDakika.OtomatikYayin, Ust: ayarlar.OtoSonDakika.EnFazlaListede),
            _ => (Aktif: ayarlar.OtoHaber.OtomatikYayin, Ust: ayarlar.OtoHaber.EnFazlaListede),
        };
        // The upper limit is passed only when auto-publish is on; otherwise 0 is passed.
        return _depo.KaynaktanEkle(liste, satirlar, kullanici, onay.Aktif, onay.Aktif ? onay.Ust : 0);
    }

    private async Task HavaNamazDongusu(CancellationToken iptal)
    {
        while (!iptal.IsCancellationRequested)
        {
            // Biri soruyorsa 5 dakika, kimse yoksa dakikada bir "kullanılıyor mu"
            // diye bak; çağrı gelince o anı beklemeden uyan.
            if (!Kullaniliyor)
            {
                // Returns after a minute or as soon as Kullanildi releases the semaphore; either
                // way the loop re-checks Kullaniliyor.
                try { await _uyandir.WaitAsync(TimeSpan.FromMinutes(1), iptal); }
                catch (OperationCanceledException) { break; }
                continue;
            }
            foreach (var yer in Yerler)
            {
                // Stops mid-pass once usage lapses, leaving the remaining locations with their
                // older readings.
                if (iptal.IsCancellationRequested || !Kullaniliyor) break;
                try
                {
                    var hava = await _veri.HavaKonumAsync(new Iller.Il(yer.Ad, yer.Enlem, yer.Boylam), iptal);
                    // Stored only when derece is numeric; Math.Round uses banker's rounding, so
                    // 22.5 gives "22°C" and 23.5 gives "24°C". A missing bantIkonu falls back to
                    // the general icon name.
                    if (hava["derece"] is JsonValue d && d.TryGetValue<double>(out var derece))
                        lock (_kilit) _hava[yer.Ad] = (Math.Round(derece).ToString(Tr) + "°C",
                            (string?)hava["bantIkonu"] ?? GenelIkondanBantIkonu((string?)hava["ikon"]));
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex) { AppLog.Warn($"Haber bandı: {yer.Ad} hava durumu alınamadı: {ex.Message}"); }
                // Short pause between locations spaces out the weather requests.
                try { await Task.Delay(250, iptal); } catch (OperationCanceledException) { return; }
            }
            // The five-minute wait runs even if usage stopped mid-pass; a release made meanwhile
            // stays counted, so the next idle wait returns at once.
            try { await Task.Delay(TimeSpan.FromMinutes(5), iptal); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Kaynak bant ikonu vermediğinde genel ikon adından bant ikonu kodunu türetir.</summary>
    private static string GenelIkondanBantIkonu(string? ikon) => ikon switch
    {
        "sun" => "01d", "moon" => "01n", "cloud-sun" => "02d", "cloud-moon" => "02n",
        "cloud" => "04d", "cloud-fog" => "50d", "cloud-rain" or "cloud-drizzle" => "09d",
        "cloud-rain-wind" => "10d", "cloud-lightning" => "11d",
        "snowflake" or "cloud-snow" or "cloud-hail" => "13d", _ => "",
    };

    /// <summary>Önbellekteki havayı ön yüzün beklediği iki dizi olarak döndürür:
    /// konum ve sıcaklık metinleri ile ikonlar.</summary>
    public (JsonArray Hava, JsonArray Ikon) Hava()
    {
        // Follows Yerler order and skips locations without a reading yet, so both arrays always
        // have the same length and stay aligned.
        lock (_kilit)
        {
            var hava = new JsonArray();
            var ikon = new JsonArray();
            foreach (var yer in Yerler)
                if (_hava.TryGetValue(yer.Ad, out var v))
                {
                    hava.Add(yer.KisaAd + " " + v.Metin);
                    ikon.Add(v.Ikon);
                }
            return (hava, ikon);
        }
    }

    /// <summary>Belirtilen andaki namaz vakitleri, ön yüzün "myNamazVakitleri" biçiminde.</summary>
    public JsonObject Namaz(DateTime utc)
    {
        // Cuts the time to its minute, e.g. 10:42:37 becomes 10:42:00, which is the cache key.
        var dakika = new DateTime(utc.Year, utc.Month, utc.Day, utc.Hour, utc.Minute, 0, DateTimeKind.Utc);
        lock (_kilit)
            if (_namazOnbellek is { } o && o.Dakika == dakika)
                return (JsonObject)o.Veri.DeepClone();

        JsonObject sonuc;
        // Computed outside the lock, so two calls in a new minute may both compute; the later
        // one's result is stored.
        try { sonuc = NamazHesapla(utc); }
        catch (Exception ex)
        {
            UyariBir("namaz", "Haber bandı: namaz vakitleri hesaplanamadı: " + ex.Message);
            // A failure is cached too, so the empty result is served for the rest of that minute.
            sonuc = new JsonObject { ["baslik"] = "", ["liste"] = new JsonArray() };
        }
        lock (_kilit) _namazOnbellek = (dakika, sonuc);
        return (JsonObject)sonuc.DeepClone();
    }

    /// <summary>Konumlardan en az birinde henüz gelmemiş ilk vakti bulur ve her konum için
    /// o vaktin saatini listeler; günün vakitleri geçtiyse ertesi günün İmsak vakti gösterilir.</summary>
    private JsonObject NamazHesapla(DateTime utc)
    {
        var veriler = new List<(NamazYeri Yer, double DkSonra, int[] Bugun, int YarinImsak)>();
        foreach (var yer in Yerler)
        {
            // Konumun saat dilimindeki yerel zaman.
            var yerel = utc + _namaz.Ofset(yer, utc);
            var bugun = System.DateOnly.FromDateTime(yerel);

            // DkSonra is minutes since local midnight; tomorrow's first entry is kept for the case
            // where today is over.
            veriler.Add((yer, yerel.TimeOfDay.TotalMinutes, _namaz.Gun(yer, bugun),
                _namaz.Gun(yer, bugun.AddDays(1))[0]));
        }
        if (veriler.Count == 0) return new JsonObject { ["baslik"] = "", ["liste"] = new JsonArray() };

        JsonObject Vakit(string baslik, Func<(NamazYeri Yer, double DkSonra, int[] Bugun, int YarinImsak), int> sec)
        {
            var liste = new JsonArray();
            foreach (var v in veriler)
                liste.Add((v.Yer.KisaAd.Length > 0 ? v.Yer.KisaAd : NamazServisi.KisaAd(v.Yer.Ad))
                          + " " + Dk(sec(v)));
            return new JsonObject { ["baslik"] = baslik, ["liste"] = liste };
        }

        // One heading serves all locations. Example: at 13:00 local, if one city's Öğle is 12:30
        // and another's is 13:10, Öğle is still ahead in the second city, so Öğle is shown for
        // both.
        foreach (var (sira, baslik) in Vakitler)
            if (veriler.Any(v => v.Bugun[sira] > v.DkSonra)) return Vakit(baslik, v => v.Bugun[sira]);
        // Every listed time has passed in every location, so tomorrow's İmsak is shown.
        return Vakit("İmsak Vakti", v => v.YarinImsak);
    }

    internal static string Dk(int dk)
    {
        // Wraps any value into 0–1439, negatives included: -30 becomes 1410, "23:30"; 1500 becomes
        // 60, "01:00".
        dk = ((dk % 1440) + 1440) % 1440;
        return $"{dk / 60:00}:{dk % 60:00}";
    }

    /// <summary>Ön yüzün myDovizBilgi listesi biçiminde: [{tur, simge, deger}].</summary>
    public async Task<JsonArray> DovizAsync(IReadOnlyList<string> turler, CancellationToken iptal)
    {
        var dizi = new JsonArray();
        JsonObject? kalemler = null;
        // The market source is called only when some type other than the clock is requested.
        if (turler.Any(t => t != "saat"))
        {
            try
            {
                var p = await _veri.PiyasaAsync(iptal);
                kalemler = p["kalemler"] as JsonObject;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // On failure kalemler stays null, so only "saat" entries come back; cancellation
                // still propagates.
                AppLog.Warn("Haber bandı: döviz alınamadı: " + ex.Message);
            }
        }
        // Output keeps the caller's order; unknown types, missing items and unparsable values are
        // dropped silently.
        foreach (var tur in turler)
        {
            if (tur == "saat") { dizi.Add(new JsonObject { ["tur"] = "saat" }); continue; }
            if (!DovizBicimi.TryGetValue(tur, out var bicim)) continue;
            if (kalemler?[tur] is not JsonObject kalem) continue;
            var ham = (string?)kalem["satis"] ?? (string?)kalem["deger"] ?? "";
            // Değer Türkçe sayı biçiminde okunur.
            if (!decimal.TryParse(ham, NumberStyles.Number, Tr, out var sayi)) continue;
            // Truncation stops N0 from rounding up: 2345.89 shows as "2.345", not "2.346".
            if (bicim.Basamak == 0) sayi = Math.Truncate(sayi);
            var oge = new JsonObject
            {
                ["tur"] = tur, ["simge"] = bicim.Simge,
                ["deger"] = sayi.ToString("N" + bicim.Basamak, Tr),
            };
            if (tur == "gram") oge["resim"] = "altin";              // ön yüz hazır görseline bağlar
            else if (tur == "bist100") oge["resim"] = "bist";
            dizi.Add(oge);
        }
        return dizi;
    }

    /// <summary>
    /// Splits on comma, semicolon or newline and trims each word; null gives an empty list.
    /// </summary>
    private static List<string> Kelimeler(string? s)
        => (s ?? "").Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(k => k.Length > 0).ToList();

    /// <summary>
    /// Culture-aware, case-insensitive substring test, so Turkish dotted and dotless i are matched
    /// by Turkish rules.
    /// </summary>
    private static bool Gecer(string metin, string kelime)
        => Tr.CompareInfo.IndexOf(metin, kelime, CompareOptions.IgnoreCase) >= 0;

    /// <summary>Haber listesi: kaynaklardaki haberler süzülür, en yeniden eskiye sıralanır
    /// ve yalnız daha önce eklenmemiş başlıklar döndürülür.</summary>
    public async Task<List<(string Ad, string Aciklama)>> HaberGetirAsync(OtoHaberAyarlari a, CancellationToken iptal)
    {
        var sonuc = new List<(string, string)>();
        if (a.Kaynaklar.Count == 0) throw new BantHatasi("Kaynak seçilmedi.");
        var icersin = Kelimeler(a.Icersin);
        var icermesin = Kelimeler(a.Icermesin);
        // Items without a parsable time pass the age limit whatever their age.
        var sinir = a.EnEskiSaat <= 0 ? (DateTimeOffset?)null : DateTimeOffset.UtcNow.AddHours(-a.EnEskiSaat);
        // Sira keeps the overall read order and breaks ties between equal times.
        var adaylar = new List<(string Baslik, string Kaynak, DateTimeOffset Zaman, int Sira)>();
        int sira = 0, okunan = 0;
        string? sonHata = null;
        foreach (var kaynak in a.Kaynaklar)
        {
            JsonObject rss;
            try { rss = await _veri.RssAsync(kaynak, iptal); okunan++; }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                sonHata = ex.Message;
                UyariBir("rss:" + kaynak, $"Haber bandı: haber kaynağı okunamadı ({kaynak}): " + ex.Message);
                continue;
            }
            var ad = (string?)rss["kaynak"] ?? kaynak;
            foreach (var oge in (rss["ogeler"] as JsonArray) ?? new JsonArray())
            {
                var baslik = ((string?)oge?["baslik"] ?? "").Trim();
                if (baslik.Length == 0) continue;
                var zaman = DateTimeOffset.TryParse((string?)oge?["zaman"], CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var z) ? z : DateTimeOffset.MinValue;
                if (sinir is { } s && zaman != DateTimeOffset.MinValue && zaman < s) continue;
                if (icersin.Count > 0 && !icersin.Any(k => Gecer(baslik, k))) continue;
                if (icermesin.Any(k => Gecer(baslik, k))) continue;
                adaylar.Add((baslik, ad, zaman, sira++));
            }
        }
        // Throws only when every source failed; partial failures are just warned about.
        if (okunan == 0) throw new BantHatasi("Haber kaynağı okunamadı: " + sonHata);
        // Daha önce eklenmemiş başlıklar en yeniden eskiye doğru sorulur.
        var onayli = _depo.YeniOlanlar(adaylar
            .OrderByDescending(x => x.Zaman).ThenBy(x => x.Sira).Select(x => x.Baslik));
        // Duplicate titles across sources are dropped case-insensitively, keeping the newest; a
        // title must also be one YeniOlanlar returned.
        var gorulen = new HashSet<string>(StringComparer.Create(Tr, true));
        foreach (var x in adaylar.OrderByDescending(x => x.Zaman).ThenBy(x => x.Sira))
            if (gorulen.Add(x.Baslik) && onayli.Contains(x.Baslik))
            {
                sonuc.Add((x.Baslik, x.Kaynak));
                // The count is checked after adding, so at least one title is returned whenever
                // any qualifies.
                if (sonuc.Count >= a.EnFazla) break;
            }
        return sonuc;
    }

    /// <summary>Kapalı yollar listesi: süzülen yollar "ulaşıma kapalı" metnine çevrilir.</summary>
    public async Task<List<(string Ad, string Aciklama)>> YolGetirAsync(OtoYolAyarlari a, CancellationToken iptal)
    {
        var sonuc = new List<(string, string)>();
        // Unlike HaberGetirAsync, a failure here is not caught and reaches the caller.
        var vt = await _veri.KapaliYollarAsync(iptal);
        var icersin = Kelimeler(a.Icersin);
        // Uses local time; rows whose start date cannot be parsed are kept.
        var sinir = a.EnEskiGun <= 0 ? (DateTime?)null : DateTime.Now.AddDays(-a.EnEskiGun);
        var adaylar = new List<string>();
        foreach (var kaynak in (vt["ogeler"] as JsonArray) ?? new JsonArray())
        {
            var ad = ((string?)kaynak?["ad"] ?? "").Trim();
            var neden = ((string?)kaynak?["neden"] ?? "").Trim();
            if (ad.Length == 0) continue;
            // The reason must equal one configured reason, compared case-insensitively with the
            // current culture.
            if (a.Nedenler.Count > 0 && !a.Nedenler.Any(n => string.Equals(n, neden, StringComparison.CurrentCultureIgnoreCase))) continue;
            if (icersin.Count > 0 && !icersin.Any(k => Gecer(ad, k) || Gecer((string?)kaynak?["aciklama"] ?? "", k))) continue;
            if (sinir is { } s && DateTime.TryParse((string?)kaynak?["baslangic"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var b) && b < s) continue;
            // Example: ad "D100" and neden "Heyelan" give "D100: heyelan nedeniyle ulaşıma
            // kapalı"; an empty or "Diğer" reason gives "D100: ulaşıma kapalı".
            var metin = neden.Length == 0 || neden == "Diğer"
                ? $"{ad}: ulaşıma kapalı"
                : $"{ad}: {neden.ToLower(Tr)} nedeniyle ulaşıma kapalı";
            // Identical texts from several rows are kept once, in first-seen order.
            if (!adaylar.Contains(metin)) adaylar.Add(metin);
        }
        var onayli = _depo.YeniOlanlar(adaylar, "yol");
        // Candidate order is kept, with only the texts the store approved as new.
        foreach (var metin in adaylar.Where(onayli.Contains))
        {
            sonuc.Add((metin, "Karayolları Genel Müdürlüğü"));
            if (sonuc.Count >= a.EnFazla) break;
        }
        return sonuc;
    }

    private void UyariBir(string anahtar, string mesaj)
    {
        lock (_kilit)
        {
            // Each key is logged at most once per fifteen minutes; the log call itself runs
            // outside the lock.
            if (_uyarilar.TryGetValue(anahtar, out var son) && DateTime.UtcNow - son < TimeSpan.FromMinutes(15)) return;
            _uyarilar[anahtar] = DateTime.UtcNow;
        }
        AppLog.Warn(mesaj);
    }
}
