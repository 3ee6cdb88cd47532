/*
 * Registers the HTTP endpoints of the broadcast tab: status and playlist reads, a server-sent
 * event stream, a snapshot image, a live WebSocket feed, thumbnails, a command relay and three log
 * viewers. Status and playlist reads go through YayinDurumOnbellegi, while item, snapshot and
 * command requests go to the playout side through PlayoutKanali.GonderAsync and are turned into
 * HTTP results by Cevap. A command is accepted only if it is a key of Komutlar and the caller
 * holds that entry's category; the cache is then told via Gecersiz and the call is written to
 * IslemKaydi. The log viewers read files under LogKlasoru through PaylasimliOku and return the
 * newest rows first, with a cap.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using LanviTec.App.Core.Playout;
using LanviTec.App.Core.Remote;
using LanviTec.Server.Altyapi;
using LanviTec.Server.Guvenlik;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace LanviTec.Server.Uclar;

/// <summary>
/// "Yayın" sekmesi: çalıştırılan yayını izleme ve yetkiye göre komut verme.
/// </summary>
public static class YayinUclari
{
    /// <summary>
    /// Body of a command POST; Komut and Args may both arrive null, and the handler copes with
    /// each.
    /// </summary>
    public sealed record KomutIstegi(string Komut, JsonObject Args);

    /// <summary>Tanıdık komut → (kategori, ad) eşlemesi.</summary>
    private static readonly Dictionary<string, (string kategori, string ad)> Komutlar = new()
    {
        ["sonraki"] = ("yayin", "Sonraki"),
        ["duraklat"] = ("yayin", "Durdur"),
        ["devam"] = ("yayin", "Devam"),
        ["stop"] = ("yayin", "Stop"),
        ["dolgu"] = ("yayin", "Dolguya geç"),
        ["logo"] = ("yayin", "Canlı logo"),
        ["bant"] = ("yayin", "Haber bandı"),
        ["cikis"] = ("yonetici", "Çıkış aç/kapat"),
        ["liste.sil"] = ("yayin", "Listeden sil"),
        ["liste.yukari"] = ("yayin", "Listede yukarı"),
        ["liste.saat"] = ("yayin", "Başlangıç saati"),
        ["liste.sondakika"] = ("yayin", "Son dakika"),
        ["liste.ses"] = ("yayin", "Ses izi"),
        ["liste.erisim"] = ("yayin", "Altyazı ve erişilebilirlik"),
        ["altyazi.canli"] = ("yayin", "Canlı altyazı"),
        ["altyazi.otomatik"] = ("yayin", "Otomatik altyazı"),
        ["liste.sesizleri"] = ("izle", "Ses izlerini oku"),
        ["ses.anons"] = ("yayin", "Anons mikrofonu"),
        ["liste.asagi"] = ("yayin", "Listede aşağı"),
        ["liste.ekle"] = ("yayin", "Listeye ekle"),
        ["liste.olanlari-sil"] = ("yayin", "Aynı olanları sil"),
        ["liste.yapistir"] = ("yayin", "Listeye yapıştır"),
        ["liste.oge-guncelle"] = ("yayin", "Öğe ayarları"),
        ["liste.kaydet"] = ("liste", "Yayın listesini kaydet"),
        ["kj.hepsini_kaldir"] = ("kj_yayin", "Bütün KJ'leri kaldır"),
    };

    /// <summary>
    /// Every route here is registered with Yetki("izle"); the command route adds its own
    /// per-command category check on top.
    /// </summary>
    public static void Esle(WebApplication app)
    {
        app.MapGet("/api/yayin/durum", async (YayinDurumOnbellegi o, CancellationToken t) =>
            Cevap(await o.DurumAsync(t))).Yetki("izle");

        // Without a ref query value no call is made and an error result is returned instead.
        app.MapGet("/api/yayin/oge", async (int? @ref, PlayoutKanali k) =>
                @ref is { } o
                    ? Cevap(await k.GonderAsync("liste.oge", new { @ref = o },
                        "", "", TimeSpan.FromSeconds(10)))
                    : OturumYardimcilari.Hata("Öğe belirtilmedi."))
            .Yetki("izle");

        app.MapGet("/api/yayin/liste", async (YayinDurumOnbellegi o, CancellationToken t) =>
            Cevap(await o.ListeAsync(t))).Yetki("izle");

        // Düz olay akışı; tarayıcı bunu `EventSource` ile okur.
        app.MapGet("/api/yayin/akis", async (HttpContext c, YayinDurumOnbellegi o, CancellationToken t) =>
        {
            c.Response.Headers.ContentType = "text/event-stream";
            c.Response.Headers.CacheControl = "no-store";
            // Arkada nginx olsa paketi tutma; yoksa tarayıcı olayı gecikmeyle görür.
            c.Response.Headers["X-Accel-Buffering"] = "no";

            // The CancellationToken bound here follows the request, so the loop ends when the
            // client disconnects; Task.Delay then throws OperationCanceledException rather than
            // returning.
            while (!t.IsCancellationRequested)
            {
                var d = await o.DurumAsync(t);
                // Each event carries the whole status object, so the client never merges partial
                // updates.
                var paket = JsonSerializer.Serialize(
                    new { ok = d.Ok, durum = d.Veri, hata = d.Hata }, ControlProtocol.Json);
                // The blank line after the data field ends one SSE event; without the flush the
                // frame could sit in the response buffer.
                await c.Response.WriteAsync($"data: {paket}\n\n", t);
                await c.Response.Body.FlushAsync(t);
                await Task.Delay(500, t);
            }
        }).Yetki("izle");

        // Anlık görüntü (jpg).
        app.MapGet("/api/yayin/goruntu", async (PlayoutKanali k, CancellationToken t) =>
        {
            var r = await k.GonderAsync("goruntu", null, "", "",
                TimeSpan.FromSeconds(5), t);
            // Any failure, a missing veri field or an empty string all end in 204 No Content
            // rather than an error.
            var veri = r.Ok ? r.Veri?["veri"]?.GetValue<string>() : null;
            return string.IsNullOrEmpty(veri)
                ? Results.NoContent()
                : Results.File(Convert.FromBase64String(veri), "image/jpeg");
        }).Yetki("izle");

        // Canlı yayın çerçevesi WebSocket üzerinden gelir; açık izleme bağlantısı sayısı sınırlıdır.
        app.MapMethods("/api/yayin/canli", WebSocketKapisi.Yontemler, async (HttpContext c, CanliYayinAktarici aktarici) =>
        {
            // The checks run in this order: a non-WebSocket request, a foreign Origin, then a full
            // viewer pool; each is refused before the socket is accepted.
            if (!c.WebSockets.IsWebSocketRequest)
                return OturumYardimcilari.Hata("WebSocket bağlantısı bekleniyor.");
            if (!WebSocketKapisi.AyniKoken(c.Request.Headers.Origin, c.Request.Host.Value, true))
                return OturumYardimcilari.Hata("Bu bağlantıya izin verilmiyor.", 403);
            if (!aktarici.YerVar)
                return OturumYardimcilari.Hata("Çok fazla canlı izleme bağlantısı açık.", 503);
            // The using disposes the socket only after IzleAsync returns, so the connection lives
            // as long as the viewing call.
            using var soket = await c.WebSockets.AcceptWebSocketAsync();
            await aktarici.IzleAsync(soket, OturumYardimcilari.KullaniciAdi(c), c.RequestAborted);
            return Results.Empty;
        }).Yetki("izle");

        // Küçük resimler `KucukResimKlasoru` altındaki .jpg dosyalarından okunur; istekten yalnız dosya adı alınır.
        app.MapGet("/api/yayin/kucuk-resim", (string? ad, SunucuAyarlari a) =>
        {
            // Path.GetFileName keeps only the last segment, so "a/b/x.jpg" becomes "x.jpg" and is
            // looked up directly in KucukResimKlasoru.
            var d = Path.GetFileName(ad ?? "");
            if (d.Length == 0 || !d.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
                return Results.NotFound();
            var yol = Path.Combine(a.KucukResimKlasoru, d);
            return File.Exists(yol) ? Results.File(yol, "image/jpeg") : Results.NotFound();
        }).Yetki("izle");

        app.MapPost("/api/yayin/komut", async (HttpContext c, KomutIstegi i, PlayoutKanali k,
                YayinDurumOnbellegi o, IslemKaydi kayit) =>
        {
            var komut = (i.Komut ?? "").Trim();
            // Lookup uses the dictionary's default ordinal comparer, so "Sonraki" with a capital
            // letter is rejected as unknown; only the trimmed text is matched.
            if (!Komutlar.TryGetValue(komut, out var tanim))
                return OturumYardimcilari.Hata("Bilinmeyen komut.");
            // The category comes from the Komutlar entry, so for example "cikis" needs "yonetici"
            // and "liste.kaydet" needs "liste", not just "izle".
            if (!c.YetkisiVar(tanim.kategori))
                return OturumYardimcilari.Hata("Bu işlem için yetkiniz yok.", 403);

            var r = await k.GonderAsync(komut, i.Args, c.KullaniciAdi(), c.Ip(), TimeSpan.FromSeconds(30));
            // Called whether the command succeeded or failed, before the audit entry is written.
            o.Gecersiz();

            var detay = i.Args?.ToJsonString() ?? "";
            // A 1000-character argument string is stored as its first 400 characters plus an
            // ellipsis, 401 in all.
            if (detay.Length > 400) detay = detay[..400] + "…";
            kayit.Yaz(c.KullaniciAdi(), c.Ip(), "Yayın: " + tanim.ad, detay, r.Ok ? "Tamam" : "Hata: " + r.Hata);
            return Cevap(r);
        }).Yetki("izle"); // yetki komut başına

        // Yayın günlüğü (TSV). Dosya yazılırken de okunabilsin diye paylaşımlı açılır.
        app.MapGet("/api/yayin/kayit", (string? gun, SunucuAyarlari a) =>
        {
            var klasor = Path.Combine(a.LogKlasoru, "yayin-kaydi");
            // Names are yyyy-MM-dd, so sorting the strings descending also puts the newest day
            // first.
            var günler = Directory.Exists(klasor)
                ? Directory.GetFiles(klasor, "*.tsv").Select(Path.GetFileNameWithoutExtension).OrderByDescending(x => x).ToList()
                : [];
            // Only a string that parses exactly as yyyy-MM-dd reaches Path.Combine; anything else,
            // including null, falls back to today's local date.
            var g = GunGecerli(gun) ? gun! : DateTime.Now.ToString("yyyy-MM-dd");
            var dosya = Path.Combine(klasor, g + ".tsv");
            // Empty lines are dropped, trailing carriage returns stripped, and each line split on
            // tabs; the first row is treated as the column header.
            var satirlar = PaylasimliOku(dosya).Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.TrimEnd('\r').Split('\t')).ToList();
            return Results.Json(new
            {
                günler,
                gun = g,
                başlık = satirlar.FirstOrDefault(),
                // En sondan: uzun yayının günlüğünü tamamen paketlemek gerekmiyor, sadece son hareketleri lazım.
                satirlar = satirlar.Skip(1).Reverse().Take(3000),
            });
        }).Yetki("izle");

        // Uygulama günlüğü (app klasörü).
        app.MapGet("/api/yayin/gunluk", (string? gun, SunucuAyarlari a) =>
        {
            var klasor = Path.Combine(a.LogKlasoru, "app");
            // File names are reduced to the part after the prefix, and only eight-character
            // remainders are kept and reformatted with dashes.
            var günler = Directory.Exists(klasor)
                ? Directory.GetFiles(klasor, "selvabex-playout-*.log")
                    .Select(f => Path.GetFileNameWithoutExtension(f).Replace("selvabex-playout-", ""))
                    .Where(x => x.Length == 8)
                    // Gün metni istemciye yyyy-MM-dd biçiminde verilir.
                    .Select(x => $"{x[..4]}-{x[4..6]}-{x[6..]}")
                    .Distinct().OrderByDescending(x => x).ToList()
                : [];
            var g = GunGecerli(gun) ? gun! : DateTime.Now.ToString("yyyy-MM-dd");
            // The client's day is turned back into the file form, e.g. "2024-03-15" becomes
            // "selvabex-playout-20240315.log".
            var dosya = Path.Combine(klasor, "selvabex-playout-" + g.Replace("-", "") + ".log");
            // Unlike the broadcast log, these lines are not split into columns and no header row
            // is set aside.
            var satirlar = PaylasimliOku(dosya).Split('\n').Select(s => s.TrimEnd('\r')).Where(s => s.Length > 0);
            return Results.Json(new { günler, gun = g, satirlar = satirlar.Reverse().Take(3000) });
        }).Yetki("izle");

        app.MapGet("/api/yayin/erisim", (string? ay, SunucuAyarlari a) =>
        {
            var klasor = Path.Combine(a.LogKlasoru, "erisim");
            // OfType drops null names, and only names shaped like yyyy-MM are listed; other .tsv
            // files in the folder are ignored.
            var aylar = Directory.Exists(klasor)
                ? Directory.GetFiles(klasor, "*.tsv").Select(Path.GetFileNameWithoutExtension).OfType<string>()
                    .Where(x => System.Text.RegularExpressions.Regex.IsMatch(x, @"^\d{4}-\d{2}$"))
                    .OrderByDescending(x => x).ToList()
                : [];
            // An invalid or missing month falls back to the current local month in the same
            // yyyy-MM form.
            var secili = ay is not null && System.Text.RegularExpressions.Regex.IsMatch(ay, @"^\d{4}-\d{2}$")
                ? ay : DateTime.Now.ToString("yyyy-MM");
            // A missing or unreadable month file yields an empty string, which is parsed as it
            // stands.
            var kayitlar = AccessibilityLog.Parse(PaylasimliOku(Path.Combine(klasor, secili + ".tsv"))
                .Split('\n'));
            var toplam = AccessibilityLog.Totals(kayitlar);
            return Results.Json(new
            {
                aylar,
                ay = secili,
                toplam = OranliToplam(toplam),
                gunler = AccessibilityLog.ByDay(kayitlar).Select(g => new
                {
                    gun = g.Item1.ToString("yyyy-MM-dd"),
                    toplam = OranliToplam(g.Item2),
                }),
                üstbilgi = AccessibilityLog.Header,
                // En sondan.
                satirlar = kayitlar.Select(AccessibilityLog.Line).Select(s => s.Split('\t')).Reverse()
                    .Take(5000),
            });
        }).Yetki("izle");
    }

    /// <summary>
    /// A failed response becomes HTTP 503 with ok=false; a successful one is serialized with
    /// ControlProtocol.Json rather than the host's default JSON options and returned with status
    /// 200.
    /// </summary>
    public static IResult Cevap(ControlResponse r)
    {
        if (!r.Ok)
            return Results.Json(new { ok = false, hata = r.Hata }, statusCode: 503);
        return Results.Text(JsonSerializer.Serialize(new { ok = true, veri = r.Veri }, ControlProtocol.Json),
            "application/json", System.Text.Encoding.UTF8);
    }

    /// <summary>
    /// Whitespace-only input is rejected before parsing; the exact format with invariant culture
    /// rejects forms such as "2024-3-5".
    /// </summary>
    private static bool GunGecerli(string? gun) =>
        !string.IsNullOrWhiteSpace(gun)
        && DateTime.TryParseExact(gun, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    /// <summary>
    /// Başka süreç yazarken de okunabilen metin dosyası. Dosya 4 MB'tan büyükse yalnız son 4 MB okunur.
    /// </summary>
    private static string PaylasimliOku(string yol)
    {
        try
        {
            // Any missing file, and through the catch any exception while opening or reading,
            // comes back as an empty string, so callers show no rows instead of failing.
            if (!File.Exists(yol)) return "";
            const long tavan = 4 * 1024 * 1024;
            // ReadWrite and Delete sharing let another process keep writing to, or rotating, the
            // file while it is read.
            using var fs = new FileStream(yol, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // For a 6 MB file the stream is moved to byte 2 MB and only the last 4 MB are decoded.
            if (fs.Length > tavan)
                fs.Seek(-tavan, SeekOrigin.End);
            using var okuyucu = new StreamReader(fs, System.Text.Encoding.UTF8);
            return okuyucu.ReadToEnd();
        }
        catch { return ""; }
    }

    /// <summary>
    /// The three percentages each divide a feature's seconds by the total Seconds through
    /// AccessibilityTotals.Percent.
    /// </summary>
    internal static object OranliToplam(AccessibilityTotals x) => new
    {
        saniye = x.Seconds,
        altyazili = x.Subtitled,
        isaretDili = x.SignLanguage,
        sesliBetimleme = x.AudioDescription,
        altyaziliYuzde = AccessibilityTotals.Percent(x.Subtitled, x.Seconds),
        isaretDiliYuzde = AccessibilityTotals.Percent(x.SignLanguage, x.Seconds),
        sesliBetimlemeYuzde = AccessibilityTotals.Percent(x.AudioDescription, x.Seconds),
    };
}
