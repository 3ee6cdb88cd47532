/*
 * Integration tests for the server's broadcast endpoints. Most tests start a real server process
 * through SunucuSureci and log in with a session cookie. They then check status codes and JSON
 * bodies in four situations: with no playout on the control channel, under per-command permission
 * checks, when reading log and thumbnail files from the data root, and in a full round trip with a
 * fake playout. The fake playout is served by ControlPipeServer under a pipe name derived from the
 * same data root. The last two tests exercise PlayoutKanali and CanliDagitici directly, without a
 * server.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using LanviTec.App.Core.Remote;
using LanviTec.Server.Altyapi;
using static LanviTec.Tests.Sunucu.OturumTestleri;

namespace LanviTec.Tests.Sunucu;

public class YayinTestleri
{
    /// <summary>
    /// Exact error text returned when playout is unreachable; the tests compare it verbatim, both
    /// from the server and from PlayoutKanali.
    /// </summary>
    const string Kapali = "Playout kapalı ya da kontrol kanalı açık değil.";

    [Fact]
    public async Task Playout_kapaliyken_yayin_uclari_kendi_hatasini_verir()
    {
        using var s = new SunucuSureci();
        using var y = await s.Yonetici();
        // Each of these read routes must answer 503 with the same "hata" text; the oge route gets
        // a ref so it passes validation and reaches the channel.
        foreach (var yol in new[] { "/api/yayin/durum", "/api/yayin/liste", "/api/yayin/oge?ref=3" })
        {
            var r = await y.GetAsync(yol);
            Assert.Equal(HttpStatusCode.ServiceUnavailable, r.StatusCode);
            Assert.Equal(Kapali, (await Json(r)).GetProperty("hata").GetString());
        }
        // Without ref the oge route is rejected with 400 before any playout call.
        Assert.Equal(HttpStatusCode.BadRequest, (await y.GetAsync("/api/yayin/oge")).StatusCode);
        // The frame route answers 204 rather than 503 when there is no frame.
        Assert.Equal(HttpStatusCode.NoContent, (await y.GetAsync("/api/yayin/goruntu")).StatusCode);
        var komut = await y.PostAsJsonAsync("/api/yayin/komut", new { komut = "sonraki", args = new { } });
        Assert.Equal(HttpStatusCode.ServiceUnavailable, komut.StatusCode);
        // A plain GET to the live route, without a WebSocket upgrade, is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await y.GetAsync("/api/yayin/canli")).StatusCode);
        // The stream route still opens, and its first line is a JSON object with ok false.
        using var akis = new StreamReader(await y.GetStreamAsync("/api/yayin/akis"));
        Assert.Contains("\"ok\":false", await akis.ReadLineAsync());
        // A new client with no session cookie is refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await s.Istemci().GetAsync("/api/yayin/durum")).StatusCode);
    }

    [Fact]
    public async Task Komut_yetkisi_komut_basina_denetlenir()
    {
        using var s = new SunucuSureci();
        using var y = await s.Yonetici();
        // Creates a user with only the "izle" permission, using the admin session.
        await y.PostAsJsonAsync("/api/kullanicilar", new { kullaniciAdi = "izci", adSoyad = "İz", sifre = "Izle12345", yetkiler = new[] { "izle" } });
        using var izci = await s.Giris("izci", "Izle12345");
        // Each of these four commands is refused with 403 for the read-only user, before playout
        // is asked.
        foreach (var k in new[] { "sonraki", "cikis", "liste.kaydet", "kj.hepsini_kaldir" })
            Assert.Equal(HttpStatusCode.Forbidden, (await izci.PostAsJsonAsync("/api/yayin/komut", new { komut = k, args = new { } })).StatusCode);
        // "izle" ile okunabilen komut playout'a gider.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await izci.PostAsJsonAsync("/api/yayin/komut", new { komut = "liste.sesizleri", args = new { @ref = 1 } })).StatusCode);
        // A command name the server does not know is 400 even for the admin.
        Assert.Equal(HttpStatusCode.BadRequest, (await y.PostAsJsonAsync("/api/yayin/komut", new { komut = "format.c", args = new { } })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await s.Istemci().PostAsJsonAsync("/api/yayin/komut", new { komut = "sonraki" })).StatusCode);
    }

    [Fact]
    public async Task Gunlukler_ve_kucuk_resim_veri_kokunden_okunur()
    {
        using var s = new SunucuSureci();
        using var y = await s.Yonetici();
        // Fixture files go under data/logs in the data root; files named by the current local date
        // are the ones the routes pick by default.
        var log = Path.Combine(s.VeriKoku, "data", "logs");
        var bugun = DateTime.Now;
        Yaz(Path.Combine(log, "yayin-kaydi", $"{bugun:yyyy-MM-dd}.tsv"), "Saat\tOlay\tÖğe\n10:00\tOYNADI\thaber.mp4\n10:30\tOYNADI\tfilm.mp4\n");
        // A second day file, so "günler" lists two days.
        Yaz(Path.Combine(log, "yayin-kaydi", "2026-01-02.tsv"), "Saat\tOlay\tÖğe\n09:00\tOYNADI\teski.mp4\n");
        Yaz(Path.Combine(log, "app", $"selvabex-playout-{bugun:yyyyMMdd}.log"), "a [INF] açıldı\nb [WRN] motor yok\n");
        // Monthly access file: a header, two valid rows of 1800 and 3600 seconds, and a malformed
        // "bozuk" line. Since the total is 5400 and two rows come back, the header and the bad
        // line are skipped. Only the first row marks subtitles, so 1800 / 5400 × 100 = 33.33…,
        // reported as 33.3.
        Yaz(Path.Combine(log, "erisim", $"{bugun:yyyy-MM}.tsv"), "başlık\n"
            + $"{bugun:yyyy-MM-dd} 10:00:00\t{bugun:yyyy-MM-dd} 10:30:00\t1800\tHaber\tevet\tcanlı\thayır\thayır\t7+\t\n"
            + $"{bugun:yyyy-MM-dd} 11:00:00\t{bugun:yyyy-MM-dd} 12:00:00\t3600\tFilm\thayır\t\tevet\tevet\t13+\tŞiddet\nbozuk\n");
        Yaz(Path.Combine(s.VeriKoku, "data", "thumbnails", "oge1.jpg"), "jpg");

        var kayit = await y.GetFromJsonAsync<JsonElement>("/api/yayin/kayit");
        Assert.Equal("film.mp4", kayit.GetProperty("satirlar")[0][2].GetString());
        Assert.Equal(2, kayit.GetProperty("günler").GetArrayLength());
        Assert.Equal("eski.mp4", (await y.GetFromJsonAsync<JsonElement>("/api/yayin/kayit?gun=2026-01-02")).GetProperty("satirlar")[0][2].GetString());
        // An impossible calendar date falls back to today's file, echoed in "gun".
        Assert.Equal($"{bugun:yyyy-MM-dd}", (await y.GetFromJsonAsync<JsonElement>("/api/yayin/kayit?gun=2026-02-30")).GetProperty("gun").GetString());
        var gunluk = await y.GetFromJsonAsync<JsonElement>("/api/yayin/gunluk");
        Assert.Equal("b [WRN] motor yok", gunluk.GetProperty("satirlar")[0].GetString());
        var erisim = await y.GetFromJsonAsync<JsonElement>("/api/yayin/erisim");
        Assert.Equal(5400, erisim.GetProperty("toplam").GetProperty("saniye").GetDouble());
        Assert.Equal(33.3, erisim.GetProperty("toplam").GetProperty("altyaziliYuzde").GetDouble());
        Assert.Equal(2, erisim.GetProperty("satirlar").GetArrayLength());
        Assert.Equal("jpg", await y.GetStringAsync("/api/yayin/kucuk-resim?ad=oge1.jpg"));
        // A name that climbs out of the thumbnails folder with ../ gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await y.GetAsync("/api/yayin/kucuk-resim?ad=../web/kullanicilar.json")).StatusCode);
    }

    /// <summary>
    /// Creates any missing parent folders, then writes the text, replacing an existing file.
    /// </summary>
    static void Yaz(string yol, string metin)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(yol)!);
        File.WriteAllText(yol, metin);
    }

    /// <summary>Playout'un MainWindow_RemoteControl'deki cevaplarını veren sahte işleyici.</summary>
    static Task<ControlResponse> PlayoutGibi(ControlRequest r, ConcurrentQueue<ControlRequest> gelen)
    {
        // Records every request so the test can later inspect the user, IP and args the server
        // attached.
        gelen.Enqueue(r);
        return Task.FromResult(r.Komut switch
        {
            "durum" => ControlResponse.Basarili(r.Id, new { engineBagli = true, yenidenBaglaniyor = false, oynatiyor = true, listeSurumu = 7L, uyarilar = new[] { "Ses yok" } }),
            "liste" => ControlResponse.Basarili(r.Id, new { surum = 7, yayindaki = 1, ogeler = new[] { new { yol = "a.mp4" }, new { yol = "b.mp4" } } }),
            "goruntu" => ControlResponse.Basarili(r.Id, new { veri = Convert.ToBase64String([0xFF, 0xD8, 0xFF]) }),
            "onizleme.baslat" or "onizleme.devam" => ControlResponse.Basarili(r.Id, new { aktif = true }),
            "sonraki" => ControlResponse.Basarili(r.Id, new { mesaj = "Tamam" }),
            _ => ControlResponse.Hatali(r.Id, "Bilinmeyen komut: " + r.Komut),
        });
    }

    [Fact]
    public async Task Sunucu_ile_playout_kontrol_kanalinda_bulusur()
    {
        using var s = new SunucuSureci();
        var gelen = new ConcurrentQueue<ControlRequest>();
        // The pipe name comes from the data root, so the server started on that root connects to
        // this fake.
        using var playout = new ControlPipeServer(ControlProtocol.PipeNameFor(s.VeriKoku), r => PlayoutGibi(r, gelen));
        playout.Start();
        var cerez = new CookieContainer();
        using var y = s.Istemci(cerez);
        await s.IlkKurulum(y, "admin");

        var durum = await y.GetFromJsonAsync<JsonElement>("/api/yayin/durum");
        Assert.True(durum.GetProperty("veri").GetProperty("engineBagli").GetBoolean());
        Assert.Equal(2, (await y.GetFromJsonAsync<JsonElement>("/api/yayin/liste")).GetProperty("veri").GetProperty("ogeler").GetArrayLength());
        Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF }, await y.GetByteArrayAsync("/api/yayin/goruntu"));
        // The health route combines the durum reply: playout present, engine connected, and its
        // warnings.
        var saglik = await y.GetFromJsonAsync<JsonElement>("/api/sistem/saglik");
        Assert.True(saglik.GetProperty("yayinVar").GetBoolean() && saglik.GetProperty("motorBagli").GetBoolean());
        Assert.Equal("Ses yok", saglik.GetProperty("uyarilar")[0].GetString());

        var komut = await y.PostAsJsonAsync("/api/yayin/komut", new { komut = "sonraki", args = new { beklenenRef = 42 } });
        Assert.Equal("Tamam", (await Json(komut)).GetProperty("veri").GetProperty("mesaj").GetString());
        // Single also asserts that exactly one sonraki request reached playout.
        var istek = gelen.Single(r => r.Komut == "sonraki");
        // The server stamps the session user and the client IP onto the request and passes args
        // through unchanged.
        Assert.Equal(("admin", "127.0.0.1", 42), (istek.Kullanici, istek.Ip, (int)istek.Args!["beklenenRef"]!));
        var oge = await y.GetAsync("/api/yayin/oge?ref=1");
        Assert.Equal("Bilinmeyen komut: liste.oge", (await Json(oge)).GetProperty("hata").GetString());

        // Canlı izleme: sunucu onizleme.baslat ile portunu bildirir; o porta gelen UDP izleyiciye akar.
        using var ws = new ClientWebSocket();
        ws.Options.Cookies = cerez;
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{s.YerelPort}/api/yayin/canli"), default);
        // Opening the WebSocket makes the server send onizleme.baslat; the test polls until it
        // arrives.
        var baslat = await Bekle(() => gelen.FirstOrDefault(r => r.Komut == "onizleme.baslat"));
        int port = (int)baslat.Args!["port"]!;
        // The preview port is the server port plus 50, e.g. 40001 → 40051.
        Assert.Equal(s.Port + 50, port);
        using var udp = new UdpClient();
        var tampon = new byte[4096];
        using var sure = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // One receive is started with a 10-second cancellation before any datagram is sent.
        var al = ws.ReceiveAsync(tampon, sure.Token);
        // Keeps sending 188-byte datagrams every 100 ms until the receive completes, so the test
        // does not depend on when the server's UDP socket starts listening.
        while (!al.IsCompleted) { await udp.SendAsync(new byte[188], new IPEndPoint(IPAddress.Loopback, port)); await Task.Delay(100); }
        Assert.True((await al).Count >= 188);
        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", default);
    }

    /// <summary>
    /// Calls bul up to 100 times, 100 ms apart (about 10 s), returns the first non-null result, and
    /// otherwise throws TimeoutException.
    /// </summary>
    static async Task<T> Bekle<T>(Func<T?> bul) where T : class
    {
        for (int i = 0; i < 100; i++) { if (bul() is { } x) return x; await Task.Delay(100); }
        throw new TimeoutException();
    }

    [Fact]
    public async Task Kontrol_kanali_hata_yollari()
    {
        // No server here: PlayoutKanali runs directly against a temporary data root.
        using var veri = new GeciciKlasor();
        var ayar = new SunucuAyarlari { VeriKoku = veri.Yol };
        using var kanal = new PlayoutKanali(ayar);
        // With no pipe server yet, the channel returns the Kapali text and reports not connected.
        Assert.Equal(Kapali, (await kanal.GonderAsync("durum")).Hata);
        Assert.False(kanal.SonDurumBagli);
        // Fake playout on the channel's pipe name. "patla" throws, "yavas" replies after 3 s, and
        // anything else echoes the command and args with id 99.
        using var playout = new ControlPipeServer(ayar.KanalAdi, r => r.Komut == "patla"
            ? throw new InvalidOperationException("Motor yanıt vermedi.")
            : r.Komut == "yavas" ? Task.Delay(3000).ContinueWith(_ => ControlResponse.Basarili(0, new { gec = true }))
            : Task.FromResult(ControlResponse.Basarili(99, new { komut = r.Komut, r.Args })));
        playout.Start();
        var r = await kanal.GonderAsync("durum", new { a = 1 });
        Assert.True(r.Ok && kanal.SonDurumBagli);
        // Args sent as an object come back intact in the reply data.
        Assert.Equal(1, (int)r.Veri!["args"]!["a"]!);
        // The handler's exception message arrives as the Hata text.
        Assert.Equal("Motor yanıt vermedi.", (await kanal.GonderAsync("patla")).Hata);
        Assert.Equal("Geçersiz istek.", (await kanal.GonderAsync(" ")).Hata);
        // A 1-second timeout against the 3-second delay yields the timeout error.
        Assert.Equal("Playout zamanında cevap vermedi.", (await kanal.GonderAsync("yavas", zamanAsimi: TimeSpan.FromSeconds(1))).Hata);
        // Zaman aşımında bağ kapanır; sıradaki komut yeniden bağlanıp kendi cevabını alır.
        Assert.Equal("sonra", (await kanal.GonderAsync("sonra")).Veri!["komut"]!.GetValue<string>());
    }

    [Fact]
    public void Canli_dagitici_yavas_izleyicinin_kuyrugunu_bosaltir()
    {
        // The queue limit is counted in bytes: 1000.
        var d = new CanliDagitici(kuyrukSiniri: 1000);
        var yavas = d.Ekle()!;
        // With enCokIzleyici 1 and one viewer already present, Ekle refuses with null.
        Assert.Null(d.Ekle(enCokIzleyici: 1));
        // 400 + 400 = 800 fits; the third packet would make 1200 > 1000. The queue is emptied
        // instead (AtilanPaket 2, Atlama 1) and the new packet is queued, leaving 400 bytes. The
        // empty packet after it leaves the count at 400.
        for (int i = 0; i < 3; i++) d.Yayinla(new byte[400]);
        d.Yayinla([]);
        Assert.Equal((400, 2L, 1), (yavas.BekleyenBayt, yavas.AtilanPaket, yavas.Atlama));
        // Removing the last viewer records the time; DurmaZamani is true only once more than the
        // 20-second grace has passed since then.
        d.Cikar(yavas, DateTime.UtcNow);
        Assert.False(d.DurmaZamani(DateTime.UtcNow, TimeSpan.FromSeconds(20)));
        Assert.True(d.DurmaZamani(DateTime.UtcNow.AddSeconds(21), TimeSpan.FromSeconds(20)));
    }
}
