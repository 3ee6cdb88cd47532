/*
 * Sends operational event notifications through the Telegram Bot API and SMTP e-mail, filtered by
 * per-event switches and a per-key quiet period. Settings come from a JSON file under the data
 * root; Load caches them by path and last-write time, and Save clears that cache. Send captures
 * the root set by Initialize and runs SendCoreAsync in the background; until Initialize is called,
 * Send does nothing. SendCoreAsync returns one text line per channel outcome, and lines carrying
 * the transient marker drive Send's delayed retries. FindTelegramChatsAsync reads the bot's recent
 * updates to list chat ids for the settings screen.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Text.Json;
using LanviTec.App.Core.Dil;
using LanviTec.App.Core.IO;
using LanviTec.App.Core.Logging;
using LanviTec.App.Core.Security;

namespace LanviTec.App.Core.Notifications;

/// <summary>Operasyonel olayları Telegram ve e-posta ile bildirir. Ayarların anahtarı:
/// data/web/bildirim-ayarlari.json. Gönderim asla iş akışını bozmaz, hataları kendi içinde yakalar.</summary>
public static class Notifier
{
    /// <summary>
    /// Event keys used in the settings' Olaylar map, in Icon, in AlwaysSend and in OlayTurleri;
    /// SendCoreAsync also prefixes each quiet-period key with them.
    /// </summary>
    public const string Hata = "hata", Yayin = "yayin", Guncelleme = "guncelleme", Yedek = "yedek",
        Medya = "medya", Durdur = "durdur", Stop = "stop", Sonraki = "sonraki", Rtuk = "rtuk",
        Ag = "ag";

    /// <summary>Ayarların okunacağı veri kökü. Initialize ile sabitlenir.</summary>
    private static string? _root;

    /// <summary>LastWriteTimeUtc'a göre bellek önbelleği.</summary>
    private static (string Path, DateTime Mtime, NotificationSettings Ayarlar)? _cache;
    /// <summary>
    /// Guards only reads and writes of _cache; the file read in Load runs outside it, so two
    /// threads may both parse the file and the later assignment replaces the earlier.
    /// </summary>
    private static readonly object CacheLock = new();

    /// <summary>Geçici (yeniden denenebilir) hataların başına konan işaret.</summary>
    private const string TransientMark = "⟳ ";

    /// <summary>
    /// One client is shared by every Telegram call; when the 20-second timeout expires it surfaces
    /// as a TaskCanceledException, which SendCoreAsync marks as transient.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Indented output is used only when Save writes the settings file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Maps "event:key" to the UTC time of the last send attempt; it lives only in memory for the
    /// process lifetime.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> LastSent = new();

    /// <summary>
    /// Only Send depends on this value; Load, Save, SendTestAsync and FindTelegramChatsAsync take
    /// their inputs explicitly.
    /// </summary>
    public static void Initialize(string dataRoot) => _root = dataRoot;

    public static string SettingsFile(string dataRoot) =>
        Path.Combine(dataRoot, "data", "web", "bildirim-ayarlari.json");

    /// <summary>Telegram'ın Bot API tabanı; ortam değişkeniyle başka bir adres gösterilebilir.</summary>
    public static string TelegramApiBase =>
        (Environment.GetEnvironmentVariable("SELVABEX_TELEGRAM_API") ?? "https://api.telegram.org").TrimEnd('/');

    /// <summary>
    /// Returns the cached instance itself while the file's path and timestamp are unchanged, so
    /// callers share one object. Any exception yields fresh defaults instead of throwing.
    /// </summary>
    public static NotificationSettings Load(string dataRoot)
    {
        var path = SettingsFile(dataRoot);
        try
        {
            var fi = new FileInfo(path);
            // A missing file is not cached, so a file created later is picked up on the next call.
            if (!fi.Exists) return new NotificationSettings();

            lock (CacheLock)
                if (_cache is { } c && c.Path == path && c.Mtime == fi.LastWriteTimeUtc)
                    return c.Ayarlar;

            // The validator accepts a candidate text only if it deserializes to a non-null object;
            // the accepted text is then deserialized again, and a null result falls back to
            // defaults.
            var d = AtomicFile.ReadAllTextWithBackup(path, t =>
            {
                try { return JsonSerializer.Deserialize<NotificationSettings>(t) != null; }
                catch { return false; }
            }) is { } text
                ? JsonSerializer.Deserialize<NotificationSettings>(text) ?? new NotificationSettings()
                : new NotificationSettings();
            // Eski yapılandırmada eksik olan olaylar varsayılan seçimle doldurulur (var olana dokunulmaz —
            // operatörün kapattığı bildirim açılmasın).
            d.Olaylar ??= new NotificationSettings().Olaylar;
            // TryAdd leaves stored values alone: a stored "hata": false stays false, while a key
            // absent from the file gets the default's value.
            foreach (var kv in new NotificationSettings().Olaylar)
                d.Olaylar.TryAdd(kv.Key, kv.Value);

            // The timestamp stored is the one read from fi before parsing, so a write that lands
            // during the read leaves a newer time on disk and the next Load reparses.
            lock (CacheLock) _cache = (path, fi.LastWriteTimeUtc, d);
            return d;
        }
        catch { return new NotificationSettings(); }
    }

    /// <summary>
    /// Works on a serialize/deserialize copy, so the caller's object keeps its unprotected secrets
    /// and unclamped values.
    /// </summary>
    public static void Save(string dataRoot, NotificationSettings s)
    {
        // Parolalar korunarak saklanır.
        var kayit = JsonSerializer.Deserialize<NotificationSettings>(JsonSerializer.Serialize(s))!;
        // The stored form is the output of Protect; SendCoreAsync passes the loaded values through
        // Unprotect before use.
        kayit.TelegramJeton = SecretProtector.Protect(kayit.TelegramJeton);
        kayit.SmtpSifre = SecretProtector.Protect(kayit.SmtpSifre);
        // The quiet period is limited to 0 to 1440 minutes. Zero turns throttling off entirely, as
        // shown by the quiet-period check in SendCoreAsync.
        kayit.SessizDakika = Math.Clamp(kayit.SessizDakika, 0, 24 * 60);
        // A port outside 1–65535, for example 0 or 70000, is stored as 587.
        kayit.SmtpPort = kayit.SmtpPort is > 0 and < 65536 ? kayit.SmtpPort : 587;

        var path = SettingsFile(dataRoot);
        // Creates data/web on first save so the atomic write has a directory to write into.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        AtomicFile.WriteAllText(path, JsonSerializer.Serialize(kayit, Json), true);
        // Clearing the cache forces the next Load to reparse even if the new timestamp equals the
        // cached one.
        lock (CacheLock) _cache = null;
    }

    /// <summary>Gönderen istasyonun adı — her mesajın başına konur.</summary>
    private static string Station(NotificationSettings s) =>
        string.IsNullOrWhiteSpace(s.IstasyonAdi) ? Environment.MachineName : s.IstasyonAdi.Trim();

    /// <summary>Operasyonel bir olayı gönderir (Telegram / e-posta). Ayarlar her seferinde
    /// dosyadan okunur; gönderim arka planda, uygulamayı asla bekletmeden ve asla hata vermeden.
    /// Geçici hatalarda 30 sn arayla en çok 120 kez yeniden denenir.</summary>
    /// <param name="anahtar">Aynı konuda art arda mesajı sessiz dakikasıyla ayırt etmek için anahtar.</param>
    public static void Send(string olay, string baslik, string metin, string? anahtar = null)
    {
        // Captured before Task.Run so the background work uses the root in effect at call time.
        var root = _root;
        if (root == null) return; // Initialize edilmemiş (test/araç) — sessizce çık

        // The first attempt honours the quiet period. Retries pass ignoreQuiet: true because the
        // first attempt already stamped LastSent, and within SessizDakika that stamp would
        // otherwise suppress every retry.
        Task.Run(async () =>
        {
            var results = await SendCoreAsync(root, olay, baslik, metin, anahtar, ignoreQuiet: false, CancellationToken.None, null);
            if (!IsTransientFailure(results)) return;

            // Taken once, after the first failed attempt, and appended to every retry's text so
            // recipients see roughly when the event happened.
            var zaman = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
            // At most 120 attempts 30 seconds apart, about an hour. The loop stops at the first
            // result that is not transient, including a permanent error; after the last attempt it
            // ends without logging.
            for (int i = 0; i < 120; i++)
            {
                await Task.Delay(TimeSpan.FromSeconds(30));
                results = await SendCoreAsync(root, olay, baslik, metin + "\n(Gecikmeli bildirim — olay zamanı " + zaman + ")",
                    anahtar, ignoreQuiet: true, CancellationToken.None, null);
                if (!IsTransientFailure(results))
                {
                    AppLog.Info("Gecikmeli bildirim gönderildi: " + baslik);
                    return;
                }
            }
        });
    }

    /// <summary>
    /// True only when there is at least one line, none reports success and at least one starts with
    /// the marker. Telegram "⟳ …" plus e-mail "sunucu ya da alıcı eksik" gives true; a Telegram
    /// success plus an e-mail timeout gives false; an empty list from a disabled event gives false.
    /// </summary>
    private static bool IsTransientFailure(List<string> results) =>
        results.Count > 0 && !results.Any(r => r.Contains("gönderildi"))
        && results.Any(r => r.StartsWith(TransientMark, StringComparison.Ordinal));

    /// <summary>
    /// A fresh GUID key together with ignoreQuiet means tests are never throttled. The "deneme"
    /// event also skips the per-event enable check in SendCoreAsync.
    /// </summary>
    public static Task<List<string>> SendTestAsync(
        string dataRoot, NotificationSettings? settings = null, CancellationToken cancel = default) =>
        SendCoreAsync(dataRoot, "deneme", "Deneme bildirimi",
            "lanviTec bildirimleri çalışıyor. Bu mesajı görüyorsanız ayarlar doğru.",
            "deneme-" + Guid.NewGuid(), ignoreQuiet: true, cancel, settings);

    /// <summary>
    /// Given settings replace Load, so a test can use unsaved values. An empty result list means
    /// the event was skipped on purpose. Each channel has its own try, so a failure in one does not
    /// stop the other.
    /// </summary>
    private static async Task<List<string>> SendCoreAsync(
        string root, string olay, string baslik, string metin, string? anahtar, bool ignoreQuiet, CancellationToken cancel,
        NotificationSettings? given = null)
    {
        var results = new List<string>();
        try
        {
            var s = given ?? Load(root);
            if (!s.TelegramAcik && !s.EpostaAcik)
            {
                // This line has no marker, so Send does not retry it.
                results.Add("Hiçbir bildirim kanalı açık değil.");
                return results;
            }

            // An event missing from Olaylar counts as disabled; only "deneme" bypasses the check.
            if (olay != "deneme" && !(s.Olaylar.TryGetValue(olay, out var olayAcik) && olayAcik))
                return results; // bu olay kapalı

            // Built from the untranslated title when no key is given, for example "medya:Dosya
            // bulunamadı".
            var sessizAnahtar = olay + ":" + (anahtar ?? baslik);
            var now = DateTime.UtcNow;
            // With SessizDakika 10, a send 4 minutes after the last one is skipped and one 11
            // minutes after goes out; AlwaysSend events and a value of 0 skip this check.
            if (!ignoreQuiet && !AlwaysSend.Contains(olay) && s.SessizDakika > 0 &&
                LastSent.TryGetValue(sessizAnahtar, out var last) && now - last < TimeSpan.FromMinutes(s.SessizDakika))
                return results; // sessiz süre dolmadı
            // Stamped before any channel is tried, so a failed attempt still starts the quiet
            // window.
            LastSent[sessizAnahtar] = now;

            // Translation happens after the quiet key is built, so the key does not depend on the
            // display language.
            baslik = Ceviri.T(baslik);
            metin = Ceviri.T(metin);
            var station = Station(s);
            // Local time is used for display, while LastSent uses UTC.
            var zaman = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");

            if (s.TelegramAcik)
            {
                try
                {
                    // A null result becomes an empty token, which is reported as a configuration
                    // line without the marker, so it is not retried.
                    var token = SecretProtector.Unprotect(s.TelegramJeton) ?? "";
                    // "123, 456;123" becomes ["123", "456"].
                    var chats = Split(s.TelegramSohbetler);
                    if (token.Length == 0)
                    {
                        results.Add("Telegram: bot jetonu yok (BotFather'ın verdiği jetonu yapıştırıp kaydedin).");
                    }
                    else if (chats.Count == 0)
                    {
                        results.Add("Telegram: sohbet kimliği yok (\"Sohbetleri Bul\"a basıp kaydedin).");
                    }
                    else
                    {
                        var mesaj = $"{Icon(olay)} {station} — {baslik}\n{metin}\n🕒 {zaman}";
                        foreach (var chat in chats)
                        {
                            // Text is cut to its first 4000 characters, under the Bot API's
                            // 4096-character message limit.
                            var alanlar = new Dictionary<string, string>
                            {
                                ["chat_id"] = chat,
                                ["text"] = mesaj.Length > 4000 ? mesaj.Substring(0, 4000) : mesaj,
                                ["disable_web_page_preview"] = "true"
                            };
                            using var form = new FormUrlEncodedContent(alanlar);
                            // The token is placed in the URL path, so the exception message caught
                            // below can include the request URL depending on the handler.
                            using var r = await Http.PostAsync(TelegramApiBase + "/bot" + token + "/sendMessage", form, cancel);
                            // An HTTP error status is reported without the marker, so it alone
                            // does not trigger a retry.
                            var body = await r.Content.ReadAsStringAsync(cancel);
                            results.Add(r.IsSuccessStatusCode
                                ? "Telegram (" + chat + "): gönderildi."
                                : $"Telegram ({chat}): hata {(int)r.StatusCode} — {TelegramError(body)}");
                        }
                    }
                }
                catch (Exception ex) when (!(ex is OperationCanceledException && cancel.IsCancellationRequested))
                {
                    // The filter rethrows cancellation only when the caller's token was cancelled;
                    // an HttpClient timeout is caught here and marked transient. The exception
                    // ends the chat loop, so later chats are not tried in this attempt.
                    results.Add((ex is HttpRequestException or TaskCanceledException ? TransientMark : "") + "Telegram: " + ex.Message);
                }
            }

            if (s.EpostaAcik)
            {
                try
                {
                    var to = Split(s.Alicilar);
                    if (string.IsNullOrWhiteSpace(s.SmtpSunucu) || to.Count == 0)
                    {
                        results.Add("E-posta: sunucu ya da alıcı eksik.");
                    }
                    else
                    {
                        // The sender falls back to SmtpKullanici and then to a fixed local
                        // address; the subject is prefixed with the station name in brackets.
                        using var mail = new MailMessage
                        {
                            From = new MailAddress(string.IsNullOrWhiteSpace(s.Gonderen) ? (s.SmtpKullanici ?? "selvabex@localhost") : s.Gonderen!, "lanviTec"),
                            Subject = "[" + station + "] " + baslik,
                            Body = $"{metin}\n\n{zaman} — {station}",
                            SubjectEncoding = Encoding.UTF8, BodyEncoding = Encoding.UTF8
                        };
                        // Each address is parsed on Add; a malformed one throws, lands in the
                        // catch below and is not marked transient.
                        foreach (var adres in to) mail.To.Add(adres);

                        using var smtp = new SmtpClient(s.SmtpSunucu.Trim(), s.SmtpPort)
                        {
                            EnableSsl = s.SmtpSsl,
                            DeliveryMethod = SmtpDeliveryMethod.Network,
                            Timeout = 20000
                        };
                        var sifre = SecretProtector.Unprotect(s.SmtpSifre) ?? "";
                        // Credentials are set only when a user name exists; otherwise the client
                        // connects without them.
                        if (!string.IsNullOrWhiteSpace(s.SmtpKullanici)) smtp.Credentials = new NetworkCredential(s.SmtpKullanici, sifre);
                        await smtp.SendMailAsync(mail, cancel);
                        results.Add("E-posta: " + string.Join(", ", to) + " adresine gönderildi.");
                    }
                }
                catch (Exception ex) when (!(ex is OperationCanceledException && cancel.IsCancellationRequested))
                {
                    // Sunucu geçici olarak ulaşılamıyorsa hata yeniden denenebilir sayılır.
                    var gecici = ex is SmtpException { StatusCode: SmtpStatusCode.GeneralFailure or SmtpStatusCode.ServiceNotAvailable }
                        || ex.InnerException is System.Net.Sockets.SocketException or System.IO.IOException;
                    // The inner exception's message is reported when there is one.
                    results.Add((gecici ? TransientMark : "") + "E-posta: " + (ex.InnerException?.Message ?? ex.Message));
                }
            }

            // The early returns above skip this, so disabled channels, disabled events and
            // quiet-period skips are not logged.
            foreach (var failure in results.Where(r => !r.Contains("gönderildi")))
                AppLog.Warn("Bildirim gönderilemedi: " + failure);
        }
        catch (Exception ex)
        {
            // Cancellation rethrown from a channel block is caught here too, so SendCoreAsync
            // returns it as an unmarked line instead of throwing, and any remaining channel is
            // skipped.
            results.Add(ex.Message);
            AppLog.Warn("Bildirim gönderilemedi: " + ex.Message);
        }

        return results;
    }

    /// <summary>Botun son güncellemelerinden ulaşılabilen sohbetleri chat_id + ad olarak döndürür.</summary>
    public static async Task<List<(string Id, string Ad)>> FindTelegramChatsAsync(string token, CancellationToken cancel)
    {
        // Unlike Send, failures reach the caller: transport errors, error statuses as
        // InvalidOperationException, and unexpected JSON.
        using var response = await Http.GetAsync(TelegramApiBase + "/bot" + token.Trim() + "/getUpdates", cancel);
        var body = await response.Content.ReadAsStringAsync(cancel);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Telegram: " + TelegramError(body));

        var chats = new List<(string Id, string Ad)>();
        using (var doc = JsonDocument.Parse(body))
            foreach (var upd in doc.RootElement.GetProperty("result").EnumerateArray())
            {
                // Each update may hold a chat under any of these three properties, and each one
                // found is considered.
                foreach (var tur in new[] { "message", "channel_post", "my_chat_member" })
                {
                    if (upd.TryGetProperty(tur, out var mesaj) && mesaj.TryGetProperty("chat", out var ch))
                    {
                        var id = ch.GetProperty("id").ToString();
                        // Özel sohbetlerde title yok; ad first_name/last_name/username'den kurulur.
                        var ad = ch.TryGetProperty("title", out var t) ? t.GetString() ?? ""
                            : string.Join(" ", new[] { "first_name", "last_name", "username" }
                                .Select(x => ch.TryGetProperty(x, out var e) ? e.GetString() : null)
                                .Where(x => !string.IsNullOrWhiteSpace(x)));
                        // Keeps the first name seen for an id and drops later duplicates.
                        if (!chats.Any(x => x.Id == id)) chats.Add((id, ad));
                    }
                }
            }
        return chats;
    }

    /// <summary>
    /// Replaces two known descriptions with Turkish hints. JSON without a description returns the
    /// whole body, and a body that is not JSON is cut to 200 characters.
    /// </summary>
    private static string TelegramError(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var aciklama = doc.RootElement.TryGetProperty("description", out var d) ? d.GetString() ?? "" : body;
            return aciklama.Contains("chat not found", StringComparison.OrdinalIgnoreCase) ? "sohbet bulunamadı (önce bota bir mesaj atın)"
                : aciklama.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase) ? "jeton geçersiz"
                : aciklama;
        }
        catch
        {
            return body.Length > 200 ? body.Substring(0, 200) : body;
        }
    }

    private static List<string> Split(string? s) =>
        (s ?? "").Split(new[] { ',', ';', '\n', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct().ToList();

    /// <summary>
    /// Ag has no case here and gets the default bell.
    /// </summary>
    private static string Icon(string olay) => olay switch
    {
        Hata => "❗", Yayin => "📡", Guncelleme => "⬆️", Yedek => "💾",
        Medya => "🎞️", Durdur => "⏸️", Stop => "⏹️", Sonraki => "⏭️",
        Rtuk => "⏺️", _ => "🔔"
    };

    /// <summary>Sessiz süreye bakılmadan her seferinde gönderilen olaylar.</summary>
    private static readonly HashSet<string> AlwaysSend = new(StringComparer.Ordinal)
        { Durdur, Stop, Sonraki, Rtuk, Ag };

    /// <summary>
    /// Pairs each event key with a display name and description; the sending code in this class
    /// does not read it.
    /// </summary>
    public static readonly (string Anahtar, string Ad, string Aciklama)[] OlayTurleri =
    {
        (Yayin, "Yayın sorunları", "Stream / yayın kesildi ya da geri geldi, yayın motoru çöktü ya da yeniden başladı, dolgu devreye girdi"),
        (Ag, "Ağ bağlantısı koptu / geldi", "Medya diskine / paylaşılan klasöre erişim kesildi (yayın dolguya geçti) ya da geri geldi (yayın kaldığı yerden devam etti)"),
        (Hata, "Program hataları", "Beklenmeyen hatalar ve kritik uyarılar"),
        (Guncelleme, "Güncellemeler", "Yeni sürüm yayımlandı"),
        (Yedek, "Yedekleme", "Otomatik yedek alındı ya da alınamadı"),
        (Medya, "Medya sorunları", "Listedeki dosya bulunamadı / bozuk"),
        (Durdur, "Yayın DURDUR / DEVAM", "Yayındaki video duraklatıldı ya da devam ettirildi (Playout'tan ya da web'den)"),
        (Stop, "Yayın STOP", "STOP'a basıldı; yayın durdu, ekran boşaldı"),
        (Sonraki, "SONRAKİ", "Operatör SONRAKİ'ye bastı (kendiliğinden geçişler bildirilmez)"),
        (Rtuk, "RTÜK kaydı", "RTÜK kaydı başlatıldı ya da durduruldu, kayıtta hata oldu")
    };
}
