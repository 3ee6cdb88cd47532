/*
 * Registers the backup service and maps admin endpoints under /api/yedek (backup settings, taking,
 * downloading, deleting and restoring backups) and /api/bildirim (notification settings, test
 * sending, Telegram chat lookup). Backup endpoints delegate to a single YedekServisi instance,
 * which also runs as a hosted service, so background work and requests share one object.
 * Notification endpoints read and write settings through Notifier on the server's data root.
 * Stored secrets are never returned, only flags saying whether they are set. Every endpoint is
 * marked with Yetki("yonetici"), and most endpoints that change state record the user and IP in
 * IslemKaydi.
 */
using System.Text.Json;
using LanviTec.App.Core.Backup;
using LanviTec.App.Core.Notifications;
using LanviTec.Server.Altyapi;
using LanviTec.Server.Guvenlik;
using LanviTec.Server.Yedek;

namespace LanviTec.Server.Uclar;

/// <summary>
/// Yedek alma/listeleme/silme, kendiliğinden yedekleme ve bildirim uçları. Yedekleme çekirdeği ve bildirim
/// gönderici App.Core'da; burada yalnız HTTP uçları ve servis kaydı var.
/// </summary>
public static class YedekUclari
{
    /// <summary>Yedek dosyası yükleme üst sınırı (8 GB).</summary>
    public const long EnBuyukYedekYukleme = 8L << 30;

    /// <summary>Yedekleme servisini ve kendiliğinden yedekleyiciyi kayıtlar.</summary>
    public static void ServisleriEkle(IServiceCollection s)
    {
        s.AddSingleton<YedekServisi>();
        // The hosted service resolves the existing singleton instead of building a second
        // YedekServisi, so the scheduler and the endpoints see the same state, such as Calisan.
        s.AddHostedService(sp => sp.GetRequiredService<YedekServisi>());
    }

    /// <summary>Yedek ve bildirim uçlarını bağlar.</summary>
    public static void Esle(WebApplication app)
    {
        var g = app.MapGroup("/api/yedek");

        g.MapGet("", (YedekServisi y) =>
        {
            var a = y.Ayarlar();
            // The pending-restore marker is returned as raw text without being parsed, or null
            // when the file does not exist.
            var restorePath = Path.Combine(y.VeriKoku, "geri-yukleme", "bekleyen.json");
            // Stored passwords are decrypted only to test whether they are empty; the response
            // carries the parolaVar and ftpSifreVar flags, never the values.
            return Results.Json(new
            {
                ayarlar = new { a.Periyot, a.Saat, a.HaftaGunu, a.AyGunu, a.Klasor, a.Saklanacak, a.KucukResimler,
                    parolaVar = !string.IsNullOrEmpty(App.Core.Security.SecretProtector.Unprotect(a.Parola)),
                    a.EkHedef, a.EkKlasor, a.FtpAdres, a.FtpKullanici, a.FtpSsl,
                    ftpSifreVar = !string.IsNullOrEmpty(App.Core.Security.SecretProtector.Unprotect(a.FtpSifre)),
                    a.SonYedek, a.SonDurum },
                varsayilanKlasor = Path.Combine(y.VeriKoku, "yedekler"),
                aktifKlasor = y.Klasor(a),
                dosyalar = y.Liste(),
                calisiyor = y.Calisan,
                bekleyenGeriYukleme = File.Exists(restorePath) ? File.ReadAllText(restorePath) : null,
            });
        }).Yetki("yonetici");

        g.MapPut("/ayarlar", (HttpContext c, AyarIstegi i, YedekServisi y, IslemKaydi kayit) =>
        {
            try
            {
                // The nullable flags are compared with true, so an omitted or null flag means the
                // stored secret is kept.
                y.AyarlariKaydet(i.Ayarlar, i.ParolayiSil == true, i.FtpSifresiniSil == true);
                // The log entry holds only the period and extra target, never passwords.
                kayit.Yaz(c.KullaniciAdi(), c.Ip(), "Yedekleme ayarları",
                    i.Ayarlar.Periyot + ", ek hedef " + i.Ayarlar.EkHedef, "Tamam");
                return Results.Json(new { basarili = true });
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
            {
                // Only IO, access and argument errors become an error response; any other
                // exception propagates out of the handler.
                return OturumYardimcilari.Hata("Ayar kaydedilemedi: " + e.Message);
            }
        }).Yetki("yonetici");

        g.MapPost("/al", async (HttpContext c, YedekServisi y, IslemKaydi kayit) =>
        {
            try
            {
                // The request's abort token is passed, so a client that disconnects cancels the
                // running backup.
                var (dosya, manifest, sonuc) = await y.YedekAlAsync(c.KullaniciAdi(), false, c.RequestAborted);
                kayit.Yaz(c.KullaniciAdi(), c.Ip(), "Yedek al", Path.GetFileName(dosya), "Tamam");
                // The size is read from disk after the backup finishes, not taken from the
                // service's result.
                return Results.Json(new { basarili = true, ad = Path.GetFileName(dosya),
                    boyut = new FileInfo(dosya).Length, manifest, sonuc });
            }
            catch (InvalidOperationException e)
            {
                // An InvalidOperationException from the service is returned with its own message
                // as 409 Conflict.
                return OturumYardimcilari.Hata(e.Message, StatusCodes.Status409Conflict);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return OturumYardimcilari.Hata("Yedek alınamadı: " + e.Message);
            }
        }).Yetki("yonetici");

        g.MapGet("/indir", (HttpContext c, string ad, YedekServisi y, IslemKaydi kayit) =>
        {
            // A missing query value is passed as an empty string; the file served is the path Yol
            // returns, while the raw name is used only as the download name and in the log.
            var yol = y.Yol(ad ?? "");
            if (yol is null) return OturumYardimcilari.Hata("Yedek bulunamadı.", StatusCodes.Status404NotFound);
            kayit.Yaz(c.KullaniciAdi(), c.Ip(), "Yedek indir", ad!, "Tamam");
            // Range processing lets clients fetch large archives in parts or resume a download.
            return Results.File(yol, "application/zip", ad, enableRangeProcessing: true);
        }).Yetki("yonetici");

        g.MapDelete("", (HttpContext c, string ad, YedekServisi y, IslemKaydi kayit) =>
        {
            var yol = y.Yol(ad ?? "");
            if (yol is null) return OturumYardimcilari.Hata("Yedek bulunamadı.", StatusCodes.Status404NotFound);
            // If File.Delete throws, nothing here catches it and no log entry is written.
            File.Delete(yol);
            kayit.Yaz(c.KullaniciAdi(), c.Ip(), "Yedek sil", ad!, "Tamam");
            return Results.Json(new { basarili = true });
        }).Yetki("yonetici");

        // Geri yükleme iki yoldan gelebilir: sunucudaki bir yedeğin adı JSON ile ya da
        // yüklenen zip çok biçimli form ile. Yüklenen dosya geçici olarak saklanır ve iş bitince silinir.
        g.MapPost("/geri-yukle", async (HttpContext c, YedekServisi y, IslemKaydi kayit) =>
        {
            // Declared outside the try so the finally block can remove the uploaded copy after
            // early returns and exceptions alike.
            string? gecici = null;
            try
            {
                string yol, kaynak;
                string? parola;
                if (c.Request.HasFormContentType)
                {
                    // The per-request body limit must be raised before the form is read; if the
                    // feature is read-only, the server's existing limit stays in force.
                    var maxFeature = c.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
                    if (maxFeature is not null && !maxFeature.IsReadOnly)
                        maxFeature.MaxRequestBodySize = EnBuyukYedekYukleme;

                    // The multipart limit is raised too, because FormOptions otherwise applies its
                    // own smaller default.
                    var form = await c.Request.ReadFormAsync(new Microsoft.AspNetCore.Http.Features.FormOptions
                    {
                        MultipartBodyLengthLimit = EnBuyukYedekYukleme,
                    }, c.RequestAborted);
                    // Only the first uploaded file is used; any others are ignored.
                    if (form.Files.FirstOrDefault() is not { } dosya)
                        return OturumYardimcilari.Hata("Yedek dosyası gönderilmedi.", StatusCodes.Status400BadRequest);
                    // The GUID keeps concurrent uploads from writing to the same temp file.
                    gecici = Path.Combine(Path.GetTempPath(), "selvabex-yuklenen-yedek-" + Guid.NewGuid().ToString("N") + ".zip");
                    // Both streams are disposed before the restore starts, so the temp file is
                    // fully written and closed when GeriYukleAsync opens it.
                    await using (var ak = System.IO.File.Create(gecici))
                    await using (var kaynakAk = dosya.OpenReadStream())
                        await kaynakAk.CopyToAsync(ak, c.RequestAborted);
                    yol = gecici;
                    // The archive password comes from the "parola" form field; an empty value
                    // becomes null below.
                    parola = form["parola"].FirstOrDefault();
                    kaynak = Path.GetFileName(dosya.FileName);
                }
                else
                {
                    // A malformed JSON body throws JsonException, which is caught below as a
                    // generic restore error.
                    var r = await c.Request.ReadFromJsonAsync<GeriYukleIstegi>(c.RequestAborted);
                    var bulunan = y.Yol(r?.Ad ?? "");
                    if (bulunan is null)
                        return OturumYardimcilari.Hata("Yedek bulunamadı.", StatusCodes.Status404NotFound);
                    yol = bulunan;
                    parola = r!.Parola;
                    kaynak = r.Ad;
                }
                // An empty password is turned into null, so "" and a missing password are treated
                // the same.
                var plan = await y.GeriYukleAsync(
                    yol, string.IsNullOrEmpty(parola) ? null : parola, c.KullaniciAdi(),
                    c.RequestAborted);
                // Example detail: "x.zip: 12 dosya + veritabanı" when the plan includes a database
                // dump, just "x.zip: 12 dosya" otherwise.
                kayit.Yaz(c.KullaniciAdi(), c.Ip(), "Yedekten geri yükle",
                    kaynak + ": "
                    + plan.StagedFiles + " dosya" + (plan.DatabaseDumpPath is null ? "" : " + veritabanı"),
                    "Tamam");
                // planda returns the manifest's secrets field next to gizliBilgilerGeri, so the
                // client can compare what the archive listed with what was restored.
                return Results.Json(new { basarili = true, plan.Manifest,
                    plan.StagedFiles, veritabaniVar = plan.DatabaseDumpPath is not null,
                    gizliBilgilerGeri = plan.SecretsRestored, planda = plan.Manifest.GizliBilgiler });
            }
            catch (InvalidDataException e)
            {
                // InvalidDataException is returned with its message and Hata's default status.
                return OturumYardimcilari.Hata(e.Message);
            }
            catch (InvalidOperationException e)
            {
                return OturumYardimcilari.Hata(e.Message, StatusCodes.Status409Conflict);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
            {
                return OturumYardimcilari.Hata("Geri yüklenemedi: " + e.Message);
            }
            finally
            {
                // A failed temp-file delete is swallowed so cleanup cannot replace the real
                // response.
                if (gecici is not null) try { System.IO.File.Delete(gecici); } catch { /* geçici dosyayı silemedi*/ }
            }
        }).Yetki("yonetici");

        // Bekleyen geri yüklemeyi iptal eder.
        g.MapPost("/geri-yukle/iptal", (HttpContext c, YedekServisi y, IslemKaydi kayit) =>
        {
            // Cancellation is delegated to BackupArchive on the data root; the log entry has an
            // empty detail.
            App.Core.Backup.BackupArchive.CancelPendingRestore(y.VeriKoku);
            kayit.Yaz(c.KullaniciAdi(), c.Ip(), "Geri yüklemeyi iptal et", "", "Tamam");
            return Results.Json(new { basarili = true });
        }).Yetki("yonetici");

        // Bildirimler
        var b = app.MapGroup("/api/bildirim");
        b.MapGet("", (SunucuAyarlari ayar) =>
        {
            // Settings are loaded from disk on each request.
            var a = Notifier.Load(ayar.VeriKoku);
            // The event types and the machine name, as the default station name, are sent
            // alongside the settings.
            return Results.Json(new
            {
                ayarlar = new
                {
                    a.TelegramAcik, a.TelegramSohbetler,
                    telegramJetonVar = !string.IsNullOrEmpty(App.Core.Security.SecretProtector.Unprotect(a.TelegramJeton)),
                    a.EpostaAcik, a.SmtpSunucu, a.SmtpPort, a.SmtpSsl, a.SmtpKullanici,
                    sifreVar = !string.IsNullOrEmpty(App.Core.Security.SecretProtector.Unprotect(a.SmtpSifre)),
                    a.Gonderen, a.Alicilar, a.Olaylar, a.SessizDakika,
                    a.IstasyonAdi,
                },
                olaylar = Notifier.OlayTurleri.Select(o => new { anahtar = o.Anahtar, ad = o.Ad, aciklama = o.Aciklama }),
                varsayilanIstasyonAdi = System.Environment.MachineName,
            });
        }).Yetki("yonetici");

        b.MapPut("", (HttpContext c, BildirimIstegi i, SunucuAyarlari ayar, IslemKaydi kayit) =>
        {
            // The stored settings are loaded so that secret fields left blank in the request keep
            // their previous values.
            var eski = Notifier.Load(ayar.VeriKoku);
            // The token counts as blank when empty or whitespace and is trimmed otherwise; the
            // SMTP password counts as blank only when empty and is stored untrimmed. A true delete
            // flag sets the field to null whatever the request contains.
            var a = i.Ayarlar;
            // Gizli alanlar boş gelirse eski değeri korunur; silmek için ayrı bir onay gerekir.
            a.TelegramJeton = i.JetonuSil == true ? null
                : string.IsNullOrWhiteSpace(a.TelegramJeton) ? eski.TelegramJeton : a.TelegramJeton.Trim();
            a.SmtpSifre = i.SifreyiSil == true ? null
                : string.IsNullOrEmpty(a.SmtpSifre) ? eski.SmtpSifre : a.SmtpSifre;
            // The whole settings object from the request is saved, with the two secret fields
            // merged as above.
            Notifier.Save(ayar.VeriKoku, a);
            kayit.Yaz(c.KullaniciAdi(), c.Ip(), "Bildirim ayarları",
                "Telegram " + (a.TelegramAcik ? "açık" : "kapalı") + ", e-posta " + (a.EpostaAcik ? "açık" : "kapalı"), "Tamam");
            return Results.Json(new { basarili = true });
        }).Yetki("yonetici");

        b.MapPost("/dene", async (HttpContext c, SunucuAyarlari ayar) =>
        {
            // Sends a test using the saved settings and returns the result as is.
            var sonuc = await Notifier.SendTestAsync(ayar.VeriKoku, null, c.RequestAborted);
            return Results.Json(new { sonuc });
        }).Yetki("yonetici");

        b.MapPost("/telegram-sohbetler", async (HttpContext c, SohbetIstegi i, SunucuAyarlari ayar) =>
        {
            // Jeton kutucukta yazılıysa onu kullanır (henüz kayıtlı olmayan yeni bir jetonla da
            // bakılabilsin diye); boşsa kayıtlı olanı.
            var jeton = !string.IsNullOrWhiteSpace(i.Jeton)
                ? i.Jeton.Trim()
                : App.Core.Security.SecretProtector.Unprotect(Notifier.Load(ayar.VeriKoku).TelegramJeton) ?? "";
            // Reached when the request had no token and the stored one is missing or decrypts to
            // empty; returns 400.
            if (jeton.Length == 0)
                return OturumYardimcilari.Hata("Önce bot jetonunu yazın.", StatusCodes.Status400BadRequest);
            try
            {
                // Network, timeout, JSON and missing-key failures from the lookup become an error
                // response; other exceptions propagate.
                var sohbetler = await Notifier.FindTelegramChatsAsync(jeton, c.RequestAborted);
                return Results.Json(new { sohbetler = sohbetler.Select(x => new { sohbetId = x.Id, ad = x.Ad }) });
            }
            catch (Exception e) when (e is InvalidOperationException or HttpRequestException
                or TaskCanceledException or JsonException or KeyNotFoundException)
            {
                return OturumYardimcilari.Hata("Telegram'a ulaşılamadı: " + e.Message);
            }
        }).Yetki("yonetici");
    }

    /// <summary>
    /// The delete flags are nullable so older clients may omit them; only an explicit true deletes.
    /// </summary>
    public sealed record AyarIstegi(YedekAyarlari Ayarlar, bool? ParolayiSil, bool? FtpSifresiniSil);
    public sealed record GeriYukleIstegi(string Ad, string Parola);
    public sealed record SohbetIstegi(string Jeton);
    public sealed record BildirimIstegi(NotificationSettings Ayarlar, bool? JetonuSil, bool? SifreyiSil);
}
