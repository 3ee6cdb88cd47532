using System.Security.Cryptography;
using System.Text.Json;
using LanviTec.Stubs;
using Selvabex.Lisanslama;

namespace LanviTec.Tests.Lisans;

/// <summary>Deneme bu bilgisayarda, saat verilerek; sunucu işlemleri 127.0.0.1'deki yerine geçene karşı.</summary>
public sealed class LisansTestleri : IDisposable
{
    // Lisans.cs'teki sunucu açık anahtarı; özel anahtarı yalnız gerçek sunucudadır.
    const string AcikAnahtar =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEdj4WOBfb+BRIU4lffRBJMpch8Vwb\n" +
        "6rTB6bxa6yP3YD5AAdWToAxiN5YGy5YTj7LVGdHqeSY12mGIP+FyhW75QA==\n" +
        "-----END PUBLIC KEY-----";
    /// <summary>
    /// Times are whole seconds and Gun is one day, so T0 + 10 * Gun is ten days after T0, where
    /// _simdi starts.
    /// </summary>
    const long Gun = 86400, T0 = 1_800_000_000;
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own empty root, which
    /// Dispose removes.
    /// </summary>
    readonly string _kok = Directory.CreateTempSubdirectory("lanvitec-lisans-").FullName;
    long _simdi = T0;

    string LisansDosyasi => Path.Combine(_kok, "veri", "SelvabexPlayout.lisans");

    /// <summary>
    /// Simdi reads _simdi, so the engine's clock moves only when a test sets the field. With sanal
    /// set to true, the second test expects SanalMakine. ImzaHatasi's text "imza" is the Mesaj that
    /// the server tests assert.
    /// </summary>
    LisansMotoru Motor(int port = 9, bool sanal = false) => new(new()
    {
        Urun = "playout", Onek = "SelvabexPlayout", VeriKoku = Path.Combine(_kok, "veri"), YerelKlasor = Path.Combine(_kok, "yerel"),
        Surum = "1.0.0", Adres = $"http://127.0.0.1:{port}/lisans/api.php", AcikAnahtar = AcikAnahtar,
        ImzaHatasi = () => "imza", TestIzleri = new("test-makinesi", sanal), Simdi = () => _simdi,
    });

    [Fact]
    public void Deneme_ilk_acilista_baslar_sunucu_onayi_ister_ve_30_gunde_biter()
    {
        var m = Motor();
        // On the first start, with no server confirmation yet, the full 30 days are counted but
        // the trial is blocked with InternetGerekli.
        Assert.Equal((LisansDurumu.DenemeBitti, DenemeEngeli.InternetGerekli, 30), (m.Durum, m.Engel, m.DenemeKalanGun));
        _simdi = T0 + 10 * Gun;
        // At day 10 the count is 30 - 10 = 20 days left.
        Assert.Equal(20, Motor().DenemeKalanGun);
        // Son görülmeden geri alınmış saat.
        _simdi = T0 + 2 * Gun;
        // Going from day 10 back to day 2 is expected to give SaatYanlis.
        Assert.Equal(DenemeEngeli.SaatYanlis, Motor().Engel);
        // Veri kökündeki kopya silinse de yerel kopya başlangıcı korur.
        File.Delete(Path.Combine(_kok, "veri", ".SelvabexPlayout.deneme"));
        _simdi = T0 + 30 * Gun;
        m = Motor();
        // At day 30 the count reaches 0 and the block changes to SureDoldu.
        Assert.Equal((LisansDurumu.DenemeBitti, DenemeEngeli.SureDoldu, 0), (m.Durum, m.Engel, m.DenemeKalanGun));
    }

    [Fact]
    public void Elle_uzatilmis_deneme_kaydi_biter_sanal_makinede_deneme_yok()
    {
        Motor();
        var yerel = Path.Combine(_kok, "yerel", ".SelvabexPlayout.deneme");
        // The test treats the semicolon-separated record's first field as the trial start and
        // moves it 20 days later, which would extend the trial by hand; the engine is expected to
        // answer SureDoldu.
        var p = File.ReadAllText(yerel).Split(';');
        p[0] = (T0 + 20 * Gun).ToString();
        File.WriteAllText(yerel, string.Join(';', p));
        Assert.Equal(DenemeEngeli.SureDoldu, Motor().Engel);
        // With the whole root gone, no trial record remains, so only the virtual-machine flag can
        // explain the SanalMakine block.
        Directory.Delete(_kok, true);
        var v = Motor(sanal: true);
        Assert.Equal((LisansDurumu.DenemeBitti, DenemeEngeli.SanalMakine), (v.Durum, v.Engel));
    }

    [Fact]
    public async Task Yerine_gecen_sunucu_etkinlestirme_deneme_ve_birakmayi_reddeder()
    {
        int port = YerelHttp.BosPort();
        using var sunucu = LisansSunucusu.Baslat(port);
        var m = Motor(port);
        var s = await m.EtkinlestirAsync("ABCD-1234-EFGH-5678");
        Assert.Equal(("hata", "imza"), (s.Durum, s.Mesaj));
        await m.AcilisAsync(herAcilista: true);
        Assert.Equal((LisansDurumu.DenemeBitti, DenemeEngeli.InternetGerekli), (m.Durum, m.Engel));
        Assert.Equal("hata", (await m.BirakAsync()).Durum);
        // Neither the refused activation nor the release may leave a licence file behind.
        Assert.False(File.Exists(LisansDosyasi));
    }

    [Fact]
    public async Task Imzasi_tutmayan_lisans_yaniti_ne_kabul_edilir_ne_saklanmis_hali_gecer()
    {
        var m = Motor();
        var veri = JsonSerializer.SerializeToUtf8Bytes(new
        {
            durum = "tamam", an = T0, makine = m.MakineKimligi,
            belirtec = new { a = "ABCD-1234-EFGH-5678", o = "Sahte", b = T0 + 365 * Gun, lb = 0, g = 0, y = false, u = "playout", m = m.MakineKimligi },
        });
        // The body names this machine and product, so only the random 72-byte signature can make
        // the engine refuse it.
        var sahte = JsonSerializer.Serialize(new { veri = Convert.ToBase64String(veri), imza = Convert.ToBase64String(RandomNumberGenerator.GetBytes(72)) });
        using var sunucu = new YerelHttp(_ => (200, sahte));
        var s = await Motor(sunucu.Port).EtkinlestirAsync("ABCD-1234-EFGH-5678");
        Assert.Equal(("hata", "imza"), (s.Durum, s.Mesaj));
        Assert.False(File.Exists(LisansDosyasi));
        // Even when the forged reply is placed on disk as a saved licence, a new engine must still
        // open with the trial ended.
        File.WriteAllText(LisansDosyasi, sahte);
        Assert.Equal(LisansDurumu.DenemeBitti, Motor().Durum);
    }

    [Fact]
    public void Suresi_dolmus_lisans_saat_bitisinden_once_geri_alininca_lisansli_acilmaz()
    {
        var makine = Motor().MakineKimligi;
        var veri = JsonSerializer.SerializeToUtf8Bytes(new
        {
            durum = "tamam", an = T0, makine,
            belirtec = new { a = "ABCD-1234-EFGH-5678", o = "Test", b = T0 + 30 * Gun, lb = T0 + 30 * Gun, g = 0, y = false, u = "playout", m = makine },
        });
        File.WriteAllText(LisansDosyasi, JsonSerializer.Serialize(new { veri = Convert.ToBase64String(veri), imza = Convert.ToBase64String(RandomNumberGenerator.GetBytes(72)) }));
        // Lisans T0+30'da bitti; T0+40'ta görüldükten sonra saat bitişinden önceye alındı.
        _simdi = T0 + 40 * Gun;
        // At day 40 the licence has ended, so the engine opens without it and, by the test's
        // comment, has now seen day 40.
        Assert.Equal(LisansDurumu.DenemeBitti, Motor().Durum);
        _simdi = T0 + 10 * Gun;
        var m = Motor();
        // Moving the clock back to day 10, before the licence's end, must not revive it: the block
        // is expected to be SaatYanlis.
        Assert.Equal((LisansDurumu.DenemeBitti, DenemeEngeli.SaatYanlis), (m.Durum, m.Engel));
    }

    /// <summary>
    /// Errors are swallowed so that a file still held open cannot fail the test during cleanup.
    /// </summary>
    public void Dispose() { try { Directory.Delete(_kok, true); } catch { } }
}
