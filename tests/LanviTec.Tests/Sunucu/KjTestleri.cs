using System.Buffers.Binary;
using System.IO.Pipes;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LanviTec.App.Core.Remote;
using LanviTec.Server.Altyapi;
using LanviTec.Server.Kj;
using LanviTec.Server.Promo;
using LanviTec.Server.Uclar;

namespace LanviTec.Tests.Sunucu;

/// <summary>Bir sunucu süreci ve ilk kurulumla oturum açmış istemcisi (sınıf başına bir kez).</summary>
public sealed class KjSunucusu : IDisposable
{
    /// <summary>
    /// One server and client are shared by every test in the class, so each test creates its own
    /// templates.
    /// </summary>
    public SunucuSureci Sunucu { get; } = new();
    public HttpClient Http { get; }

    public KjSunucusu()
    {
        Http = Sunucu.Istemci();
        // Fixture constructors cannot be async, so first setup is waited on synchronously. It
        // leaves the client logged in as yonetici.
        Sunucu.IlkKurulum(Http, "yonetici").GetAwaiter().GetResult();
    }

    public void Dispose() { Http.Dispose(); Sunucu.Dispose(); }
}

public class KjTestleri(KjSunucusu f) : IClassFixture<KjSunucusu>
{
    /// <summary>
    /// Accepted below both as a .png asset upload and as a PNG thumbnail, so byte-for-byte round
    /// trips can be checked.
    /// </summary>
    internal static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];
    static readonly string PngUrl = "data:image/png;base64," + Convert.ToBase64String(Png);
    HttpClient Http => f.Http;
    /// <summary>
    /// Folder where the engine reads rendered template HTML.
    /// </summary>
    string Motor(string dosya) => Path.Combine(f.Sunucu.VeriKoku, "SelvabexEngine", "template", "selvabex-kj", dosya);
    string Kj(string klasor, string dosya) => Path.Combine(f.Sunucu.VeriKoku, "data", "kj-studio", klasor, dosya);

    /// <summary>
    /// Status is asserted before the body is read, so a failing call reports its code rather than a
    /// JSON parse error.
    /// </summary>
    static async Task<JsonElement> Json(HttpResponseMessage r, HttpStatusCode kod = HttpStatusCode.OK)
    {
        Assert.Equal(kod, r.StatusCode);
        return await r.Content.ReadFromJsonAsync<JsonElement>();
    }

    Task<JsonElement> Post(string url, object govde, HttpStatusCode kod = HttpStatusCode.OK) => Post(url, JsonContent.Create(govde), kod);
    async Task<JsonElement> Post(string url, HttpContent govde, HttpStatusCode kod = HttpStatusCode.OK) => await Json(await Http.PostAsync(url, govde), kod);
    async Task<JsonElement> Get(string url, HttpStatusCode kod = HttpStatusCode.OK) => await Json(await Http.GetAsync(url), kod);
    async Task<string> Ekle(object sablon, string? resim = null) => (await Post("/api/kj/sablonlar", new { sablon, kucukResim = resim })).GetProperty("id").GetString()!;

    /// <summary>
    /// Returns the stored asset name on success and the error text otherwise.
    /// </summary>
    async Task<string> Yukle(byte[] icerik, string ad, HttpStatusCode kod = HttpStatusCode.OK)
    {
        var form = new MultipartFormDataContent { { new ByteArrayContent(icerik), "dosya", ad } };
        var j = await Post("/api/kj/varliklar", form, kod);
        return kod == HttpStatusCode.OK ? j.GetProperty("ad").GetString()! : j.GetProperty("hata").GetString()!;
    }

    [Fact]
    public async Task Hazir_sablonlar_acilista_kurulur_ve_motor_icin_yazilir()
    {
        var j = await Get("/api/kj/sablonlar");
        var ozet = j.GetProperty("sablonlar").EnumerateArray().ToDictionary(s => s.GetProperty("id").GetString()!, s => s);
        Assert.Equal("selvabex Haber Bandı", ozet["ikrahaberbandi"].GetProperty("ad").GetString());
        // Every ready-made promo template plus the news band must be listed and have its engine
        // HTML on disk.
        foreach (var id in PromoSablonlari.Hazirlar.Select(h => h.sablonAdi).Append("ikrahaberbandi"))
            Assert.True(ozet.ContainsKey(id) && File.Exists(Motor(id + ".html")), id);
        Assert.Contains("video", ozet["ikrapromo"].GetProperty("alanlar").EnumerateArray().Select(a => a.GetProperty("anahtar").GetString()));
        Assert.Contains("Promo", j.GetProperty("alanTurleri").EnumerateArray().Select(x => x.GetString()));
        // A second client with no session is refused.
        using var yabanci = f.Sunucu.Istemci();
        Assert.Equal(HttpStatusCode.Unauthorized, (await yabanci.GetAsync("/api/kj/sablonlar")).StatusCode);
    }

    [Fact]
    public async Task Sablon_olusturulur_okunur_ve_surumle_degistirilir()
    {
        var a = await Ekle(new { ad = "Haber Alt Bant", kategori = "Haber", katmanlar = new[] { new { tur = "yazi", alan = new { anahtar = "baslik" } } } }, PngUrl);
        // A blank name and an unknown category fall back to defaults.
        var b = await Ekle(new { ad = "  ", kategori = "Yok" });
        Assert.True(File.Exists(Kj("sablonlar", a + ".json")) && File.Exists(Kj("sablonlar", a + ".png")) && File.Exists(Motor(a + ".html")));
        var bj = await Get("/api/kj/sablonlar/" + b);
        Assert.Equal(("Adsız Şablon", "Diğer"), (bj.GetProperty("ad").GetString(), bj.GetProperty("kategori").GetString()));
        var liste = (await Get("/api/kj/sablonlar")).GetProperty("sablonlar").EnumerateArray().First(s => s.GetProperty("id").GetString() == a);
        Assert.True(liste.GetProperty("kucukResim").GetBoolean());
        Assert.Equal("baslik", liste.GetProperty("alanlar")[0].GetProperty("anahtar").GetString());

        var s = JsonSerializer.Deserialize<KjSablon>((await Get("/api/kj/sablonlar/" + a)).GetRawText(), KjDeposu.Json)!;
        s.Ad = "Haber Alt Bant 2";
        // s still carries version 1. The first update bumps it to 2, and resending the same stale
        // copy conflicts.
        Assert.Equal(2, (await Json(await Http.PutAsJsonAsync("/api/kj/sablonlar/" + a, new { sablon = s }))).GetProperty("surum").GetInt32());
        await Json(await Http.PutAsJsonAsync("/api/kj/sablonlar/" + a, new { sablon = s }), HttpStatusCode.Conflict);
        await Json(await Http.PutAsJsonAsync("/api/kj/sablonlar/ffffffffffffffff", new { sablon = s }), HttpStatusCode.NotFound);
        await Post("/api/kj/sablonlar", new { }, HttpStatusCode.BadRequest);
        await Get("/api/kj/sablonlar/ffffffffffffffff", HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Sablon_kopyalanir_adlandirilir_ve_silinir()
    {
        var a = await Ekle(new { ad = "Kaynak" }, PngUrl);
        // An empty name gives the "(kopya)" suffix, and the thumbnail is copied with the template.
        var kopya = (await Post($"/api/kj/sablonlar/{a}/kopyala", new { ad = "" })).GetProperty("id").GetString()!;
        Assert.Equal("Kaynak (kopya)", (await Get("/api/kj/sablonlar/" + kopya)).GetProperty("ad").GetString());
        Assert.Equal(Png, await Http.GetByteArrayAsync($"/api/kj/sablonlar/{kopya}/kucuk-resim"));
        var adli = (await Post($"/api/kj/sablonlar/{a}/kopyala", new { ad = "İkinci" })).GetProperty("id").GetString()!;
        Assert.Equal("İkinci", (await Get("/api/kj/sablonlar/" + adli)).GetProperty("ad").GetString());

        // Renaming is an update and bumps the version.
        Assert.Equal(2, (await Post($"/api/kj/sablonlar/{a}/ad", new { ad = "Yeni Ad" })).GetProperty("surum").GetInt32());
        Assert.Equal("Yeni Ad", (await Get("/api/kj/sablonlar/" + a)).GetProperty("ad").GetString());

        await Json(await Http.DeleteAsync("/api/kj/sablonlar/" + kopya));
        // Deletion removes the JSON, the thumbnail and the engine HTML together.
        Assert.False(File.Exists(Kj("sablonlar", kopya + ".json")) || File.Exists(Kj("sablonlar", kopya + ".png")) || File.Exists(Motor(kopya + ".html")));
        await Json(await Http.DeleteAsync("/api/kj/sablonlar/" + kopya), HttpStatusCode.NotFound);
        foreach (var uc in new[] { "kopyala", "ad" })
            await Post($"/api/kj/sablonlar/ffffffffffffffff/{uc}", new { ad = "x" }, HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Kucuk_resim_kaydedilir_ve_okunur()
    {
        var a = await Ekle(new { ad = "Resimsiz" });
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync($"/api/kj/sablonlar/{a}/kucuk-resim")).StatusCode);
        await Post($"/api/kj/sablonlar/{a}/kucuk-resim", new { kucukResim = PngUrl });
        var r = await Http.GetAsync($"/api/kj/sablonlar/{a}/kucuk-resim");
        Assert.Equal("image/png", r.Content.Headers.ContentType?.MediaType);
        Assert.Equal(Png, await r.Content.ReadAsByteArrayAsync());
        await Post("/api/kj/sablonlar/ffffffffffffffff/kucuk-resim", new { kucukResim = PngUrl }, HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Sablon_motor_icin_html_olarak_yazilir_ve_cikistan_sunulur()
    {
        var a = await Ekle(new
        {
            ad = "Motor",
            katmanlar = new object[] { new { tur = "yazi", yazi = new { font = "Inter" } }, new { tur = "qr" }, new { tur = "ikon" } },
        });
        var html = await File.ReadAllTextAsync(Motor(a + ".html"));
        // Each layer type pulls its support into the HTML: the bridge call, the local font, the QR
        // library and the icon map.
        foreach (var parca in new[] { "SelvabexKj.yayinaBagla", "url(\"varliklar/fontlar/inter-latin-wght-normal.woff2\")", "var qrcode", "ikonlar: {\"star\"" })
            Assert.Contains(parca, html);
        // With the HTML gone, the output endpoint rebuilds it and serves it under a sandbox CSP.
        File.Delete(Motor(a + ".html"));
        var r = await Http.GetAsync($"/api/kj/cikis/{a}.html");
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        Assert.StartsWith("sandbox", r.Headers.GetValues("Content-Security-Policy").Single());
        Assert.True(File.Exists(Motor(a + ".html")));
        var font = await Http.GetAsync("/api/kj/cikis/varliklar/fontlar/inter-latin-wght-normal.woff2");
        Assert.Equal("font/woff2", font.Content.Headers.ContentType?.MediaType);
        // Unknown ids, non-HTML files and an encoded traversal out of varliklar all return 404.
        foreach (var yok in new[] { "ffffffffffffffff.html", a + ".json", $"varliklar/..%2F{a}.html" })
            Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("/api/kj/cikis/" + yok)).StatusCode);
    }

    [Fact]
    public async Task Varlik_yuklenir_ve_okunur()
    {
        var ad = await Yukle(Png, "logo.PNG");
        // The stored name is the first 16 bytes of SHA-256 in lower-case hex plus the lower-cased
        // extension: 32 hex characters, then ".png".
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Png), 0, 16).ToLowerInvariant() + ".png", ad);
        Assert.Equal(Png, await Http.GetByteArrayAsync("/api/kj/varliklar/" + ad));
        // An unsupported extension, content not matching the extension, and an empty file are
        // refused with distinct messages.
        Assert.Contains("türü", await Yukle(Png, "a.txt", HttpStatusCode.BadRequest));
        Assert.Contains("uyuşmuyor", await Yukle("GIF89a"u8.ToArray(), "a.png", HttpStatusCode.BadRequest));
        Assert.Contains("boş", await Yukle([], "a.png", HttpStatusCode.BadRequest));
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("/api/kj/varliklar/" + new string('0', 32) + ".png")).StatusCode);
    }

    [Fact]
    public async Task Paket_disa_aktarilir_ve_varliklariyla_ice_aktarilir()
    {
        // The extra byte gives this asset its own hash name, so deleting its file below leaves the
        // plain Png asset that other tests share.
        var varlik = await Yukle([.. Png, 9], "resim.png");
        var a = await Ekle(new { ad = "A/B", katmanlar = new[] { new { tur = "resim", medya = new { varlik } } } });
        var r = await Http.GetAsync($"/api/kj/sablonlar/{a}/disa-aktar");
        // The slash in the name is replaced in the download file name.
        Assert.Equal("A_B.ikrakj", r.Content.Headers.ContentDisposition?.FileName?.Trim('"'));
        var paket = await r.Content.ReadAsByteArrayAsync();
        Assert.Contains(varlik, JsonDocument.Parse(paket).RootElement.GetProperty("varliklar").EnumerateObject().Select(p => p.Name));

        // With the file removed, its presence after import shows the package restored it. The
        // import gets a new id and skips nothing.
        File.Delete(Kj("varliklar", varlik));
        var j = await Post("/api/kj/ice-aktar", new ByteArrayContent(paket));
        Assert.Equal(("A/B", 0), (j.GetProperty("ad").GetString(), j.GetProperty("atlanan").GetInt32()));
        Assert.NotEqual(a, j.GetProperty("id").GetString());
        Assert.True(File.Exists(Kj("varliklar", varlik)) && File.Exists(Motor(j.GetProperty("id").GetString() + ".html")));
        await Post("/api/kj/ice-aktar", new StringContent("bozuk"), HttpStatusCode.BadRequest);
        // A package declaring another format is refused.
        await Post("/api/kj/ice-aktar", new { bicim = "zip", sablon = new { } }, HttpStatusCode.BadRequest);
        await Get("/api/kj/sablonlar/ffffffffffffffff/disa-aktar", HttpStatusCode.NotFound);
    }

    /// <summary>Yalnız "name" tablosu olan, aile adını taşıyan en küçük TrueType dosyası.</summary>
    static byte[] Ttf(string aile)
    {
        // Windows-platform name strings are UTF-16 big-endian.
        var ad = Encoding.BigEndianUnicode.GetBytes(aile);
        // 46 bytes: a 12-byte header, one 16-byte table record, then the name table's 6-byte
        // header and one 12-byte record, with the string following at 46.
        var b = new byte[46 + ad.Length];
        void U16(int i, int v) => BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(i), (ushort)v);
        BinaryPrimitives.WriteUInt32BigEndian(b, 0x00010000);
        U16(4, 1);
        "name"u8.CopyTo(b.AsSpan(12));
        // Low half of the table offset, so the name table starts at 28. Checksum and length stay
        // zero.
        U16(22, 28);
        // One name record. String storage starts 18 bytes into the table, at 46.
        U16(30, 1); U16(32, 18);
        // Platform 3, encoding 1, language 1033, name ID 1 (family), then the string length. The
        // string offset stays 0.
        U16(34, 3); U16(36, 1); U16(38, 1033); U16(40, 1); U16(42, ad.Length);
        ad.CopyTo(b, 46);
        return b;
    }

    [Fact]
    public async Task Yuklenen_ve_yerlesik_fontlar_listelenir_ve_sunulur()
    {
        var ttf = Ttf("Deneme Yazı");
        Assert.EndsWith(".ttf", await Yukle(ttf, "deneme.ttf"));
        var aileler = (await Get("/api/kj/fontlar")).GetProperty("aileler").EnumerateArray().ToDictionary(a => a.GetProperty("aile").GetString()!);
        var stil = aileler["Deneme Yazı"].GetProperty("stiller")[0];
        // An uploaded font is listed at weight 400 and marked as an asset.
        Assert.Equal((400, true), (stil.GetProperty("agirlik").GetInt32(), stil.GetProperty("varlik").GetBoolean()));
        Assert.True(aileler["Inter"].GetProperty("yerlesik").GetBoolean());
        Assert.Equal([300, 400, 500, 600, 700, 800, 900], aileler["Inter"].GetProperty("stiller").EnumerateArray().Select(s => s.GetProperty("agirlik").GetInt32()));

        var id = stil.GetProperty("id").GetString();
        var css = await Http.GetStringAsync("/api/kj/fontlar.css");
        // local() comes before the uploaded file, so an installed copy of the family is preferred.
        Assert.Contains($"font-family:\"Deneme Yazı\";src:local(\"Deneme Yazı\"),url(\"/api/kj/fontlar/dosya/{id}\")", css);
        Assert.Contains("url(\"/kj-yazi-tipleri/inter-latin-wght-normal.woff2\")", css);
        Assert.Equal(ttf, await Http.GetByteArrayAsync("/api/kj/fontlar/dosya/" + id));
        Assert.Equal(HttpStatusCode.OK, (await Http.GetAsync("/kj-yazi-tipleri/inter-latin-wght-normal.woff2")).StatusCode);
        // Built-in styles have ids but are not served through the uploaded-font endpoint.
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("/api/kj/fontlar/dosya/yerlesik-inter-400")).StatusCode);
    }

    [Fact]
    public async Task Kj_listeleri_olusturulur_degistirilir_ve_silinir()
    {
        var l = (await Post("/api/kj/listeler", new { ad = "Akşam" })).GetProperty("id").GetString()!;
        var bos = await Post("/api/kj/listeler", new { ad = "" });
        Assert.Equal("Adsız Liste", bos.GetProperty("ad").GetString());
        // The invalid data key and the entry pointing at "../x" are both dropped on save.
        var girdiler = new[] { new { sablonId = "ikrapromo", ad = "Konuk", veri = new Dictionary<string, string> { ["program"] = "Haber", ["kötü anahtar"] = "x" } },
                               new { sablonId = "../x", ad = "Bozuk", veri = new Dictionary<string, string>() } };
        var j = await Json(await Http.PutAsJsonAsync("/api/kj/listeler/" + l, new { ad = "Akşam", surum = 1, girdiler }));
        Assert.Equal(2, j.GetProperty("surum").GetInt32());
        Assert.Equal("{\"program\":\"Haber\"}", j.GetProperty("girdiler").EnumerateArray().Single().GetProperty("veri").GetRawText().Replace(" ", "").Replace("\n", "").Replace("\r", ""));
        // Version 1 is stale after the update.
        await Json(await Http.PutAsJsonAsync("/api/kj/listeler/" + l, new { ad = "x", surum = 1 }), HttpStatusCode.Conflict);
        await Json(await Http.PutAsJsonAsync("/api/kj/listeler/ffffffffffffffff", new { ad = "x", surum = 1 }), HttpStatusCode.NotFound);
        Assert.Equal("Haber", (await Get("/api/kj/listeler/" + l)).GetProperty("girdiler")[0].GetProperty("veri").GetProperty("program").GetString());
        var ozet = (await Get("/api/kj/listeler")).GetProperty("listeler").EnumerateArray().Single(x => x.GetProperty("id").GetString() == l);
        Assert.Equal(1, ozet.GetProperty("girdiSayisi").GetInt32());

        await Json(await Http.DeleteAsync("/api/kj/listeler/" + l));
        Assert.False(File.Exists(Kj("listeler", l + ".json")));
        await Json(await Http.DeleteAsync("/api/kj/listeler/" + l), HttpStatusCode.NotFound);
        await Get("/api/kj/listeler/" + l, HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Canli_komutlar_playout_yokken_kanalin_hatasini_dondurur()
    {
        var govde = new { sablonId = "ikrapromo", veri = new { program = "Haber" } };
        // Without a playout control pipe, every live call answers 503 with the same message.
        var cevaplar = new List<JsonElement> { await Get("/api/kj/canli/durum", HttpStatusCode.ServiceUnavailable) };
        foreach (var uc in new[] { "al", "guncelle", "kaldir", "onizle" })
            cevaplar.Add(await Post("/api/kj/canli/" + uc, govde, HttpStatusCode.ServiceUnavailable));
        cevaplar.Add(await Post("/api/kj/canli/renk", new { sablonId = "ikrapromo", renk = new { red = 5 } }, HttpStatusCode.ServiceUnavailable));
        cevaplar.Add(await Post("/api/kj/canli/hepsini-kaldir", new { }, HttpStatusCode.ServiceUnavailable));
        Assert.All(cevaplar, c => Assert.Equal("Playout kapalı ya da kontrol kanalı açık değil.", c.GetProperty("hata").GetString()));

        // Template and colour validation run before the channel check. An unknown template gives
        // 404, and a bad LUT or missing colour gives 400, even with playout down.
        await Post("/api/kj/canli/al", new { sablonId = "ffffffffffffffff", veri = new { } }, HttpStatusCode.NotFound);
        await Post("/api/kj/canli/al", new { govde.sablonId, govde.veri, renk = new { lut = "a.png" } }, HttpStatusCode.BadRequest);
        await Post("/api/kj/canli/renk", new { govde.sablonId }, HttpStatusCode.BadRequest);
    }

    [Fact]
    public async Task Canli_al_playout_kanalina_komut_olarak_gider()
    {
        // Acts as playout on the pipe name derived from this data root. It is disposed at test
        // end, so the 503 test in this class still finds no channel.
        using var boru = new NamedPipeServerStream(ControlProtocol.PipeNameFor(f.Sunucu.VeriKoku), PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var playout = Task.Run(async () =>
        {
            await boru.WaitForConnectionAsync();
            using var oku = new StreamReader(boru, leaveOpen: true);
            // One newline-terminated JSON request per line. The reply must carry the same Id.
            var istek = JsonSerializer.Deserialize<ControlRequest>((await oku.ReadLineAsync())!, ControlProtocol.Json)!;
            await boru.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(ControlResponse.Basarili(istek.Id, new { tamam = 1 }), ControlProtocol.Json) + "\n"));
            return istek;
        });
        var j = await Post("/api/kj/canli/al", new { sablonId = "ikrapromo", veri = new { program = "Haber" } });
        Assert.Equal(1, j.GetProperty("veri").GetProperty("tamam").GetInt32());
        var r = await playout;
        // The request carries the command name, the logged-in user and the template data
        // unchanged.
        Assert.Equal(("kj.al", "yonetici", "ikrapromo", "Haber"),
            (r.Komut, r.Kullanici, (string?)r.Args!["sablonId"], (string?)r.Args["veri"]!["program"]));
    }
}

public class KjKurallariTestleri : IDisposable
{
    /// <summary>
    /// xUnit creates a class instance per test, so each test gets its own temporary data root,
    /// deleted afterwards.
    /// </summary>
    readonly SunucuAyarlari _ayar = new() { VeriKoku = Directory.CreateTempSubdirectory("lanvitec-kj-").FullName };
    public void Dispose() => Directory.Delete(_ayar.VeriKoku, true);

    /// <summary>
    /// id is passed through even when null.
    /// </summary>
    static KjKatman Katman(string tur, string? id = null, string? alan = null) => new() { Tur = tur, Id = id!, Alan = alan == null ? null : new KjAlan { Anahtar = alan } };

    [Fact]
    public void Sablon_temizlenirken_sinirlar_ve_varsayilanlar_uygulanir()
    {
        var s = KjDogrulama.Temizle(new KjSablon
        {
            Ad = " \t ", Kategori = "Yok", Genislik = 99999, Yukseklik = 10, Zaman = new KjZaman { Fps = 24, Durus = double.NaN },
            Katmanlar =
            [
                new() { Tur = "yok", Id = "a", X = double.NaN, Opaklik = 5, Dolgu = new KjDolgu { Renk = "#ABCDEF", Renk2 = "kirmizi" } },
                new() { Tur = "yazi", Id = "a", Yazi = new KjYazi { Font = "A\";}<b>", Kalinlik = 449 }, Cam = new KjCam { Tur = "buzlu" } },
                new() { Tur = "kutu", Id = "c", Cam = new KjCam { Tur = "buzlu" }, Akis = new KjAkis { Hedef = "c" }, OtomatikBoyut = new KjOtomatikBoyut { Hedef = "c" } },
            ],
        });
        // Width is capped at 7680 and height raised to 180. Fps 24 is replaced by 25, and a NaN
        // hold becomes -1.
        Assert.Equal(("Adsız Şablon", "Diğer", 7680, 180, 25, -1d), (s.Ad, s.Kategori, s.Genislik, s.Yukseklik, s.Zaman.Fps, s.Zaman.Durus));
        var (k0, k1, k2) = (s.Katmanlar[0], s.Katmanlar[1], s.Katmanlar[2]);
        // An unknown type becomes kutu, NaN X becomes 0 and opacity is capped at 1. Colours are
        // lower-cased, and an invalid colour becomes black.
        Assert.Equal(("kutu", 0d, 1d, "#abcdef", "#000000"), (k0.Tur, k0.X, k0.Opaklik, k0.Dolgu.Renk, k0.Dolgu.Renk2));
        // The duplicate id "a" is replaced on the second layer.
        Assert.NotEqual("a", k1.Id);
        // Quote, semicolon, brace and angle characters are stripped from the font, and weight 449
        // rounds to 400.
        Assert.Equal(("Ab", 400), (k1.Yazi!.Font, k1.Yazi.Kalinlik));
        Assert.Null(k0.Yazi);
        // Glass is dropped from the text layer but kept on the box. Flow and auto-size pointing at
        // their own layer are dropped.
        Assert.Null(k1.Cam);
        Assert.Equal("buzlu", k2.Cam!.Tur);
        Assert.Null(k2.Akis);
        Assert.Null(k2.OtomatikBoyut);
    }

    [Fact]
    public void Alan_anahtari_tek_ture_baglanir_yalniz_videolar_paylasir()
    {
        var s = KjDogrulama.Temizle(new KjSablon
        {
            Katmanlar = [Katman("yazi", alan: "baslik"), Katman("saat", alan: "baslik"), Katman("video", alan: "v"), Katman("video", alan: "v"),
                         Katman("kutu", alan: "k"), Katman("yazi", alan: "kötü anahtar")],
        });
        // The first type to use a key owns it: the clock layer loses "baslik", videos may share
        // "v", a box cannot carry a field, and an invalid key is dropped.
        Assert.Equal(["baslik", null, "v", "v", null, null], s.Katmanlar.Select(k => k.Alan?.Anahtar));
    }

    [Fact]
    public void Animasyon_kareleri_zamana_gore_birlesir_ve_sinirlanir()
    {
        var a = KjDogrulama.Temizle(new KjSablon
        {
            Katmanlar = [new KjKatman { Animasyon = new() {
                ["opaklik"] = [new() { T = 500, V = 3 }, new() { T = 100.04, V = 0.2 }, new() { T = 100, V = 0.5, E = "ozel", B = [1, 2] }, new() { T = double.NaN, V = 1 }],
                ["renk"] = [new() { T = 0, V = 1 }],
                ["x"] = [new() { T = double.NaN, V = 0 }] } }],
        }).Katmanlar[0].Animasyon!;
        // renk is not kept, and x loses its only keyframe (NaN time), so only opaklik remains.
        Assert.Equal(["opaklik"], a.Keys);
        // 100.04 and 100 merge into one key at 100, with the later listed value 0.5 winning. The
        // unknown easing becomes yumusak and the missing one dogrusal, value 3 is capped at 1, and
        // the NaN-time keyframe is dropped.
        Assert.Equal([(100d, 0.5, "yumusak"), (500d, 1d, "dogrusal")], a["opaklik"].Select(k => (k.T, k.V, k.E)));
        // An animation with no usable property becomes null.
        Assert.Null(KjDogrulama.Temizle(new KjSablon { Katmanlar = [new KjKatman { Animasyon = new() { ["x"] = [] } }] }).Katmanlar[0].Animasyon);
    }

    [Theory]
    [InlineData(-1, 600)]     // duruş girişin/son karenin sonu (3000): en uzun çıkış geçişi
    [InlineData(1000, 2000)]  // kareler duruştan 2000 ms taşar
    public void Cikis_suresi_gecislerden_ve_son_kareden_hesaplanir(double durus, int beklenen)
    {
        // The hidden layer's 9000 ms exit is never counted.
        var s = KjDogrulama.Temizle(new KjSablon
        {
            Zaman = new KjZaman { Durus = durus },
            Katmanlar =
            [
                new() { Giris = new KjGecis { Tur = "belir", Sure = 800 }, Cikis = new KjGecis { Tur = "kay", Sure = 600 },
                        Animasyon = new() { ["x"] = [new() { T = 3000, V = 1 }] } },
                new() { Gorunur = false, Cikis = new KjGecis { Tur = "kay", Sure = 9000 } },
            ],
        });
        Assert.Equal(beklenen, KjDogrulama.CikisSuresiMs(s));
        // The wait adds 500 ms to the exit duration, but a template with nothing to exit waits 0.
        Assert.Equal(beklenen + 500, KjUclari.CikisBeklemesi(s));
        Assert.Equal(0, KjUclari.CikisBeklemesi(new KjSablon()));
    }

    [Fact]
    public void Liste_ve_veri_temizlenir()
    {
        var l = KjDogrulama.Temizle(new KjListe
        {
            Ad = "",
            Girdiler = [new() { SablonId = "ikrapromo", Id = "g1" }, new() { SablonId = "ikrapromo", Id = "g1" }, new() { SablonId = "KISA" }, null!],
        });
        Assert.Equal("Adsız Liste", l.Ad);
        // The duplicate entry id is renamed. The entry whose template id is "KISA" and the null
        // entry are dropped.
        Assert.Equal(2, l.Girdiler.Count);
        Assert.NotEqual(l.Girdiler[0].Id, l.Girdiler[1].Id);
        // 71 pairs go in, and the result is capped at 60 with NUL characters removed.
        var veri = KjDogrulama.Veri(Enumerable.Range(0, 70).ToDictionary(i => "a" + i, i => "x\0y").Append(new("b c", "z")).ToDictionary());
        Assert.Equal(60, veri.Count);
        Assert.Equal("xy", veri["a0"]);
    }

    [Theory]
    [InlineData("a.cube")]
    [InlineData("/lut/a.png")]
    public void Renk_lut_yolu_gecersizse_reddedilir(string lut)
    {
        // A bare file name and a non-.cube path are both refused, and the error names the .cube
        // requirement.
        var (renk, hata) = new KjRenk { Lut = lut }.Temiz();
        Assert.Null(renk);
        Assert.Contains(".cube", hata);
    }

    [Fact]
    public void Renk_degerleri_sinirlanir_ve_yuvarlanir()
    {
        var (r, hata) = new KjRenk { Red = 500, Hue = 12.6, LutStrength = double.NaN, ChromaColor = "BLUE", FxPixelate = 99, Lut = " /lut/a.CUBE " }.Temiz();
        Assert.Null(hata);
        // Red 500 caps at 100, hue 12.6 rounds to 13 and NaN strength takes 100. The colour name
        // is lower-cased and pixelate capped at 64. The LUT path is trimmed but keeps its case.
        Assert.Equal((100, 13d, 100d, "blue", 64d, "/lut/a.CUBE"), (r.Red, r.Hue, r.LutStrength, r.ChromaColor, r.FxPixelate, r.Lut));
    }

    [Fact]
    public void Hazir_sablon_yoksa_ya_da_bozuksa_kurulur_varsa_yalniz_eski_ad_duzelir()
    {
        var d = new KjDeposu(_ayar);
        var kaynak = Path.Combine(AppContext.BaseDirectory, "wwwroot", "kj-hazir", "selvabex-promo.json");
        // A missing template is installed from the source file as a system template.
        d.HazirSablonuGarantile("ikrapromo", kaynak);
        var s = d.Sablon("ikrapromo")!;
        Assert.Equal(("selvabex Promo", "Promo", "sistem", 5), (s.Ad, s.Kategori, s.Olusturan, s.Katmanlar.Count));

        s.Ad = "Calsafen Promo";
        s.Katmanlar.Clear();
        Assert.Equal(KjDeposu.Sonuc.Tamam, d.Guncelle("ikrapromo", s, 1, "x").sonuc);
        // When the template is present, only the old name is corrected, and the emptied layer list
        // stays.
        d.HazirSablonuGarantile("ikrapromo", kaynak);
        Assert.Equal(("selvabex Promo", 0), (d.Sablon("ikrapromo")!.Ad, d.Sablon("ikrapromo")!.Katmanlar.Count));

        var yol = Path.Combine(_ayar.KjSablonKlasoru, "ikrapromo.json");
        // Corrupt JSON with no .bak beside it is reinstalled from source with all five layers.
        File.WriteAllText(yol, "{bozuk");
        File.Delete(yol + ".bak");
        d.HazirSablonuGarantile("ikrapromo", kaynak);
        Assert.Equal(5, d.Sablon("ikrapromo")!.Katmanlar.Count);
        // An invalid id and a missing source install nothing.
        d.HazirSablonuGarantile("ABC", kaynak);
        d.HazirSablonuGarantile("ikrayok", kaynak + ".yok");
        Assert.Single(d.Sablonlar());
    }

    [Fact]
    public void Depo_surum_cakismasini_ve_gecersiz_kimligi_reddeder()
    {
        var d = new KjDeposu(_ayar);
        var s = d.Ekle(new KjSablon { Ad = "A" }, "ali");
        // Ids are 16 lower-case hex characters.
        Assert.Matches("^[0-9a-f]{16}$", s.Id);
        // Stale version 0 conflicts and returns the stored copy. An update cannot overwrite the
        // creator.
        var (sonuc, mevcut) = d.Guncelle(s.Id, new KjSablon { Ad = "B" }, 0, "veli");
        Assert.Equal((KjDeposu.Sonuc.Cakisma, "A"), (sonuc, mevcut!.Ad));
        Assert.Equal(KjDeposu.Sonuc.Yok, d.Guncelle("ffffffffffffffff", s, 1, "veli").sonuc);
        var yeni = d.Guncelle(s.Id, new KjSablon { Ad = "B", Olusturan = "hile" }, 1, "veli").mevcut!;
        Assert.Equal((2L, "ali", "veli"), (yeni.Surum, yeni.Olusturan, yeni.Guncelleyen));
        // Ids with path segments are refused.
        Assert.False(d.Sil("../" + s.Id));
        Assert.Null(d.Sablon("../../x"));

        // Thumbnails whose bytes do not match the declared type are not written.
        d.KucukResimKaydet(s.Id, "data:image/jpeg;base64," + Convert.ToBase64String(KjTestleri.Png));
        d.KucukResimKaydet(s.Id, "data:image/png;base64," + Convert.ToBase64String("GIF89a-gif"u8.ToArray()));
        Assert.False(File.Exists(d.KucukResimYolu(s.Id)));
    }

    [Fact]
    public void Varlik_ice_aktarimi_ad_ozeti_ve_imzayi_denetler()
    {
        var v = new KjVarliklar(_ayar);
        var ozet = Convert.ToHexString(SHA256.HashData(KjTestleri.Png), 0, 16).ToLowerInvariant();
        // The name must equal the content hash with a lower-case extension that matches the
        // content. Nothing resolves before a valid import, and a traversal name does not resolve.
        Assert.False(v.IceAktar(new string('0', 32) + ".png", KjTestleri.Png));
        Assert.False(v.IceAktar(ozet + ".jpg", KjTestleri.Png));
        Assert.False(v.IceAktar(ozet + ".PNG", KjTestleri.Png));
        Assert.Null(v.Yol(ozet + ".png"));
        Assert.True(v.IceAktar(ozet + ".png", KjTestleri.Png));
        Assert.NotNull(v.Yol(ozet + ".png"));
        Assert.Null(v.Yol("../" + ozet + ".png"));
    }
}
