/*
 * Runs a live server over HTTP to check first-run setup, sign-in, password change, sign-out,
 * lockout, desktop-key sign-in, user management with its audit log, and the language and health
 * routes. The remaining tests call the password hashing, lockout, local-address, permission and
 * WebSocket origin helpers directly, with no server. Each HTTP test builds its own SunucuSureci,
 * so no data folder or session store is shared between tests. Each client from Istemci acts as a
 * separate session, which lets one test keep two sessions of the same account and watch one of
 * them end. Yonetici and Giris hand back clients that are already signed in.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using LanviTec.Server.Altyapi;
using LanviTec.Server.Guvenlik;
using Microsoft.AspNetCore.Http;

namespace LanviTec.Tests.Sunucu;

public class OturumTestleri
{
    /// <summary>
    /// Reads the whole body as one JsonElement. It is used where a test must look inside an error
    /// body, such as the lockout message.
    /// </summary>
    internal static async Task<JsonElement> Json(HttpResponseMessage r) => await r.Content.ReadFromJsonAsync<JsonElement>();

    /// <summary>
    /// Sends the anonymous object as JSON, so its property names must match the field names the
    /// server reads.
    /// </summary>
    static Task<HttpResponseMessage> Post(HttpClient h, string yol, object govde) => h.PostAsJsonAsync(yol, govde);

    /// <summary>
    /// The first setup call fails only because the password is too short, which keeps setup open
    /// for the second call. The name Admin is then reported back as admin, so user names are stored
    /// in lowercase.
    /// </summary>
    [Fact]
    public async Task Kurulum_yalniz_bir_kez_acilir_ve_yoneticiyi_oturuma_alir()
    {
        using var s = new SunucuSureci();
        using var h = s.Istemci();
        var kisa = await Post(h, "/api/kurulum", new { kullaniciAdi = "admin", adSoyad = "A", sifre = "kisa" });
        Assert.Equal(HttpStatusCode.BadRequest, kisa.StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Post(h, "/api/kurulum", new { kullaniciAdi = "Admin", adSoyad = "Ali", sifre = "Guclu12345" })).StatusCode);
        var oturum = await h.GetFromJsonAsync<JsonElement>("/api/oturum");
        Assert.Equal("admin", oturum.GetProperty("kullaniciAdi").GetString());
        Assert.Contains("yonetici", oturum.GetProperty("yetkiler").EnumerateArray().Select(x => x.GetString()));
        Assert.False(oturum.GetProperty("ilkKurulumGerekli").GetBoolean());
        // A brand-new client carries no session, so Conflict here comes from an administrator
        // already existing and not from who is calling.
        var tekrar = await Post(s.Istemci(), "/api/kurulum", new { kullaniciAdi = "ikinci", adSoyad = "B", sifre = "Guclu12345" });
        Assert.Equal(HttpStatusCode.Conflict, tekrar.StatusCode);
        // VeriKoku is this test's own data root, and the user list lives under data/web. The file
        // must hold a PBKDF2-SHA256 hash with 210000 iterations and never the plain password.
        var dosya = File.ReadAllText(Path.Combine(s.VeriKoku, "data", "web", "kullanicilar.json"));
        Assert.Contains("pbkdf2-sha256$210000$", dosya);
        Assert.DoesNotContain("Guclu12345", dosya);
    }

    [Fact]
    public async Task Giris_sifre_degistirme_ve_cikis()
    {
        using var s = new SunucuSureci();
        using var y = await s.Yonetici();
        var hatali = await Post(s.Istemci(), "/api/giris", new { kullaniciAdi = "admin", sifre = "Yanlis123" });
        Assert.Equal(HttpStatusCode.Unauthorized, hatali.StatusCode);
        // The spaced, uppercase name still signs in, so names are trimmed and compared without
        // regard to case.
        using var h = await s.Giris(" ADMIN ", "Guclu12345");
        Assert.True((await h.GetFromJsonAsync<JsonElement>("/api/oturum")).GetProperty("girisYapildi").GetBoolean());

        // A password change needs the right old password, or it is Forbidden. A new password equal
        // to the old one, or with no digit, is BadRequest.
        Assert.Equal(HttpStatusCode.Forbidden, (await Post(h, "/api/oturum/sifre", new { eskiSifre = "Yanlis999", yeniSifre = "Yeni12345" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Post(h, "/api/oturum/sifre", new { eskiSifre = "Guclu12345", yeniSifre = "Guclu12345" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Post(h, "/api/oturum/sifre", new { eskiSifre = "Guclu12345", yeniSifre = "sadeceharf" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Post(h, "/api/oturum/sifre", new { eskiSifre = "Guclu12345", yeniSifre = "Yeni12345" })).StatusCode);
        // Şifreyi değiştiren oturum sürer; aynı hesabın öteki oturumu düşer.
        Assert.True((await h.GetFromJsonAsync<JsonElement>("/api/oturum")).GetProperty("girisYapildi").GetBoolean());
        Assert.False((await y.GetFromJsonAsync<JsonElement>("/api/oturum")).GetProperty("girisYapildi").GetBoolean());

        Assert.Equal(HttpStatusCode.OK, (await h.PostAsync("/api/cikis", null)).StatusCode);
        Assert.False((await h.GetFromJsonAsync<JsonElement>("/api/oturum")).GetProperty("girisYapildi").GetBoolean());
        // The old password is refused after the change. The next call signs in with the new
        // password and disposes the client at once, since only success matters there.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post(h, "/api/giris", new { kullaniciAdi = "admin", sifre = "Guclu12345" })).StatusCode);
        (await s.Giris("admin", "Yeni12345")).Dispose();
    }

    [Fact]
    public async Task Bes_hatali_giris_hesabi_ve_ipyi_dogru_sifreye_de_kilitler()
    {
        using var s = new SunucuSureci();
        (await s.Yonetici()).Dispose();
        // The client from Yonetici is disposed straight away because only the admin account it
        // created is needed. The client h starts with no session.
        using var h = s.Istemci();
        // Makes exactly EnFazlaDeneme failed attempts from one client and address. After that,
        // even the correct password gets TooManyRequests, with a message naming the lock length.
        for (int i = 0; i < GirisKilidi.EnFazlaDeneme; i++)
            Assert.Equal(HttpStatusCode.Unauthorized, (await Post(h, "/api/giris", new { kullaniciAdi = "admin", sifre = "Yanlis123" })).StatusCode);
        var kilitli = await Post(h, "/api/giris", new { kullaniciAdi = "admin", sifre = "Guclu12345" });
        Assert.Equal(HttpStatusCode.TooManyRequests, kilitli.StatusCode);
        Assert.Contains("5 dakika", (await Json(kilitli)).GetProperty("hata").GetString());
    }

    [Fact]
    public async Task Masaustu_anahtariyla_yerel_kapidan_sifresiz_giris()
    {
        using var s = new SunucuSureci();
        // Studio anahtarı sunucu cevap verir vermez dosyadan okur.
        var anahtar = File.ReadAllText(Path.Combine(s.VeriKoku, "data", "web", MasaustuOturumu.DosyaAdi));
        using var h = s.Istemci();
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post(h, "/api/giris/masaustu", new { anahtar = new string('0', 64) })).StatusCode);
        // The stored key is sent in lowercase, so this success shows the key is matched without
        // regard to letter case.
        Assert.Equal(HttpStatusCode.OK, (await Post(h, "/api/giris/masaustu", new { anahtar = anahtar.ToLowerInvariant() })).StatusCode);
        var oturum = await h.GetFromJsonAsync<JsonElement>("/api/oturum");
        Assert.True(oturum.GetProperty("masaustuOturumu").GetBoolean());
        // A desktop session counts as signed in with user-management rights. It has no password of
        // its own, so a password change is refused with BadRequest.
        Assert.Equal(HttpStatusCode.OK, (await h.GetAsync("/api/kullanicilar")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Post(h, "/api/oturum/sifre", new { eskiSifre = "a1234567", yeniSifre = "b1234567" })).StatusCode);
    }

    [Fact]
    public async Task Kullanicilar_eklenir_degisir_silinir_islem_kaydina_yazilir_yetkisize_kapali()
    {
        using var s = new SunucuSureci();
        using var y = await s.Yonetici();
        Assert.Equal(HttpStatusCode.OK, (await Post(y, "/api/kullanicilar", new { kullaniciAdi = "Izci", adSoyad = "Ayşe", sifre = "Izle12345", yetkiler = new[] { "izle" } })).StatusCode);
        // Permissions are cleaned on save: YAYIN becomes yayin, bilinmez is dropped and izle is
        // added. The empty name and a name that differs from yayinci only in case are both
        // refused, which leaves three accounts.
        Assert.Equal(HttpStatusCode.OK, (await Post(y, "/api/kullanicilar", new { kullaniciAdi = "yayinci", adSoyad = "Mehmet", sifre = "Yayin12345", yetkiler = new[] { "YAYIN", "bilinmez" } })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Post(y, "/api/kullanicilar", new { kullaniciAdi = "", adSoyad = "Boş", sifre = "Yayin12345" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Post(y, "/api/kullanicilar", new { kullaniciAdi = "YAYINCI", adSoyad = "İkinci", sifre = "Yayin12345" })).StatusCode);
        var liste = await y.GetFromJsonAsync<JsonElement>("/api/kullanicilar");
        var yayinci = liste.GetProperty("kullanicilar").EnumerateArray().Single(k => k.GetProperty("kullaniciAdi").GetString() == "yayinci");
        Assert.Equal(["izle", "yayin"], yayinci.GetProperty("yetkiler").EnumerateArray().Select(x => x.GetString()));
        Assert.Equal(3, liste.GetProperty("kullanicilar").GetArrayLength());

        using var izci = await s.Giris("izci", "Izle12345");
        // With no session the answer is Unauthorized. A signed-in user who lacks the rights gets
        // Forbidden on the user, audit and health routes, and cannot add users.
        Assert.Equal(HttpStatusCode.Unauthorized, (await s.Istemci().GetAsync("/api/kullanicilar")).StatusCode);
        foreach (var yol in new[] { "/api/kullanicilar", "/api/islem-kaydi", "/api/sistem/saglik" })
            Assert.Equal(HttpStatusCode.Forbidden, (await izci.GetAsync(yol)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Post(izci, "/api/kullanicilar", new { kullaniciAdi = "sizma", adSoyad = "x", sifre = "Sizma12345" })).StatusCode);

        // Yetki değişince o kullanıcının açık oturumu düşer.
        Assert.Equal(HttpStatusCode.OK, (await y.PutAsJsonAsync("/api/kullanicilar/izci", new { adSoyad = "Ayşe Y", yetkiler = new[] { "izle", "liste" } })).StatusCode);
        Assert.False((await izci.GetFromJsonAsync<JsonElement>("/api/oturum")).GetProperty("girisYapildi").GetBoolean());
        // Editing an unknown user is refused. So is cutting admin's permissions down to izle
        // alone.
        Assert.Equal(HttpStatusCode.BadRequest, (await y.PutAsJsonAsync("/api/kullanicilar/yokboyle", new { adSoyad = "x" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await y.PutAsJsonAsync("/api/kullanicilar/admin", new { yetkiler = new[] { "izle" } })).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await y.DeleteAsync("/api/kullanicilar/izci")).StatusCode);
        // A second delete of the same user fails, and the signed-in admin cannot delete its own
        // account.
        Assert.Equal(HttpStatusCode.BadRequest, (await y.DeleteAsync("/api/kullanicilar/izci")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await y.DeleteAsync("/api/kullanicilar/admin")).StatusCode);

        var kayit = await y.GetFromJsonAsync<JsonElement>("/api/islem-kaydi");
        // Each audit row is an array. Its first element is skipped, and the rest (user, address,
        // action, detail, result) are joined with the pipe character for comparison.
        var satirlar = kayit.GetProperty("satirlar").EnumerateArray().Select(r => string.Join("|", r.EnumerateArray().Skip(1).Select(x => x.GetString()))).ToList();
        // Newest rows come first, so the refused self-delete is row 0 and carries the refusal text
        // as its result.
        Assert.Equal("admin|127.0.0.1|Kullanıcı sil|admin|Kendi hesabınızı silemezsiniz.", satirlar[0]);
        Assert.Contains("admin|127.0.0.1|Kullanıcı düzenle|izci yetkiler=izle,liste|Tamam", satirlar);
        Assert.Contains("admin|127.0.0.1|Kullanıcı ekle|yayinci [izle,yayin]|Tamam", satirlar);
        Assert.Contains("admin|127.0.0.1|Kurulum|İlk yönetici hesabı oluşturuldu|Tamam", satirlar);
        // A day value containing .. must not reach files outside the log folder, so it yields no
        // rows.
        Assert.Empty((await y.GetFromJsonAsync<JsonElement>("/api/islem-kaydi?gun=../web")).GetProperty("satirlar").EnumerateArray());
    }

    [Fact]
    public async Task Dil_ve_sistem_sagligi()
    {
        using var s = new SunucuSureci();
        using var h = s.Istemci();
        // The language comes from data/dil.txt. With no file it is tr; EN plus a newline is
        // trimmed and lowercased to en; the unsupported fr falls back to tr.
        Assert.Equal("tr", (await h.GetFromJsonAsync<JsonElement>("/api/dil")).GetProperty("dil").GetString());
        File.WriteAllText(Path.Combine(s.VeriKoku, "data", "dil.txt"), "EN\n");
        Assert.Equal("en", (await h.GetFromJsonAsync<JsonElement>("/api/dil")).GetProperty("dil").GetString());
        File.WriteAllText(Path.Combine(s.VeriKoku, "data", "dil.txt"), "fr");
        Assert.Equal("tr", (await h.GetFromJsonAsync<JsonElement>("/api/dil")).GetProperty("dil").GetString());
        Assert.Equal(HttpStatusCode.OK, (await h.GetAsync("/api/ceviri/en")).StatusCode);

        Assert.Equal(HttpStatusCode.Unauthorized, (await h.GetAsync("/api/sistem/saglik")).StatusCode);
        using var y = await s.Yonetici();
        // The health data needs a session. The admin sees total memory, a disk labelled as holding
        // data and backups, and no broadcast running.
        var saglik = await y.GetFromJsonAsync<JsonElement>("/api/sistem/saglik");
        Assert.True(saglik.GetProperty("bellek").GetProperty("toplam").GetInt64() > 0);
        Assert.Contains(saglik.GetProperty("diskler").EnumerateArray(), d => d.GetProperty("kullanildigi").EnumerateArray().Any(x => x.GetString() == "Veri ve yedekler"));
        Assert.False(saglik.GetProperty("yayinVar").GetBoolean());
        // İlk sorgu ölçümü başlatır; 2 sn sonraki örnek işlemci payını (Windows dışında da) verir.
        await Task.Delay(2500);
        Assert.InRange((await y.GetFromJsonAsync<JsonElement>("/api/sistem/saglik")).GetProperty("cpu").GetDouble(), 0, 100);
    }

    [Theory]
    [InlineData("", "en az 8")]
    [InlineData("Kisa123", "en az 8")]
    [InlineData("sadeceharf", "harf ve bir rakam")]
    [InlineData("12345678", "harf ve bir rakam")]
    [InlineData(null, "çok uzun")]
    [InlineData("Guclu123", null)]
    public void Sifre_kurallari(string? sifre, string? hata)
    {
        // A null input stands for a 201-character password: a1 followed by 199 x. It has a letter
        // and a digit, so only the length rule can fail. A null expected error means the password
        // must pass.
        var h = SifreOzeti.KuralHatasi(sifre ?? "a1" + new string('x', 199));
        if (hata is null) Assert.Null(h); else Assert.Contains(hata, h);
    }

    [Fact]
    public void Sifre_ozeti_dogrular_bozugu_ve_zayif_tur_sayisini_reddeder()
    {
        // Hashing the same password twice gives different text, so each hash carries its own
        // random part.
        var oz = SifreOzeti.Olustur("Guclu123");
        Assert.NotEqual(oz, SifreOzeti.Olustur("Guclu123"));
        Assert.True(SifreOzeti.Dogrula("Guclu123", oz));
        Assert.False(SifreOzeti.Dogrula("guclu123", oz));
        // The parts are split on the dollar sign. Changing the iteration count, renaming the
        // algorithm, corrupting the last two parts, or passing an empty string must each return
        // false rather than throw.
        var p = oz.Split('$');
        Assert.False(SifreOzeti.Dogrula("Guclu123", $"{p[0]}$9999${p[2]}${p[3]}"));
        Assert.False(SifreOzeti.Dogrula("Guclu123", $"md5$210000${p[2]}${p[3]}"));
        Assert.False(SifreOzeti.Dogrula("Guclu123", $"{p[0]}$210000$!!$!!"));
        Assert.False(SifreOzeti.Dogrula("Guclu123", ""));
    }

    [Fact]
    public void Giris_kilidi_besinci_hatada_kilitler_sure_bitince_acar()
    {
        var saat = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        // The lock reads time from the injected delegate, so time moves only when the test changes
        // saat.
        var k = new GirisKilidi(() => saat);
        for (int i = 0; i < 4; i++) k.Hatali("ali", "10.0.0.1");
        Assert.Null(k.Kilitli("ali", "10.0.0.1"));
        k.Hatali("ali", "10.0.0.1");
        Assert.Equal(GirisKilidi.KilitSuresi, k.Kilitli("ali", "10.0.0.1"));
        // Aynı IP'den başka hesap da, başka IP'den aynı hesap da kilitli.
        Assert.NotNull(k.Kilitli("veli", "10.0.0.1"));
        Assert.NotNull(k.Kilitli("ali", "10.0.0.2"));
        Assert.Null(k.Kilitli("veli", "10.0.0.2"));
        // Moving forward exactly KilitSuresi already ends the lock, so the lock's end moment is
        // not itself locked.
        saat += GirisKilidi.KilitSuresi;
        Assert.Null(k.Kilitli("ali", "10.0.0.1"));
        // Kilit bitince sayaç baştan başlar.
        k.Hatali("ali", "10.0.0.1");
        Assert.Null(k.Kilitli("ali", "10.0.0.1"));

        // 15 dakikaya yayılan hatalar kilitlemez; başarı sayacı sıfırlar.
        var k2 = new GirisKilidi(() => saat);
        for (int i = 0; i < 4; i++) k2.Hatali("can", "1.1.1.1");
        // Trace: four failures, then 16 minutes, then one more. The first four fall outside the
        // 15-minute window, so only one counts.
        saat += TimeSpan.FromMinutes(16);
        k2.Hatali("can", "1.1.1.1");
        Assert.Null(k2.Kilitli("can", "1.1.1.1"));
        // Kilit sürerken ilk hatadan 15 dakika geçmiş olsa da yeni hata kilidi uzatır, açmaz.
        for (int i = 0; i < 3; i++) k2.Hatali("can", "1.1.1.1");
        saat += TimeSpan.FromMinutes(14);
        k2.Hatali("can", "1.1.1.1");
        // Trace: the count was 4 and then 5 at 14 minutes, which locks. At 16 minutes the first
        // failure is outside the window, but the lock is running, so this failure restarts the
        // full KilitSuresi.
        saat += TimeSpan.FromMinutes(2);
        k2.Hatali("can", "1.1.1.1");
        Assert.Equal(GirisKilidi.KilitSuresi, k2.Kilitli("can", "1.1.1.1"));
        for (int i = 0; i < 3; i++) k2.Hatali("can", "1.1.1.1");
        // A success clears both the count and the running lock, so the single failure after it
        // does not lock.
        k2.Basarili("can", "1.1.1.1");
        k2.Hatali("can", "1.1.1.1");
        Assert.Null(k2.Kilitli("can", "1.1.1.1"));
    }

    [Theory]
    [InlineData("127.0.0.1", 8749, true, true)]
    [InlineData("::ffff:127.0.0.1", 8749, true, true)]
    [InlineData("::1", 8750, true, false)]
    [InlineData("192.168.1.5", 8749, false, false)]
    public void Kurulum_ve_masaustu_yalniz_bu_bilgisayardan(string ip, int yerelPort, bool buBilgisayar, bool masaustuKapisi)
    {
        var c = new DefaultHttpContext();
        c.Connection.RemoteIpAddress = IPAddress.Parse(ip);
        c.Connection.LocalPort = yerelPort;
        // IPv4 loopback, IPv4-mapped loopback and IPv6 loopback all count as this machine. A LAN
        // address does not.
        Assert.Equal(buBilgisayar, c.BuBilgisayardan());
        using var veri = new GeciciKlasor();
        // With the configured Port at 8750, a loopback request on local port 8749 passes the
        // desktop check and one on 8750 does not.
        Assert.Equal(masaustuKapisi, new MasaustuOturumu(new SunucuAyarlari { VeriKoku = veri.Yol, Port = 8750 }).YerelKapidan(c));
    }

    [Fact]
    public void Yetkiler_temizlenir_yonetici_her_yetkiyi_kapsar()
    {
        // Temizle trims and lowercases names, and drops unknown names, nulls and duplicates. It
        // puts izle first even when it was not given.
        Assert.Equal(["izle", "yayin", "liste"], Yetkiler.Temizle([" YAYIN ", "liste", "bilinmez", "yayin", null!]));
        // An empty list still grants izle, and yonetici grants any permission named.
        Assert.True(Yetkiler.Var([], "izle"));
        Assert.True(Yetkiler.Var(["yonetici"], "kj_tasarim"));
        Assert.False(Yetkiler.Var(["izle", "yayin"], "liste"));
    }

    [Theory]
    [InlineData(null, true, true)]
    [InlineData(null, false, false)]
    [InlineData("http://127.0.0.1:8749", true, true)]
    [InlineData("http://kotu.example", true, false)]
    [InlineData("file://127.0.0.1:8749", true, false)]
    public void Ayni_koken_denetimi(string? origin, bool bosKabul, bool beklenen)
        => Assert.Equal(beklenen, WebSocketKapisi.AyniKoken(origin, "127.0.0.1:8749", bosKabul));
}
