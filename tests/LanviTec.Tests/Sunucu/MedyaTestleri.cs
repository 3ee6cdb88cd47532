/*
 * Integration and rule tests for the server's media features. MedyaOrtami is an xUnit class
 * fixture. It creates a temporary media root with short ffmpeg-made clips and inserts their
 * media_files rows through DatabaseService. It writes settings, KJ cards and a template into the
 * server's data root, then runs first-time setup. Every test in MedyaTestleri shares that one
 * fixture and changes shared server state such as categories, playlists and KJ assignments.
 * MedyaKurallariTestleri calls ListeDeposu, YuklemeServisi, MediaKjDefaults and DatabaseService
 * directly, without HTTP.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using LanviTec.App.Core.Media;
using LanviTec.App.Models;
using LanviTec.App.Services;
using LanviTec.Server.Altyapi;
using LanviTec.Server.Medya;

namespace LanviTec.Tests.Sunucu;

/// <summary>
/// Medya uçları için tek sunucu: kurulum + giriş, settings.json'da geçici medya kökü, ffmpeg ile
/// yapılmış videolar ve (playout'un tarayıcısı gibi) onların media_files satırları, KJ kartları.
/// </summary>
public sealed class MedyaOrtami : IAsyncLifetime
{
    /// <summary>
    /// The server under test: Istemci supplies the HTTP client, and VeriKoku is the data folder
    /// that the fixture writes settings, cards and thumbnails into.
    /// </summary>
    public readonly SunucuSureci Sunucu = new();
    public readonly HttpClient Http;
    /// <summary>
    /// Temporary media root. Its path is the only MediaRootFolders entry in settings.json, and
    /// every seeded row lives under it, so DeleteMediaFilesUnderRootAsync can remove them all at
    /// teardown.
    /// </summary>
    public readonly string Kok = Directory.CreateTempSubdirectory("lanvitec-medya-").FullName;
    /// <summary>
    /// The random eight-character suffix keeps the category name unique across runs. The name is
    /// also listed in AutoBannerOverlay.EnabledCategories, which the rename test relies on to get a
    /// warning.
    /// </summary>
    public readonly string Kategori = "Test " + Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// Seeds rows and reads them back directly. The category tests check server-side changes
    /// through it, so it must see the same database as the server.
    /// </summary>
    public readonly DatabaseService Db = new();
    /// <summary>
    /// Maps file name to row id, so the seeded file names must be unique even though they sit in
    /// different folders.
    /// </summary>
    public Dictionary<string, int> Id = new();

    /// <summary>
    /// Set in the constructor because a field initializer cannot refer to the instance field
    /// Sunucu.
    /// </summary>
    public MedyaOrtami() => Http = Sunucu.Istemci();
    public string Yol(string ad) => Path.Combine(Kok, ad);
    public string Veri(params string[] p) => Path.Combine([Sunucu.VeriKoku, .. p]);
    /// <summary>
    /// Creates parent folders first, so writes into nested data folders such as data/kj work on a
    /// fresh data root.
    /// </summary>
    public void Yaz(string yol, string metin) { Directory.CreateDirectory(Path.GetDirectoryName(yol)!); File.WriteAllText(yol, metin); }

    /// <summary>
    /// Uses ffmpeg's lavfi virtual source, so no input file is needed. The output path is passed
    /// first to the shared helper.
    /// </summary>
    static void Ffmpeg(string kaynak, string cikti, params string[] kodek) =>
        Playout.TurTestleri.Ffmpeg(cikti, ["-f", "lavfi", "-i", kaynak, .. kodek]);

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Yol("Haber"));
        // A 2-second H.264 clip with yuv420p pixels, which the direct playback check serves as
        // video/mp4.
        Ffmpeg("testsrc=size=64x48:rate=25:duration=2", Yol("Haber/sabah.mp4"), "-c:v", "libx264", "-pix_fmt", "yuv420p");
        // A 1-second MPEG-2 clip, used later to trigger the server's MP4 conversion.
        Ffmpeg("testsrc=size=64x48:rate=25:duration=1", Yol("Haber/aksam.mpg"), "-c:v", "mpeg2video");
        Ffmpeg("testsrc=size=64x48:rate=25:duration=3", Yol("tek.mp4"), "-c:v", "libx264", "-pix_fmt", "yuv420p");
        // A tiny file that only needs to exist for the image card's Source path.
        File.WriteAllBytes(Yol("kart.png"), [0x89, 0x50, 0x4E, 0x47]);
        // yok.mp4 gets a 10-second row but no file on disk, which makes it the missing-file case.
        // The 2.0 literal makes the tuple element type double.
        foreach (var (ad, sure) in new[] { ("Haber/sabah.mp4", 2.0), ("Haber/aksam.mpg", 1), ("tek.mp4", 3), ("yok.mp4", 10) })
            await Db.InsertOrUpdateMediaFileAsync(new MediaFile
            {
                FilePath = Yol(ad), FileName = Path.GetFileName(ad), EngineName = ad.ToUpperInvariant(), Title = null,
                DurationSeconds = sure, Width = 64, Height = 48, Fps = 25, VideoCodec = "h264", CategoryName = "", CategoryColor = "#4DBDE8",
            });
        // Reads the rows back after insertion, because their ids are assigned by the database.
        Id = (await Db.GetMediaFilesUnderRootAsync(Kok)).ToDictionary(m => m.FileName, m => m.Id);
        // A triple-dollar raw string leaves the JSON's single and double braces literal, and only
        // {{{Kok}}} is interpolated.
        Yaz(Veri("data", "settings.json"), $$$"""{"MediaRootFolders":["{{{Kok}}}"],"AutoBannerOverlay":{"EnabledCategories":["{{{Kategori}}}"]}}""");
        // With $$, "{program}" stays a literal placeholder in the card text, while {{Yol(...)}}
        // inserts the image path. The order here (text, live_logo, image) is the order the
        // card-options test expects.
        Yaz(Veri("data", "kj", "kj_settings.json"), $$"""
            [{"Id":"kart-yazi","Type":"text","Name":"Alt Yazı","Text":"{program}","Layer":130},
             {"Id":"kart-logo","Type":"live_logo","Name":"Logo","Layer":20},
             {"Id":"kart-resim","Type":"image","Name":"Resim","Source":"{{Yol("kart.png")}}","Layer":110}]
            """);
        // Template abcd1234ef has one text layer keyed baslik. The template test reads that key
        // back and builds a KJ from this id.
        Yaz(Veri("data", "kj-studio", "sablonlar", "abcd1234ef.json"), """{"id":"abcd1234ef","ad":"Alt Bant","katmanlar":[{"tur":"yazi","alan":{"anahtar":"baslik"}}]}""");
        Yaz(Veri("SelvabexEngine", "template", "selvabex-kj", "abcd1234ef.html"), "<html></html>");
        // Runs only after every file is in place.
        await Sunucu.IlkKurulum(Http, "yonetici");
    }

    public async Task DisposeAsync()
    {
        // Removes rows first and then both the original and the renamed category name, since the
        // category test may stop at any point. Errors from deleting the temp folder are swallowed.
        await Db.DeleteMediaFilesUnderRootAsync(Kok);
        foreach (var ad in new[] { Kategori, Kategori + " Yeni" }) await Db.DeleteCategoryAsync(0, ad, false);
        Http.Dispose();
        Sunucu.Dispose();
        try { Directory.Delete(Kok, true); } catch { }
    }
}

/// <summary>
/// IClassFixture gives all tests in this class one MedyaOrtami, so one test's changes to
/// categories, KJs or view settings are visible to the others.
/// </summary>
public class MedyaTestleri(MedyaOrtami o) : IClassFixture<MedyaOrtami>
{
    HttpClient Http => o.Http;
    /// <summary>
    /// Percent-encodes a path or name for use in a query string or URL segment.
    /// </summary>
    static string K(string s) => Uri.EscapeDataString(s);
    /// <summary>
    /// GetStringAsync throws on any non-success status, so Al is only used where a success response
    /// is expected.
    /// </summary>
    async Task<JsonNode> Al(string yol) => JsonNode.Parse(await Http.GetStringAsync(yol))!;
    async Task<(HttpStatusCode kod, JsonNode? j)> Gonder(HttpMethod m, string yol, object? govde = null)
    {
        // Unlike Al, this does not throw on error statuses. The status code is returned for the
        // tests to assert on.
        var r = await Http.SendAsync(new HttpRequestMessage(m, yol) { Content = govde is null ? null : JsonContent.Create(govde) });
        var metin = await r.Content.ReadAsStringAsync();
        // An empty body yields null instead of a parse failure, so 404 or 409 responses without
        // content can be checked.
        return (r.StatusCode, metin.Length > 0 ? JsonNode.Parse(metin) : null);
    }
    Task<(HttpStatusCode kod, JsonNode? j)> Post(string yol, object govde) => Gonder(HttpMethod.Post, yol, govde);
    /// <summary>
    /// Reads one field from each array element, keeping the server's order. It throws if the node
    /// is null or not an array.
    /// </summary>
    static List<string?> Adlar(JsonNode? dizi, string alan) => dizi!.AsArray().Select(x => (string?)x![alan]).ToList();

    [Fact]
    public async Task Medya_listesi_arar_suzer_siralar_ve_klasorleri_sayar()
    {
        var kok = K(o.Kok);
        // The search is checked case-insensitively: upper-case SABAH finds sabah.mp4.
        var ara = await Al($"/api/medya?dizin={kok}&ara=SABAH");
        Assert.Equal(["sabah.mp4"], Adlar(ara["sonuclar"], "dosyaAdi"));
        // enAzDk is in minutes: 0.02 × 60 = 1.2 s, so aksam.mpg (1 s) drops out. Sorting the rest
        // by descending duration gives yok (10), tek (3), sabah (2).
        var sure = await Al($"/api/medya?dizin={kok}&enAzDk=0.02&sirala=sure&yon=azalan");
        Assert.Equal(["yok.mp4", "tek.mp4", "sabah.mp4"], Adlar(sure["sonuclar"], "dosyaAdi"));
        // kayip=1 keeps only rows whose file is absent, which is just yok.mp4.
        var kayip = await Al($"/api/medya?dizin={kok}&kayip=1");
        Assert.Equal(["yok.mp4"], Adlar(kayip["sonuclar"], "dosyaAdi"));
        var klasorler = (await Al("/api/medya/klasorler")).AsArray();
        // Uses >= because the count only has to include the two Haber rows.
        Assert.Contains(klasorler, k => (string?)k!["ad"] == "Haber" && (int)k["sayi"]! >= 2);
    }

    [Fact]
    public async Task Gezinme_alt_klasor_kartlarini_ve_dogrudan_dosyalari_verir_kok_disini_reddeder()
    {
        // At the root, gezinme holds one card for Haber with its two rows. sonuclar holds only the
        // root-level rows, including yok.mp4 even though its file is missing.
        var g = await Al($"/api/medya?dizin={K(o.Kok)}");
        Assert.Equal(["Haber"], Adlar(g["gezinme"]!["klasorler"], "ad"));
        Assert.Equal(2, (int)g["gezinme"]!["klasorler"]![0]!["sayi"]!);
        Assert.Equal(["tek.mp4", "yok.mp4"], Adlar(g["sonuclar"], "dosyaAdi"));
        // gezgin lists the actual files in the folder, in name order.
        var alt = await Al($"/api/medya/gezgin?yol={K(o.Yol("Haber"))}");
        Assert.Equal(["aksam.mpg", "sabah.mp4"], Adlar(alt["dosyalar"], "dosyaAdi"));
        // Yollar ters bölü biçimindedir; üst klasör ve kök adı her işletim sisteminde ondan ayrılır.
        var (kok, kokAdi) = (o.Kok.Replace('/', '\\'), Path.GetFileName(o.Kok));
        // The parent of Haber is the root, in backslash form. The breadcrumb starts with the
        // root's own name.
        Assert.Equal(kok, (string?)alt["ust"]);
        Assert.Equal([kokAdi, "Haber"], Adlar(alt["parcalar"], "ad"));
        var haber = (await Al($"/api/medya?dizin={K(o.Yol("Haber"))}"))["gezinme"]!;
        Assert.Equal((kok, kokAdi), ((string?)haber["ust"], (string?)haber["parcalar"]![0]!["ad"]));
        // An empty yol lists the configured roots, which is just this fixture's root.
        Assert.Equal([kokAdi], Adlar((await Al("/api/medya/gezgin?yol="))["altKlasorler"], "ad"));
        // Both an absolute path outside the roots and a ".." path that climbs out of the root are
        // rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Http.GetAsync($"/api/medya/gezgin?yol={K("/etc")}")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Http.GetAsync($"/api/medya?dizin={K(o.Kok + "/../etc")}")).StatusCode);
    }

    [Fact]
    public async Task Tek_medya_kucuk_resmi_oynatmasi_ve_lutlar()
    {
        var sabah = o.Id["sabah.mp4"];
        var m = await Al($"/api/medya/{sabah}");
        Assert.Equal(o.Yol("Haber/sabah.mp4"), (string?)m["dosyaYolu"]);
        Assert.True((bool)m["diskVar"]!);
        // A large id that no seeded row uses gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("/api/medya/2147483600")).StatusCode);

        // Thumbnail key: base64 of the UTF-8 path in URL-safe form. "/" becomes "_", "+" becomes
        // "-", and "=" padding is dropped, so a base64 text "ab+/c==" would become "ab-_c".
        var anahtar = Convert.ToBase64String(Encoding.UTF8.GetBytes(o.Yol("Haber/sabah.mp4"))).Replace("/", "_").Replace("+", "-").Replace("=", "");
        // The file is not a real JPEG; only its name under data/thumbnails matters for the
        // response type checked here.
        o.Yaz(o.Veri("data", "thumbnails", anahtar + ".jpg"), "jpg");
        var resim = await Http.GetAsync($"/api/medya/{sabah}/kucuk-resim");
        Assert.Equal("image/jpeg", resim.Content.Headers.ContentType?.MediaType);
        // tek.mp4 has no file in data/thumbnails, so its thumbnail is 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync($"/api/medya/{o.Id["tek.mp4"]}/kucuk-resim")).StatusCode);

        var dogrudan = await Http.GetAsync($"/api/medya/oynat?id={sabah}");
        Assert.Equal("video/mp4", dogrudan.Content.Headers.ContentType?.MediaType);
        // MPEG-2 tarayıcıda oynamaz: ffmpeg (PATH'teki) bir MP4 kopyası hazırlar, bu sürede 202 döner.
        HttpResponseMessage cevrilen;
        // Polls every 300 ms for up to 60 s while the server answers 202. If the deadline passes,
        // the last response is still 202 and the OK assertion below fails.
        var son = DateTime.UtcNow.AddSeconds(60);
        while ((cevrilen = await Http.GetAsync($"/api/medya/oynat?id={o.Id["aksam.mpg"]}")).StatusCode == HttpStatusCode.Accepted && DateTime.UtcNow < son)
            await Task.Delay(300);
        Assert.Equal(HttpStatusCode.OK, cevrilen.StatusCode);
        Assert.Equal("video/mp4", cevrilen.Content.Headers.ContentType?.MediaType);
        // A path outside the roots gives 404 here, not 400.
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync($"/api/medya/oynat?yol={K("/etc/passwd")}")).StatusCode);

        o.Yaz(o.Veri("SelvabexEngine", "lut", "Sicak.cube"), "LUT_3D_SIZE 2");
        o.Yaz(o.Veri("SelvabexEngine", "lut", "Gece.CUBE"), "LUT_3D_SIZE 2");
        // Both .cube and .CUBE files are listed by base name, sorted, so Gece comes before Sicak.
        Assert.Equal(["Gece", "Sicak"], Adlar(await Al("/api/medya/lutlar"), "ad"));
    }

    [Fact]
    public async Task Kategori_eklenir_atanir_adi_degisir_ve_silinince_medyalar_kategorisiz_kalir()
    {
        var ad = o.Kategori;
        Assert.Equal(HttpStatusCode.OK, (await Post("/api/kategoriler", new { ad, renk = "#ff0000", logoTuru = "Reklam" })).kod);
        // A leading space and upper case still collide with the existing name, so names are
        // compared trimmed and case-insensitively.
        Assert.Equal(HttpStatusCode.Conflict, (await Post("/api/kategoriler", new { ad = " " + ad.ToUpperInvariant() })).kod);
        var kat = (await Al("/api/kategoriler"))["kategoriler"]!.AsArray().Single(k => (string?)k!["ad"] == ad)!;
        // The color is stored in upper case and the logo type in lower case.
        Assert.Equal(("#FF0000", "reklam"), ((string?)kat["renk"], (string?)kat["logoTuru"]));
        int id = (int)kat["id"]!;
        // A local function, so every call re-reads the current Haber rows.
        Task<List<MediaFile>> Satirlar() => o.Db.GetMediaFilesUnderRootAsync(o.Yol("Haber"));

        // aksam.mpg is sent twice but counted once, giving 2. The lower-case category name still
        // resolves to the stored one.
        var ata = await Post("/api/medya/kategori-ata", new { idler = new[] { o.Id["sabah.mp4"], o.Id["aksam.mpg"], o.Id["aksam.mpg"] }, kategori = ad.ToLowerInvariant() });
        Assert.Equal(2, (int)ata.j!["sayi"]!);
        // Both rows take the category's stored name and normalized color.
        Assert.All(await Satirlar(), m => Assert.Equal((ad, "#FF0000"), (m.CategoryName, m.CategoryColor)));
        Assert.Equal(HttpStatusCode.NotFound, (await Post("/api/medya/kategori-ata", new { idler = new[] { o.Id["tek.mp4"] }, kategori = "Yok " + ad })).kod);

        // settings.json bu kategoriyi seçili tutuyor: ad değişince uyarı döner, medyalar yeni adı alır.
        var degis = await Gonder(HttpMethod.Put, $"/api/kategoriler/{id}", new { ad = ad + " Yeni", renk = "#00ff00" });
        // A warning is returned because the old name is listed in settings.json.
        Assert.NotNull((string?)degis.j!["uyari"]);
        Assert.All(await Satirlar(), m => Assert.Equal((ad + " Yeni", "#00FF00"), (m.CategoryName, m.CategoryColor)));

        var sil = await Gonder(HttpMethod.Delete, $"/api/kategoriler/{id}");
        // The delete reports the two Haber rows it cleared. They fall back to the empty name and
        // the default color #4DBDE8, the same default used when seeding.
        Assert.Equal(2, (int)sil.j!["sayi"]!);
        Assert.All(await Satirlar(), m => Assert.Equal(("", "#4DBDE8"), (m.CategoryName, m.CategoryColor)));
        // A second delete of the same id gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Gonder(HttpMethod.Delete, $"/api/kategoriler/{id}")).kod);
    }

    /// <summary>
    /// Four bad requests: a blank name, a non-hex color, a five-digit hex color, and an unknown
    /// logo type. Each must give 400.
    /// </summary>
    [Theory]
    [InlineData("  ", null, null)]
    [InlineData("Ad", "kirmizi", null)]
    [InlineData("Ad", "#12345", null)]
    [InlineData("Ad", null, "canli")]
    public async Task Kategori_istegi_bos_ad_bozuk_renk_ve_bilinmeyen_logo_turunu_reddeder(string ad, string? renk, string? logoTuru)
        => Assert.Equal(HttpStatusCode.BadRequest, (await Post("/api/kategoriler", new { ad, renk, logoTuru })).kod);

    [Fact]
    public async Task Yukleme_gelen_kutusuna_yazar_adi_bos_yere_kaydirir_ve_izinsiz_turu_reddeder()
    {
        // Sends the bytes as a multipart form field named dosya with the given file name, then
        // parses the JSON response.
        async Task<(HttpStatusCode, JsonNode?)> Yukle(string ad, byte[] icerik)
        {
            var form = new MultipartFormDataContent { { new ByteArrayContent(icerik), "dosya", ad } };
            var r = await Http.PostAsync("/api/medya/yukle", form);
            return (r.StatusCode, JsonNode.Parse(await r.Content.ReadAsStringAsync()));
        }
        var video = await File.ReadAllBytesAsync(o.Yol("tek.mp4"));
        // A Windows-style full path is reduced to its file name. The upload goes to the library
        // but is not scanned yet.
        var (_, ilk) = await Yukle("C:\\Klipler\\Klip.mp4", video);
        Assert.Equal(("Klip.mp4", true, false), ((string?)ilk!["ad"], (bool)ilk["kutuphaneye"]!, (bool)ilk["tarandi"]!));
        // The second upload with the same name gets the " (2)" suffix.
        Assert.Equal("Klip (2).mp4", (string?)(await Yukle("Klip.mp4", video)).Item2!["ad"]);
        // A disallowed extension gives 415, and an empty file gives 400.
        Assert.Equal(HttpStatusCode.UnsupportedMediaType, (await Yukle("kur.exe", [1])).Item1);
        Assert.Equal(HttpStatusCode.BadRequest, (await Yukle("bos.mp4", [])).Item1);
        // The renamed upload is stored byte-for-byte in the "Gelen Kutusu" folder under the media
        // root.
        Assert.Equal(video, await File.ReadAllBytesAsync(o.Yol("Gelen Kutusu/Klip (2).mp4")));
        var kutu = await Al("/api/medya/gelen-kutusu");
        // The listing order is not fixed, so it is sorted ordinally. "Klip (2).mp4" comes first
        // because a space (0x20) sorts before "." (0x2E).
        Assert.Equal(["Klip (2).mp4", "Klip.mp4"], Adlar(kutu["dosyalar"], "ad").Order(StringComparer.Ordinal));
    }

    /// <summary>Medyalardan yeni kayıtlı liste kurar; adı döner.</summary>
    async Task<string> ListeKur(params string[] dosyalar)
    {
        // The server turns media ids into playlist items. These are saved under a random name so
        // runs don't collide.
        var ogeler = (await Post("/api/listeler-oge", new { medyaIdleri = dosyalar.Select(d => o.Id[d]) })).j!["ogeler"];
        var ad = "Liste " + Guid.NewGuid().ToString("N")[..6];
        Assert.Equal(HttpStatusCode.OK, (await Post("/api/listeler", new { ad, ogeler })).kod);
        return ad;
    }

    /// <summary>
    /// Reads the saved playlist JSON straight from data/playlists to check what was actually
    /// written to disk.
    /// </summary>
    List<PlaylistItem> ListeDosyasi(string ad) =>
        System.Text.Json.JsonSerializer.Deserialize<SavedPlaylistDocument>(File.ReadAllText(o.Veri("data", "playlists", ad + ".json")))!.Items;

    [Fact]
    public async Task Program_adlari_kaydedilir_okunur_ve_kayitli_listelere_uygulanir()
    {
        // sabah.mp4 is in Haber and tek.mp4 is not, so only the first item should get the program
        // name.
        var liste = await ListeKur("sabah.mp4", "tek.mp4");
        var kural = new { klasor = "Haber", ad = "Sabah Kuşağı", kjler = new[] { new { kaynak = "kart", kartId = "kart-yazi" } } };
        Assert.Equal(HttpStatusCode.OK, (await Gonder(HttpMethod.Put, "/api/program-adlari", new { kurallar = new[] { kural } })).kod);
        // A second rule for " HABER" counts as a duplicate of Haber, so folders are compared
        // trimmed and case-insensitively.
        Assert.Equal(HttpStatusCode.BadRequest, (await Gonder(HttpMethod.Put, "/api/program-adlari", new { kurallar = new[] { kural, kural with { klasor = " HABER" } } })).kod);
        var oku = await Al("/api/program-adlari");
        Assert.Equal("Sabah Kuşağı", (string?)oku["kurallar"]![0]!["name"]);
        Assert.Contains("Haber", Adlar(oku["propolisAdlari"], "ad"));

        // A lower-case folder still matches. With yayinListesi false, only saved lists are
        // updated.
        var uygula = await Post("/api/program-adlari/uygula", new { klasor = "haber", yayinListesi = false });
        Assert.True((int)uygula.j!["kayitliOgeler"]! >= 1);
        var ogeler = ListeDosyasi(liste);
        // The text card's Text becomes the program name for the Haber item, while the root-level
        // item gets no such card.
        Assert.Equal("Sabah Kuşağı", ogeler[0].MediaKjItems.Single(k => k.SourceKjId == "kart-yazi").Text);
        Assert.DoesNotContain(ogeler[1].MediaKjItems, k => k.SourceKjId == "kart-yazi");
        Assert.Equal(HttpStatusCode.NotFound, (await Post("/api/program-adlari/uygula", new { klasor = "Yok" })).kod);
    }

    [Fact]
    public async Task Medyaya_kj_ve_klasore_goruntu_ayari_uygulanir_durumu_sayilir()
    {
        var idler = new[] { o.Id["sabah.mp4"], o.Id["tek.mp4"] };
        // Adds the image card to both media and makes it their default, which is reported as a
        // count of 2.
        var uygula = await Post("/api/medya/kj-uygula", new { idler, kip = "ekle", kjler = new[] { new { kaynak = "kart", kartId = "kart-resim" } }, varsayilan = true });
        Assert.Equal(2, (int)uygula.j!["varsayilan"]!);
        // kj-durum counts, per card, how many of the given media carry it.
        Assert.Equal(2, (int)(await Post("/api/medya/kj-durum", new { idler })).j!["kjSayisi"]!["kart-resim"]!);
        // Adding the live_logo card the same way is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("/api/medya/kj-uygula", new { idler, kip = "ekle", kjler = new[] { new { kaynak = "kart", kartId = "kart-logo" } }, varsayilan = true })).kod);
        var yayin = await Post("/api/medya/kj-uygula", new { idler, kip = "ekle", kjler = new[] { new { kaynak = "kart", kartId = "kart-resim" } }, yayinListesi = true });
        // The fixture never sets up the playout channel, so asking to update the broadcast list
        // produces a warning naming Playout.
        Assert.Contains("Playout", (string?)yayin.j!["yayinUyari"]);

        // Sending one file's path applies the zoom to its whole folder: both Haber media and both
        // defaults.
        var klasor = await Post("/api/medya/klasore-goruntu", new { dosyaYolu = o.Yol("Haber/sabah.mp4"), goruntu = new { videoZoom = 1.5 }, yayinListesi = false });
        Assert.Equal((2, 2), ((int)klasor.j!["medya"]!, (int)klasor.j["varsayilan"]!));
        // aksam.mpg gets the zoom even though only sabah.mp4's path was sent.
        Assert.Equal(1.5, (double)(await Al($"/api/medya/{o.Id["aksam.mpg"]}"))["video"]!["videoZoom"]!);
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("/api/medya/klasore-goruntu", new { dosyaYolu = "", goruntu = new { } })).kod);
    }

    [Fact]
    public async Task Kayitli_liste_surumle_kaydedilir_adi_degisir_silinir()
    {
        // int.MaxValue matches no row and is skipped, leaving two items.
        var ogeler = (await Post("/api/listeler-oge", new { medyaIdleri = new[] { o.Id["sabah.mp4"], int.MaxValue, o.Id["tek.mp4"] } })).j!["ogeler"]!;
        Assert.Equal(2, ogeler.AsArray().Count);
        var ad = "Akış " + Guid.NewGuid().ToString("N")[..6];
        var yeni = await Post("/api/listeler", new { ad, ogeler = ogeler.DeepClone() });
        // Creating the same name again gives 409, and a blank name gives 400.
        Assert.Equal(HttpStatusCode.Conflict, (await Post("/api/listeler", new { ad })).kod);
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("/api/listeler", new { ad = "  " })).kod);
        var liste = await Al($"/api/listeler/{K(ad)}");
        // The version returned on create matches the one returned on read.
        Assert.Equal(((string?)yeni.j!["surum"], 2), ((string?)liste["surum"], liste["ogeler"]!.AsArray().Count));

        // DeepClone is needed because ogeler[1] already has a parent, and JsonArray throws when
        // given a node that belongs to another array.
        var kaydet = await Gonder(HttpMethod.Put, $"/api/listeler/{K(ad)}", new { surum = (string?)liste["surum"], ogeler = new JsonArray(ogeler[1]!.DeepClone()) });
        // Reusing the pre-save version now gives 409, since the save changed the version.
        Assert.Equal(HttpStatusCode.Conflict, (await Gonder(HttpMethod.Put, $"/api/listeler/{K(ad)}", new { surum = (string?)liste["surum"], ogeler = new JsonArray() })).kod);
        Assert.Equal(["tek.mp4"], ListeDosyasi(ad).Select(x => x.FileName));

        var ad2 = ad + " Yeni";
        // The rename must carry the version returned by the save.
        var adDegis = await Post($"/api/listeler/{K(ad)}/ad-degistir", new { yeniAd = ad2, surum = (string?)kaydet.j!["surum"] });
        Assert.Equal(HttpStatusCode.OK, adDegis.kod);
        // The file under the old name is gone, and the list is readable under the new one.
        Assert.Equal((false, ad2), (File.Exists(o.Veri("data", "playlists", ad + ".json")), (string?)(await Al($"/api/listeler/{K(ad2)}"))["ad"]));
        Assert.Contains(ad2, Adlar(await Al("/api/listeler"), "ad"));
        // A stale version blocks deletion, while the version returned by the rename allows it.
        Assert.Equal(HttpStatusCode.Conflict, (await Gonder(HttpMethod.Delete, $"/api/listeler/{K(ad2)}?surum=eski")).kod);
        Assert.Equal(HttpStatusCode.OK, (await Gonder(HttpMethod.Delete, $"/api/listeler/{K(ad2)}?surum={(string?)adDegis.j!["surum"]}")).kod);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync($"/api/listeler/{K(ad2)}")).StatusCode);

        // Playout yokken yayın listesine ekleme kanalın kendi hatasıyla 503 döner.
        var yayin = await Post("/api/listeler-yayina-ekle", new { ogeler, listeAdi = ad });
        Assert.Equal(HttpStatusCode.ServiceUnavailable, yayin.kod);
        // An empty item list gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("/api/listeler-yayina-ekle", new { ogeler = new JsonArray() })).kod);
    }

    [Fact]
    public async Task Liste_kj_secenekleri_kart_dosyasi_ve_sablon_kj()
    {
        var secenek = await Al("/api/listeler-kj-secenekleri");
        var kartlar = secenek["kartlar"]!.AsArray();
        // Cards come back in the order of kj_settings.json. The live_logo card is the one flagged
        // sabit.
        Assert.Equal(["kart-yazi", "kart-logo", "kart-resim"], Adlar(kartlar, "kartId"));
        Assert.True((bool)kartlar[1]!["sabit"]!);
        // Template fields are taken from the layer's alan.anahtar, which is baslik in the seeded
        // template.
        Assert.Equal("baslik", (string?)secenek["sablonlar"]![0]!["alanlar"]![0]!["anahtar"]);
        var dosya = await Http.GetAsync("/api/listeler-kj-kart-dosya?kart=kart-resim");
        Assert.Equal("image/png", dosya.Content.Headers.ContentType?.MediaType);
        // The text card has no file to serve, so it gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("/api/listeler-kj-kart-dosya?kart=kart-yazi")).StatusCode);
        var sablon = await Post("/api/listeler-kj-sablon", new { sablonId = "abcd1234ef", sablonAdi = "Alt Bant", veri = new { baslik = "Haber" } });
        // This response uses PascalCase keys (Type, Source), unlike the other endpoints here.
        Assert.Equal(("sablon", "abcd1234ef"), ((string?)sablon.j!["Type"], (string?)sablon.j["Source"]));
        // A template id containing path characters gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("/api/listeler-kj-sablon", new { sablonId = "../x" })).kod);
    }

    [Fact]
    public async Task Akilli_isaret_kaydedilir_okunur_ve_gorseli_verilir()
    {
        var sabah = o.Yol("Haber/sabah.mp4");
        var isaret = new { show = true, age = "13", warnings = new[] { "Siddet", "bilinmez" }, seconds = 9999 };
        // The third path is sabah.mp4 with a leading space, yet only two paths change, so paths
        // are trimmed and de-duplicated. The seconds value 9999 comes back as 600.
        var kaydet = await Post("/api/medya/akilli-isaret", new { yollar = new[] { sabah, o.Yol("tek.mp4"), " " + sabah }, isaret });
        Assert.Equal((2, "siddet", 600), ((int)kaydet.j!["degisen"]!, (string?)kaydet.j["isaret"]!["warnings"]![0], (int)kaydet.j["isaret"]!["seconds"]!));
        var oku = await Al($"/api/medya/akilli-isaret?yol={K(sabah)}");
        Assert.Equal((true, "13"), ((bool)oku["kayitli"]!, (string?)oku["isaret"]!["age"]));
        // A relative path gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("/api/medya/akilli-isaret", new { yollar = new[] { "goreli.mp4" }, isaret })).kod);
        o.Yaz(o.Veri("akilli-isaretler", "13.png"), "png");
        // The image for age 13 is served from akilli-isaretler/13.png. An age with no file gives
        // 404.
        Assert.Equal("image/png", (await Http.GetAsync("/api/medya/akilli-isaret/gorsel/13")).Content.Headers.ContentType?.MediaType);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("/api/medya/akilli-isaret/gorsel/99")).StatusCode);
    }
}

/// <summary>Medya işlerinin dayandığı kurallar: liste sürümleri, yükleme adları, KJ birleştirme, kategori satırları.</summary>
public class MedyaKurallariTestleri
{
    [Fact]
    public async Task Liste_deposu_eski_surumu_dolu_adi_ve_olmayan_listeyi_reddeder()
    {
        using var kok = new GeciciKlasor("lanvitec-liste-");
        var d = new ListeDeposu(new SunucuAyarlari { VeriKoku = kok.Yol });
        // Asserts that a ListeHatasi was thrown and returns its code.
        async Task<int> Kod(Func<Task> is_) => (await Assert.ThrowsAsync<ListeHatasi>(is_)).Kod;
        // In these calls the third argument is the expected version, and true as the last argument
        // is used when creating a new list.
        var s1 = await d.KaydetAsync("A", [new PlaylistItem { FilePath = "/m/a.mp4" }], null, true);
        // Saving with the current version returns a new version.
        var s2 = await d.KaydetAsync("A", [], s1, false);
        Assert.NotEqual(s1, s2);
        // Each 409 or 404 case: a stale version, creating a name that exists, and saving a list
        // that does not exist without creating it.
        Assert.Equal(409, await Kod(() => d.KaydetAsync("A", [], s1, false)));
        Assert.Equal(409, await Kod(() => d.KaydetAsync("A", [], null, true)));
        Assert.Equal(404, await Kod(() => d.KaydetAsync("Yok", [], null, false)));
        await d.KaydetAsync("B", [], null, true);
        // Renaming onto an existing name gives 409 even with the current version.
        Assert.Equal(409, await Kod(() => d.YenidenAdlandirAsync("A", "B", s2)));
        Assert.Equal(409, await Kod(() => d.YenidenAdlandirAsync("A", "C", s1)));
        // A null version passes the check here. The renamed list keeps its new name in the
        // document.
        var s3 = await d.YenidenAdlandirAsync("A", "C", null);
        Assert.Equal(("C", s3), ((await d.GetirAsync("C")).belge.Name, (await d.GetirAsync("C")).surum));
        Assert.Equal(404, await Kod(() => d.SilAsync("A", null)));
        // Deleting with a stale version gives 409.
        Assert.Equal(409, await Kod(() => d.SilAsync("C", s2)));
    }

    /// <summary>
    /// Blank names, names with "/" or ":", and names starting with "." all give 400.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("   ")]
    [InlineData("a/b")]
    [InlineData("a:b")]
    [InlineData(".gizli")]
    public void Liste_adi_bos_ya_da_gecersiz_karakterliyse_reddedilir(string ad)
        => Assert.Equal(400, Assert.Throws<ListeHatasi>(() => ListeDeposu.AdDogrula(ad)).Kod);

    /// <summary>
    /// Only the last segment for either separator is kept, leading dots are stripped, control
    /// characters become "_", and "..." becomes empty.
    /// </summary>
    [Theory]
    [InlineData("C:\\Klipler\\Haber.mp4", "Haber.mp4")]
    [InlineData("../../etc/a.png", "a.png")]
    [InlineData("..gizli.mov", "gizli.mov")]
    [InlineData("a\u0001b.mp4", "a_b.mp4")]
    [InlineData("...", "")]
    public void Yukleme_adi_yalniz_dosya_adina_indirilir(string gelen, string beklenen)
        => Assert.Equal(beklenen, YuklemeServisi.AdTemizle(gelen));

    [Fact]
    public void Yukleme_uzantisi_ve_uzun_ad_ve_bos_ad_arama_kurallari()
    {
        // Extensions are matched case-insensitively, and a name with no extension is rejected.
        Assert.True(YuklemeServisi.UzantiUygun("KLIP.MP4"));
        Assert.False(YuklemeServisi.UzantiUygun("kur.exe"));
        Assert.False(YuklemeServisi.UzantiUygun("uzantisiz"));
        var uzun = YuklemeServisi.AdTemizle(new string('x', 200) + ".mp4");
        // 200 characters plus ".mp4" is cut to 180 characters in total while keeping the
        // extension.
        Assert.Equal((180, ".mp4"), (uzun.Length, Path.GetExtension(uzun)));
        using var klasor = new GeciciKlasor("lanvitec-yukle-");
        File.WriteAllText(Path.Combine(klasor.Yol, "a.mp4"), "");
        File.WriteAllText(Path.Combine(klasor.Yol, "a (2).mp4.part"), "");
        // a.mp4 exists, and a ".part" file reserves "a (2).mp4", so the first free name is "a
        // (3).mp4".
        Assert.Equal(Path.Combine(klasor.Yol, "a (3).mp4"), YuklemeServisi.BosAdBul(klasor.Yol, "a.mp4"));
    }

    /// <summary>
    /// Sets SourceKjId and Source to the same value. Name defaults to empty.
    /// </summary>
    static MediaKjItem Kj(string tur, string kaynak, string ad = "") =>
        new() { Type = tur, SourceKjId = kaynak, Source = kaynak, Name = ad };

    [Fact]
    public void Kj_birlestirme_ekle_degistir_kaldir_kiplerine_uyar_sabit_turleri_korur()
    {
        var mevcut = new[] { Kj("live_logo", "logo"), Kj("text", "k1", "eski"), Kj("sablon", "s1") };
        // Add mode replaces k1 with the new item and moves it to the end. The news_ticker item
        // does not appear in the result, and logo and s1 stay in place.
        var ekle = MediaKjDefaults.Merge(mevcut, [Kj("text", "k1", "yeni"), Kj("news_ticker", "bant")], MediaKjDefaults.ModeAdd);
        Assert.Equal(["logo", "s1", "k1"], ekle.Select(x => x.SourceKjId));
        Assert.Equal("yeni", ekle[^1].Name);
        // Replace mode keeps only the live_logo item and adds k2, dropping both the text and the
        // template item.
        var degistir = MediaKjDefaults.Merge(mevcut, [Kj("text", "k2")], MediaKjDefaults.ModeReplace);
        Assert.Equal(["logo", "k2"], degistir.Select(x => x.SourceKjId));
        // Remove mode with the key "sablon:s1" drops just that item. With no keys, only logo is
        // left.
        var kaldir = MediaKjDefaults.Merge(mevcut, [], MediaKjDefaults.ModeRemove, ["sablon:s1"]);
        Assert.Equal(["logo", "k1"], kaldir.Select(x => x.SourceKjId));
        Assert.Equal(["logo"], MediaKjDefaults.Merge(mevcut, [], MediaKjDefaults.ModeRemove).Select(x => x.SourceKjId));
        // Aynı katmandaki şablon, sonraki bir KJ'nin katmanına değil boş katmana taşınır.
        List<MediaKjItem> katmanli = [new() { Type = "text", Layer = 100, IsEnabled = true }, new() { Type = "sablon", Layer = 100, IsEnabled = true }, new() { Type = "text", Layer = 101, IsEnabled = true }];
        MediaKjDefaults.ResolveLayerConflicts(katmanli);
        // 100 stays with the first text item. The template cannot move to 101, which the third
        // item holds, so it goes to 102.
        Assert.Equal([100, 102, 101], katmanli.Select(x => x.Layer));
    }

    [Fact]
    public async Task Kategori_ayni_adla_kaydedilince_guncellenir_silinince_medyasi_bosalir()
    {
        var db = new DatabaseService();
        var ad = "Kural " + Guid.NewGuid().ToString("N")[..8];
        var yol = "/lanvitec-test/" + ad + "/a.mp4";
        // The media row already names the category before the category exists.
        await db.InsertOrUpdateMediaFileAsync(new MediaFile { FilePath = yol, FileName = "a.mp4", CategoryName = ad, CategoryColor = "#111111" });
        try
        {
            await db.SaveCategoryAsync(new MediaCategory { Name = ad, Color = "#222222" });
            // Saving the same name again updates the category instead of adding one. An empty
            // LogoType is stored as "normal".
            await db.SaveCategoryAsync(new MediaCategory { Name = ad, Color = "#333333", LogoType = "" });
            var kat = (await db.GetCategoriesAsync()).Single(k => k.Name == ad);
            Assert.Equal(("#333333", "normal"), (kat.Color, kat.LogoType));
            // The updated color is copied onto the matching media row.
            Assert.Equal("#333333", (await db.GetMediaFilesUnderRootAsync("/lanvitec-test/" + ad)).Single().CategoryColor);
            // Returns 1, the number of media rows cleared.
            Assert.Equal(1, await db.DeleteCategoryAsync(0, ad));
            var m = (await db.GetMediaFilesUnderRootAsync("/lanvitec-test/" + ad)).Single();
            // The row falls back to an empty name, the default color and a CategoryId of 0.
            Assert.Equal(("", "#4DBDE8", 0), (m.CategoryName, m.CategoryColor, m.CategoryId));
        }
        finally
        {
            // Runs even when an assertion fails, so the test row and category don't linger in the
            // shared database.
            await db.DeleteMediaFileByPathAsync(yol);
            await db.DeleteCategoryAsync(0, ad);
        }
    }
}
