/*
 * Tests the server's data endpoints (namaz times and places, news feeds, markets, weather) and its
 * ticker line store, in two ways. VeriOrtami starts one server and seeds its disk cache. It runs a
 * small local feed server, completes first setup and saves namaz and data settings. VeriTestleri
 * then drives that server over HTTP through Gonder and Al. The server is shared, so ticker lists
 * and settings changed by one test method stay changed for the others. VeriKurallari calls the
 * calculation, lookup and store classes directly, each against a fresh temporary folder.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using LanviTec.Server.Altyapi;
using LanviTec.Server.HaberBandi;
using LanviTec.Server.Veri;

namespace LanviTec.Tests.Sunucu;

/// <summary>
/// One signed-in server for the data and ticker jobs. Outside sources (markets, weather) are put
/// in the server's disk cache first, and the ticker's places are only Mekke, so no job leaves this
/// machine; news comes from an RSS/Atom feed served here on 127.0.0.1.
/// </summary>
public sealed class VeriOrtami : IDisposable
{
    public SunucuSureci Sunucu { get; } = new();
    public HttpClient Http { get; }
    /// <summary>
    /// Local feed server: the lambda maps a request path to a status and body, and the data
    /// settings below point the news sources at it.
    /// </summary>
    readonly YerelHttp _rss;

    public VeriOrtami()
    {
        // Seeds three cache keys whose values the tests read back later: dollar 34,5678 and gram
        // 2.345,99 for markets, 31 degrees with icon 01d for MEKKE, and the İzmir entry.
        Onbellek("piyasa", """{"kalemler":{"dolar":{"ad":"Dolar","satis":"34,5678","deger":"34,5678"},"gram":{"ad":"Gram Altın","satis":"2.345,99"}},"bant":"DOLAR 34,5678"}""");
        Onbellek("hava:MEKKE", """{"yer":"Mekke","derece":31,"bantIkonu":"01d"}""");
        Onbellek("hava:IZMIR", """{"yer":"İzmir","sicaklik":"18°","derece":18}""");
        // RSS pubDate needs the "R" (RFC 1123) format while Atom updated uses "O". Both are
        // stamped with the current time.
        var z = DateTime.UtcNow.ToString("R");
        // "/atom" returns a one-entry Atom feed and every other path returns the two-item RSS. The
        // '|' in the first title and the "Spor" in the second are what the news and source-filter
        // tests check.
        _rss = new YerelHttp(yol => (200, yol == "/atom"
            ? $"<feed xmlns=\"http://www.w3.org/2005/Atom\"><title>K</title><entry><title>Atom haberi</title><updated>{DateTime.UtcNow:O}</updated></entry></feed>"
            : $"<rss><channel><title>Kanal</title><item><title>Park açıldı | yerel</title><pubDate>{z}</pubDate></item><item><title>Spor: takım kazandı</title><pubDate>{z}</pubDate></item></channel></rss>"));
        Http = Sunucu.Istemci();
        // First setup signs Http in as "yonetici". It must run before the PUTs below, because
        // clients made later by Istemci() without it get 401.
        Sunucu.IlkKurulum(Http, "yonetici").GetAwaiter().GetResult();
        // Zero correction, and Mekke as the only ticker place, so ticker namaz and weather data
        // need only the seeded MEKKE entry.
        Gonder(HttpMethod.Put, "/api/veri/namaz-ayarlari", NamazAyari(0));
        Gonder(HttpMethod.Put, "/api/veri/ayarlar", new { metnoIletisim = "Reji İletişim", haberKaynaklari = new[] {
            new { ad = "yerel", adres = _rss.Adres + "rss" }, new { ad = "atom", adres = _rss.Adres + "atom" } } });
    }

    /// <summary>
    /// Correction is sent as a one-element array. The settings test shows 99 coming back as [60, 0,
    /// 0, 0, 0, 0], so the array is padded to six and capped at 60.
    /// </summary>
    public static object NamazAyari(int duzeltme) => new
    {
        konum = new { ulke = "TR", il = "Ankara", ilce = "Çankaya" }, yontem = "otomatik", duzeltme = new[] { duzeltme },
        bantIller = false, bantYerleri = new[] { new { ad = "Mekke", ulke = "SA", il = "Mekke" } },
    };

    void Onbellek(string anahtar, string veri)
    {
        var klas = Directory.CreateDirectory(Path.Combine(Sunucu.VeriKoku, "data", "web", "veri-onbellek")).FullName;
        // File name is the first 16 hex digits of the key's SHA-256, in lower case. It has to
        // match the server's own cache naming or the seeded entry is never found.
        var ad = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(anahtar)))[..16].ToLowerInvariant();
        var yol = Path.Combine(klas, ad + ".json");
        // The $$ raw string keeps single braces as literal JSON, and the key is inserted without
        // escaping, so keys must not contain quotes.
        File.WriteAllText(yol, $$"""{"anahtar":"{{anahtar}}","veri":{{veri}}}""");
        File.SetLastWriteTime(yol, DateTime.Now.AddHours(1));   // taze kalsın: piyasa 60 sn sonra kaynağa giderdi
    }

    /// <summary>
    /// Sends synchronously and returns the status plus the parsed body, or null for an empty body.
    /// The optional client lets tests send as a signed-out caller.
    /// </summary>
    public (HttpStatusCode Kod, JsonNode? Govde) Gonder(HttpMethod y, string yol, object? govde = null, HttpClient? http = null)
    {
        using var istek = new HttpRequestMessage(y, yol) { Content = govde == null ? null : JsonContent.Create(govde) };
        using var c = (http ?? Http).Send(istek);
        var metin = c.Content.ReadAsStringAsync().Result;
        return (c.StatusCode, metin.Length > 0 ? JsonNode.Parse(metin) : null);
    }

    /// <summary>
    /// Fails the test unless the GET returns 200.
    /// </summary>
    public JsonNode Al(string yol) { var (k, g) = Gonder(HttpMethod.Get, yol); Assert.Equal(HttpStatusCode.OK, k); return g!; }

    /// <summary>
    /// Closes the feed server and client before the server process.
    /// </summary>
    public void Dispose() { _rss.Dispose(); Http.Dispose(); Sunucu.Dispose(); }
}

/// <summary>
/// One VeriOrtami is created for the whole class, so every test method talks to the same server and
/// data folder.
/// </summary>
public class VeriTestleri(VeriOrtami o) : IClassFixture<VeriOrtami>
{
    /// <summary>
    /// Reads a JSON array of strings and throws if the node is missing.
    /// </summary>
    static string[] Dizi(JsonNode? n) => n!.AsArray().Select(x => (string)x!).ToArray();

    [Fact]
    public void Namaz_il_ilce_listesi_ve_il_ya_da_ilce_vakitleri()
    {
        Assert.Contains("İstanbul", Dizi(o.Al("/api/veri/iller")["iller"]));
        // The il lookup ignores case ("istanbul"), while an unknown il answers 503, not 404.
        Assert.Equal(["Beşiktaş", "Kadıköy", "Üsküdar"], Dizi(o.Al("/api/veri/ilceler?il=istanbul")["ilceler"]));
        Assert.Equal(HttpStatusCode.ServiceUnavailable, o.Gonder(HttpMethod.Get, "/api/veri/ilceler?il=Yok").Kod);
        // A place given as "il/ilçe" comes back formatted with spaces around the slash, with six
        // times.
        var v = o.Al("/api/veri/namaz?yer=İstanbul/Üsküdar");
        Assert.Equal("İstanbul / Üsküdar", (string)v["yer"]!);
        Assert.Equal(6, v["vakitler"]!.AsArray().Count);
        Assert.Equal("Konya", (string)o.Al("/api/veri/namaz?yer=konya&yontem=mwl")["yer"]!);
        var (kod, h) = o.Gonder(HttpMethod.Get, "/api/veri/namaz?yer=Ankara/Yokilce");
        Assert.Equal((HttpStatusCode.ServiceUnavailable, "İlçe bulunamadı: Yokilce (Ankara)"), (kod, (string)h!["hata"]!));
    }

    [Fact]
    public void Namaz_ayarlari_okunur_kaydedilir_ve_onizlenir()
    {
        using (var yabanci = o.Sunucu.Istemci())
            Assert.Equal(HttpStatusCode.Unauthorized, o.Gonder(HttpMethod.Get, "/api/veri/namaz-ayarlari", null, yabanci).Kod);
        // An unknown method name is rejected with 400 before anything is stored.
        Assert.Equal(HttpStatusCode.BadRequest, o.Gonder(HttpMethod.Put, "/api/veri/namaz-ayarlari", new { konum = new { ulke = "TR", il = "Ankara" }, yontem = "yok" }).Kod);
        Assert.Equal(HttpStatusCode.OK, o.Gonder(HttpMethod.Put, "/api/veri/namaz-ayarlari", VeriOrtami.NamazAyari(99)).Kod);
        var a = o.Al("/api/veri/namaz-ayarlari");
        Assert.Equal("Ankara / Çankaya", (string)a["ayar"]!["konum"]!["ad"]!);
        Assert.Equal([60, 0, 0, 0, 0, 0], a["ayar"]!["duzeltme"]!.AsArray().Select(x => (int)x!));
        // The time zone of a ticker place is filled in from its country and il: SA/Mekke gives
        // Asia/Riyadh.
        Assert.Equal("Asia/Riyadh", (string)a["ayar"]!["bantYerleri"]![0]!["dilim"]!);
        Assert.Equal(["TR", "SA"], Dizi(a["ulkeler"]));
        Assert.Contains("\"duzeltme\"", File.ReadAllText(Path.Combine(o.Sunucu.VeriKoku, "data", "web", "namaz-ayarlari.json")));

        // An empty method with country SA picks ummulkura. utcDakika 180 is the UTC+3 offset in
        // minutes.
        var (kod, p) = o.Gonder(HttpMethod.Post, "/api/veri/namaz-onizle", new { yer = new { ulke = "SA", il = "Medine" }, yontem = "" });
        Assert.Equal(HttpStatusCode.OK, kod);
        Assert.Equal(("ummulkura", "Asia/Riyadh", 180), ((string)p!["yontem"]!, (string)p["dilim"]!, (int)p["utcDakika"]!));
        Assert.Equal(HttpStatusCode.BadRequest, o.Gonder(HttpMethod.Post, "/api/veri/namaz-onizle", new { yer = new { ulke = "TR", il = "Konya" }, yontem = "bilinmez" }).Kod);
    }

    [Fact]
    public void Haber_ozel_rss_ve_atom_kaynagindan_okunur()
    {
        // A source address on the loopback host is refused with 400, and the next line checks that
        // the saved sources are unchanged.
        var (kod, h) = o.Gonder(HttpMethod.Put, "/api/veri/ayarlar", new { haberKaynaklari = new[] { new { ad = "yerel rss", adres = "http://127.0.0.1/" } } });
        Assert.Equal(HttpStatusCode.BadRequest, kod);
        Assert.Equal(["yerel", "atom"], Dizi(o.Al("/api/veri/haber-kaynaklari")["kaynaklar"]));
        // '|' in a headline is shown as '/'.
        Assert.Equal(["Park açıldı / yerel", "Spor: takım kazandı"], Dizi(o.Al("/api/veri/haber?kaynak=yerel")["basliklar"]));
        // Source names match without regard to case ("ATOM").
        Assert.Equal("Atom haberi", (string)o.Al("/api/veri/haber?kaynak=ATOM")["bant"]!);
        Assert.Contains(o.Al("/api/veri/ayarlar")["durum"]!.AsArray(), d => (string)d!["kaynak"]! == "haber:yerel");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, o.Gonder(HttpMethod.Get, "/api/veri/haber?kaynak=yok").Kod);
    }

    [Fact]
    public void Piyasa_ve_hava_onbellekten_ya_da_hatayla_doner()
    {
        Assert.Equal("34,5678", (string)o.Al("/api/veri/piyasa")["kalemler"]!["dolar"]!["satis"]!);
        var h = o.Al("/api/veri/hava?yer=izmir");
        // eski is false because the seeded cache file's write time lies in the future.
        Assert.Equal(("İzmir", false), ((string)h["yer"]!, (bool)h["eski"]!));
        var (kod, g) = o.Gonder(HttpMethod.Get, "/api/veri/hava?yer=Atlantis");
        Assert.Equal((HttpStatusCode.ServiceUnavailable, "İl bulunamadı: Atlantis. 81 ilden birinin adını yazın."), (kod, (string)g!["hata"]!));
    }

    /// <summary>
    /// Returns id, text and closed flag for each line of a ticker list, read from the signed-in
    /// /api/bant document.
    /// </summary>
    List<(string Id, string Metin, bool Kapali)> Satirlar(string liste) =>
        o.Al("/api/bant")["belge"]![liste]!.AsArray().Select(x => ((string)x!["id"]!, (string)x["metin"]!, (bool)x["kapali"]!)).ToList();

    [Fact]
    public void Bant_satir_ekle_duzenle_yayin_sirala_ve_dis_veri()
    {
        // Multi-line text is split into one line per row, blank rows are dropped and runs of
        // spaces collapsed: "A  yolu\r\n\nB yolu" gives "A yolu" and "B yolu", so sayi is 2.
        Assert.Equal(2, (int)o.Gonder(HttpMethod.Post, "/api/bant/ekle", new { liste = "yol", metin = "A  yolu\r\n\nB yolu" }).Govde!["sayi"]!);
        o.Gonder(HttpMethod.Post, "/api/bant/ekle", new { liste = "yol", metin = "C yolu", basa = true });
        Assert.Equal(HttpStatusCode.BadRequest, o.Gonder(HttpMethod.Post, "/api/bant/ekle", new { liste = "yol", metin = " \n " }).Kod);
        Assert.Equal(HttpStatusCode.BadRequest, o.Gonder(HttpMethod.Post, "/api/bant/ekle", new { liste = "yok", metin = "x" }).Kod);
        var s = Satirlar("yol");
        Assert.Equal(["C yolu", "A yolu", "B yolu"], s.Select(x => x.Metin));
        Assert.Equal(HttpStatusCode.BadRequest, o.Gonder(HttpMethod.Post, "/api/bant/guncelle", new { liste = "yol", id = "yok", metin = "x" }).Kod);
        // s holds C, A, B, so s[1] is "A yolu".
        o.Gonder(HttpMethod.Post, "/api/bant/guncelle", new { liste = "yol", id = s[1].Id, metin = "A yolu açıldı" });
        Assert.Equal(1, (int)o.Gonder(HttpMethod.Post, "/api/bant/yayin", new { liste = "yol", idler = new[] { s[0].Id }, acik = false }).Govde!["sayi"]!);
        // Ids named in sirala go first in the given order and unnamed lines keep their order after
        // them: B, A, then C.
        o.Gonder(HttpMethod.Post, "/api/bant/sirala", new { liste = "yol", idler = new[] { s[2].Id, s[1].Id } });
        Assert.Equal([("B yolu", false), ("A yolu açıldı", false), ("C yolu", true)], Satirlar("yol").Select(x => (x.Metin, x.Kapali)));
        // The public data view lists only lines that are not closed, so "C yolu" is missing.
        Assert.Equal(["B yolu", "A yolu açıldı"], Dizi(o.Al("/api/bant/veri")["yol"]));
        using var yabanci = o.Sunucu.Istemci();
        Assert.Equal(HttpStatusCode.Unauthorized, o.Gonder(HttpMethod.Get, "/api/bant", null, yabanci).Kod);
    }

    [Fact]
    public void Bant_sil_silinenler_geri_ve_bosalt()
    {
        // Relies on the iletisim list already holding at least four lines.
        var s = Satirlar("iletisim");
        // Unknown ids such as "yok" are ignored, so sayi counts only the two real lines.
        Assert.Equal(2, (int)o.Gonder(HttpMethod.Post, "/api/bant/sil", new { liste = "iletisim", idler = new[] { s[0].Id, s[1].Id, "yok" } }).Govde!["sayi"]!);
        Assert.Equal(new[] { s[0].Id, s[1].Id }.Order(), o.Al("/api/bant/silinenler")["ogeler"]!.AsArray().Select(x => (string)x!["oge"]!["id"]!).Order());
        // Re-adding s[0]'s text makes the restore below skip s[0] as a duplicate. Only s[1]
        // returns, and it goes to the top.
        o.Gonder(HttpMethod.Post, "/api/bant/ekle", new { liste = "iletisim", metin = s[0].Metin });
        Assert.Equal(1, (int)o.Gonder(HttpMethod.Post, "/api/bant/silinenler/geri", new { idler = new[] { s[0].Id, s[1].Id } }).Govde!["sayi"]!);
        Assert.Equal(s[1].Metin, Satirlar("iletisim")[0].Metin);
        o.Gonder(HttpMethod.Post, "/api/bant/sil", new { liste = "iletisim", idler = new[] { s[2].Id, s[3].Id } });
        // With ids, only those deleted lines are emptied; an empty body then empties the rest, one
        // here.
        Assert.Equal(1, (int)o.Gonder(HttpMethod.Post, "/api/bant/silinenler/bosalt", new { idler = new[] { s[2].Id } }).Govde!["sayi"]!);
        Assert.Equal(1, (int)o.Gonder(HttpMethod.Post, "/api/bant/silinenler/bosalt", new { }).Govde!["sayi"]!);
        Assert.Empty(o.Al("/api/bant/silinenler")["ogeler"]!.AsArray());
    }

    [Fact]
    public void Bant_kaynaktan_getirir_ve_gecmisi_unutur()
    {
        // Source settings are allowed for the haber list only.
        Assert.Equal(HttpStatusCode.BadRequest, o.Gonder(HttpMethod.Post, "/api/bant/kaynak-ayari", new { liste = "iletisim", haber = new { } }).Kod);
        // Blank and repeated sources are dropped, enFazla 50 is capped to 30, and missing fields
        // take the defaults shown next.
        o.Gonder(HttpMethod.Post, "/api/bant/kaynak-ayari", new { liste = "haber", haber = new { kaynaklar = new[] { "ozel:yerel", " ", "ozel:yerel" }, icermesin = "spor", enFazla = 50, otomatikYayin = true } });
        Assert.Equal("""{"kaynaklar":["ozel:yerel"],"icersin":"","icermesin":"spor","enFazla":30,"enEskiSaat":6,"enFazlaListede":20,"otomatikDakika":0,"otomatikYayin":true}""",
            o.Al("/api/bant")["belge"]!["ayarlar"]!["otoHaber"]!.ToJsonString());
        // The "spor" filter drops the second RSS item, leaving one headline from RSS and one from
        // Atom: sayi 2.
        var (kod, g) = o.Gonder(HttpMethod.Post, "/api/bant/getir", new { liste = "haber", haber = new { kaynaklar = new[] { "ozel:yerel", "ozel:atom" }, icermesin = "spor", otomatikYayin = true } });
        Assert.Equal((HttpStatusCode.OK, 2, true), (kod, (int)g!["sayi"]!, (bool)g["yayinda"]!));
        // Headlines already fetched are remembered, so a second fetch adds nothing.
        Assert.Equal(0, (int)o.Gonder(HttpMethod.Post, "/api/bant/getir", new { liste = "haber" }).Govde!["sayi"]!);
        Assert.Contains("Park açıldı / yerel", Dizi(o.Al("/api/bant/veri")["haber"]));
        // Forgetting clears the two remembered headlines.
        Assert.Equal(2, (int)o.Gonder(HttpMethod.Post, "/api/bant/gecmisi-unut", new { liste = "haber" }).Govde!["sayi"]!);
        Assert.Equal(0, (int)o.Gonder(HttpMethod.Post, "/api/bant/getir", new { liste = "haber" }).Govde!["sayi"]!);   // hâlâ listede
        Assert.Equal(HttpStatusCode.BadRequest, o.Gonder(HttpMethod.Post, "/api/bant/getir", new { liste = "iletisim" }).Kod);
    }

    [Fact]
    public void Bant_ayarlari_ve_doviz_hava_namaz_verisi()
    {
        // Unknown currency names such as "yok" are dropped; "saat" is kept.
        Assert.Equal(HttpStatusCode.OK, o.Gonder(HttpMethod.Put, "/api/bant/ayarlar", new { hiz = 200, doviz = new[] { "dolar", "gram", "yok", "saat" }, otoHaber = (object?)null }).Kod);
        var v = o.Al("/api/bant/veri");
        Assert.Equal(200, (int)v["ayarlar"]!["hiz"]!);
        // The dollar keeps its decimals, the gram value 2.345,99 is cut to 2.345 with an image,
        // and saat has only its type.
        Assert.Equal("""[{"tur":"dolar","simge":"$","deger":"34,5678"},{"tur":"gram","simge":"altin","deger":"2.345","resim":"altin"},{"tur":"saat"}]""", v["doviz"]!.ToJsonString());
        // The ticker namaz line uses the upper-case place name and an HH:mm time.
        Assert.Matches(@"^MEKKE \d\d:\d\d$", (string)v["namaz"]!["liste"]![0]!);
        // Weather is filled in after the first request, so this polls up to 50 times 100 ms before
        // checking it.
        for (int i = 0; i < 50 && v["hava"]!.AsArray().Count == 0; i++) { Thread.Sleep(100); v = o.Al("/api/bant/veri"); }
        Assert.Equal(["MEKKE 31°C"], Dizi(v["hava"]));
        Assert.Equal(["01d"], Dizi(v["havaIkon"]));
    }
}

public class VeriKurallari
{
    [Fact]
    public void Vakitler_bilinen_gun_dogumu_batimi_ve_kurallar()
    {
        // London, 21 June 2026 (BST, UTC+1): sunrise 04:43, sunset 21:21, solar noon about 13:02.
        var mwl = NamazHesabi.Bul("mwl")!;
        // Returns six times as minutes after local midnight, with offset 1 hour. Index 1 is
        // sunrise, 2 is noon and 4 is sunset.
        var d = NamazHesabi.Dakikalar(new DateOnly(2026, 6, 21), 51.5074, -0.1278, 1, mwl);
        Assert.InRange(d[1], 4 * 60 + 42, 4 * 60 + 44);
        Assert.InRange(d[4], 21 * 60 + 20, 21 * 60 + 22);
        Assert.InRange(d[2], 13 * 60 + 1, 13 * 60 + 3);
        // Above 45°, imsak and yatsı are held to 18/60 and 17/60 of the 7.4-hour night.
        Assert.InRange(d[0], 2 * 60 + 29, 2 * 60 + 32);
        // 444 × 17/60 ≈ 126 minutes after sunset at 1281 gives about 1407, or 23:27.
        Assert.InRange(d[5], 23 * 60 + 24, 23 * 60 + 28);
        // The true flag moves index 3 more than half an hour later, and the correction array adds
        // 2 minutes to index 4 only.
        var h = NamazHesabi.Dakikalar(new DateOnly(2026, 6, 21), 51.5074, -0.1278, 1, mwl, true, [0, 0, 0, 0, 2, 0]);
        Assert.True(h[3] > d[3] + 30);
        Assert.Equal(d[4] + 2, h[4]);
        // "otomatik" picks a method by country: SA gives ummulkura and others, such as FR, mwl.
        Assert.Equal("ummulkura", NamazHesabi.Sec("otomatik", "SA").Kod);
        Assert.Equal("mwl", NamazHesabi.Sec("otomatik", "FR").Kod);
    }

    [Theory]
    [InlineData("BR", "Acre", 0, 0, "America/Rio_Branco")]
    [InlineData("BR", "Bahia", 0, 0, "America/Sao_Paulo")]
    [InlineData("us", "Tennessee", 36.1, -85.3, "America/New_York")]
    [InlineData("US", "Tennessee", 36.1, -86.8, "America/Chicago")]
    [InlineData("US", "Yok", 0, 0, null)]
    [InlineData("FR", "Paris", 0, 0, null)]
    public void Saat_dilimi_ulke_ve_bolgeden(string ulke, string bolge, double enlem, double boylam, string? beklenen)
        => Assert.Equal(beklenen, NamazDilimleri.Bul(ulke, bolge, enlem, boylam));

    /// <summary>
    /// The second argument is the namaz data folder. Null gives an empty temporary folder, which
    /// makes the service use its built-in list.
    /// </summary>
    static NamazServisi Servis(string? veri) =>
        new(new SunucuAyarlari { VeriKoku = Directory.CreateTempSubdirectory("lanvitec-namaz-").FullName },
            veri ?? Directory.CreateTempSubdirectory("lanvitec-bos-").FullName);

    [Fact]
    public void Yer_arama_hicri_ve_yerlesik_il_listesi()
    {
        var n = Servis(Path.Combine(AppContext.BaseDirectory, "wwwroot", "namaz-veri"));
        Assert.Equal("İstanbul / Üsküdar", n.YerBul("TR", "üsküdar", null).Ad);
        // "merkez", or an ilçe equal to the il, resolves to the il itself with an empty Ilce.
        Assert.Equal(("Ankara", ""), (n.YerBul("TR", "ANKARA", "merkez").Ad, n.YerBul("TR", "Ankara", "Ankara").Ilce));
        // Coz accepts "COUNTRY:place" and also a bare place name, in any case.
        Assert.Equal("Medine", n.Coz("SA:medine").Ad);
        Assert.Equal("Kudüs", n.Coz("KUDÜS").Ad);
        Assert.Equal("Yer bulunamadı: Riyad", Assert.Throws<VeriHatasi>(() => n.Coz("SA:Riyad")).Message);
        // HicriGun returns (day, month, year).
        Assert.Equal((1, 9, 1447), n.HicriGun(new DateOnly(2026, 2, 19)));
        Assert.Equal("29 Ramazan 1447", n.Hicri(new DateOnly(2026, 3, 19)));
        Assert.Empty(n.Ulke("T1"));
        var y = Servis(null);
        // Without data files the built-in list has 81 TR provinces and no districts, the country
        // code ignores case, and places outside TR are not found.
        Assert.Equal(81, y.Ulke("tr").Count);
        Assert.Empty(y.Ulke("TR")[0].Ilceler);
        Assert.Throws<VeriHatasi>(() => y.YerBul("SA", "Mekke", null));
        // AyarlariKaydet returns an error text instead of throwing. Ticker place names are
        // compared without case and reported in upper case.
        Assert.Equal("Haber bandı yerlerinde aynı ad iki kez var: MEKKE", y.AyarlariKaydet(new NamazAyarlari
        {
            Konum = new NamazYeri { Il = "Rize" },
            BantYerleri = [new() { Ad = "Mekke", Ulke = "SA", Enlem = 21.4, Boylam = 39.8 }, new() { Ad = "MEKKE", Ulke = "SA", Enlem = 21.4, Boylam = 39.8 }],
        }));
    }

    static HaberBandiDeposu Depo() => new(new SunucuAyarlari { VeriKoku = Directory.CreateTempSubdirectory("lanvitec-bant-").FullName });

    [Fact]
    public void Bant_uzunluk_ve_satir_sinirlari()
    {
        var d = Depo();
        // The two spaces collapse to one, so 398 + 2 gives exactly the 400-character limit; 401 is
        // refused.
        Assert.Equal(1, d.Ekle("haber", [new string('a', 398) + "  b"], "t"));
        Assert.Equal(400, d.Belge().Haber[0].Metin.Length);
        // A batch with any bad line is refused whole: the next checks leave only the first line.
        Assert.Throws<BantHatasi>(() => d.Ekle("haber", ["kısa", new string('a', 401)], "t"));
        Assert.Throws<BantHatasi>(() => d.Ekle("haber", Enumerable.Range(0, 300).Select(i => "s" + i), "t"));
        Assert.Single(d.Belge().Haber);
        Assert.Throws<BantHatasi>(() => d.Guncelle("haber", d.Belge().Haber[0].Id, " ", "t"));
    }

    [Fact]
    public void Bant_silme_geri_getirme_ve_siralama()
    {
        var d = Depo();
        d.Ekle("haber", ["a", "b", "c", "d"], "t");
        var id = d.Belge().Haber.Select(x => x.Id).ToArray();
        // Named ids go first (c, a) and the rest keep their order (b, d).
        d.Sirala("haber", [id[2], id[0]]);
        Assert.Equal(["c", "a", "b", "d"], d.Belge().Haber.Select(x => x.Metin));
        Assert.Equal(2, d.Sil("haber", [id[1], id[3]], "t"));
        // Re-adding "b" makes the restore skip id[1]. Only "d" comes back, to the top, and the
        // skipped entry also leaves the deleted list.
        d.Ekle("haber", ["b"], "t");
        Assert.Equal(1, d.GeriGetir([id[1], id[3]]));
        Assert.Equal(["d", "c", "a", "b"], d.Belge().Haber.Select(x => x.Metin));
        Assert.Empty(d.Silinenler());
        // Counts only lines whose state actually changes, so the repeat returns 0.
        Assert.Equal(2, d.YayinAyarla("haber", [id[0], id[2]], false));
        Assert.Equal(0, d.YayinAyarla("haber", [id[0]], false));
        d.Sil("haber", [id[0], id[2]]);
        // An empty id list empties every deleted line.
        Assert.Equal(2, d.SilinenleriBosalt([]));
        Assert.Throws<BantHatasi>(() => d.GecmisiUnut("yok"));
    }

    [Fact]
    public void Bant_kaynaktan_ekleme_tekrar_ve_sinir()
    {
        var d = Depo();
        // Names differing only in Turkish case count as one and the empty title is dropped, so
        // three are added. The limit of 2 then moves "c" to the deleted list with reason "sinir":
        // (3, 1).
        Assert.Equal((3, 1), d.KaynaktanEkle("haber", [("İSTANBUL'da kar", "k"), ("istanbul'da kar", "k"), ("b", "k"), ("c", "k"), ("", "k")], "oto", true, 2) is var r ? (r.Eklenen, r.Atilan) : default);
        Assert.Equal(["İSTANBUL'da kar", "b"], d.Belge().Haber.Select(x => x.Metin));
        Assert.Equal("sinir", d.Silinenler().Single().Neden);
        // "c" is still remembered, so it is not added again, and YeniOlanlar keeps only unseen
        // titles.
        Assert.Equal(0, d.KaynaktanEkle("haber", [("c", "k")], "oto"));
        Assert.Equal(["x"], d.YeniOlanlar(["c", "b", "x"]));
        Assert.Equal(3, d.GecmisiUnut("haber"));
        Assert.Equal(1, d.KaynaktanEkle("haber", [("c", "k")], "oto"));
        // Without the true argument used in the first call, the added line is closed.
        Assert.True(d.Belge().Haber[0].Kapali);
        // Sources are trimmed, blanks and repeats removed. EnFazla 0 rises to 1, OtomatikDakika 1
        // to 5 and EnFazlaListede 999 falls to 300.
        d.KaynakAyariKaydet("haber", new OtoHaberAyarlari { Kaynaklar = ["a", " a ", ""], EnFazla = 0, OtomatikDakika = 1, EnFazlaListede = 999 }, null);
        d.AyarlariKaydet(new BantAyarlari { Hiz = 80, OtoHaber = null!, Doviz = ["saat"] });
        // A null OtoHaber or Doviz keeps the saved value, so the source settings and ["saat"]
        // survive.
        d.AyarlariKaydet(new BantAyarlari { Hiz = 90, OtoHaber = null!, Doviz = null! });
        var a = d.Belge().Ayarlar;
        Assert.Equal((90, 1, 5, 300, "a"), (a.Hiz, a.OtoHaber.EnFazla, a.OtoHaber.OtomatikDakika, a.OtoHaber.EnFazlaListede, string.Join(",", a.OtoHaber.Kaynaklar)));
        Assert.Equal(["saat"], a.Doviz);
    }
}
