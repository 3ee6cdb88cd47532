/*
 * Tests the weekly schedule, recording plan, backup and notification routes against one signed-in
 * server shared by the whole class. It then checks the scheduling, backup-time, archive and
 * secret-protection rules directly. xUnit builds TakvimYedekOrtami once for the class. It opens an
 * SMTP receiver on a free loopback port and a local HTTP answerer for the Telegram Bot API, and
 * points the server at that answerer through an environment variable before the server is started.
 * Because the server and its data folder are shared, each test writes the settings it needs before
 * reading them back.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using LanviTec.App.Core.Backup;
using LanviTec.App.Core.Playout;
using LanviTec.App.Core.Security;
using LanviTec.Server.Yedek;

namespace LanviTec.Tests.Sunucu;

/// <summary>
/// One server for the class, signed in, with an SMTP receiver (stubs/SmtpAlici) and a local
/// Telegram Bot API answer (SELVABEX_TELEGRAM_API) on this machine.
/// </summary>
public sealed class TakvimYedekOrtami : IDisposable
{
    /// <summary>
    /// The SMTP receiver writes received mail into this temporary folder, and the e-mail test reads
    /// it from there.
    /// </summary>
    public readonly string Posta = Directory.CreateTempSubdirectory("lanvitec-posta-").FullName;
    public readonly int SmtpPort;
    readonly CancellationTokenSource _iptal = new();
    /// <summary>
    /// Only the getUpdates path for token 1:A gets a 200 answer. It holds messages from two chats
    /// plus a channel post that reuses chat -5. Any other path gets 401, as a rejected token would.
    /// </summary>
    readonly YerelHttp _telegram = new(yol => yol == "/bot1:A/getUpdates"
        ? (200, """{"ok":true,"result":[{"message":{"chat":{"id":-5,"title":"Reji"}}},{"message":{"chat":{"id":7,"first_name":"Ayşe","last_name":"Kaya"}}},{"channel_post":{"chat":{"id":-5,"title":"Başka"}}}]}""")
        : (401, """{"ok":false,"description":"Unauthorized"}"""));
    public readonly SunucuSureci Sunucu;
    public readonly HttpClient Http;

    public TakvimYedekOrtami()
    {
        // Port 0 lets the system choose a free port, which is read back after Start so the
        // notification settings can use it.
        var smtp = new TcpListener(IPAddress.Loopback, 0);
        smtp.Start();
        SmtpPort = ((IPEndPoint)smtp.LocalEndpoint).Port;
        // The receive loop runs in the background until _iptal is cancelled in Dispose.
        _ = LanviTec.Stubs.SmtpAlici.Dinle(smtp, Posta, _iptal.Token);
        Environment.SetEnvironmentVariable("SELVABEX_TELEGRAM_API", _telegram.Adres);
        Sunucu = new SunucuSureci();
        Http = Sunucu.Istemci();
        // A constructor cannot await, so first setup is run synchronously. Every test then uses
        // Http signed in as admin.
        Sunucu.IlkKurulum(Http, "admin").GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        _iptal.Cancel();
        _telegram.Dispose();
        Sunucu.Dispose();
    }
}

/// <summary>
/// xUnit passes the one shared fixture to each test instance.
/// </summary>
public class TakvimYedekTestleri(TakvimYedekOrtami o) : IClassFixture<TakvimYedekOrtami>
{
    readonly HttpClient http = o.Http;
    string Veri => o.Sunucu.VeriKoku;

    /// <summary>
    /// Sends any method with an optional JSON body and returns the status and the parsed body. An
    /// empty body yields a default JsonElement, whose properties must not be read.
    /// </summary>
    async Task<(HttpStatusCode Kod, JsonElement Govde)> Gonder(HttpMethod yontem, string yol, object? govde = null)
    {
        using var r = await http.SendAsync(new HttpRequestMessage(yontem, yol) { Content = govde is null ? null : JsonContent.Create(govde) });
        var metin = await r.Content.ReadAsStringAsync();
        return (r.StatusCode, metin.Length > 0 ? JsonDocument.Parse(metin).RootElement : default);
    }

    // ---------------------------------------------------------------- jobs through the server

    [Fact]
    public async Task Takvim_kaydedilir_bicimlenir_ve_siradaki_olaylari_verir()
    {
        Directory.CreateDirectory(Path.Combine(Veri, "data", "playlists"));
        File.WriteAllText(Path.Combine(Veri, "data", "playlists", "Sabah.json"), "{}");
        // Only Sabah.json exists, so an entry naming the Gece playlist is refused.
        var (kod, hata) = await Gonder(HttpMethod.Put, "/api/takvim", new { kayitlar = new[] { new { ad = "Yok", gunler = new[] { 1 }, saat = "10:00", liste = "Gece" } } });
        Assert.Equal(HttpStatusCode.BadRequest, kod);
        Assert.Contains("Kayıtlı liste bulunamadı", hata.GetProperty("hata").GetString());

        (kod, _) = await Gonder(HttpMethod.Put, "/api/takvim", new { kayitlar = new object[] {
            new { id = "kötü id!", ad = " Sabah ", gunler = new[] { 3, 1, 3 }, saat = "9:05", liste = "sabah" },
            new { id = "her1", ad = "Her gün", gunler = new[] { 1, 2, 3, 4, 5, 6, 7 }, saat = "20:00", liste = "Sabah", kip = "yumusak", davranis = "ekle" } } });
        Assert.Equal(HttpStatusCode.OK, kod);
        var (_, g) = await Gonder(HttpMethod.Get, "/api/takvim");
        var k = g.GetProperty("kayitlar");
        // The stored entry shows the cleanup: name trimmed, days sorted with duplicates removed,
        // and 9:05 padded to 09:05:00. The invalid id is replaced by a 32-character one, and the
        // lowercase playlist name was accepted.
        Assert.Equal("Sabah|1,3|09:05:00|32", $"{k[0].GetProperty("ad")}|{string.Join(",", k[0].GetProperty("gunler").EnumerateArray())}|{k[0].GetProperty("saat")}|{k[0].GetProperty("id").GetString()!.Length}");
        // At least seven upcoming events are expected because the second entry runs on all seven
        // days.
        Assert.True(g.GetProperty("siradaki").GetArrayLength() >= 7);
        // The saved schedule file is read back directly to confirm both entries reached disk.
        Assert.Equal(2, WeeklySchedule.Oku(Path.Combine(Veri, "data", "takvim.json")).Kayitlar.Count);
    }

    [Fact]
    public async Task Kayit_plani_kaydedilir_ve_gecersiz_ad_reddedilir()
    {
        var (kod, _) = await Gonder(HttpMethod.Put, "/api/kayit-plani", new { planlar = new object[] {
            new { ad = "Gece", gunler = new[] { 5, 1 }, baslangic = "22:00", bitis = "2:00", kaynak = "program" },
            new { id = "t1", ad = "Temiz", gunler = new[] { 6 }, baslangic = "08:00:00", bitis = "09:30", kaynak = "temiz" } } });
        Assert.Equal(HttpStatusCode.OK, kod);
        var (_, g) = await Gonder(HttpMethod.Get, "/api/kayit-plani");
        // End times are padded to hh:mm:ss. The 22:00 to 2:00 plan is kept even though it ends
        // before it starts.
        Assert.Equal("02:00:00,09:30:00", string.Join(",", g.GetProperty("planlar").EnumerateArray().Select(p => p.GetProperty("bitis"))));
        (kod, _) = await Gonder(HttpMethod.Put, "/api/kayit-plani", new { planlar = new[] { new { ad = "a/b", gunler = new[] { 1 }, baslangic = "10:00", bitis = "11:00" } } });
        Assert.Equal(HttpStatusCode.BadRequest, kod);
        // A name with a slash is refused, and the file still holds the two earlier plans, so a
        // refused save leaves stored plans untouched.
        Assert.Equal(2, RecordingPlan.Oku(Path.Combine(Veri, "data", "kayit-plani.json")).Planlar.Count);
    }

    [Fact]
    public async Task Yedek_ayarlari_sinirlanir_ve_parolalar_korunarak_saklanir()
    {
        // The unknown period becomes gunluk and hour 30 becomes 23. Passwords are stored in a form
        // that does not contain the plain text.
        await Gonder(HttpMethod.Put, "/api/yedek/ayarlar", new { ayarlar = new { periyot = "bilinmez", saat = 30, parola = "P.1", ftpSifre = "F.1" } });
        var dosya = File.ReadAllText(Path.Combine(Veri, "data", "web", "yedek-ayarlari.json"));
        Assert.DoesNotContain("P.1", dosya);
        var (_, g) = await Gonder(HttpMethod.Get, "/api/yedek");
        var a = g.GetProperty("ayarlar");
        Assert.Equal("gunluk|23|True|True", $"{a.GetProperty("periyot")}|{a.GetProperty("saat")}|{a.GetProperty("parolaVar")}|{a.GetProperty("ftpSifreVar")}");
        // An empty password keeps the stored one; the delete flag drops it.
        await Gonder(HttpMethod.Put, "/api/yedek/ayarlar", new { ayarlar = new { periyot = "kapali" }, parolayiSil = true });
        (_, g) = await Gonder(HttpMethod.Get, "/api/yedek");
        // The second save sent no passwords. The FTP password was kept and only the flagged backup
        // password was removed.
        Assert.Equal("False|True", $"{g.GetProperty("ayarlar").GetProperty("parolaVar")}|{g.GetProperty("ayarlar").GetProperty("ftpSifreVar")}");
    }

    [Fact]
    public async Task Yedek_veritabaniyla_alinir_ek_klasore_kopyalanir_indirilir_ve_silinir()
    {
        // The extra target folder sits inside this server's data root.
        var ek = Path.Combine(Veri, "ek-hedef");
        await Gonder(HttpMethod.Put, "/api/yedek/ayarlar", new { ayarlar = new { periyot = "kapali", ekHedef = "klasor", ekKlasor = ek } });
        var (kod, g) = await Gonder(HttpMethod.Post, "/api/yedek/al");
        Assert.Equal(HttpStatusCode.OK, kod);
        var ad = g.GetProperty("ad").GetString()!;
        // The manifest must report a database dump. The body is passed as the failure message so
        // the reason shows.
        Assert.True(g.GetProperty("manifest").GetProperty("veritabani").GetBoolean(), g.ToString());
        Assert.True(File.Exists(Path.Combine(ek, ad)));

        using (var z = new ZipArchive(await http.GetStreamAsync("/api/yedek/indir?ad=" + ad)))
            Assert.Subset(z.Entries.Select(e => e.FullName).ToHashSet(), new HashSet<string> { "manifest.json", "veritabani.sql", "dosyalar/data/web/yedek-ayarlari.json" });
        // A name with .. is answered NotFound rather than serving a file outside the backup
        // folder.
        Assert.Equal(HttpStatusCode.NotFound, (await Gonder(HttpMethod.Get, "/api/yedek/indir?ad=../data/web/kullanicilar.json")).Kod);
        Assert.Equal(HttpStatusCode.OK, (await Gonder(HttpMethod.Delete, "/api/yedek?ad=" + ad)).Kod);
        // The backup is already gone, so the second delete finds nothing.
        Assert.Equal(HttpStatusCode.NotFound, (await Gonder(HttpMethod.Delete, "/api/yedek?ad=" + ad)).Kod);
    }

    [Fact]
    public async Task Geri_yukleme_hazirlanir_iptal_edilir_ve_playout_acilisinda_uygulanir()
    {
        var liste = Path.Combine(Veri, "data", "playlists", "Geri.json");
        Directory.CreateDirectory(Path.GetDirectoryName(liste)!);
        File.WriteAllText(liste, "eski");
        // Made without a database dump, so the shared database is left as it is.
        Directory.CreateDirectory(Path.Combine(Veri, "yedekler"));
        await BackupArchive.CreateAsync(Veri, Path.Combine(Veri, "yedekler", "selvabex-yedek-test.zip"),
            new BackupArchive.Options { Password = "Dogru.1" }, (_, _) => Task.CompletedTask, default);
        // The archive was made while the playlist said eski. Changing the live file to yeni makes
        // a later restore visible by its content.
        File.WriteAllText(liste, "yeni");

        // The wrong password is caught while the restore is being prepared.
        var (kod, g) = await Gonder(HttpMethod.Post, "/api/yedek/geri-yukle", new { ad = "selvabex-yedek-test.zip", parola = "Yanlis" });
        Assert.Equal("BadRequest Yedek parolası yanlış.", $"{kod} {g.GetProperty("hata")}");
        (kod, g) = await Gonder(HttpMethod.Post, "/api/yedek/geri-yukle", new { ad = "selvabex-yedek-test.zip", parola = "Dogru.1" });
        Assert.Equal(HttpStatusCode.OK, kod);
        Assert.False(g.GetProperty("veritabaniVar").GetBoolean());
        Assert.Equal(JsonValueKind.String, (await Gonder(HttpMethod.Get, "/api/yedek")).Govde.GetProperty("bekleyenGeriYukleme").ValueKind);
        await Gonder(HttpMethod.Post, "/api/yedek/geri-yukle/iptal");
        Assert.Equal(JsonValueKind.Null, (await Gonder(HttpMethod.Get, "/api/yedek")).Govde.GetProperty("bekleyenGeriYukleme").ValueKind);
        // After cancelling, nothing is pending, so applying restores no files and returns 0.
        Assert.Equal(0, BackupArchive.ApplyPendingRestore(Veri, _ => { }));

        await Gonder(HttpMethod.Post, "/api/yedek/geri-yukle", new { ad = "selvabex-yedek-test.zip", parola = "Dogru.1" });
        // As 003 App.xaml.cs does at start, before any window opens.
        Assert.True(BackupArchive.ApplyPendingRestore(Veri, _ => { }) > 0);
        // Applying brings back eski and keeps the replaced yeni copy under geri-yukleme.
        Assert.Equal("eski", File.ReadAllText(liste));
        var onceki = Directory.GetFiles(Path.Combine(Veri, "geri-yukleme"), "Geri.json", SearchOption.AllDirectories);
        Assert.Equal("yeni", File.ReadAllText(Assert.Single(onceki)));
    }

    [Fact]
    public async Task Bildirim_ayarlari_kaydedilir_ve_deneme_epostasi_smtp_sunucusuna_gider()
    {
        // Builds the same settings each time, with only the recipients changing. The port is the
        // fixture's SMTP receiver.
        object Ayar(string alicilar) => new { ayarlar = new { epostaAcik = true, smtpSunucu = "127.0.0.1", smtpPort = o.SmtpPort, smtpSsl = false,
            smtpSifre = "S.1", gonderen = "playout@istasyon.local", alicilar, istasyonAdi = "Test TV" } };
        await Gonder(HttpMethod.Put, "/api/bildirim", Ayar(""));
        var (_, g) = await Gonder(HttpMethod.Post, "/api/bildirim/dene");
        // With no recipients the test mail is not sent, and the first result line says that the
        // server or recipients are missing.
        Assert.Equal("E-posta: sunucu ya da alıcı eksik.", g.GetProperty("sonuc")[0].GetString());

        await Gonder(HttpMethod.Put, "/api/bildirim", Ayar("a@istasyon.local; b@istasyon.local"));
        // Only the sifreVar flag shows that a password is stored.
        Assert.True((await Gonder(HttpMethod.Get, "/api/bildirim")).Govde.GetProperty("ayarlar").GetProperty("sifreVar").GetBoolean());
        (_, g) = await Gonder(HttpMethod.Post, "/api/bildirim/dene");
        Assert.Contains("gönderildi", g.GetProperty("sonuc")[0].GetString());
        // The message is picked out by its subject text because the folder may hold more than one
        // mail.
        var eposta = Directory.GetFiles(o.Posta).Select(File.ReadAllText).Single(e => e.Contains("Deneme bildirimi"));
        // Recipients separated by a semicolon appear comma-separated in the To header.
        Assert.Contains("To: a@istasyon.local, b@istasyon.local", eposta);
        Assert.Contains("Subject: [Test TV] Deneme bildirimi", eposta);
    }

    [Fact]
    public async Task Telegram_sohbetleri_jetonla_bulunur()
    {
        var (_, g) = await Gonder(HttpMethod.Post, "/api/bildirim/telegram-sohbetler", new { jeton = " 1:A " });
        // The spaced token still reaches the 1:A path, so tokens are trimmed. Chats are listed
        // once each in first-seen order, so the channel post reusing -5 adds nothing. A private
        // chat is named by first and last name.
        Assert.Equal("-5 Reji|7 Ayşe Kaya", string.Join("|", g.GetProperty("sohbetler").EnumerateArray().Select(s => $"{s.GetProperty("sohbetId")} {s.GetProperty("ad")}")));
        (_, g) = await Gonder(HttpMethod.Post, "/api/bildirim/telegram-sohbetler", new { jeton = "2:B" });
        // Any other token gets 401 from the fixture, which is reported as an invalid token.
        Assert.Equal("Telegram'a ulaşılamadı: Telegram: jeton geçersiz", g.GetProperty("hata").GetString());
    }

    // ---------------------------------------------------------------- rules the jobs rest on

    // Wednesday 16 Dec 2026, 10:00.
    static readonly DateTime Carsamba = new(2026, 12, 16, 10, 0, 0);

    [Theory]
    [InlineData("3", "20:00", "2026-12-16 20:00")]  // later today
    [InlineData("3", "09:59:30", "2026-12-16 09:59:30")] // within the one-minute grace
    [InlineData("3", "09:58", "2026-12-23 09:58")]  // passed: next week
    [InlineData("7,1", "08:00", "2026-12-20 08:00")] // 7 is Sunday
    [InlineData("", "08:00", null)]
    [InlineData("1", "24:00", null)]
    public void Takvim_sonraki_olay(string gunler, string saat, string? beklenen)
    {
        // The day list is parsed from the comma text, and seconds are compared only when the time
        // has them. An empty day list or the out-of-range 24:00 gives null rather than an
        // exception.
        var k = new TakvimKaydi { Gunler = gunler.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList(), Saat = saat };
        Assert.Equal(beklenen, WeeklySchedule.SonrakiOlay(k, Carsamba)?.ToString("yyyy-MM-dd HH:mm" + (saat.Length > 5 ? ":ss" : "")));
    }

    [Fact]
    public void Takvim_hazirlik_penceresindeki_uygulanmamis_acik_kayitlari_verir()
    {
        // Every entry is for Wednesday with a 15-minute lead. At 10:00, a (10:10) and d (10:14)
        // fall in the lead window and b (10:20) does not. c is switched off, and d is already
        // applied for this time, which leaves only a.
        TakvimKaydi K(string id, string saat, bool acik = true) => new() { Id = id, Gunler = [3], Saat = saat, Liste = "L", OnceDakika = 15, Acik = acik };
        var belge = new TakvimBelgesi { Kayitlar = [K("a", "10:10"), K("b", "10:20"), K("c", "10:05", false), K("d", "10:14")] };
        var uygulanan = new Dictionary<string, DateTime> { ["d"] = Carsamba.AddMinutes(14) };
        Assert.Equal("a", string.Join(",", WeeklySchedule.Uygulanacaklar(belge, uygulanan, Carsamba).Select(x => x.Kayit.Id)));
        // Olaylar lists the enabled entries in time order whatever has been applied or is outside
        // the lead window, so only c is left out.
        Assert.Equal("a,d,b", string.Join(",", WeeklySchedule.Olaylar(belge, Carsamba, 1).Select(x => x.Kayit.Id)));
    }

    [Theory]
    [InlineData("2026-12-14 23:00", true)]  // Monday's window
    [InlineData("2026-12-15 01:59", true)]  // runs past midnight into Tuesday
    [InlineData("2026-12-15 02:00", false)] // the end is exclusive
    [InlineData("2026-12-15 22:30", false)] // Tuesday has no plan
    public void Kayit_plani_gece_yarisini_asan_pencere(string simdi, bool acik)
    {
        var p = new KayitPlani { Gunler = [1], Baslangic = "22:00:00", Bitis = "02:00:00" };
        // The window belongs to the day it starts on, so listing only Monday covers the hours past
        // midnight too.
        Assert.Equal(acik, RecordingPlan.AktifPencere(p, DateTime.Parse(simdi)) is not null);
    }

    [Theory]
    [InlineData("gunluk", null, "2026-12-16 04:00", true)]
    [InlineData("gunluk", "2026-12-16 03:30", "2026-12-16 04:00", false)] // today's already taken
    [InlineData("gunluk", "2026-12-15 03:30", "2026-12-16 02:00", false)] // hour not reached
    [InlineData("haftalik", "2026-12-13 03:00", "2026-12-16 10:00", true)] // Monday's missed
    [InlineData("haftalik", "2026-12-14 03:05", "2026-12-16 10:00", false)]
    [InlineData("aylik", "2026-11-02 03:00", "2026-12-01 10:00", true)]
    [InlineData("saatlik", "2026-12-16 09:30", "2026-12-16 10:00", false)]
    [InlineData("kapali", null, "2026-12-16 10:00", false)]
    public void Otomatik_yedek_zamani(string periyot, string? son, string simdi, bool beklenen)
    {
        // The settings give hour 3, weekly on day 1 and monthly on day 1. A backup is due once the
        // hour is reached and nothing has been taken since the latest scheduled moment. So a
        // weekly backup from before Monday's 03:00 is due on Wednesday, while one at 03:05 that
        // Monday is not.
        var a = new YedekAyarlari { Periyot = periyot, Saat = 3, HaftaGunu = 1, AyGunu = 1, SonYedek = son is null ? null : DateTime.Parse(son) };
        Assert.Equal(beklenen, YedekServisi.ZamaniGeldi(a, DateTime.Parse(simdi)));
    }

    [Fact]
    public async Task Yedek_arsivi_dokum_hatasini_uyari_yapar_haric_klasorleri_almaz_ve_parolayi_denetler()
    {
        using var gecici = new GeciciKlasor("lanvitec-arsiv-");
        var kok = gecici.Yol;
        // Creates a data file, an older backup, a log and a thumbnail. Only data/a.json is
        // archived, which shows that the backup folder, logs and thumbnails are excluded.
        foreach (var f in new[] { "data/a.json", "yedekler/eski.zip", "data/logs/x.log", "data/thumbnails/t.jpg" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(kok, f))!);
            File.WriteAllText(Path.Combine(kok, f), f);
        }
        var zip = Path.Combine(kok, "yedekler", "y.zip");
        // The dump delegate throws, yet the archive is still written. The failure becomes a
        // warning and Veritabani is false.
        var m = await BackupArchive.CreateAsync(kok, zip, new BackupArchive.Options(), (_, _) => throw new IOException("yok"), default);
        Assert.Equal("1 False Veritabanı dökümü alınamadı: yok", $"{m.DosyaSayisi} {m.Veritabani} {string.Join(";", m.Uyarilar)}");
        using (var z = ZipFile.OpenRead(zip))
            Assert.Equal("dosyalar/data/a.json,manifest.json", string.Join(",", z.Entries.Select(e => e.FullName)));

        // The same path is reused with a password. Staging then refuses no password and a wrong
        // one with different messages, and an empty file is not a valid archive.
        await BackupArchive.CreateAsync(kok, zip, new BackupArchive.Options { Password = "p" }, (_, _) => Task.CompletedTask, default);
        Assert.Contains("parolalı", Assert.Throws<InvalidDataException>(() => BackupArchive.StageRestore(zip, kok, null)).Message);
        Assert.Contains("yanlış", Assert.Throws<InvalidDataException>(() => BackupArchive.StageRestore(zip, kok, "q")).Message);
        File.WriteAllText(Path.Combine(kok, "bos.zip"), "");
        Assert.ThrowsAny<InvalidDataException>(() => BackupArchive.StageRestore(Path.Combine(kok, "bos.zip"), kok, null));
        // With the right password exactly one file is staged, matching the single archived file.
        Assert.Equal(1, BackupArchive.StageRestore(zip, kok, "p").StagedFiles);
    }

    [Fact]
    public void Gizli_bilgi_korunur_ve_geri_acilir()
    {
        var k = SecretProtector.Protect("Sır.123");
        Assert.StartsWith(SecretProtector.Prefix, k);
        // Text that already has Prefix is returned as it is, so protecting a stored value again
        // does not wrap it twice.
        Assert.Equal(k, SecretProtector.Protect(k));
        Assert.Equal("Sır.123", SecretProtector.Unprotect(k));
        Assert.Equal("duz", SecretProtector.Unprotect("duz"));
        // Text without the prefix comes back unchanged. A prefixed value that does not open gives
        // an empty string instead of throwing.
        Assert.Equal("", SecretProtector.Unprotect(SecretProtector.Prefix + "Ym96dWs="));
    }
}
