/*
 * Tests settings file handling, the schedule push to a remote HTTP endpoint, the speech client and
 * the update check. YerelHttp serves fixed replies on a local port and records each request, so
 * paths, tokens and bodies can be checked.
 */
using System.Text.Json;
using LanviTec.App.Core.Playout;
using LanviTec.App.Helpers;
using LanviTec.App.Models;
using LanviTec.App.Services;

namespace LanviTec.Tests.Playout;

public class ServisTestleri
{
    [Fact]
    public async Task Ayarlar_dosyaya_sirlari_sifreli_yazilir_okunurken_cozulur_bozuk_dosyada_yedege_donulur()
    {
        Environment.SetEnvironmentVariable("SELVABEX_DATA_ROOT", Directory.CreateTempSubdirectory("lanvitec-ayar-").FullName);
        var servis = new AppSettingsService();
        // Creating the service already writes the settings file.
        Assert.True(File.Exists(AppPaths.SettingsFile));
        var a = await servis.LoadAsync();
        a.Stream.StreamKey = "yayin-anahtari";
        a.Stream.ExtraTargets.Add(new StreamTarget { StreamKey = "ek-anahtar" });
        a.RemoteScheduleSync.ApiToken = "api-jetonu";
        await servis.SaveAsync(a);
        var dosya = File.ReadAllText(AppPaths.SettingsFile);
        Assert.DoesNotContain("anahtar", dosya);
        Assert.DoesNotContain("api-jetonu", dosya);
        // The plain values are gone, and exactly three values start with "dpapi:", one per secret.
        Assert.Equal(3, dosya.Split("\"dpapi:").Length - 1);

        var b = await new AppSettingsService().LoadAsync();
        Assert.Equal(("yayin-anahtari", "ek-anahtar", "api-jetonu"), (b.Stream.StreamKey, b.Stream.ExtraTargets[0].StreamKey, b.RemoteScheduleSync.ApiToken));

        // The update saves "yeni" while the backup keeps the state before it. So once the main
        // file is broken, the load returns the older key.
        await servis.UpdateAsync(s => s.Stream.StreamKey = "yeni");
        File.WriteAllText(AppPaths.SettingsFile, "{bozuk");
        Assert.Equal("yayin-anahtari", (await servis.LoadAsync()).Stream.StreamKey);

        File.WriteAllText(AppPaths.SettingsFile + ".bak", "{bozuk");
        // With both files broken, the defaults load, and the broken file is moved aside under a
        // settings.json.bozuk- name.
        Assert.Null((await servis.LoadAsync()).Stream.StreamKey);
        Assert.Single(Directory.GetFiles(AppPaths.DataRoot, "settings.json.bozuk-*"));

        // Eski biçim: düz anahtar, eski veritabanı alanları ve libx264 bir kez çevrilir.
        File.WriteAllText(AppPaths.SettingsFile, """{"Stream":{"StreamKey":"duz","Codec":"libx264"},"RemoteScheduleSync":{"Host":"h","Password":"p"}}""");
        var c = await servis.LoadAsync();
        // Loading the old layout turns libx264 into auto and rewrites the file without Password
        // and with the key encrypted. A libx264 saved after that stays libx264.
        Assert.Equal(("duz", "auto"), (c.Stream.StreamKey, c.Stream.Codec));
        dosya = File.ReadAllText(AppPaths.SettingsFile);
        Assert.DoesNotContain("Password", dosya);
        Assert.DoesNotContain("\"duz\"", dosya);
        c.Stream.Codec = "libx264";
        await servis.SaveAsync(c);
        Assert.Equal("libx264", (await servis.LoadAsync()).Stream.Codec);
    }

    [Fact]
    public async Task Yayin_akisi_uzak_sunucuya_yuvarlanmis_saat_ve_oynanacak_sureyle_gonderilir()
    {
        // Replies 200 with ok given as the string "TRUE", which the sync accepts.
        using var sunucu = new YerelHttp(_ => (200, """{"ok":"TRUE"}"""));
        var ayar = new RemoteScheduleSyncSettings { Enabled = true, ApiUrl = sunucu.Adres + "akis", ApiToken = "j", ChannelName = " ", ApiTimeoutSeconds = 1 };
        var gun = new DateTime(2025, 3, 10);
        await new RemoteScheduleSyncService().SyncAsync(ayar, [
            new PlaylistItem { FileName = "b.mp4", StartTime = gun.AddHours(14).AddMinutes(38).AddSeconds(10), DurationSeconds = 300, TrimStartSeconds = 20 },
            new PlaylistItem { FileName = "yok.mp4" },
            new PlaylistItem { Title = "Canlı\nhaber", SourceType = "decklink", StartTime = gun.AddHours(14).AddMinutes(37).AddSeconds(45), ManualDurationSeconds = 600, DurationSeconds = 5 },
        ]);
        var istek = Assert.Single(sunucu.Istekler);
        Assert.Equal(("/akis", "j"), (istek.Yol, istek.Jeton));
        var j = JsonDocument.Parse(istek.Govde).RootElement;
        // The item with no start time is left out, so count is 2, and a blank channel name is sent
        // as selvabex.
        Assert.Equal(("sync_schedule", "selvabex", 2), (j.GetProperty("action").GetString(), j.GetProperty("channel").GetString(), j.GetProperty("count").GetInt32()));
        var o = j.GetProperty("items").EnumerateArray().ToList();
        // The decklink item is listed last but starts earlier, and it comes first. It is live, its
        // newline becomes a space, and its 600 s manual duration, not its 5 s one, gives end
        // 14:40:00 from 14:30:00.
        Assert.Equal(("Canlı haber", "2025-03-10 14:30:00", "2025-03-10 14:40:00", 600.0, true),
            (o[0].GetProperty("title").GetString(), o[0].GetProperty("scheduled").GetString(), o[0].GetProperty("end").GetString(), o[0].GetProperty("duration_seconds").GetDouble(), o[0].GetProperty("is_live").GetBoolean()));
        // The file item's duration is 300 − 20 s trimmed = 280 s.
        Assert.Equal(("2025-03-10 14:38:10", "2025-03-10 14:40:00", 280.0), (o[1].GetProperty("start").GetString(), o[1].GetProperty("scheduled").GetString(), o[1].GetProperty("duration_seconds").GetDouble()));
        // A 1 s timeout is raised to 5 on the settings object itself.
        Assert.Equal(5, ayar.ApiTimeoutSeconds);

        // Settings that aren't enabled send nothing.
        await new RemoteScheduleSyncService().SyncAsync(new RemoteScheduleSyncSettings { ApiUrl = "yok" }, []);
        Assert.Single(sunucu.Istekler);
    }

    [Theory]
    [InlineData(500, """{"error":"kanal yok"}""", "HTTP 500")]
    [InlineData(200, """{"ok":false,"message":"kaydedilmedi"}""", "kaydedilmedi")]
    [InlineData(200, "düz metin", "düz metin")]
    public async Task Uzak_sunucunun_reddi_hata_olarak_doner(int durum, string yanit, string hata)
    {
        using var sunucu = new YerelHttp(_ => (durum, yanit));
        // A 500 gives "HTTP 500", ok false gives its message, and a body that isn't JSON comes
        // through as text. The ftp address fails the connection test as well.
        var ex = await Assert.ThrowsAsync<Exception>(() => new RemoteScheduleSyncService().SyncAsync(
            new RemoteScheduleSyncSettings { Enabled = true, ApiUrl = sunucu.Adres, ApiToken = "j" }, []));
        Assert.Contains(hata, ex.Message);
        await Assert.ThrowsAsync<Exception>(() => new RemoteScheduleSyncService().TestConnectionAsync(new RemoteScheduleSyncSettings { ApiUrl = "ftp://h/", ApiToken = "j" }));
    }

    [Fact]
    public async Task Konusma_servisinden_altyazi_satirlari_taslak_ve_seslendirme_hatasi_okunur()
    {
        using var sunucu = new YerelHttp(yol => yol.StartsWith("/altyazi")
            ? (200, """{"son":7,"satirlar":[{"id":6,"metin":"Merhaba dünya","ceviri":{"en":"Hello world"}}],"taslak":{"no":8,"metin":"yarım"}}""")
            : (500, """{"hata":"model yüklü değil"}"""));
        using var konusma = new SpeechClient(sunucu.Port);
        var p = await konusma.PollAsync("oturum 1", 5);
        // The session name is URL-encoded and the last seen number is sent as son. SilenceMs is -1
        // when the reply has none.
        Assert.Equal("/altyazi?oturum=oturum%201&son=5", sunucu.Istekler[0].Yol);
        Assert.Equal((7L, -1L), (p.Last, p.SilenceMs));
        var satir = Assert.Single(p.Lines);
        Assert.Equal((6L, "Hello world", "Merhaba dünya", ""), (satir.Id, satir.In("en"), satir.In("tr"), satir.In("de")));
        Assert.False(SpeechText.IsRealDraft(p.Draft));
        Assert.True(SpeechText.IsRealDraft(satir));
        // The result is 12 characters including the ellipsis and space: the 10-character end plus
        // two.
        Assert.Equal("… son sözler", SpeechText.Tail("ilk sözler son sözler", 12));
        // The hata text of a 500 becomes the exception message, while VoicesAsync answers the same
        // 500 with an empty list.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => konusma.SynthesizeAsync("metin", "tr", null));
        Assert.Equal("model yüklü değil", ex.Message);
        Assert.Empty(await konusma.VoicesAsync());
    }

    [Fact]
    public async Task Kurulu_olmayan_surumde_guncelleme_denetimi_kurulum_yok_der()
    {
        // Uygulama açılışta olduğu gibi (App.xaml.cs).
        Velopack.VelopackApp.Build().SetAutoApplyOnStartup(false).Run();
        // An uninstalled build reports success, with no installation and no update, rather than an
        // error.
        var r = await new UpdateService("gece").CheckForUpdatesAsync();
        Assert.True(r.Success, r.ErrorMessage);
        Assert.False(r.AppIsInstalled);
        Assert.False(r.UpdateFound);
    }
}
