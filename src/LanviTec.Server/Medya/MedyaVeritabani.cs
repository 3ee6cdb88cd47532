/*
 * Gives the server access to the playout's MySQL media database, whose port is asked from the
 * running playout channel with an "ortam" request, reused for 30 seconds and published to
 * RuntimeEnvironment.ActiveDbPort, which BaglantiMetni reads. Every database path goes through
 * CalistirAsync, which on a connection-type MySqlException re-asks the port once and retries, then
 * turns a second such failure into MedyaVeritabaniYokHatasi. Media rows are cached for 60 seconds
 * behind a semaphore, with folder, sort and search text computed once per load, and category
 * writes clear that cache after they succeed. Media root folders and category-usage checks read
 * settings.json in the configured data folder.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Dapper;
using LanviTec.App.Core.Logging;
using LanviTec.App.Core.Media;
using LanviTec.App.Core.Remote;
using LanviTec.App.Core.Runtime;
using LanviTec.App.Models;
using LanviTec.App.Services;
using LanviTec.Server.Altyapi;
using MySqlConnector;

namespace LanviTec.Server.Medya;

/// <summary>Playout kapalıysa MySQL sunucusu yok demektir — "bağlantı zaman aşımı" yerine anlaşılır bir hata.</summary>
public sealed class MedyaVeritabaniYokHatasi : Exception
{
    /// <summary>
    /// CalistirAsync passes the second failed connection exception here as the inner exception.
    /// </summary>
    public MedyaVeritabaniYokHatasi(Exception? ic = null)
        : base("Playout kapalı; medya veritabanına ulaşılamıyor.", ic) { }
}

/// <summary>Medya satırı + aramada kullanılan düzleştirilmiş metin (yanda tutulur).</summary>
public sealed class MedyaKaydi
{
    public required MediaFile Medya { get; init; }
    /// <summary>
    /// Search-folded join of display title, file name, full path and category name, so one lookup
    /// covers all four.
    /// </summary>
    public required string AramaMetni { get; init; }
    /// <summary>
    /// Name of the file's immediate parent folder only, or empty when the path can't be split.
    /// </summary>
    public required string Klasor { get; init; }
    /// <summary>
    /// Display title lowercased with Turkish culture, so "I" becomes dotless "ı" as Turkish sorting
    /// expects.
    /// </summary>
    public required string SiralamaAdi { get; init; }
}

/// <summary>
/// Medya veritabanı — çalışan playout üzerinden.
/// </summary>
public sealed class MedyaVeritabani
{
    private readonly PlayoutKanali _kanal;
    private readonly SunucuAyarlari _ayar;
    private readonly DatabaseService _db = new();
    /// <summary>
    /// Serializes MedyalarAsync, so callers arriving while the cache is stale trigger a single
    /// reload; no other method takes it.
    /// </summary>
    private readonly SemaphoreSlim _kilit = new(1, 1);

    /// <summary>
    /// Last resolved port and when it was resolved; PortuBelirleAsync reuses it for 30 seconds
    /// unless forced.
    /// </summary>
    private int? _port;
    private DateTime _portZamani;
    /// <summary>
    /// Last successful "ortam" reply; a later failed request leaves it unchanged because the catch
    /// doesn't reset it.
    /// </summary>
    private JsonNode? _ortam;

    public MedyaVeritabani(PlayoutKanali kanal, SunucuAyarlari ayar)
    {
        _kanal = kanal;
        _ayar = ayar;
    }

    /// <summary>Çalıştırılan playout'tan okunan ortam — medya kökleri, dbPort.</summary>
    public JsonNode? Ortam => _ortam;

    /// <summary>MySQL portu çalıştırılan playout'tan sorulur.</summary>
    private async Task PortuBelirleAsync(bool zorla)
    {
        // A forced call from the retry path bypasses this freshness check and asks the playout
        // again.
        if (!zorla && _port is not null && DateTime.UtcNow - _portZamani < TimeSpan.FromSeconds(30)) return;

        var port = RuntimeEnvironment.PreferredDbPort;
        try
        {
            var cevap = await _kanal.GonderAsync("ortam", zamanAsimi: TimeSpan.FromSeconds(3));
            if (cevap.Ok && cevap.Veri is JsonObject o)
            {
                _ortam = o;
                // Only an integer in 1..65535 replaces the default: dbPort 3307 is taken, while 0,
                // 70000 or a string keep PreferredDbPort.
                if (o["dbPort"] is JsonValue v && v.TryGetValue<int>(out var p) && p is > 0 and < 65536)
                    port = p;
            }
        }
        catch { /* ortam okunamadı — varsayılan port geçerli */ }
        // Written even when the request failed, so the fallback port is also reused for 30
        // seconds.
        _port = port;
        _portZamani = DateTime.UtcNow;
        // BaglantiMetni reads the port from here, not from _port.
        RuntimeEnvironment.ActiveDbPort = port;
    }

    /// <summary>
    /// Rebuilt on each read from the active port, so connections opened after a port refresh use
    /// the new value.
    /// </summary>
    public string BaglantiMetni =>
        $"Server=127.0.0.1;Port={RuntimeEnvironment.ActiveDbPort};Database=selvabex_playout;Uid=root;Pwd=;CharSet=utf8mb4;" +
        "Allow User Variables=True;Connection Timeout=5;Default Command Timeout=30;";

    /// <summary>
    /// Bağlantı hatasında port playout'tan yeniden sorulur ve iş bir kez daha denenir.
    /// </summary>
    public async Task<T> CalistirAsync<T>(Func<Task<T>> is_)
    {
        await PortuBelirleAsync(false);

        // For connection errors the loop runs at most twice: attempt 0 refreshes the port and
        // repeats the job, attempt 1 logs and throws. Other exceptions, and MySqlExceptions that
        // aren't connection errors, propagate unchanged on any attempt.
        for (var deneme = 0; ; deneme++)
        {
            try { return await is_(); }
            catch (MySqlException e) when (deneme == 0 && BaglantiHatasi(e))
            {
                await PortuBelirleAsync(true);   // belki playout bu arada yeniden başladı
            }
            catch (MySqlException e) when (deneme > 0 && BaglantiHatasi(e))
            {
                AppLog.Warn($"Medya veritabanına ulaşılamadı (port {RuntimeEnvironment.ActiveDbPort}): {e.Message}");
                throw new MedyaVeritabaniYokHatasi(e);
            }
        }
    }

    /// <summary>
    /// Adapts a job with no result by returning a dummy true, so it shares the same retry rules.
    /// </summary>
    public Task CalistirAsync(Func<Task> is_) => CalistirAsync(async () => { await is_(); return true; });

    /// <summary>
    /// Host-unreachable and unknown-database codes, plus the listed server error numbers, count as
    /// connection failures that justify a port refresh.
    /// </summary>
    private static bool BaglantiHatasi(MySqlException ex) =>
        ex.ErrorCode is MySqlErrorCode.UnableToConnectToHost or MySqlErrorCode.UnknownDatabase ||
        ex.Number is 0 or 1042 or 2002 or 2003 or 2013;

    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    private static readonly TimeSpan OnbellekSuresi = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Cached list and its load time; callers receive this same list instance, not a copy.
    /// </summary>
    private List<MedyaKaydi>? _medya;
    private DateTime _medyaZamani;

    /// <summary>Önbelleği boşaltır — sonraki okuma yeniden çeker.</summary>
    public void OnbellegiTemizle() => _medya = null;

    public async Task<List<MedyaKaydi>> MedyalarAsync()
    {
        await _kilit.WaitAsync();
        try
        {
            // A hit within 60 seconds returns without touching the database; OnbellegiTemizle
            // forces the next call past this check.
            if (_medya is not null && DateTime.UtcNow - _medyaZamani < OnbellekSuresi) return _medya;

            // Loading through CalistirAsync means an unreachable database surfaces as
            // MedyaVeritabaniYokHatasi.
            var liste = await CalistirAsync(() => _db.GetMediaFilesAsync());

            _medya = liste.Select(m =>
            {
                var klasor = "";
                // For a path like "D:\Media\News\a.mp4" the folder is "News"; a path the Path
                // methods reject leaves it empty.
                try { klasor = Path.GetFileName(Path.GetDirectoryName(m.FilePath) ?? "") ?? ""; }
                catch { }
                var ad = m.DisplayTitle;
                return new MedyaKaydi
                {
                    Medya = m,
                    Klasor = klasor,
                    SiralamaAdi = ad.ToLower(Tr),
                    AramaMetni = SearchFold.FoldLoose(string.Join(' ', ad, m.FileName, m.FilePath, m.CategoryName ?? "")),
                };
            }).ToList();
            // The timestamp is set only after the whole list is built, so a failed load leaves the
            // previous state untouched.
            _medyaZamani = DateTime.UtcNow;
            return _medya;
        }
        finally { _kilit.Release(); }
    }

    public async Task<MedyaKaydi?> BulAsync(int id)
    {
        // Linear search over the cached list; returns null when no row has this id.
        return (await MedyalarAsync()).FirstOrDefault(x => x.Medya.Id == id);
    }

    /// <summary>
    /// Null becomes empty, and Turkish casing applies, so "İ" and "I" map to "i" and "ı".
    /// </summary>
    public static string Kucuk(string? s) => (s ?? "").ToLower(Tr);

    public async Task<List<KategoriSatiri>> KategorilerAsync()
    {
        return await CalistirAsync(async () =>
        {
            var kategoriler = await _db.GetCategoriesAsync();

            // Sayaç — kategori adları kırpılıp büyük/küçük harf duyarsız eşlenir.
            await using var conn = new MySqlConnection(BaglantiMetni);
            // Counts per raw category name, with NULL folded into the empty name.
            var sayıRows = await conn.QueryAsync<(string Ad, int Sayi)>(
                "SELECT COALESCE(category_name,'') AS Ad, COUNT(*) AS Sayi FROM media_files GROUP BY COALESCE(category_name,'')");
            // Names that differ only by surrounding spaces or case are summed: "News" with 3 rows
            // and " news" with 2 give "news" → 5.
            var sayilar = sayıRows
                .GroupBy(x => x.Ad.Trim().ToLowerInvariant())
                .ToDictionary(g => g.Key, g => g.Sum(x => x.Sayi));

            // Matches each normalized key against the trimmed category name ignoring case and adds
            // the counts; a category with no media gets 0.
            int Say(string ad)
            {
                var toplam = 0;
                foreach (var kv in sayilar)
                    if (string.Compare(kv.Key, ad.Trim(), CultureInfo.InvariantCulture, CompareOptions.IgnoreCase) == 0)
                        toplam += kv.Value;
                return toplam;
            }

            // LogoType falls back to "normal" when the stored value is null.
            return kategoriler
                .Select(k => new KategoriSatiri(k.Id, k.Name, k.Color, k.LogoType ?? "normal", k.LiveLogoEnabled, k.NewsTickerEnabled, Say(k.Name)))
                .ToList();
        });
    }

    /// <summary>Kategorisi olmayan medya sayısı (<c>media_files</c>'ta boş/null kategori).</summary>
    public async Task<int> KategorisizSayisiAsync()
    {
        // NULL and whitespace-only names count alike here, matching the empty key merged in
        // KategorilerAsync.
        return await CalistirAsync(async () =>
        {
            await using var conn = new MySqlConnection(BaglantiMetni);
            return await conn.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM media_files WHERE category_name IS NULL OR TRIM(category_name) = ''");
        });
    }

    public async Task KategoriKaydetAsync(MediaCategory kategori, string? eskiAd)
    {
        await CalistirAsync(async () =>
        {
            await _db.SaveCategoryAsync(kategori);
            // A real rename rewrites name and color on rows carrying the old name; otherwise only
            // the color is pushed. A case-only change like "news" to "News" takes the color path.
            if (!string.IsNullOrWhiteSpace(eskiAd) && !string.Equals(eskiAd, kategori.Name, StringComparison.OrdinalIgnoreCase))
                await _db.UpdateMediaFilesCategoryNameAsync(eskiAd, kategori.Name, kategori.Color);
            else
                await _db.UpdateCategoryColorInMediaFilesAsync(kategori.Name, kategori.Color);
        });
        // Skipped if the job throws, so a failed save keeps the cached list.
        OnbellegiTemizle();
    }

    public async Task<int> KategoriSilAsync(int id, string ad)
    {
        // Returns whatever count DeleteCategoryAsync reports, and the cache is cleared afterwards.
        var silinen = await CalistirAsync(() => _db.DeleteCategoryAsync(id, ad, true));
        OnbellegiTemizle();
        return silinen;
    }

    public async Task<int> KategoriAtaAsync(IReadOnlyCollection<int> idler, string ad, string renk)
    {
        // An empty id set returns 0 without touching the database or the cache.
        if (idler.Count == 0) return 0;

        var etkilenen = await CalistirAsync(async () =>
        {
            // Büyük toplu değişiklikler tek sorgu olarak yollanmasın.
            const int parca = 500;
            await using var conn = new MySqlConnection(BaglantiMetni);
            var toplam = 0;
            // 1,200 ids become updates of 500, 500 and 200 on one connection, and their row counts
            // are added. Each chunk runs on its own, so a failure midway leaves earlier chunks
            // applied.
            foreach (var dilim in idler.Chunk(parca))
                toplam += await conn.ExecuteAsync(
                    "UPDATE media_files SET category_name = @Ad, category_color = @Renk WHERE id IN @Idler",
                    new { Ad = ad, Renk = renk, Idler = dilim });

            return toplam;
        });
        OnbellegiTemizle();
        return etkilenen;
    }

    /// <summary>Medya kök klasörleri — önce çalışan playout'un ortamından, yoksa ayar dosyasından.</summary>
    public async Task<List<string>> MedyaKokleriAsync()
    {
        // Refreshes the cached "ortam" if stale, because the playout's list takes priority over
        // the file.
        await PortuBelirleAsync(false);

        var sonuc = new List<string>();
        if (_ortam?["mediaRootFolders"] is JsonArray kokler)
            sonuc.AddRange(kokler.Select(x => x?.GetValue<string>() ?? "").Where(x => !string.IsNullOrWhiteSpace(x)));

        if (sonuc.Count == 0)
        {
            try
            {
                var dosya = Path.Combine(_ayar.DataKlasoru, "settings.json");
                if (File.Exists(dosya))
                {
                    // The share flags let the file be read while another process holds it open for
                    // writing or deleting.
                    using var fs = new FileStream(dosya, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    using var doc = await System.Text.Json.JsonDocument.ParseAsync(fs);
                    var kok = doc.RootElement;
                    if (kok.TryGetProperty("MediaRootFolders", out var dizi) && dizi.ValueKind == System.Text.Json.JsonValueKind.Array)
                        sonuc.AddRange(dizi.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => !string.IsNullOrWhiteSpace(x)));

                    // The single MediaRootFolder value is read only when the array gave no usable
                    // entry.
                    if (sonuc.Count == 0
                        && kok.TryGetProperty("MediaRootFolder", out var tek)
                        && tek.ValueKind == System.Text.Json.JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(tek.GetString()))
                        sonuc.Add(tek.GetString()!);
                }
            }
            catch (Exception e)
            {
                // Read or parse errors are logged, and the result may then be empty.
                AppLog.Warn(e, "Ayar dosyasından medya kökleri okunamadı.");
            }
        }

        // Paths differing only in case are merged, keeping the first one seen.
        return sonuc.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Kategori ayarlarda (<c>settings.json</c>) kullanılıyor mu — silinmeden önce uyarmak için.
    /// Bakılan alanlar: <c>AutoBannerOverlay.EnabledCategories</c>,
    /// <c>PromoOverlay.EnabledOnAirCategories</c>, <c>PromoOverlay.InVideoPromoCategories</c>.
    /// </summary>
    public bool AyarlardaKullaniliyor(string kategoriAdi)
    {
        // Yields the strings of g.ust.alan, or nothing when the section isn't an object or the
        // field isn't an array.
        IEnumerable<string> Dizi(System.Text.Json.JsonElement g, string ust, string alan)
        {
            if (!g.TryGetProperty(ust, out var bolum) || bolum.ValueKind != System.Text.Json.JsonValueKind.Object) return [];
            return bolum.TryGetProperty(alan, out var dizi) && dizi.ValueKind == System.Text.Json.JsonValueKind.Array
                ? dizi.EnumerateArray().Select(x => x.GetString() ?? "")
                : [];
        }

        // A missing file and any read or parse failure both report the category as unused.
        try
        {
            var dosya = Path.Combine(_ayar.DataKlasoru, "settings.json");
            if (!File.Exists(dosya)) return false;
            using var fs = new FileStream(dosya, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var doc = System.Text.Json.JsonDocument.Parse(fs);
            var g = doc.RootElement;
            // Comparison trims both sides and ignores case, so " News " in settings matches
            // "news".
            return Dizi(g, "AutoBannerOverlay", "EnabledCategories")
                .Concat(Dizi(g, "PromoOverlay", "EnabledOnAirCategories"))
                .Concat(Dizi(g, "PromoOverlay", "InVideoPromoCategories"))
                .Any(x => string.Equals(x.Trim(), kategoriAdi.Trim(), StringComparison.OrdinalIgnoreCase));
        }
        catch { return false; }
    }

    /// <summary>
    /// Sayi is the media count KategorilerAsync computes from media_files for this category.
    /// </summary>
    public sealed record KategoriSatiri(int Id, string Name, string Color, string LogoType, bool LiveLogoEnabled, bool NewsTickerEnabled, int Sayi);
}
