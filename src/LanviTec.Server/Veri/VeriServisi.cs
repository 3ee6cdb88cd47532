/*
 * Fetches live data from outside sources (market rates, weather forecasts, RSS/Atom headlines and
 * road closures), reduces each to a small JsonObject and caches it per key. Every public fetch
 * method passes GetirAsync a key, a freshness window and a producer lambda. GetirAsync serves
 * cached copies, lets only one refresh per key run at a time, mirrors good results to disk and
 * falls back to stale data when a refresh fails. Every network read goes through MetinAlAsync,
 * which enforces a size limit and builds the User-Agent from the settings. Settings are loaded
 * lazily from a JSON file in the web folder, and saving them clears the cached "haber:" entries.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using LanviTec.App.Core.Logging;
using LanviTec.Server.Altyapi;

namespace LanviTec.Server.Veri;

/// <summary>
/// Canlı bilgilerin (piyasa, hava durumu, son dakika, yol durumu) sunucu taraflı toplanıp
/// önbelleğe alınması. Ham sayfa yerine yalnızca istemcinin ihtiyacı olan küçük özet döner;
/// istemci verisini hiçbir zaman doğrudan kaynaktan çekmez.
/// </summary>
public sealed class VeriServisi
{
    private static readonly CultureInfo Tr = Iller.Tr;
    /// <summary>
    /// Assembly version cut to three parts, for example 2.3.1, for the User-Agent; "1.0" when the
    /// assembly carries no version.
    /// </summary>
    private static readonly string Surum = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0";

    /// <summary>
    /// Web defaults (camelCase names, case-insensitive reading) with indented output; used both to
    /// read and to write the settings file.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly SunucuAyarlari _ayar;
    private readonly HttpClient _http;
    /// <summary>
    /// Keyed by source, such as "piyasa", "hava:&lt;il&gt;", "haber:&lt;ad&gt;",
    /// "rss:&lt;kimlik&gt;" and "kgm:kapali"; entries are removed only in AyarlariKaydet.
    /// </summary>
    private readonly ConcurrentDictionary<string, Kayit> _onbellek = new();
    /// <summary>
    /// One semaphore per cache key, created on the first refresh attempt and kept for the life of
    /// the service.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _kilitler = new();

    public VeriServisi(SunucuAyarlari ayar)
    {
        _ayar = ayar;
        // One shared client for all sources; pooled connections are recycled every 10 minutes so
        // DNS changes take effect, and at most 3 redirects are followed.
        _http = new HttpClient(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(10), AutomaticDecompression = DecompressionMethods.All, AllowAutoRedirect = true, MaxAutomaticRedirections = 3 });
        // The client cancels any request running longer than 10 seconds, before GetirAsync's
        // 15-second limit; the catch filter in GetirAsync still records this as a source failure,
        // because the caller's token is not cancelled.
        _http.Timeout = TimeSpan.FromSeconds(10);
    }

    /// <summary>
    /// Directory.CreateDirectory runs on every access, so the folder is recreated if it was
    /// deleted; the call does nothing when the folder exists.
    /// </summary>
    private string OnbellekKlasoru => Directory.CreateDirectory(Path.Combine(_ayar.WebKlasoru, "veri-onbellek")).FullName;

    // ------------------------------------------------------------------ ayarlar

    private VeriAyarlari? _ayarlar;
    /// <summary>
    /// Guards both the lazy load in Ayarlar and the replacement in AyarlariKaydet, so a reader
    /// never sees half-updated settings.
    /// </summary>
    private readonly object _ayarKilidi = new();

    private string AyarDosyasi => Path.Combine(_ayar.WebKlasoru, "veri-ayarlari.json");

    public VeriAyarlari Ayarlar()
    {
        lock (_ayarKilidi)
        {
            // Loaded once; later calls return the same instance until AyarlariKaydet replaces it.
            if (_ayarlar != null) return _ayarlar;
            try
            {
                // A missing file, a JSON null or any read or parse error gives default settings,
                // and that default is cached too, so a broken file is not read again until
                // settings are saved.
                _ayarlar = File.Exists(AyarDosyasi)
                    ? JsonSerializer.Deserialize<VeriAyarlari>(File.ReadAllText(AyarDosyasi), Json) ?? new VeriAyarlari()
                    : new VeriAyarlari();
            }
            catch { _ayarlar = new VeriAyarlari(); }
            return _ayarlar;
        }
    }

    /// <summary>Ayarları kaydeder. Dolu değer dönerse gerekçedir (istemci olduğu gibi gösterir).</summary>
    public string? AyarlariKaydet(VeriAyarlari gelen)
    {
        // Each text has its control characters removed, is trimmed and is cut to a length limit
        // before validation; the contact note keeps at most 120 characters.
        var yeni = new VeriAyarlari { MetnoIletisim = Tek(gelen.MetnoIletisim, 120) };
        var adlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only the first 20 incoming sources are considered; a null list counts as empty.
        foreach (var k in (gelen.HaberKaynaklari ?? []).Take(20))
        {
            var ad = Tek(k?.Ad, 40);
            var adres = Tek(k?.Adres, 500);
            // Rows with both name and address blank are dropped silently instead of being
            // rejected.
            if (ad.Length == 0 && adres.Length == 0) continue;
            // Validation stops at the first bad row and returns its message; nothing is written
            // then, and the current settings stay in effect. Example: "Son Dakika" fails because
            // of the space.
            if (!Regex.IsMatch(ad, @"^[\p{L}\p{N}_-]{1,40}$"))
                return "Haber kaynağı adı yalnızca harf, rakam, - ve _ içerebilir: \"" + ad + "\"";
            // Names are compared case-insensitively, so "Yerel" and "yerel" count as duplicates,
            // matching the case-insensitive lookup in HaberAsync and the lowercased cache keys.
            if (!adlar.Add(ad)) return "Aynı adla iki haber kaynağı var: " + ad;
            if (!Uri.TryCreate(adres, UriKind.Absolute, out var u) || (u.Scheme != "https" && u.Scheme != "http"))
                return "Haber kaynağı adresi http(s) ile başlamalı: " + ad;
            // The normalized text of the parsed URI is stored, not the raw input.
            yeni.HaberKaynaklari.Add(new HaberKaynagi { Ad = ad, Adres = u.ToString() });
        }
        lock (_ayarKilidi)
        {
            // Writing a temporary file and moving it over the target keeps the old settings file
            // whole if the write fails partway.
            var tmp = AyarDosyasi + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(yeni, Json), new UTF8Encoding(false));
            File.Move(tmp, AyarDosyasi, true);
            // Replaced under the same lock Ayarlar uses, so the next read sees the saved values
            // without reloading the file.
            _ayarlar = yeni;
        }
        // Kaynak listesi değiştiği için bellekteki haber önbelleği geçersizdir.
        foreach (var k in _onbellek.Keys.Where(a => a.StartsWith("haber:", StringComparison.Ordinal)).ToList())
            _onbellek.TryRemove(k, out _);
        // Null means the settings were saved; any string return is a user-facing reason.
        return null;
    }

    /// <summary>
    /// Example with enFazla 2: "  a\tbc " loses the tab, is trimmed to "abc" and cut to "ab"; null
    /// becomes "".
    /// </summary>
    private static string Tek(string? s, int enFazla)
    {
        s = new string((s ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        return s.Length <= enFazla ? s : s[..enFazla];
    }

    /// <summary>Sunucu tarafı veri kaynaklarının durumu (panel "Veri Kaynakları" izlemesi).</summary>
    public IEnumerable<object> Durum()
        => _onbellek.OrderBy(k => k.Key).Select(k => new
        {
            kaynak = k.Key,
            guncellendi = k.Value.Alindi == default ? null : k.Value.Alindi.ToString("dd.MM.yyyy HH:mm:ss"),
            hata = k.Value.Hata,
        });

    /// <summary>
    /// Önbellekli getirme. tazelik içindeki veri doğrudan döner. Süresi geçmiş veri,
    /// ağ hatasında yayından kaybolmasın diye eski haliyle döner (kaynak eski işareti koyulur).
    /// Aynı kaynağa eşzamanlı tek istek gider (tüm masalar birlikte peşinden koşmaz).
    /// Başarısız denemeler 45 sn boyunca tekrarlanmaz.
    /// </summary>
    private async Task<JsonObject> GetirAsync(string anahtar, TimeSpan tazelik, Func<CancellationToken, Task<JsonObject>> uret, CancellationToken iptal)
    {
        // The first request for a key after a start seeds the entry from its disk copy, so data
        // saved before a restart is served while it is still within the freshness window.
        var kayit = _onbellek.GetOrAdd(anahtar, _ => DiskOku(anahtar));
        // Fast path without the lock; the caller gets a deep copy marked "eski": false.
        if (kayit.Veri != null && DateTime.Now - kayit.Alindi < tazelik) return Isaretle(kayit, false);

        var kilit = _kilitler.GetOrAdd(anahtar, _ => new SemaphoreSlim(1, 1));
        // Callers of the same key wait here while one refresh runs; they usually return at the
        // re-check below with the data the first caller stored.
        await kilit.WaitAsync(iptal);
        try
        {
            if (kayit.Veri != null && DateTime.Now - kayit.Alindi < tazelik) return Isaretle(kayit, false);
            // After a failure, attempts within 45 seconds skip the network and go straight to the
            // stale-data or error path. Example: failure at 12:00:00, request at 12:00:30 → no
            // call; request at 12:00:50 → retried.
            var beklemede = kayit.Hata != null && DateTime.Now - kayit.SonDeneme < TimeSpan.FromSeconds(45);
            if (!beklemede)
            {
                // Recorded before fetching, so the 45-second window counts from the start of the
                // failed attempt.
                kayit.SonDeneme = DateTime.Now;
                try
                {
                    using var zaman = CancellationTokenSource.CreateLinkedTokenSource(iptal);
                    // The producer gets 15 seconds in total, even when it makes several requests,
                    // as PiyasaAsync does.
                    zaman.CancelAfter(TimeSpan.FromSeconds(15));
                    var v = await uret(zaman.Token);
                    // Fetch time in HH:mm, stored inside the cached data and its disk copy so
                    // clients can show it.
                    v["guncellendi"] = DateTime.Now.ToString("HH:mm", Tr);
                    kayit.Veri = v;
                    kayit.Alindi = DateTime.Now;
                    kayit.Hata = null;
                    // Disk errors are swallowed inside DiskYaz, so a failing disk never turns a
                    // good fetch into a failure.
                    DiskYaz(anahtar, kayit);
                    return Isaretle(kayit, false);
                }
                catch (Exception e) when (e is not OperationCanceledException || !iptal.IsCancellationRequested)
                {
                    // VeriHatasi messages are meant for display and kept as they are; other
                    // exceptions are reduced to their type name, e.g. "Kaynağa ulaşılamadı
                    // (HttpRequestException)".
                    kayit.Hata = e is VeriHatasi ? e.Message : "Kaynağa ulaşılamadı (" + e.GetType().Name + ")";
                    AppLog.Warn("Veri kaynağı alınamadı: " + anahtar + ": " + e.Message);
                }
            }
            // Stale data wins over an error and is returned with "eski": true; only when nothing
            // was ever fetched does the caller get a VeriHatasi, carrying the last failure
            // message.
            if (kayit.Veri != null) return Isaretle(kayit, true);
            throw new VeriHatasi(kayit.Hata ?? "Veri henüz alınamadı.");
        }
        finally
        {
            // Released in finally, so a throwing producer or the final throw cannot leave the key
            // locked.
            kilit.Release();
        }
    }

    /// <summary>
    /// Callers get a deep copy, so adding "eski" or editing the result never changes the cached
    /// object; Veri must be non-null here.
    /// </summary>
    private static JsonObject Isaretle(Kayit k, bool eski)
    {
        var kopya = (JsonObject)k.Veri!.DeepClone();
        kopya["eski"] = eski;
        return kopya;
    }

    /// <summary>
    /// Mutable per-key state shared by all callers: Veri holds the last good data, Alindi its fetch
    /// time (or the disk file's write time), SonDeneme the start of the last attempt, and Hata the
    /// last failure message, which is cleared on success.
    /// </summary>
    private sealed class Kayit
    {
        public JsonObject? Veri;
        public DateTime Alindi;
        public DateTime SonDeneme;
        public string? Hata;
    }

    // -------------------------------------------------- sunucu yeniden başlayınca da taze veri

    private string DiskYolu(string anahtar)
    {
        // The file name is the first 16 lowercase hex characters of the key's SHA-256, so keys
        // containing characters not allowed in paths still map to a fixed, valid file name.
        var h = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(anahtar))).Substring(0, 16).ToLowerInvariant();
        return Path.Combine(OnbellekKlasoru, h + ".json");
    }

    private Kayit DiskOku(string anahtar)
    {
        try
        {
            var yol = DiskYolu(anahtar);
            // Only the "veri" part of the stored envelope is read back; Alindi comes from the
            // file's last write time, which is when DiskYaz wrote it. A missing, unreadable or
            // malformed file gives an empty Kayit, which is then fetched normally.
            if (File.Exists(yol) && JsonNode.Parse(File.ReadAllText(yol)) is JsonObject k && k["veri"] is JsonObject v)
                return new Kayit { Veri = (JsonObject)v.DeepClone(), Alindi = File.GetLastWriteTime(yol) };
        }
        catch { }
        return new Kayit();
    }

    private void DiskYaz(string anahtar, Kayit k)
    {
        // Failures are ignored, so the in-memory cache keeps working when the folder cannot be
        // written.
        try
        {
            var yol = DiskYolu(anahtar);
            // The key is stored next to the data, though DiskOku finds the file only by its hashed
            // name.
            var kutu = new JsonObject { ["anahtar"] = anahtar, ["veri"] = k.Veri!.DeepClone() };
            File.WriteAllText(yol + ".tmp", kutu.ToJsonString(), new UTF8Encoding(false));
            File.Move(yol + ".tmp", yol, true);
        }
        catch { }
    }

    /// <summary>
    /// Bütün ağ çağrılarının geçtiği yer: HTTP hatası ve aşırı büyük cevap reddi.
    /// User-Agent program adını ve sürümünü, ayarlanmışsa (Ayarlar'dan) iletişim notunu da taşır.
    /// </summary>
    private async Task<string> MetinAlAsync(string adres, CancellationToken iptal, int enFazlaBayt = 4 * 1024 * 1024)
    {
        using var istek = new HttpRequestMessage(HttpMethod.Get, adres);
        // Non-ASCII letters in the contact note are percent-encoded, because header values must be ASCII.
        var iletisim = Regex.Replace(Ayarlar().MetnoIletisim ?? "", @"[\uD800-\uDBFF][\uDC00-\uDFFF]|[^\x20-\x7E]", m => Uri.EscapeDataString(m.Value));
        // Added without validation so the text is sent as built: program name, "/", version and
        // the note in parentheses; the parentheses are left out when the note is blank.
        istek.Headers.TryAddWithoutValidation("User-Agent", "LanviTec/" + Surum + (string.IsNullOrWhiteSpace(iletisim) ? "" : " (" + iletisim + ")"));
        istek.Headers.TryAddWithoutValidation("Accept", "application/json, application/xml, text/xml, */*");
        // Only the headers are awaited, so the body can be limited while streaming instead of
        // being buffered whole first.
        using var cevap = await _http.SendAsync(istek, HttpCompletionOption.ResponseHeadersRead, iptal);
        if (!cevap.IsSuccessStatusCode) throw new VeriHatasi($"Kaynak {(int)cevap.StatusCode} döndürdü.");
        // A declared Content-Length above the limit is rejected before any reading; when no length
        // is sent, the comparison is false and the loop below enforces the limit.
        if (cevap.Content.Headers.ContentLength > enFazlaBayt) throw new VeriHatasi("Kaynağın cevabı çok büyük.");
        await using var s = await cevap.Content.ReadAsStreamAsync(iptal);
        using var ms = new MemoryStream();
        var tampon = new byte[81920];
        int n;
        while ((n = await s.ReadAsync(tampon, iptal)) > 0)
        {
            ms.Write(tampon, 0, n);
            // Checked after each chunk, so at most one 80 KB buffer beyond the limit is held
            // before the error.
            if (ms.Length > enFazlaBayt) throw new VeriHatasi("Kaynağın cevabı çok büyük.");
        }
        // Decoded as UTF-8 whatever charset the response headers declare.
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    // -------------------------------------------------------------------- piyasa

    private static readonly (string anahtar, string ad, string kod)[] PiyasaKalemleri =
    [
        ("dolar", "Dolar", "USD"), ("euro", "Euro", "EUR"), ("sterlin", "Sterlin", "GBP"),
        ("frank", "İsviçre Frangı", "CHF"), ("riyal", "Riyal", "SAR"),
        ("gram", "Gram Altın", "gram-altin"), ("ceyrek", "Çeyrek Altın", "ceyrek-altin"),
        ("yarim", "Yarım Altın", "yarim-altin"), ("tam", "Tam Altın", "tam-altin"),
        ("cumhuriyet", "Cumhuriyet Altını", "cumhuriyet-altini"), ("ons", "Ons Altın", "ons"),
        ("has", "Gram Has Altın", "gram-has-altin"), ("bilezik", "22 Ayar Bilezik", "22-ayar-bilezik"),
    ];

    /// <summary>
    /// Market summary, cached for 60 seconds. Sources are tried in turn and merged into one
    /// "kalemler" object keyed by item key; later steps overwrite or fill in earlier ones, and gaps
    /// are filled from the previous round.
    /// </summary>
    public Task<JsonObject> PiyasaAsync(CancellationToken iptal) => GetirAsync("piyasa", TimeSpan.FromSeconds(60), async t =>
    {
        var kalemler = new JsonObject();
        string? kurHatasi = null;

        // 1) Kur ve altın: Truncgil.
        try
        {
            // Step 1 reads buy, sell and change for each listed item from the JSON rates feed,
            // looking each up by the item's source code.
            var json = await MetinAlAsync("https://finans.truncgil.com/today.json", t);
            var ana = JsonNode.Parse(json)?.AsObject() ?? throw new VeriHatasi("Kur verisi boş.");
            foreach (var (anahtar, ad, kaynak) in PiyasaKalemleri)
            {
                if (ana[kaynak] is not JsonObject o) continue;
                var alis = Temizle(Deger(o["Alış"]));
                var satis = Temizle(Deger(o["Satış"]));
                // Items missing from the feed or with neither price are skipped, leaving them to
                // the later steps or the cache.
                if (alis.Length == 0 && satis.Length == 0) continue;
                var yon = Deger(o["Değişim"]).Trim();
                // Only the ounce price is in dollars, so its prices get a "$" prefix; Temizle
                // removed any "$" from the feed text first.
                kalemler[anahtar] = Kalem(ad, alis, satis, yon, anahtar == "ons" ? "$" : "");
            }
        }
        catch (Exception e) when (e is not OperationCanceledException) { kurHatasi = e.Message; }

        // 2) Dolar yoksa döviz kurlarını TCMB'den al (resmî).
        if (!kalemler.ContainsKey("dolar"))
        {
            // Step 2 runs only when step 1 gave no dollar rate and reads only three-letter
            // currency codes from the bank's XML; gold items are left to the other steps or the
            // cache.
            try
            {
                // With XmlResolver null, no external entities or DTDs are fetched while loading.
                var xml = new XmlDocument { XmlResolver = null };
                xml.LoadXml(await MetinAlAsync("https://www.tcmb.gov.tr/kurlar/today.xml", t));
                foreach (var (anahtar, ad, kod) in PiyasaKalemleri.Where(p => p.kod.Length == 3))
                {
                    // The code comes from the fixed table above, so the XPath text is fixed too.
                    var n = xml.SelectSingleNode("//Currency[@Kod='" + kod + "']");
                    if (n == null) continue;
                    // Example: ForexBuying "32.1234" parses invariantly and becomes "32,1234"; a
                    // missing node gives "". No change value is passed, so the direction is ■.
                    var alis = Bicimle(n["ForexBuying"]?.InnerText, 4);
                    var satis = Bicimle(n["ForexSelling"]?.InnerText, 4);
                    kalemler[anahtar] = Kalem(ad, alis, satis, "", "");
                }
            }
            catch (Exception e) when (e is not OperationCanceledException) { kurHatasi ??= e.Message; }
        }

        // 3) haberturk.com piyasa şeridi (borsa, dolar, euro, gram altın).
        try
        {
            // Step 3 overwrites steps 1 and 2 for dollar, euro and gram gold, and adds BIST 100.
            foreach (var (anahtar, kalem) in await HaberturkPiyasaAsync(t))
                kalemler[anahtar] = kalem;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            AppLog.Warn("Piyasa: haberturk.com okunamadı; diğer kaynaklar kullanılıyor: " + e.Message);
        }
        // Hâlâ eksik olan BIST endeksleri için Yahoo yedeği.
        foreach (var (anahtar, ad, sembol) in new[] {
            ("bist100", "BIST 100", "XU100.IS"),
            ("bist30", "BIST 30", "XU030.IS"),
        })
        {
            // The chart fallback runs only for indices still missing, e.g. BIST 30, for which the
            // strip has no entry.
            if (kalemler.ContainsKey(anahtar)) continue;
            try
            {
                var json = await MetinAlAsync("https://query1.finance.yahoo.com/v8/finance/chart/" + sembol + "?interval=1d&range=1d", t);
                var meta = JsonNode.Parse(json)?["chart"]?["result"]?[0]?["meta"];
                double fiyat = meta?["regularMarketPrice"]?.GetValue<double>() ?? double.NaN;
                double onceki = meta?["chartPreviousClose"]?.GetValue<double>() ?? meta?["previousClose"]?.GetValue<double>() ?? double.NaN;
                if (!double.IsFinite(fiyat)) continue;
                // Example: price 10100 and previous close 10000 give 1.0, shown as "%1,00"; a
                // missing or zero previous close leaves the change empty.
                var degisim = double.IsFinite(onceki) && onceki > 0 ? (fiyat - onceki) / onceki * 100 : double.NaN;
                var deger = fiyat.ToString("N2", Tr);
                var pct = double.IsFinite(degisim) ? "%" + degisim.ToString("0.00", Tr) : "";
                // An index has a single price, used as both buy and sell.
                kalemler[anahtar] = Kalem(ad, deger, deger, pct, "");
            }
            catch (Exception e) when (e is not OperationCanceledException) { /* alınamazsa kalem boş kalır */ }
        }

        if (kurHatasi != null) AppLog.Warn("Kur kaynağı (Truncgil) okunamadı; yedek kullanılıyor: " + kurHatasi);

        // Bu turda alınamayan kalemler önbellekteki son değerle tamamlanır.
        if (_onbellek.TryGetValue("piyasa", out var eski) && eski?.Veri?["kalemler"] is JsonObject oncekiKalemler)
            foreach (var (k, v) in oncekiKalemler)
                if (!kalemler.ContainsKey(k) && v != null) kalemler[k] = v.DeepClone();

        // Items from the previous cached round were merged in just above, so this is thrown only
        // when no source and no earlier round gave any item; the rates error message is preferred.
        if (kalemler.Count == 0) throw new VeriHatasi(kurHatasi ?? "Piyasa verisi alınamadı.");

        // Kısa bant metni.
        var parcalar = new List<string>();
        // Band order is fixed and keys absent from kalemler are skipped; names are uppercased with
        // Turkish rules, e.g. "DOLAR 34,56 ▲" or "STERLİN …".
        foreach (var anahtar in new[] { "dolar", "euro", "sterlin", "gram", "ceyrek", "ons", "bist100" })
            if (kalemler[anahtar] is JsonObject k)
                parcalar.Add($"{k["ad"]!.GetValue<string>().ToUpper(Tr)} {k["deger"]} {k["yon"]}".Trim());

        // kaynakHatasi is null when step 1 worked and otherwise holds the first error from steps
        // 1–2, so clients can show it next to data that may still be complete.
        return new JsonObject { ["kalemler"] = kalemler, ["bant"] = string.Join(" | ", parcalar), ["kaynakHatasi"] = kurHatasi };
    }, iptal);

    /// <summary>
    /// haberturk.com ana sayfasındaki piyasa şeridinden değerleri okur. Her blokta span'ler
    /// [ad, değer, değişim] sırasıyla gelir; blok başlığı bilinen adlarla eşlenir.
    /// </summary>
    private async Task<List<(string anahtar, JsonObject kalem)>> HaberturkPiyasaAsync(CancellationToken t)
    {
        // The page may be up to 6 MB, above the default 4 MB limit.
        var html = await MetinAlAsync("https://www.haberturk.com/", t, 6 * 1024 * 1024);
        var ciktilar = new List<(string, JsonObject)>();
        // Maps block titles, uppercased with Turkish rules, to item keys and display names.
        var borsa = new Dictionary<string, (string kimlik, string ad)>(StringComparer.Ordinal)
        {
            ["BIST 100"] = ("bist100", "BIST 100"),
            ["DOLAR"] = ("dolar", "Dolar"),
            ["EURO"] = ("euro", "Euro"),
            ["GRAM ALTIN"] = ("gram", "Gram Altın"),
        };
        // Each block is the inner HTML of a div with exactly this class attribute; a change in the
        // page markup leaves no matches and triggers the exception below.
        foreach (Match blok in Regex.Matches(html, "<div class=\"flex items-center space-x-2\">(.*?)</div>", RegexOptions.Singleline))
        {
            // Inner tags are stripped from each span, entities are decoded and empty spans are
            // dropped, so the list holds visible texts only, e.g. ["Dolar", "34,56", "%0,12"].
            var parcalar = Regex.Matches(blok.Groups[1].Value, "<span[^>]*>(.*?)</span>", RegexOptions.Singleline)
                                .Select(m => WebUtility.HtmlDecode(Regex.Replace(m.Groups[1].Value, "<[^>]+>", "")).Trim())
                                .Where(x => x.Length > 0).ToList();
            // Turkish uppercasing makes "Gram Altın" match "GRAM ALTIN"; blocks with other titles
            // are ignored.
            if (parcalar.Count >= 2 && borsa.TryGetValue(parcalar[0].ToUpper(Tr), out var kimlik))
            {
                var deger = parcalar[1];
                // The value must parse as a Turkish-format number such as "1.234,56"; a block
                // whose second text does not parse is skipped.
                if (decimal.TryParse(deger, NumberStyles.Number, Tr, out _))
                {
                    var degisim = parcalar.Count > 2 ? parcalar[2] : "";
                    ciktilar.Add((kimlik.kimlik, Kalem(kimlik.ad, deger, deger, degisim, "")));
                }
            }
        }
        // Throwing when nothing matched lets PiyasaAsync log the failure and keep the other
        // sources' values.
        if (ciktilar.Count == 0) throw new VeriHatasi("haberturk.com piyasa şeridi bulunamadı (sayfa yapısı değişmiş olabilir).");
        return ciktilar;
    }

    /// <summary>Piyasa kalemi (istemcinin ticker'da kullandığı biçim). "yon": ▼ / ▲ / ■.</summary>
    private static JsonObject Kalem(string ad, string alis, string satis, string degisim, string onEk)
    {
        // Spaces are removed, so "% 1,25" becomes "%1,25".
        degisim = degisim.Replace(" ", "");
        // Any minus gives ▼; otherwise ▲ if something is left after trimming %, 0, comma and dot
        // from the ends, else ■. Examples: "-0,5" → ▼, "%1,25" → ▲ (the trailing 5 stops
        // trimming), "%0,00" → ■, "" → ■.
        var yon = degisim.Contains('-') ? "▼" : degisim.Length > 0 && degisim.Trim('%', '0', ',', '.').Length > 0 ? "▲" : "■";
        var durum = yon == "▼" ? "dusus" : yon == "▲" ? "yukselis" : "sabit";
        return new JsonObject
        {
            ["ad"] = ad,
            ["alis"] = onEk + alis,
            ["satis"] = onEk + satis,
            ["deger"] = onEk + (satis.Length > 0 ? satis : alis),
            ["degisim"] = degisim,
            ["yon"] = yon,
            ["durum"] = durum,
        };
    }

    private static string Temizle(string s) => (s ?? "").Replace("$", "").Trim();

    private static string Deger(JsonNode? n)
    {
        if (n is not JsonValue v) return "";
        // String values are returned as they are; numbers and booleans come back as their JSON
        // text, e.g. 34.5 → "34.5"; objects, arrays and missing nodes give "".
        return v.TryGetValue<string>(out var s) ? s ?? "" : v.ToJsonString();
    }

    private static string Bicimle(string? s, int basamak)
    {
        double v;
        // Parsed with "." as decimal point and printed with Turkish grouping, e.g. "1234.5" with 4
        // digits → "1.234,5000"; text that is not a number gives "".
        return double.TryParse(s, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out v)
            ? v.ToString("N" + basamak.ToString(), Tr) : "";
    }

    // ---------------------------------------------------------------- hava durumu

    /// <summary>Eski bant grafiklerindeki ikon kodu: iki haneli kod ve gündüz için "d", gece için "n".</summary>
    public static string EskiBantIkonu(string sembol)
    {
        var s = sembol ?? "";
        var gece = s.EndsWith("_night", StringComparison.Ordinal);
        var ana = s.Split('_')[0];
        // Thunder is tested before snow and rain, and rain showers before rain, so
        // "lightrainandthunder" gives 11 and "rainshowers_night" gives "10n"; any unknown code,
        // including null, falls back to 03.
        var ikon = ana.Contains("thunder") ? "11" : ana.Contains("snow") || ana.Contains("sleet") ? "13"
            : ana.Contains("rainshowers") ? "10" : ana.Contains("rain") ? "09" : ana == "fog" ? "50"
            : ana == "cloudy" ? "04" : ana == "partlycloudy" ? "03" : ana == "fair" ? "02" : ana == "clearsky" ? "01" : "03";
        return ikon + (gece ? "n" : "d");
    }

    /// <summary>met.no hava durumu sembol kodu (ör. partlycloudy_day) → (Türkçe durum, ikon). En özel eşleşme seçilir.</summary>
    private static (string durum, string ikon) HavaKodu(string? sembol)
    {
        var s = sembol ?? "";
        var gece = s.EndsWith("_night", StringComparison.Ordinal);
        var ana = s.Split('_')[0];
        // Longer roots are tried first, and the sort is stable, so table order matters only
        // between roots of equal length. Example: "lightsnowshowers_day" matches no longer root,
        // matches "lightsnow" as a prefix, and gives ("Hafif kar yağışlı", "cloud-snow").
        foreach (var k in HavaKodlari.OrderByDescending(k => k.kok.Length))
            if (ana == k.kok || ana.StartsWith(k.kok, StringComparison.Ordinal))
                return (k.durum, gece ? k.gece : k.gunduz);
        // Null, empty or unknown codes give a dash and a plain cloud icon.
        return ("—", "cloud");
    }

    /// <summary>
    /// Roots are matched as whole codes or as prefixes of the part before the first "_".
    /// </summary>
    private static readonly (string kok, string durum, string gunduz, string gece)[] HavaKodlari =
    [
        ("clearsky", "Açık", "sun", "moon"), ("fair", "Az bulutlu", "cloud-sun", "cloud-moon"),
        ("partlycloudy", "Parçalı bulutlu", "cloud-sun", "cloud-moon"), ("cloudy", "Bulutlu", "cloud", "cloud"), ("fog", "Sisli", "cloud-fog", "cloud-fog"),
        ("heavyrainandthunder", "Kuvvetli sağanak, gök gürültülü", "cloud-lightning", "cloud-lightning"),
        ("rainandthunder", "Gök gürültülü sağanak", "cloud-lightning", "cloud-lightning"),
        ("lightrainandthunder", "Gök gürültülü hafif yağmur", "cloud-lightning", "cloud-lightning"),
        ("heavyrainshowers", "Kuvvetli sağanak", "cloud-rain-wind", "cloud-rain-wind"),
        ("rainshowers", "Sağanak yağışlı", "cloud-rain", "cloud-rain"),
        ("lightrainshowers", "Hafif sağanak", "cloud-drizzle", "cloud-drizzle"),
        ("heavyrain", "Kuvvetli yağmurlu", "cloud-rain-wind", "cloud-rain-wind"),
        ("lightrain", "Hafif yağmurlu", "cloud-drizzle", "cloud-drizzle"), ("rain", "Yağmurlu", "cloud-rain", "cloud-rain"),
        ("heavysleet", "Yoğun karla karışık yağmur", "cloud-hail", "cloud-hail"),
        ("lightsleet", "Hafif karla karışık yağmur", "cloud-hail", "cloud-hail"), ("sleet", "Karla karışık yağmur", "cloud-hail", "cloud-hail"),
        ("heavysnow", "Yoğun kar yağışlı", "snowflake", "snowflake"),
        ("lightsnow", "Hafif kar yağışlı", "cloud-snow", "cloud-snow"), ("snow", "Kar yağışlı", "cloud-snow", "cloud-snow"),
        ("thunder", "Gök gürültülü", "cloud-lightning", "cloud-lightning"),
    ];

    /// <summary>
    /// Hava durumu (met.no; anahtar gerektirmez). Yer adı 81 ilden birine eşlenir ve il merkezinin
    /// koordinatı sorgulanır. Saatler Türkiye saatine çevrilir.
    /// </summary>
    public Task<JsonObject> HavaAsync(string yer, CancellationToken iptal)
    {
        // A name that Iller.Bul cannot map to a province fails before any cache lookup.
        var il = Iller.Bul(yer) ?? throw new VeriHatasi("İl bulunamadı: " + yer + ". 81 ilden birinin adını yazın.");
        return HavaKonumAsync(il, iptal);
    }

    /// <summary>
    /// İl merkezi koordinatıyla met.no tahmini: anlık durum ve dört günlük özet (30 dk önbellekli).
    /// </summary>
    public Task<JsonObject> HavaKonumAsync(Iller.Il il, CancellationToken iptal)
    {
        // One cache entry per province, refreshed at most every 30 minutes.
        return GetirAsync("hava:" + Iller.Sade(il.Ad), TimeSpan.FromMinutes(30), async t =>
        {
            // Invariant culture keeps "." as decimal point in the query; coordinates are rounded
            // to two decimals, e.g. 39.9208 → 39.92.
            var adres = string.Create(CultureInfo.InvariantCulture, $"https://api.met.no/weatherapi/locationforecast/2.0/compact?lat={il.Enlem:0.00}&lon={il.Boylam:0.00}");
            var json = await MetinAlAsync(adres, t);
            var kok = JsonNode.Parse(json) ?? throw new VeriHatasi("Hava durumu verisi boş.");
            var zaman = kok["properties"]?["timeseries"]?.AsArray() ?? throw new VeriHatasi("Hava durumu verisi okunamadı.");
            if (zaman.Count == 0) throw new VeriHatasi("Hava durumu verisi boş.");
            // Read once per fetch; the property may fall back to a fixed offset zone.
            var tz = TurkiyeSaati;

            // 1) Şimdi: ilk saatlik kayıt.
            var ilk = zaman[0];
            // The first time-series entry stands for current conditions.
            var anlik = ilk!["data"]?["instant"]?["details"];
            double sicaklik = anlik?["air_temperature"]?.GetValue<double>() ?? double.NaN;
            // Example: 5 m/s × 3.6 = 18 km/h; a missing speed is shown as "0 km/sa", not a dash.
            double ruzgar = (anlik?["wind_speed"]?.GetValue<double>() ?? 0) * 3.6; // m/sn → km/sa
            double nem = anlik?["relative_humidity"]?.GetValue<double>() ?? double.NaN;
            // The one-hour summary is preferred for current conditions; with neither present, the
            // state is a dash and the band icon "03d".
            var sembol = ilk["data"]?["next_1_hours"]?["summary"]?["symbol_code"]?.GetValue<string>()
                         ?? ilk["data"]?["next_6_hours"]?["summary"]?["symbol_code"]?.GetValue<string>();
            var (durum, ikon) = HavaKodu(sembol);

            var sonuc = new JsonObject
            {
                ["yer"] = il.Ad,
                ["sicaklik"] = double.IsFinite(sicaklik) ? Math.Round(sicaklik).ToString(Tr) + "°" : "—",
                ["derece"] = double.IsFinite(sicaklik) ? (JsonNode)Math.Round(sicaklik) : null,
                ["durum"] = durum,
                ["ikon"] = ikon,
                ["bantIkonu"] = EskiBantIkonu(sembol),
                ["ruzgar"] = Math.Round(ruzgar).ToString(Tr) + " km/sa",
                ["nem"] = double.IsFinite(nem) ? "%" + Math.Round(nem).ToString(Tr) : "—",
            };

            // 2) Günlük özet: ilk dört günün en yüksek/en düşük sıcaklığı.
            int gun = 0;
            // Each entry's UTC time is converted to Turkey time before grouping, so days run from
            // local midnight; e.g. 21:00Z belongs to the next local date (00:00 at UTC+3). Only
            // the first four local dates are kept.
            foreach (var g in zaman
                .Select(n => (n, zaman: TimeZoneInfo.ConvertTimeFromUtc(DateTime.Parse(n["time"]!.GetValue<string>(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal), tz)))
                .GroupBy(x => x.zaman.Date).OrderBy(grup => grup.Key).Take(4).ToList())
            {
                // Entries without a temperature are ignored for the daily minimum and maximum.
                var degerler = g.Select(x => x.n["data"]?["instant"]?["details"]?["air_temperature"]?.GetValue<double>() ?? double.NaN)
                                .Where(double.IsFinite).ToList();
                // A day with no temperatures is skipped without advancing gun, so keys stay gun0,
                // gun1, … without gaps, and fewer than four days may appear.
                if (degerler.Count == 0) continue;
                // Ties, e.g. 12:00 and 14:00, go to the earlier entry, because the sort is stable
                // and entries keep feed order.
                var ogle = g.OrderBy(x => Math.Abs(x.zaman.Hour - 13)).First().n; // ikon için öğleye en yakın kayıt
                // For a daily summary, the six-hour symbol is preferred over the one-hour one.
                var sembolG = ogle["data"]?["next_6_hours"]?["summary"]?["symbol_code"]?.GetValue<string>()
                              ?? ogle["data"]?["next_1_hours"]?["summary"]?["symbol_code"]?.GetValue<string>();
                // Forced to the day variant, so daily icons show day symbols even when the chosen
                // entry falls at night.
                var (durumG, ikonG) = HavaKodu(sembolG?.Replace("_night", "_day"));
                sonuc["gun" + gun] = new JsonObject
                {
                    ["ad"] = gun == 0 ? "Bugün" : gun == 1 ? "Yarın" : g.Key.ToString("dddd", Tr),
                    ["kisaAd"] = g.Key.ToString("ddd", Tr),
                    ["enYuksek"] = Math.Round(degerler.Max()).ToString(Tr) + "°",
                    ["enDusuk"] = Math.Round(degerler.Min()).ToString(Tr) + "°",
                    ["durum"] = durumG,
                    ["ikon"] = ikonG,
                };
                gun++;
            }
            sonuc["kaynak"] = "met.no";
            return sonuc;
        }, iptal);
    }

    private static TimeZoneInfo TurkiyeSaati
    {
        // Looks up the system zone by id on each access; if the lookup throws, a fixed UTC+3 zone
        // is used.
        get { try { return TimeZoneInfo.FindSystemTimeZoneById("Turkey Standard Time"); } catch { return TimeZoneInfo.CreateCustomTimeZone("TR", TimeSpan.FromHours(3), "TR", "TR"); } }
    }

    // --------------------------------------------------------- son dakika (haber)

    /// <summary>
    /// Ayarlarda tanımlı haber kaynağının (RSS/Atom) başlıkları ve bant metni; 5 dk önbellekli.
    /// </summary>
    public Task<JsonObject> HaberAsync(string ad, CancellationToken iptal)
    {
        // Only sources saved in the settings are searched, by name and case-insensitively; an
        // unknown name fails with a hint for the user.
        var kaynak = Ayarlar().HaberKaynaklari.FirstOrDefault(k => string.Equals(k.Ad, ad, StringComparison.OrdinalIgnoreCase))
                     ?? throw new VeriHatasi("Haber kaynağı tanımlı değil: " + ad + ". Yönetim > Veri Kaynakları'ndan ekleyin.");
        // The lowercased name puts the key under the "haber:" prefix that AyarlariKaydet clears,
        // and keeps one entry per name whatever case the caller uses.
        return GetirAsync("haber:" + kaynak.Ad.ToLowerInvariant(), TimeSpan.FromMinutes(5), async t =>
        {
            // Feeds are limited to 3 MB.
            var xml = await MetinAlAsync(kaynak.Adres, t, 3 * 1024 * 1024);
            var basliklar = new List<string>();
            // DTDs are ignored and nothing external is resolved; the character cap bounds memory
            // for the parsed text.
            var ayar = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, MaxCharactersInDocument = 10_000_000 };
            using var r = XmlReader.Create(new StringReader(xml), ayar);
            bool oge = false;
            // Reading stops once 30 headlines are collected.
            while (r.Read() && basliklar.Count < 30)
            {
                if (r.NodeType == XmlNodeType.Element)
                {
                    // Entering an item or entry sets the flag; titles outside items, such as the
                    // channel title, are skipped because the flag is still false.
                    if (r.LocalName == "item" || r.LocalName == "entry") { oge = true; continue; }
                }
                if (oge && r.NodeType == XmlNodeType.Element && r.LocalName == "title")
                {
                    // Newlines become spaces and "|" becomes "/", because "|" separates headlines
                    // in the band text.
                    var b = WebUtility.HtmlDecode(r.ReadElementContentAsString()).Replace('\n', ' ').Replace('|', '/').Trim();
                    // Headlines are cut to 300 characters; empty ones are not added but still
                    // reset the flag.
                    if (b.Length > 0) basliklar.Add(b.Length > 300 ? b.Substring(0, 300) : b);
                    // Reset so only the first title of each item is taken.
                    oge = false;
                }
            }
            if (basliklar.Count == 0) throw new VeriHatasi("Haber kaynağında başlık bulunamadı.");
            return new JsonObject { ["kaynak"] = kaynak.Ad, ["basliklar"] = new JsonArray(basliklar.Select(b => JsonValue.Create(b)).ToArray<JsonNode?>()), ["bant"] = string.Join(" | ", basliklar) };
        }, iptal);
    }

    // ------------------------------------------------------------ RSS haber kaynakları

    /// <summary>Hazır TRT Haber RSS kaynakları (kimlik, ad, adres).</summary>
    public static readonly IReadOnlyList<(string kimlik, string ad, string adres)> HazirHaberKaynaklari =
    [
        ("trt:manset", "TRT Haber — Manşet", "https://www.trthaber.com/manset_articles.rss"),
        ("trt:sondakika", "TRT Haber — Son Dakika", "https://www.trthaber.com/sondakika_articles.rss"),
        ("trt:gundem", "TRT Haber — Gündem", "https://www.trthaber.com/gundem_articles.rss"),
        ("trt:turkiye", "TRT Haber — Türkiye", "https://www.trthaber.com/turkiye_articles.rss"),
        ("trt:ekonomi", "TRT Haber — Ekonomi", "https://www.trthaber.com/ekonomi_articles.rss"),
        ("trt:dunya", "TRT Haber — Dünya", "https://www.trthaber.com/dunya_articles.rss"),
    ];

    /// <summary>Hazır kaynaklar ile ayarlardaki özel kaynakların ("ozel:" önekli) birleşik listesi.</summary>
    public IEnumerable<(string kimlik, string ad, string adres)> HaberKaynaklariListesi()
        => HazirHaberKaynaklari.Concat(Ayarlar().HaberKaynaklari.Select(k => ("ozel:" + k.Ad.ToLowerInvariant(), k.Ad, k.Adres)));

    /// <summary>Kimliğiyle seçilen kaynağın RSS/Atom öğeleri (başlık ve zaman); 5 dk önbellekli.</summary>
    public Task<JsonObject> RssAsync(string kimlik, CancellationToken iptal)
    {
        // Built-in sources come first and ids are compared exactly, so a custom source must be
        // asked for by its lowercased "ozel:" id.
        var kaynak = HaberKaynaklariListesi().FirstOrDefault(k => k.kimlik == kimlik);
        // With no match, FirstOrDefault returns the default tuple, whose null address marks "not
        // found".
        if (kaynak.adres == null) throw new VeriHatasi("Haber kaynağı bulunamadı: " + kimlik);
        // One cache entry per source id, refreshed at most every 5 minutes.
        return GetirAsync("rss:" + kimlik, TimeSpan.FromMinutes(5), async t =>
        {
            var xml = await MetinAlAsync(kaynak.adres, t, 4 * 1024 * 1024);
            var ogeler = new JsonArray();
            var ayar = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, MaxCharactersInDocument = 20_000_000 };
            using var r = XmlReader.Create(new StringReader(xml), ayar);
            // The whole feed is loaded into an XDocument under the same DTD and resolver limits as
            // HaberAsync, with a 20 million character cap.
            var belge = XDocument.Load(r);
            // The first 80 item or entry elements at any depth are examined, so both RSS and Atom
            // work; items with blank titles are skipped but still count toward the 80.
            foreach (var e in belge.Descendants().Where(x => x.Name.LocalName is "item" or "entry").Take(80))
            {
                var b = AltMetin(e, "title");
                if (string.IsNullOrWhiteSpace(b)) continue;
                var dus = WebUtility.HtmlDecode(b).Replace('\n', ' ').Replace('\r', ' ').Replace('|', '/').Trim();
                // The first child carrying any of these names wins, in document order rather than
                // the order listed here.
                var zTarih = AltMetin(e, "pubDate", "published", "updated", "date");
                // A date without an offset is taken as UTC; a date that does not parse leaves
                // "zaman" null rather than dropping the item.
                var zOkundu = DateTimeOffset.TryParse(zTarih, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var z);
                ogeler.Add(new JsonObject { ["baslik"] = dus.Length > 300 ? dus.Substring(0, 300) : dus, ["zaman"] = zOkundu ? z.ToString("o") : null });
            }
            // A feed with no usable titles fails, and GetirAsync then serves stale data if there
            // is any.
            if (ogeler.Count == 0) throw new VeriHatasi("Haber kaynağında başlık bulunamadı.");
            return new JsonObject { ["kaynak"] = kaynak.ad, ["ogeler"] = ogeler };
        }, iptal);
    }

    /// <summary>
    /// Adı verilen adlardan biriyle eşleşen ilk alt öğenin metni. Eşleşme yoksa <c>null</c> döner.
    /// </summary>
    internal static string? AltMetin(XElement e, params string[] adlar)
        => e.Elements().FirstOrDefault(x => adlar.Contains(x.Name.LocalName))?.Value;

    // ------------------------------------------------------------- yol durumu

    public Task<JsonObject> KapaliYollarAsync(CancellationToken iptal) => GetirAsync("kgm:kapali", TimeSpan.FromMinutes(15), async t =>
    {
        // Road closures, cached for 15 minutes.
        var json = await MetinAlAsync("https://yol.kgm.gov.tr/kapaliyollar/api/workings/search", t);
        var kok = JsonNode.Parse(json) ?? throw new VeriHatasi("Yol durumu verisi boş.");
        // The response must have "success": true and a "data" array; anything else fails this
        // round, and GetirAsync falls back to stale data.
        if (kok["success"]?.GetValue<bool>() != true || kok["data"] is not JsonArray dizi)
            throw new VeriHatasi("Yol durumu verisi okunamadı.");

        var ogeler = new JsonArray();
        foreach (var d in dizi)
        {
            var ad = ((string?)d?["shortDescription"]) ?? "";
            ad = ad.Trim();
            var neden = ((string?)d?["reason"]) ?? "";
            // Entries without a short description are skipped; missing text fields become "" and
            // are trimmed where shown.
            if (ad.Length == 0) continue;
            ogeler.Add(new JsonObject
            {
                ["ad"] = ad, ["neden"] = neden.Trim(),
                ["yol"] = ((string?)d?["roadNo"]) ?? "", ["aciklama"] = (((string?)d?["explanation"]) ?? "").Trim(),
                ["baslangic"] = ((string?)d?["workTime"]) ?? "",
            });
        }
        // The source name is fixed text, since the response does not carry one.
        return new JsonObject { ["kaynak"] = "Karayolları Genel Müdürlüğü", ["ogeler"] = ogeler };
    }, iptal);
}
