/*
 * Runs the LanviTec.Stubs.Motor engine and a MariaDB server as real processes under a temporary
 * data root. The constructor points the SELVABEX_* variables at that root, the engine executable
 * and a free AMCP port. YeniMotor and YeniVeritabani register a shutdown step for each service
 * they create. Dispose runs those steps, restores the variables, resets ActiveDbPort and deletes
 * the root, so a test that stops on a failed assert still gets its processes shut down.
 */
using System.Net;
using System.Net.Sockets;
using LanviTec.App.Core.Runtime;
using LanviTec.App.Models;
using LanviTec.App.Services;
using MySqlConnector;

namespace LanviTec.Tests.Playout;

/// <summary>The services read process-wide settings (SELVABEX_*, ActiveDbPort): their tests run alone.</summary>
[CollectionDefinition("Baslangic", DisableParallelization = true)]
public class BaslangicKoleksiyonu;

/// <summary>What the playout starts: the engine (stand-in stubs/Motor) with EngineClient on it, and its own MariaDB.</summary>
[Collection("Baslangic")]
public sealed class BaslangicTestleri : IDisposable
{
    readonly string _kok = Directory.CreateTempSubdirectory("lanvitec-baslangic-").FullName;
    /// <summary>
    /// Holds each variable's value from before the test. TryAdd keeps only the first value seen, so
    /// a variable set twice, as SELVABEX_ENGINE_EXE is, still returns to its pre-test value.
    /// </summary>
    readonly Dictionary<string, string?> _eski = new();
    readonly List<Func<Task>> _kapat = new();
    /// <summary>
    /// The engine executable built next to the test assembly, with .exe only on Windows.
    /// </summary>
    static readonly string Motor = Path.Combine(AppContext.BaseDirectory, "LanviTec.Stubs.Motor" + (OperatingSystem.IsWindows() ? ".exe" : ""));

    public BaslangicTestleri()
    {
        Ortam("SELVABEX_DATA_ROOT", _kok);
        Ortam("SELVABEX_ENGINE_EXE", Motor);
        Ortam("SELVABEX_AMCP_PORT", YerelHttp.BosPort().ToString());
    }

    void Ortam(string ad, string deger)
    {
        _eski.TryAdd(ad, Environment.GetEnvironmentVariable(ad));
        Environment.SetEnvironmentVariable(ad, deger);
    }

    EngineServerService YeniMotor()
    {
        var m = new EngineServerService();
        _kapat.Add(() => { m.ForceKillRuntimeEngineProcesses(); return Task.CompletedTask; });
        return m;
    }

    MariaDbServerService YeniVeritabani()
    {
        var d = new MariaDbServerService();
        _kapat.Add(d.StopAsync);
        return d;
    }

    [Fact]
    public async Task Motor_baslar_istemci_baglanir_yanitlari_karismaz_motor_olunce_baglanti_kopar()
    {
        var motor = YeniMotor();
        await motor.CleanupBeforeStartAsync();
        await motor.StartAsync();
        Assert.True(motor.IsServerListening());

        using var istemci = new EngineClient();
        string? kopma = null;
        istemci.ConnectionLost += n => kopma = n;
        await istemci.ConnectAsync("127.0.0.1", motor.AmcpPort);
        Assert.True(await istemci.PingAsync(TimeSpan.FromSeconds(2)));
        // A 200 listing ends at its empty line; the next reply is the next command's.
        Assert.Equal("200 CLS OK\r\n", await istemci.SendAsync("CLS"));
        Assert.StartsWith("202 PLAY", await istemci.SendAsync("PLAY 1-10 \"AMB\""));
        // An unknown command gets a 400 reply but leaves the connection open.
        Assert.StartsWith("400", await istemci.SendAsync("BILINMEYEN"));
        Assert.True(istemci.IsConnected);

        motor.ForceKillRuntimeEngineProcesses();
        // Once the engine is killed, the send fails with IOException and the client counts itself
        // disconnected. The next send fails sooner, with InvalidOperationException, since no
        // connection is left.
        await Assert.ThrowsAsync<IOException>(() => istemci.SendAsync("VERSION"));
        Assert.False(istemci.IsConnected);
        Assert.NotNull(kopma);
        Assert.False(motor.IsServerListening());
        await Assert.ThrowsAsync<InvalidOperationException>(() => istemci.SendAsync("VERSION"));
    }

    [Fact]
    public async Task Motor_kalan_motoru_kapatir_dolu_portta_ve_dosyasizken_baslamaz_video_modu_ayardan_yoksa_sablondan()
    {
        // The program crashed: its engine still runs. The next session's cleanup ends it.
        await YeniMotor().StartAsync();
        var motor = YeniMotor();
        // While the earlier engine still runs, StartAsync on a new service throws
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(motor.StartAsync);
        await motor.CleanupBeforeStartAsync();
        await motor.StartAsync();
        motor.ForceKillRuntimeEngineProcesses();

        // The engine's own folder with its config template.
        var klasor = Directory.CreateDirectory(Path.Combine(_kok, "motor")).FullName;
        foreach (var d in Directory.GetFiles(AppContext.BaseDirectory, "LanviTec.Stubs.Motor*"))
            File.Copy(d, Path.Combine(klasor, Path.GetFileName(d)));
        File.WriteAllText(Path.Combine(klasor, "casparcg.config"), "<configuration><channels><channel><video-mode>720p5000</video-mode></channel></channels></configuration>");
        Ortam("SELVABEX_ENGINE_EXE", Path.Combine(klasor, Path.GetFileName(Motor)));
        // The video mode is read from casparcg.config in the folder of the executable that
        // SELVABEX_ENGINE_EXE names.
        Assert.Equal("720p5000", EngineServerService.GetTemplateVideoMode());
        // A null ChannelVideoMode keeps the template's mode and a set value overrides it, as the
        // INFO 1 format shows. Each round needs CleanupBeforeStartAsync to end the engine left by
        // the round before.
        foreach (var (ayar, beklenen) in new[] { (null, "720p5000"), ("2160p2500", "2160p2500") })
        {
            motor.ChannelVideoMode = ayar;
            await motor.CleanupBeforeStartAsync();
            await motor.StartAsync();
            using var istemci = new EngineClient();
            await istemci.ConnectAsync("127.0.0.1", motor.AmcpPort);
            Assert.Contains($"<format>{beklenen}</format>", await istemci.SendAsync("INFO 1"));
        }

        // Busy AMCP port, and no engine: the start stops with the reason.
        motor.ForceKillRuntimeEngineProcesses();
        var dolu = new TcpListener(IPAddress.Loopback, motor.AmcpPort);
        dolu.Start();
        // The listener holds the AMCP port, so StartAsync fails with the port number in its
        // message. The finally frees the port even if the assert fails.
        try { Assert.Contains(motor.AmcpPort.ToString(), (await Assert.ThrowsAsync<InvalidOperationException>(motor.StartAsync)).Message); }
        finally { dolu.Stop(); }
        Ortam("SELVABEX_ENGINE_EXE", Path.Combine(_kok, "yok"));
        Assert.Null(EngineServerService.GetTemplateVideoMode());
        // With the executable missing there is no template to read, and StartAsync throws
        // FileNotFoundException.
        await Assert.ThrowsAsync<FileNotFoundException>(motor.StartAsync);
    }

    [Fact]
    public async Task MariaDb_kurulur_sema_uygulanir_yeniden_acilista_veri_kalir()
    {
        Ortam("SELVABEX_DB_PORT", YerelHttp.BosPort().ToString());
        var db = YeniVeritabani();
        await db.StartAsync();
        // With the chosen port free, the server runs on the preferred port, and the schema gives
        // exactly these two tables.
        Assert.Equal(RuntimeEnvironment.PreferredDbPort, RuntimeEnvironment.ActiveDbPort);
        Assert.Equal(["media_categories", "media_files"], await TablolarAsync());
        await new DatabaseService().InsertOrUpdateMediaFileAsync(new MediaFile { FilePath = "/medya/a.mp4", FileName = "a.mp4", EngineName = "A" });

        await db.StopAsync();
        await Assert.ThrowsAsync<MySqlException>(TablolarAsync);
        // The schema is applied again on every start, over the data already there.
        await db.StartAsync();
        Assert.Equal("A", Assert.Single(await new DatabaseService().GetMediaFilesAsync()).EngineName);
    }

    [Fact]
    public async Task MariaDb_dolu_portta_sonrakini_alir_cokmeden_kalan_sunucuyu_kapatir_beklenmedik_kapanisi_bildirir()
    {
        var dolu = new TcpListener(IPAddress.Loopback, 0);
        dolu.Start();
        try
        {
            var port = ((IPEndPoint)dolu.LocalEndpoint).Port;
            Ortam("SELVABEX_DB_PORT", port.ToString());
            var onceki = YeniVeritabani();
            int? kod = null;
            onceki.UnexpectedExit += k => kod = k;
            await onceki.StartAsync();
            // The listener holds the chosen port, so the server moves on to port + 1.
            Assert.Equal(port + 1, RuntimeEnvironment.ActiveDbPort);

            // The program crashed and started again: the server it left holds the data folder.
            await YeniVeritabani().StartAsync();
            // Polls for up to 50 × 100 ms = 5 s until the first server's exit is reported.
            for (int i = 0; i < 50 && kod == null; i++) await Task.Delay(100);
            Assert.NotNull(kod);
            // The second start lands on the same port + 1 and finds the same two tables.
            Assert.Equal(port + 1, RuntimeEnvironment.ActiveDbPort);
            Assert.Equal(2, (await TablolarAsync()).Count);
        }
        finally { dolu.Stop(); }
    }

    static async Task<List<string>> TablolarAsync()
    {
        // Connects as root with no password to selvabex_playout on the active port. The 3 s
        // timeout keeps a stopped server from stalling the test.
        await using var b = new MySqlConnection($"Server=127.0.0.1;Port={RuntimeEnvironment.ActiveDbPort};Uid=root;Database=selvabex_playout;Connection Timeout=3");
        await b.OpenAsync();
        await using var r = await new MySqlCommand("SHOW TABLES", b).ExecuteReaderAsync();
        var liste = new List<string>();
        while (await r.ReadAsync()) liste.Add(r.GetString(0));
        return liste;
    }

    public void Dispose()
    {
        // Each shutdown gets up to 60 s and any error is swallowed, so one failing step neither
        // blocks the others nor skips restoring the variables.
        foreach (var k in _kapat) try { k().Wait(60000); } catch { }
        foreach (var (ad, deger) in _eski) Environment.SetEnvironmentVariable(ad, deger);
        // ActiveDbPort is process-wide, so resetting it keeps a shifted port out of later tests.
        RuntimeEnvironment.ActiveDbPort = RuntimeEnvironment.PreferredDbPort;
        try { Directory.Delete(_kok, true); } catch { }
    }
}
