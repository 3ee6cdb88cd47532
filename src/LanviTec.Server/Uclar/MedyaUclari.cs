/*
 * Registers the media services and maps the HTTP endpoints for browsing the media library, showing
 * one item, previewing and uploading files, managing categories, and applying program and KJ rules
 * to the default set, saved lists and the broadcast list. The listing endpoints load the whole
 * library from MedyaVeritabani, filter and sort it in memory, and shape each row through Satir.
 * Satir joins file-existence answers from DosyaDenetcisi, the broadcast-list path set from
 * YayinYollariAsync and the stored KJ defaults. Most handlers run inside Guvenli, so a missing
 * database or a ListeHatasi becomes a JSON error with a status code. Writes go to the IslemKaydi
 * audit log, and category changes notify playout in the background. ServisleriEkle registers the
 * services the handlers take as parameters and must be applied to the service collection before
 * Esle maps the routes.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using LanviTec.App.Core.Media;
using LanviTec.App.Core.Remote;
using LanviTec.App.Helpers;
using LanviTec.App.Models;
using LanviTec.Server.Altyapi;
using LanviTec.Server.Guvenlik;
using LanviTec.Server.Medya;
using Microsoft.AspNetCore.Http;

namespace LanviTec.Server.Uclar;

/// <summary>
/// Medya kütüphanesi, kategori ve program adı uçları.
/// </summary>
public static partial class MedyaUclari
{
    /// <summary>
    /// Process-wide cache of the broadcast-list path set, paired with its UTC expiry. It stays null
    /// until YayinYollariAsync first fills it, and every refresh replaces the whole tuple. All
    /// requests share it, so one lookup serves every listing made before the expiry.
    /// </summary>
    private static (DateTime bitis, HashSet<string> kume)? _yayinOnbellek;

    /// <summary>
    /// Each type is registered once per process as a singleton, so the state it holds lasts across
    /// requests and is shared by all handlers that take it as a parameter.
    /// </summary>
    public static void ServisleriEkle(IServiceCollection s)
    {
        s.AddSingleton<MedyaVeritabani>();
        s.AddSingleton<DosyaDenetcisi>();
        s.AddSingleton<ListeDeposu>();
        s.AddSingleton<OgeKjKaynagi>();
        s.AddSingleton<MedyaKjUygulayici>();
        s.AddSingleton<OnizlemeVekili>();
    }

    /// <summary>
    /// Callers pass the handler body as a lambda so that its await runs inside the try. A missing
    /// media database becomes a 503 with the exception message, and a ListeHatasi uses its own Kod
    /// as the status; KategoriOlustur, for example, throws these with 400. Any other exception type
    /// is not caught here and propagates.
    /// </summary>
    public static async Task<IResult> Guvenli(Func<Task<IResult>> is_)
    {
        try { return await is_(); }
        catch (MedyaVeritabaniYokHatasi h) { return OturumYardimcilari.Hata(h.Message, 503); }
        catch (ListeHatasi h) { return OturumYardimcilari.Hata(h.Message, h.Kod); }
    }

    /// <summary>
    /// Requires exactly '#' followed by six hex digits in either case. "#4dbde8" matches, while
    /// "#FFF", "4DBDE8" and "#4DBDE8 " do not, which is why KategoriOlustur trims the value before
    /// testing it.
    /// </summary>
    private static readonly Regex RenkKurali = new("^#[0-9A-Fa-f]{6}$", RegexOptions.Compiled);
    /// <summary>
    /// Accepts null and turns a path into backslash form with no trailing separator: "
    /// D:/Film/Haber/ " becomes "D:\Film\Haber", and the root "D:\" becomes "D:". Prefix tests
    /// elsewhere append "\\" themselves, so the trailing separator has to be removed here or it
    /// would be doubled.
    /// </summary>
    private static string DuzYol(string p) => (p ?? "").Trim().Replace('/', '\\').TrimEnd('\\');

    // Path splits such a path in its '/' form, since off Windows it does not split on '\'.
    /// <summary>The folder's own name; a root without one ("D:") is named by its whole path.</summary>
    private static string KlasorAdi(string p) => Path.GetFileName(p.Replace('\\', '/')) is { Length: > 0 } ad ? ad : p;
    /// <summary>
    /// Works on the '/' form for the same reason as KlasorAdi and converts the result back to
    /// backslashes, so "D:\Film\Haber" gives "D:\Film". It returns null whenever Path reports no
    /// parent.
    /// </summary>
    private static string? UstKlasor(string p) => Path.GetDirectoryName(p.Replace('\\', '/'))?.Replace('/', '\\');

    /// <summary>Medya klasör kökleri; yoksa sürücü köklerine düşer.</summary>
    private static async Task<List<string>> KoklerAsync(MedyaVeritabani db, List<MedyaKaydi> tumu)
    {
        // Configured roots are normalised with DuzYol, blanks are dropped and duplicates are
        // removed case-insensitively, so "D:\Film\" and "d:/film" count as one root.
        var kokler = (await db.MedyaKokleriAsync()).Select(DuzYol).Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // When no roots are configured, each media path contributes its path root instead, so
        // "D:\Film\a.mp4" gives "D:\" and, after DuzYol, "D:". This means browsing still starts
        // from the drives that actually hold library media.
        if (kokler.Count == 0)
            kokler = tumu.Select(x => Path.GetPathRoot(x.Medya.FilePath ?? "") ?? "").Select(DuzYol)
                .Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return kokler;
    }

    /// <summary>
    /// Produces the same normalised form as DuzYol but does not accept null, so p must be non-null.
    /// The gezgin endpoint uses it for its roots and for the requested path.
    /// </summary>
    internal static string YolDuzelt(string p) => p.Trim().Replace('/', '\\').TrimEnd('\\');

    /// <summary>Kategori oluşturma/düzenleme isteği.</summary>
    public sealed record KategoriIstegi(string? Ad, string? Renk, string? LogoTuru, bool? CanliLogo, bool? HaberBandi);

    /// <summary>Kategori atamasının gönderildiği istek.</summary>
    public sealed record KategoriAtamaIstegi(List<int> Idler, string? Kategori);

    /// <summary>
    /// Validates a category request and builds the record, throwing ListeHatasi with 400, which
    /// Guvenli turns into the response. The name is trimmed and must be 1 to 150 characters long.
    /// The colour defaults to "#4DBDE8", and the logo type defaults to "normal". The id is taken as
    /// given: 0 when adding and the route id when editing.
    /// </summary>
    private static MediaCategory KategoriOlustur(KategoriIstegi i, int id)
    {
        var ad = (i.Ad ?? "").Trim();
        if (ad.Length == 0) throw new ListeHatasi("Kategori adı boş olamaz.", 400);
        if (ad.Length > 150) throw new ListeHatasi("Kategori adı en fazla 150 karakter olabilir.", 400);
        // Upper-casing before the check stores colours in one form, so " #4dbde8 " is saved as
        // "#4DBDE8".
        var renk = (i.Renk ?? "#4DBDE8").Trim().ToUpperInvariant();
        if (!RenkKurali.IsMatch(renk)) throw new ListeHatasi("Renk #RRGGBB biçiminde olmalı.", 400);
        var logo = (i.LogoTuru ?? "normal").Trim().ToLowerInvariant();
        // The logo type is lower-cased first, so "Reklam" is accepted as "reklam". Any value
        // outside the three known ones is rejected.
        if (logo is not ("none" or "normal" or "reklam"))
            throw new ListeHatasi("Logo türü geçersiz.", 400);
        return new MediaCategory
        {
            Id = id, Name = ad, Color = renk, LogoType = logo,
            LiveLogoEnabled = i.CanliLogo ?? false, NewsTickerEnabled = i.HaberBandi ?? false,
        };
    }

    /// <summary>
    /// Maps every media, category and program-name route. Each route is handed to
    /// OturumYardimcilari.Yetki together with a permission name ("izle" or "medya"). The LUT route
    /// carries its own authentication filter instead.
    /// </summary>
    public static void Esle(WebApplication app)
    {
        // Main library list. It reads the query, loads the whole library, starts the existence
        // check, optionally builds folder-browser data, then applies the filters, sorts the result
        // and returns one page.
        OturumYardimcilari.Yetki(app.MapGet("/api/medya", async (HttpContext c, MedyaVeritabani db, DosyaDenetcisi denetci, MedyaKjUygulayici uygulayici) => await Guvenli(async () =>
        {
            var q = c.Request.Query;
            // Türkçe katlama istemci için de geçerli (GAÖL yazınca GAZİOSMANPAŞA bulunsun).
            var ara = SearchFold.FoldLoose(q["ara"].ToString()).Trim();
            var kategori = q["kategori"].ToString();          // boş: hepsi; "__yok": kategorisiz
            var klasor = q["klasor"].ToString();              // boş: hepsi
            var kayip = q["kayip"] == "1";                    // yalnızca diskte olmayanlar
            // Minutes are converted to seconds using invariant parsing: "1.5" gives 90, while
            // "1,5", an empty value or a missing value fails to parse and leaves -1, which turns
            // that bound off.
            var enAz = double.TryParse(q["enAzDk"], NumberStyles.Float, CultureInfo.InvariantCulture, out var a1) ? a1 * 60 : -1;
            var enCok = double.TryParse(q["enCokDk"], NumberStyles.Float, CultureInfo.InvariantCulture, out var a2) ? a2 * 60 : -1;
            var sirala = q["sirala"].ToString();              // ad | sure | yeni | klasor | kategori
            var azalan = q["yon"] == "azalan";
            // The page is at least 1, and the page size defaults to 100 and is clamped to 10–500:
            // boyut=5 becomes 10 and boyut=1000 becomes 500.
            var sayfa = Math.Max(1, int.TryParse(q["sayfa"], out var sy) ? sy : 1);
            var boyut = Math.Clamp(int.TryParse(q["boyut"], out var bu) ? bu : 100, 10, 500);

            // The full library is read on every request, and all filtering below runs in memory
            // over this list.
            var tumu = await db.MedyalarAsync();
            // Hands every path to the existence checker. Rows later read its answers through
            // VarMi, and the response reports Taraniyor.
            denetci.GerekirseBaslat(tumu.Select(x => x.Medya.FilePath));
            IEnumerable<MedyaKaydi> sorgu = tumu;
            // Gezgin: dizin belirtildiyse o klasörün içeriği — alt klasörler klasör kartı olarak
            // önde, seçili klasörün medyaları ardından gelir.
            var gezgin = q.ContainsKey("dizin");
            // Any search, category, folder, duration or missing-file filter switches browser mode
            // to a flat result list with no folder cards.
            var suzgecVar = (ara.Length > 0 || kategori.Length > 0 || klasor.Length > 0
                             || enAz >= 0 || enCok >= 0) || kayip;
            object? gezinmeBilgisi = null;
            if (gezgin)
            {
                // Gezinme yalnızca medya klasör/sürücü köklerinin içinde kalır.
                var kokler = await KoklerAsync(db, tumu);
                var dizin = DuzYol(q["dizin"].ToString());
                // With exactly one root, an empty dizin opens that root directly instead of
                // showing a one-card root list.
                if (dizin.Length == 0 && kokler.Count == 1) dizin = kokler[0];
                // The active root is the one equal to dizin or a prefix of it followed by "\\".
                // The added separator stops the root "D:\Film" from matching "D:\Filmler".
                var kok = dizin.Length == 0 ? null : kokler.FirstOrDefault(k =>
                    string.Equals(dizin, k, StringComparison.OrdinalIgnoreCase)
                    || dizin.StartsWith(k + "\\", StringComparison.OrdinalIgnoreCase));
                // Rejects a dizin outside every root, and also any dizin with "." or ".."
                // segments. "D:\Film\..\Diger" starts with "D:\Film\" but would leave the root, so
                // the segment check is needed alongside the prefix test.
                if (dizin.Length > 0 && (kok is null
                    || dizin.Split('\\').Any(p => p is "." or "..")))
                    return OturumYardimcilari.Hata("Bu klasör medya klasörlerinin içinde değil.", 400);
                // Turkish culture with ignoreCase true, so names sort by Turkish letter order and
                // the dotted and dotless i are compared the Turkish way.
                var adSirasi = StringComparer.Create(CultureInfo.GetCultureInfo("tr-TR"), true);
                var klasorKartlari = new List<object>();   // klasör kartları: {ad, yol, sayi, sure, ilkId}

                // Builds one folder card: media count, total duration in seconds, and the id of
                // the first media by Turkish name order. The id is 0 when the folder holds no
                // media, because FirstOrDefault over ints returns 0.
                static object klasorKart(string ad, string yol, List<MedyaKaydi> icindekiler, StringComparer adSirasi) => new
                {
                    ad, yol, sayi = icindekiler.Count,
                    sure = icindekiler.Sum(x => x.Medya.DurationSeconds),
                    ilkId = icindekiler.OrderBy(x => x.SiralamaAdi, adSirasi).Select(x => x.Medya.Id).FirstOrDefault(),
                };

                if (!suzgecVar)
                {
                    // Filtre yok: yalnızca doğrudan içerik — önce alt klasör kartları, ardından o
                    // klasörün medyaları. Arama/filtre varsa sonuçlar düz liste gelir (kart yok).
                    if (dizin.Length == 0)
                    {
                        // At the top level each root gets one card that counts every media beneath
                        // it at any depth. Paths that only equal the root itself are not counted,
                        // because the test requires the separator.
                        foreach (var kokYolu in kokler)
                            klasorKartlari.Add(klasorKart(KlasorAdi(kokYolu),
                                kokYolu, tumu.Where(x => DuzYol(x.Medya.FilePath).StartsWith(kokYolu + "\\",
                                    StringComparison.OrdinalIgnoreCase)).ToList(), adSirasi));
                        // The root list shows only cards, so no media rows are returned.
                        sorgu = [];
                    }
                    else
                    {
                        // Doğrudan içerik + alt klasör kartları tek geçişte hazır gelir.
                        var altKlasorler = new Dictionary<string, List<MedyaKaydi>>(StringComparer.OrdinalIgnoreCase);
                        var dogrudan = new List<MedyaKaydi>();
                        // One pass splits each media path below dizin at its first separator. For
                        // dizin "D:\Film", "D:\Film\Haber\a.mp4" leaves "Haber\a.mp4", so it is
                        // grouped under "Haber", while "D:\Film\b.mp4" has no separator left and
                        // is a direct item. A card's count therefore covers all depths below its
                        // subfolder.
                        foreach (var m in tumu)
                        {
                            var yol = DuzYol(m.Medya.FilePath);
                            if (!yol.StartsWith(dizin + "\\", StringComparison.OrdinalIgnoreCase)) continue;
                            var kalan = yol[(dizin.Length + 1)..];
                            var ilkEk = kalan.IndexOf('\\');
                            if (ilkEk < 0) dogrudan.Add(m);
                            else
                            {
                                var alt = kalan[..ilkEk];
                                // Groups are keyed case-insensitively, so "Haber" and "HABER"
                                // share one card named with the first spelling met.
                                if (!altKlasorler.TryGetValue(alt, out var grp)) altKlasorler[alt] = grp = [];
                                grp.Add(m);
                            }
                        }
                        // Cards are ordered by the Turkish comparer and carry the full path the
                        // client sends back as dizin.
                        foreach (var alt in altKlasorler.OrderBy(x => x.Key, adSirasi))
                            klasorKartlari.Add(klasorKart(alt.Key, dizin + "\\" + alt.Key, alt.Value, adSirasi));
                        sorgu = dogrudan;   // kart varken medyalarda gezinti filtresi gerekmez
                    }
                }
                else if (dizin.Length > 0)
                {
                    // With filters active inside a folder, every media at any depth below it stays
                    // in the flat result, not just the direct files.
                    var onek = dizin + "\\";
                    sorgu = sorgu.Where(x => DuzYol(x.Medya.FilePath).StartsWith(onek, StringComparison.OrdinalIgnoreCase));
                }
                // Üst yol: aktif kök satırından yukarı gezinilmez.
                string? ust = null;
                // At the root itself, "" (back to the root list) is returned only when several
                // roots exist; with one root there is no way up, so the value is null. Below the
                // root the value is the parent, e.g. "D:\Film\Haber" gives "D:\Film". With no
                // dizin, kok is null and ust stays null.
                if (kok != null)
                    ust = string.Equals(dizin, kok, StringComparison.OrdinalIgnoreCase)
                        ? (kokler.Count > 1 ? "" : null)
                        : UstKlasor(dizin);
                var parcalar = new List<object>();
                // Breadcrumbs start at the root and add one entry per segment with its cumulative
                // path. For kok "D:\Film" and dizin "D:\Film\Haber\Spor" this gives Film, Haber
                // and Spor, with the paths "D:\Film", "D:\Film\Haber" and "D:\Film\Haber\Spor". A
                // drive root is labelled "D:" through KlasorAdi.
                if (kok != null)
                {
                    parcalar.Add(new { ad = KlasorAdi(kok), yol = kok });
                    var birikim = kok;
                    foreach (var p in dizin[kok.Length..].Split('\\', StringSplitOptions.RemoveEmptyEntries))
                    {
                        birikim = birikim + "\\" + p;
                        parcalar.Add(new { ad = p, yol = birikim });
                    }
                }
                // The kokler flag only tells the client whether more than one root exists.
                gezinmeBilgisi = new { dizin, ust, parcalar,
                    kokler = kokler.Count > 1, klasorler = klasorKartlari };
            }
            if (ara.Length > 0)
            {
                // Every space-separated word must appear somewhere in AramaMetni, in any order,
                // using ordinal comparison. "haber spor" matches a record only if it contains both
                // words.
                var kelimeler = ara.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                sorgu = sorgu.Where(x => kelimeler.All(k => x.AramaMetni.Contains(k, StringComparison.Ordinal)));
            }
            // "__yok" selects media whose category is null, empty or whitespace. Any other value
            // is compared trimmed and case-insensitively with the media's trimmed category name.
            if (kategori == "__yok") sorgu = sorgu.Where(x => string.IsNullOrWhiteSpace(x.Medya.CategoryName));
            else if (kategori.Length > 0) sorgu = sorgu.Where(x => string.Equals((x.Medya.CategoryName ?? "").Trim(),
                kategori.Trim(), StringComparison.OrdinalIgnoreCase));
            // The folder filter is an exact case-insensitive match on Klasor, the same key the
            // /api/medya/klasorler endpoint groups by.
            if (klasor.Length > 0) sorgu = sorgu.Where(x => string.Equals(x.Klasor, klasor, StringComparison.OrdinalIgnoreCase));
            // Both duration bounds are inclusive and are given in seconds after the conversion
            // above.
            if (enAz >= 0) sorgu = sorgu.Where(x => x.Medya.DurationSeconds >= enAz);
            if (enCok >= 0) sorgu = sorgu.Where(x => x.Medya.DurationSeconds <= enCok);
            // Keeps only paths the checker has confirmed as missing. A null answer, meaning not
            // checked yet, is excluded, not treated as missing.
            if (kayip) sorgu = sorgu.Where(x => denetci.VarMi(x.Medya.FilePath) == false);   // kayıt var dosya yok

            var karsilastirici = StringComparer.Create(CultureInfo.GetCultureInfo("tr-TR"), true);
            // An unknown or empty sirala, including "ad", sorts by name. "yeni" without azalan
            // puts the highest Id first, and with azalan the lowest first. The category and folder
            // sorts always break ties by ascending name, even when the main key is descending.
            sorgu = (sirala, azalan) switch
            {
                ("sure", true) => sorgu.OrderByDescending(x => x.Medya.DurationSeconds),
                ("sure", false) => sorgu.OrderBy(x => x.Medya.DurationSeconds),
                ("kategori", true) => sorgu.OrderByDescending(x => x.Medya.CategoryName ?? "", karsilastirici).ThenBy(x => x.SiralamaAdi, karsilastirici),
                ("kategori", false) => sorgu.OrderBy(x => x.Medya.CategoryName ?? "", karsilastirici).ThenBy(x => x.SiralamaAdi, karsilastirici),
                ("klasor", true) => sorgu.OrderByDescending(x => x.Klasor, karsilastirici).ThenBy(x => x.SiralamaAdi, karsilastirici),
                ("klasor", false) => sorgu.OrderBy(x => x.Klasor, karsilastirici).ThenBy(x => x.SiralamaAdi, karsilastirici),
                ("yeni", true) => sorgu.OrderBy(x => x.Medya.Id),          // eski → yeni
                ("yeni", false) => sorgu.OrderByDescending(x => x.Medya.Id),
                (_, true) => sorgu.OrderByDescending(x => x.SiralamaAdi, karsilastirici),
                _ => sorgu.OrderBy(x => x.SiralamaAdi, karsilastirici),
            };
            // The list is materialised once, so the total count, the total duration and the page
            // all come from the same snapshot.
            var sonuc = sorgu.ToList();
            // Selection mode returns every matching id across all pages and skips the
            // broadcast-list lookup and row shaping.
            if (q["sadeceKimlik"] == "1")
            {
                // Seçim kipi için filtreli sonucun idleri (sayfa dışındakiler dâhil).
                return Results.Json(new { toplam = sonuc.Count, idler = sonuc.Select(x => x.Medya.Id) });
            }
            var yayindakiler = await YayinYollariAsync(c);
            var varsayilanKj = uygulayici.Varsayilanlar();
            // A page past the end gives an empty sonuclar while toplam still reports the full
            // count. For example, 250 results with boyut 100 and sayfa 4 give no rows.
            return Results.Json(new
            {
                toplam = sonuc.Count,
                toplamSure = sonuc.Sum(x => x.Medya.DurationSeconds),
                sayfa, boyut,
                // Dosya varlık denetimi sürüyorsa panel bunu gösterir.
                taraniyor = denetci.Taraniyor,
                gezinme = gezinmeBilgisi,
                sonuclar = sonuc.Skip((sayfa - 1) * boyut).Take(boyut).Select(x => Satir(x, denetci, yayindakiler, varsayilanKj)),
            });
        })), "izle");

        // Klasör süzgeci için klasör adları ve medya sayıları.
        OturumYardimcilari.Yetki(app.MapGet("/api/medya/klasorler", async (MedyaVeritabani db) => await Guvenli(async () =>
        {
            // Counts media per folder key, grouped case-insensitively, so the key keeps the first
            // spelling met. Media with an empty folder key are counted but not listed.
            var tumu = await db.MedyalarAsync();
            var adSirasi = StringComparer.Create(CultureInfo.GetCultureInfo("tr-TR"), true);
            return Results.Json(tumu
                .GroupBy(x => x.Klasor, StringComparer.OrdinalIgnoreCase)
                .Select(g => new { ad = g.Key, sayi = g.Count() })
                .Where(x => x.ad.Length > 0)
                .OrderBy(x => x.ad, adSirasi));
        })), "izle");

        // LUT listesi yalnızca oturum açmış kullanıcılara döner.
        app.MapGet("/api/medya/lutlar", (SunucuAyarlari ayar) => Results.Json(LutListesi(ayar.LutKlasoru)))
           .AddEndpointFilter(async (ctx, next) =>
               ctx.HttpContext.User.Identity?.IsAuthenticated == true
                   ? await next(ctx)
                   : Results.Json(new { hata = "Oturum açmanız gerekiyor." }, statusCode: 401));

        // Separate folder browser driven by the required yol parameter. It builds its roots the
        // same way KoklerAsync does, with YolDuzelt in place of DuzYol, including the fallback to
        // drive roots.
        OturumYardimcilari.Yetki(app.MapGet("/api/medya/gezgin", async (HttpContext c, string yol, MedyaVeritabani db, DosyaDenetcisi denetci, MedyaKjUygulayici uygulayici) => await Guvenli(async () =>
        {
            var tumu = await db.MedyalarAsync();
            var karsilastirici = StringComparer.Create(CultureInfo.GetCultureInfo("tr-TR"), true);
            // Gezinme yalnızca kütüphanedeki medya klasör/sürücü köklerini gösterir.
            var kokler = (await db.MedyaKokleriAsync()).Select(YolDuzelt).Where(x => x.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (kokler.Count == 0)
                kokler = tumu.Select(x => Path.GetPathRoot(x.Medya.FilePath ?? "") ?? "").Select(YolDuzelt)
                    .Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // An empty yol returns the root list. Each root's sayi counts media at any depth below
            // it, and no files are returned.
            var hedef = YolDuzelt(yol ?? "");
            if (hedef.Length == 0)
                return Results.Json(new { ust = "", buBilgisayar = Array.Empty<object>(),
                    altKlasorler = kokler.Select(k => new { ad = KlasorAdi(k), yol = k, sayi = tumu.Count(x => DuzYol(x.Medya.FilePath).StartsWith(k + "\\", StringComparison.OrdinalIgnoreCase)) }),
                    dosyalar = Array.Empty<object>() });
            // Uses the same root-prefix and "."/".." rules as the main list, so a path outside the
            // library's roots gets a 400.
            var kok = kokler.FirstOrDefault(k =>
                string.Equals(hedef, k, StringComparison.OrdinalIgnoreCase)
                || hedef.StartsWith(k + "\\", StringComparison.OrdinalIgnoreCase));
            if (kok == null || hedef.Split('\\').Any(p => p is "." or "..")) return OturumYardimcilari.Hata("Bu klasör medya klasörlerinin içinde değil.", 400);

            // Alt klasörler göreli yolun ilk parçasından bulunur.
            var altKlasorler = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var dogrudan = new List<MedyaKaydi>();
            // Same single-pass split as the main list, but subfolders only collect counts here.
            // Direct files are kept for the file list.
            foreach (var m in tumu)
            {
                var medyaYolu = DuzYol(m.Medya.FilePath);
                if (!medyaYolu.StartsWith(hedef + "\\", StringComparison.OrdinalIgnoreCase)) continue;
                var kalan = medyaYolu[(hedef.Length + 1)..];
                var ilkEk = kalan.IndexOf('\\');
                if (ilkEk < 0) dogrudan.Add(m);
                else
                {
                    var alt = kalan[..ilkEk];
                    // Counts every media at any depth beneath each first-level subfolder.
                    // "Haber\Spor\a.mp4" adds one to "Haber".
                    altKlasorler[alt] = altKlasorler.TryGetValue(alt, out var say) ? say + 1 : 1;
                }
            }

            // Kökten seçili klasöre kadar yol parçaları.
            var parcalar = new List<object>();
            // Breadcrumbs are built the same way as in the main list: the root first, then one
            // cumulative path per segment.
            parcalar.Add(new { ad = KlasorAdi(kok), yol = kok });
            var birikim = kok;
            foreach (var p in hedef[kok.Length..].Split('\\', StringSplitOptions.RemoveEmptyEntries))
            {
                birikim = birikim + "\\" + p;
                parcalar.Add(new { ad = p, yol = birikim });
            }
            var yayindakiler = await YayinYollariAsync(c);
            var varsayilanKj = uygulayici.Varsayilanlar();
            // Unlike the main list, ust is "" at the root even when only one root exists. The
            // files are sorted by Turkish name and capped at the first 3000.
            return Results.Json(new
            {
                dizin = hedef,
                ust = string.Equals(hedef, kok, StringComparison.OrdinalIgnoreCase) ? "" : UstKlasor(hedef),
                parcalar,
                altKlasorler = altKlasorler.OrderBy(x => x.Key, karsilastirici)
                    .Select(x => new { ad = x.Key, yol = hedef + "\\" + x.Key, sayi = x.Value }),
                dosyalar = dogrudan.OrderBy(x => x.SiralamaAdi, karsilastirici).Take(3000)
                    .Select(x => Satir(x, denetci, yayindakiler, varsayilanKj)),
            });
        })), "izle");
        // Detail for one media item: its row, the enabled KJs of the matching program rule, the
        // stored default KJ set, disk details and the saved lists the file appears in.
        OturumYardimcilari.Yetki(app.MapGet("/api/medya/{id:int}", async (HttpContext c, int id, MedyaVeritabani db, DosyaDenetcisi denetci, ListeDeposu listeler, MedyaKjUygulayici uygulayici) => await Guvenli(async () =>
        {
            var k = await db.BulAsync(id);
            if (k is null) return OturumYardimcilari.Hata("Medya bulunamadı.", 404);
            var m = k.Medya;
            (bool varMi, long? boyut, DateTime? tarih) dosya = await denetci.AyrintiAsync(m.FilePath);
            var yayindakiler = await YayinYollariAsync(c);
            var varsayilan = uygulayici.Varsayilanlar();
            // Looks up the defaults with the same normalised key that Satir uses to count default
            // KJs, so both views agree.
            var varsayilanVar = varsayilan.TryGetValue(MediaKjDefaults.NormalizeKey(m.FilePath), out var hazir);
            ProgramNames.Rule? programKurali = null;
            // Any failure reading the program file leaves the rule null, and seciliProgramKj is
            // then empty.
            try { programKurali = ProgramNames.Find(uygulayici.ProgramDosyasi, m.FilePath); }
            catch { /* program dosyası okunamazsa program KJ'si gösterilmez */ }
            var satir = Satir(k, denetci, yayindakiler, varsayilan);
            // Program KJs are the rule's enabled items, personalised with the media and its
            // program name before being summarised. The program label falls back to the rule's
            // folder when its name is empty. The stored default KJs include disabled items, with
            // acik showing their state.
            return Results.Json(new
            {
                medya = satir,
                seciliProgramKj = (programKurali?.KjItems ?? []).Where(x => x.IsEnabled).Select(x => new
                {
                    ad = string.IsNullOrWhiteSpace(x.Name) ? x.Type : x.Name,
                    tur = x.Type,
                    katman = x.Layer,
                    program = programKurali!.Name.Length > 0 ? programKurali.Name : programKurali.Folder,
                    ozet = KjOzeti(MediaKjDefaults.Personalize(x, m, ProgramNames.ProgramName(uygulayici.ProgramDosyasi, m.FilePath))),
                }),
                kjler = (varsayilanVar ? hazir!.KjItems : []).Select(x => new
                {
                    ad = string.IsNullOrWhiteSpace(x.Name) ? x.Type : x.Name,
                    tur = x.Type,
                    katman = x.Layer,
                    acik = x.IsEnabled,
                    ozet = KjOzeti(x),
                }),
                video = varsayilanVar ? hazir!.Video : null,
                tisore = varsayilanVar ? hazir!.Overlay : null,
                semboller = varsayilanVar ? hazir!.Symbols : null,
                guncelleyen = varsayilanVar ? hazir!.UpdatedBy : null,
                guncellenme = varsayilanVar ? hazir!.UpdatedAt : (DateTime?)null,
                dosyaYolu = m.FilePath, motorAd = m.EngineName, videoKodek = m.VideoCodec, sesKodek = m.AudioCodec,
                diskVar = dosya.varMi, diskBoyut = dosya.boyut, dosyaTarihi = dosya.tarih,
                gecilmisListeler = await listeler.GectigiListelerAsync(m.FilePath),
            });
        })), "izle");

        // Medyanın küçük resmi; bulunamazsa 404.
        OturumYardimcilari.Yetki(app.MapGet("/api/medya/{id:int}/kucuk-resim", async (HttpContext c, int id, MedyaVeritabani db, SunucuAyarlari ayar) =>
        {
            // This route does not use Guvenli. A missing media database is caught here and
            // answered with a plain 404, not a 503.
            MedyaKaydi? k;
            try { k = await db.BulAsync(id); }
            catch (MedyaVeritabaniYokHatasi) { return Results.NotFound(); }
            // The path comes only from candidates that stay inside the thumbnail folder; a null
            // path means no thumbnail and gives 404.
            var yol = k is null ? null : KucukResimYolu(ayar.KucukResimKlasoru, k.Medya);
            if (yol is null) return Results.NotFound();
            // Thumbnails may be cached privately for an hour. The file's last write time is sent
            // as Last-Modified, so the file results can answer conditional requests.
            c.Response.Headers.CacheControl = "private, max-age=3600";
            return Results.File(yol, "image/jpeg", lastModified: File.GetLastWriteTimeUtc(yol));
        }), "izle");
        // A positive id takes precedence. Otherwise yol must match a library entry through
        // DosyaYoluAyni, which ignores case, surrounding spaces and the separator style. A path
        // with no library entry gives 404.
        OturumYardimcilari.Yetki(app.MapGet("/api/medya/oynat", async (HttpContext c, int? id, string? yol, MedyaVeritabani db, OnizlemeVekili vekil) =>
        {
            MedyaKaydi? k;
            try
            {
                k = id is > 0 ? await db.BulAsync(id.Value)
                    : string.IsNullOrWhiteSpace(yol) ? null
                    : (await db.MedyalarAsync()).FirstOrDefault(x => DosyaYoluAyni(x.Medya.FilePath, yol!));
            }
            catch (MedyaVeritabaniYokHatasi h) { return OturumYardimcilari.Hata(h.Message, 503); }
            if (k is null || string.IsNullOrWhiteSpace(k.Medya.FilePath))
                return OturumYardimcilari.Hata("Bu dosya medya kütüphanesinde kayıtlı değil; önizlenemiyor.", 404);
            var dosya = k.Medya.FilePath!;
            // A library entry whose file is gone from disk gets its own 404 message before any
            // preview work starts.
            if (!File.Exists(dosya)) return OturumYardimcilari.Hata("Dosya diskte bulunamadı.", 404);
            return await OnizlemeCevabi(c, dosya, vekil);
        }), "izle");

        // Kayıtlı program kuralları ve medya klasörlerinden çıkan program adayları.
        OturumYardimcilari.Yetki(app.MapGet("/api/program-adlari", async (MedyaVeritabani db, MedyaKjUygulayici uygulayici) =>
        {
            var kurallar = ProgramNames.Load(uygulayici.ProgramDosyasi);
            var medyalar = await db.MedyalarAsync();
            // Groups library media by the program key of their folder and skips files with an
            // empty key. Each group reports its media count and a sample, the first file by name,
            // and the group's display name is the folder of that sample. The groups are sorted
            // with the Turkish comparer.
            var propolisAdlari = medyalar.Select(x => x.Medya).Where(m => !string.IsNullOrWhiteSpace(m.FilePath))
                .GroupBy(m => ProgramNames.Key(ProgramNames.FolderOf(m.FilePath)))
                .Where(g => g.Key.Length > 0)
                .Select(g =>
                {
                    var m = g.OrderBy(x => x.FileName, StringComparer.OrdinalIgnoreCase).First();
                    return new { ad = ProgramNames.FolderOf(m.FilePath), sayi = g.Count(), ornek = new { id = m.Id, baslik = m.DisplayTitle, dosyaAdi = m.FileName } };
                })
                .OrderBy(x => x.ad, StringComparer.Create(new CultureInfo("tr-TR"), true)).ToList();
            // Template items, whose type is matched case-insensitively, send their source, title
            // and decoded field dictionary. Every other item is sent as a "kart" with the id of
            // the KJ it copies.
            return Results.Json(new { kurallar = kurallar.Select(k => new
            {
                folder = k.Folder, name = k.Name,
                kjItems = k.KjItems.Select(s => string.Equals(s.Type, "sablon", StringComparison.OrdinalIgnoreCase)
                    ? (object)new { tur = "sablon", kaynak = s.Source, baslik = s.Name, veri = SablonVerisi(s.TemplateData) }
                    : new { tur = "kart", kaynakId = s.SourceKjId, baslik = s.Name }),
            }), propolisAdlari });
        }), "medya");
        OturumYardimcilari.Yetki(app.MapPut("/api/program-adlari", async (HttpContext c, ProgramAdlariIstegi i, MedyaKjUygulayici uygulayici, IslemKaydi kayit) => await Guvenli(async () =>
        {
            // Null entries are dropped before saving. An error string from the save becomes a 400,
            // and the audit line counts the rules that carry at least one KJ.
            var istekler = (i.Kurallar ?? []).Where(x => x is not null).ToList();
            var hata = await uygulayici.ProgramAdlariniKaydetAsync(istekler, OturumYardimcilari.KullaniciAdi(c));
            if (hata is not null) return OturumYardimcilari.Hata(hata, 400);
            var kjli = istekler.Count(x => (x.Kjler?.Count ?? 0) > 0);
            kayit.Yaz(OturumYardimcilari.KullaniciAdi(c), OturumYardimcilari.Ip(c), "Medya: program adları", $"{istekler.Count} program ({kjli} tanesinde otomatik KJ)", "Tamam");
            return Results.Json(new { ok = true });
        })), "medya");

        // Programın otomatik KJ'lerini kayıtlı listelere ve yayın listesine uygular.
        OturumYardimcilari.Yetki(app.MapPost("/api/program-adlari/uygula", async (HttpContext c, ProgramUygulaIstegi i, MedyaVeritabani db, MedyaKjUygulayici uygulayici, ListeDeposu listeler, PlayoutKanali kanal, YayinDurumOnbellegi onbellek, IslemKaydi kayit) => await Guvenli(async () =>
        {
            // The rule and its media are both matched with ProgramNames.Key, so the folder
            // spelling in the request only needs to reduce to the same key.
            var anahtar = ProgramNames.Key(i.Klasor);
            var kural = ProgramNames.Load(uygulayici.ProgramDosyasi).FirstOrDefault(k => ProgramNames.Key(k.Folder) == anahtar);
            if (kural is null) return OturumYardimcilari.Hata("Program bulunamadı (önce kaydedin).", 404);
            if (kural.KjItems.Count == 0) return OturumYardimcilari.Hata("Bu programda otomatik KJ seçilmemiş.", 400);
            // A target is used only when it is both requested and permitted. If at least one
            // remains, the others are skipped without an error; if none remains, the request fails
            // with 403.
            var kayitliYetki = i.KayitliListeler && OturumYardimcilari.YetkisiVar(c, "liste");
            var yayinYetki = i.YayinListesi && OturumYardimcilari.YetkisiVar(c, "yayin");
            if (!kayitliYetki && !yayinYetki)
                return OturumYardimcilari.Hata("Listelere uygulamak için liste ya da yayın yetkisi gerekir.", 403);
            var medyalar = (await db.MedyalarAsync()).Select(x => x.Medya)
                .Where(m => !string.IsNullOrWhiteSpace(m.FilePath) && ProgramNames.Key(ProgramNames.FolderOf(m.FilePath)) == anahtar).ToList();
            // Builds per-media personalised KJ sets from the rule's items.
            var hedef = MedyaKjUygulayici.Kisisellestir(medyalar, kural.KjItems, uygulayici.ProgramDosyasi);
            // Distinct identities tell the apply methods which KJs to add.
            var kimlikler = kural.KjItems.Select(MediaKjDefaults.Identity).Distinct().ToList();
            // The tuples start at zero with no warning, so the audit line and the response also
            // cover targets that were not run.
            var kayitli = (0, 0); var yayin = (0, (string?)null);
            if (kayitliYetki) kayitli = await uygulayici.KayitliListelereUygulaAsync(listeler, hedef, "ekle", kimlikler, null, null, null);
            if (yayinYetki)
            {
                yayin = await MedyaKjUygulayici.YayinListesineUygulaAsync(kanal, hedef, "ekle", kimlikler,
                    OturumYardimcilari.KullaniciAdi(c), OturumYardimcilari.Ip(c), null, null, null);
                // The broadcast status cache is invalidated after the broadcast list changes.
                onbellek.Gecersiz();
            }
            kayit.Yaz(OturumYardimcilari.KullaniciAdi(c), OturumYardimcilari.Ip(c), "Medya: program KJ'sini listelere uygula",
                $"{kural.Folder}: {medyalar.Count} medya | kayıtlı {kayitli.Item1} liste / {kayitli.Item2} öğe | yayın listesi {yayin.Item1} öğe",
                yayin.Item2 is null ? "Tamam" : "Yayın listesi: " + yayin.Item2);
            return Results.Json(new { ok = true, medya = medyalar.Count, kayitliListeler = kayitli.Item1, kayitliOgeler = kayitli.Item2, yayinOge = yayin.Item1, yayinUyari = yayin.Item2 });
        })), "medya");

        // Dosyanın bulunduğu klasördeki (alt klasörler hariç) medyalara görüntü ayarını uygular.
        OturumYardimcilari.Yetki(app.MapPost("/api/medya/klasore-goruntu", async (HttpContext c, KlasoreGoruntuIstegi i, MedyaVeritabani db, MedyaKjUygulayici uygulayici, ListeDeposu listeler, PlayoutKanali kanal, YayinDurumOnbellegi onbellek, IslemKaydi kayit) => await Guvenli(async () =>
        {
            // Applies only a display setting to every media in the file's own folder, to the
            // default set, the saved lists and the broadcast list, as requested and permitted.
            if (i.Goruntu is null || string.IsNullOrWhiteSpace(i.DosyaYolu))
                return OturumYardimcilari.Hata("Dosya ya da görüntü ayarı gelmedi.", 400);
            string klasor;
            // Any exception while taking the directory becomes an empty folder and therefore a
            // 400.
            try { klasor = Path.GetDirectoryName(i.DosyaYolu.Trim()) ?? ""; }
            catch { klasor = ""; }
            if (klasor.Length == 0)
                return OturumYardimcilari.Hata("Dosyanın klasörü bulunamadı.", 400);
            // Varsayılana uygulamak için medya ya da liste yetkisi yeter.
            var varsayilanYetki = OturumYardimcilari.YetkisiVar(c, "medya") || OturumYardimcilari.YetkisiVar(c, "liste");
            var kayitliYetki = OturumYardimcilari.YetkisiVar(c, "liste");
            var yayinYetki = OturumYardimcilari.YetkisiVar(c, "yayin");
            // At least one requested target must be permitted, otherwise the request fails with
            // 403. Targets that are requested but not permitted are skipped and reported in
            // atlanan.
            if (!(i.Varsayilan && varsayilanYetki) && !(i.KayitliListeler && kayitliYetki) && !(i.YayinListesi && yayinYetki))
                return OturumYardimcilari.Hata("Bu işlem için medya, liste ya da yayın yetkisi gerekir.", 403);
            // Only media whose own directory equals the folder are included, with trailing
            // separators trimmed on both sides, so files in subfolders are left out.
            var medyalar = (await db.MedyalarAsync()).Select(x => x.Medya)
                .Where(m => !string.IsNullOrWhiteSpace(m.FilePath)
                    && string.Equals(Path.GetDirectoryName(m.FilePath)?.TrimEnd('\\', '/'),
                        klasor.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)).ToList();
            if (medyalar.Count == 0)
                return OturumYardimcilari.Hata("Bu klasörde medya kütüphanesinde kayıtlı medya bulunamadı.", 404);
            if (medyalar.Count > MedyaKjUygulayici.EnFazlaMedya)
                return OturumYardimcilari.Hata("Klasörde çok fazla medya var (en fazla 20.000).", 400);
            // Yalnızca görüntü ayarı uygulanır; KJ kümesine dokunulmaz.
            var hedef = MedyaKjUygulayici.Kisisellestir(medyalar, [], null);
            // An empty identity list means no KJ identity is touched by any of the apply calls.
            var bos = new List<string>();
            // The display setting is clamped once and the same value is applied to every target.
            var goruntu = i.Goruntu.Clamped();
            var varsayilan = 0; var kayitli = (0, 0); var yayin = (0, (string?)null);
            if (i.Varsayilan && varsayilanYetki)
                varsayilan = await uygulayici.VarsayilanaUygulaAsync(hedef, "ekle", bos, OturumYardimcilari.KullaniciAdi(c), goruntu, null, null);
            if (i.KayitliListeler && kayitliYetki)
                kayitli = await uygulayici.KayitliListelereUygulaAsync(listeler, hedef, "ekle", bos, goruntu, null, null);
            if (i.YayinListesi && yayinYetki)
            {
                yayin = await MedyaKjUygulayici.YayinListesineUygulaAsync(kanal, hedef, "ekle", bos,
                    OturumYardimcilari.KullaniciAdi(c), OturumYardimcilari.Ip(c), goruntu, null, null);
                onbellek.Gecersiz();
            }
            kayit.Yaz(OturumYardimcilari.KullaniciAdi(c), OturumYardimcilari.Ip(c), "Medya: klasöre görüntü ayarı",
                $"{Path.GetFileName(klasor)}: {medyalar.Count} medya | varsayılan {varsayilan} | kayıtlı {kayitli.Item1} liste / {kayitli.Item2} öğe | yayın listesi {yayin.Item1} öğe",
                yayin.Item2 is null ? "Tamam" : "Yayın listesi: " + yayin.Item2);
            // atlanan names each requested target that was skipped for lack of permission;
            // permitted or unrequested targets are filtered out.
            return Results.Json(new
            {
                ok = true, klasor = Path.GetFileName(klasor), medya = medyalar.Count,
                varsayilan, kayitliListeler = kayitli.Item1, kayitliOgeler = kayitli.Item2,
                yayinOge = yayin.Item1, yayinUyari = yayin.Item2,
                atlanan = new[] { i.Varsayilan && !varsayilanYetki ? "varsayılan" : null,
                    i.KayitliListeler && !kayitliYetki ? "kayıtlı listeler" : null,
                    i.YayinListesi && !yayinYetki ? "yayın listesi" : null }.Where(x => x is not null),
            });
        })), "izle");

        // Seçimdeki medyaların KJ durumu.
        OturumYardimcilari.Yetki(app.MapPost("/api/medya/kj-durum", async (KjDurumIstegi i, MedyaVeritabani db, MedyaKjUygulayici uygulayici) => await Guvenli(async () =>
        {
            // A null id list becomes an empty set, so KjDurumu receives an empty media list.
            var idler = new HashSet<int>(i.Idler ?? []);
            var medyalar = (await db.MedyalarAsync()).Where(x => idler.Contains(x.Medya.Id)).Select(x => x.Medya).ToList();
            return Results.Json(uygulayici.KjDurumu(medyalar));
        })), "medya");

        // Unlike the folder display route, requesting a target without its permission fails the
        // whole request with 403. The default set has no separate check here.
        OturumYardimcilari.Yetki(app.MapPost("/api/medya/kj-uygula", async (HttpContext c, KjUygulaIstegi i, MedyaVeritabani db, MedyaKjUygulayici uygulayici, ListeDeposu listeler, PlayoutKanali kanal, YayinDurumOnbellegi onbellek, IslemKaydi kayit) => await Guvenli(async () =>
        {
            if (i.KayitliListeler && !OturumYardimcilari.YetkisiVar(c, "liste"))
                return OturumYardimcilari.Hata("Kayıtlı listelere uygulamak için liste yetkisi gerekir.", 403);
            if (i.YayinListesi && !OturumYardimcilari.YetkisiVar(c, "yayin"))
                return OturumYardimcilari.Hata("Yayın listesine uygulamak için yayın yetkisi gerekir.", 403);
            // Hazirla turns the request into the base KJ list, the identities to act on and the
            // mode; an error string ends the request with 400.
            var (taban, kimlikler, kip, hata) = uygulayici.Hazirla(i);
            if (hata is not null) return OturumYardimcilari.Hata(hata, 400);
            var idler = new HashSet<int>(i.Idler);
            var medyalar = (await db.MedyalarAsync()).Where(x => idler.Contains(x.Medya.Id)).Select(x => x.Medya).ToList();
            if (medyalar.Count == 0) return OturumYardimcilari.Hata("Seçili medyalar bulunamadı.", 404);
            // Personalises the base KJs per media using the program file, and the same targets are
            // then applied to each requested destination.
            var hedef = MedyaKjUygulayici.Kisisellestir(medyalar, taban, uygulayici.ProgramDosyasi);
            var varsayilan = 0; var kayitli = (0, 0); var yayin = (0, (string?)null);
            if (i.Varsayilan) varsayilan = await uygulayici.VarsayilanaUygulaAsync(hedef, kip, kimlikler,
                OturumYardimcilari.KullaniciAdi(c), i.Goruntu, i.Bant, i.Kaldir);
            if (i.KayitliListeler) kayitli = await uygulayici.KayitliListelereUygulaAsync(listeler, hedef, kip, kimlikler,
                i.Goruntu, i.Bant, i.Kaldir);
            if (i.YayinListesi)
            {
                yayin = await MedyaKjUygulayici.YayinListesineUygulaAsync(kanal, hedef, kip, kimlikler,
                    OturumYardimcilari.KullaniciAdi(c), OturumYardimcilari.Ip(c), i.Goruntu, i.Bant, i.Kaldir);
                onbellek.Gecersiz();
            }
            // Only the audit label comes from this mode; any mode other than "degistir" or
            // "kaldir" is recorded as "ekle".
            var kipAd = kip switch { "degistir" => "değiştir", "kaldir" => "kaldır", _ => "ekle" };
            // Without base KJs the summary reads "bütün KJ'ler" when no display setting was sent
            // or the KJ list is non-empty, and "KJ yok" otherwise. A request with only a display
            // setting is therefore logged as "KJ yok + görüntü ayarları".
            var kjOzeti = taban.Count > 0 ? string.Join(", ", taban.Select(x => x.Name))
                : i.Goruntu is null || (i.Kjler?.Count ?? 0) != 0 ? "bütün KJ'ler" : "KJ yok";
            if (i.Goruntu != null) kjOzeti += " + görüntü ayarları";
            if (i.Bant is not null && !i.Bant.Clean().IsEmpty) kjOzeti += " + logo / bant";
            if ((i.Kaldir?.Count ?? 0) > 0) kjOzeti += $" | kaldırılan {i.Kaldir!.Count} KJ";
            kayit.Yaz(OturumYardimcilari.KullaniciAdi(c), OturumYardimcilari.Ip(c), "Medya: KJ uygula",
                $"{medyalar.Count} medya, {kipAd}: {kjOzeti}" + (i.Varsayilan ? $" | varsayılan {varsayilan}" : "")
                + (i.KayitliListeler ? $" | kayıtlı {kayitli.Item1} liste / {kayitli.Item2} öğe" : "")
                + (i.YayinListesi ? $" | yayın listesi {yayin.Item1} öğe" : ""),
                yayin.Item2 is null ? "Tamam" : "Yayın listesi: " + yayin.Item2);
            return Results.Json(new { ok = true, medya = medyalar.Count, varsayilan, kayitliListeler = kayitli.Item1, kayitliOgeler = kayitli.Item2, yayinOge = yayin.Item1, yayinUyari = yayin.Item2 });
        })), "medya");

        // Seçili medyaların kategorisini değiştirir.
        OturumYardimcilari.Yetki(app.MapPost("/api/medya/kategori-ata", async (HttpContext c, KategoriAtamaIstegi i, MedyaVeritabani db, IslemKaydi kayit, PlayoutKanali kanal) => await Guvenli(async () =>
        {
            // Duplicate ids are removed first, so the 1 to 20000 range applies to distinct media.
            var idler = (i.Idler ?? []).Distinct().ToList();
            if (idler.Count == 0) return OturumYardimcilari.Hata("Medya seçilmedi.", 400);
            if (idler.Count > 20000)
                return OturumYardimcilari.Hata("Tek seferde en fazla 20.000 medya değiştirilebilir.", 400);
            // An empty or whitespace name clears the category, with the colour set to "#4DBDE8".
            var ad = (i.Kategori ?? "").Trim();
            var renk = "#4DBDE8";
            if (ad.Length > 0)
            {
                // Matches against the trimmed stored names case-insensitively and then uses the
                // stored spelling and colour, so "haber" is saved as the existing category's own
                // name.
                var kat = (await db.KategorilerAsync()).FirstOrDefault(x => string.Equals(x.Name.Trim(), ad, StringComparison.OrdinalIgnoreCase));
                if (kat is null) return OturumYardimcilari.Hata("Kategori bulunamadı.", 404);
                ad = kat.Name; renk = kat.Color;
            }
            var sayi = await db.KategoriAtaAsync(idler, ad, renk);
            // Playout is told about the change in the background, and the response does not wait
            // for it.
            PlayoutaMedyaDegistiBildir(kanal, c);
            kayit.Yaz(OturumYardimcilari.KullaniciAdi(c), OturumYardimcilari.Ip(c), "Medya: kategori ata",
                $"{idler.Count} medya → {(ad.Length > 0 ? ad : "Kategori Yok")}", "Tamam");
            return Results.Json(new { ok = true, sayi });
        })), "medya");

        // Tüm kategoriler (medya sayıları dâhil) + kategorisiz medya sayısı.
        OturumYardimcilari.Yetki(app.MapGet("/api/kategoriler", async (MedyaVeritabani db) => await Guvenli(async () =>
        {
            // Each category carries its own media count from the database, and the uncategorised
            // count is fetched separately.
            var kat = (await db.KategorilerAsync()).Select(k => new
            {
                id = k.Id, ad = k.Name, renk = k.Color, logoTuru = k.LogoType,
                canliLogo = k.LiveLogoEnabled, haberBandi = k.NewsTickerEnabled,
                sayi = k.Sayi,
            });
            var kategorisiz = await db.KategorisizSayisiAsync();
            return Results.Json(new { kategoriler = kat, kategorisiz });
        })), "izle");

        OturumYardimcilari.Yetki(app.MapPost("/api/kategoriler", async (HttpContext c, KategoriIstegi i, MedyaVeritabani db, IslemKaydi kayit) => await Guvenli(async () =>
        {
            // A new category is validated with id 0, and its name must be unique
            // case-insensitively against the trimmed existing names; a duplicate gives 409.
            var kat = KategoriOlustur(i, 0);
            var mevcut = await db.KategorilerAsync();
            if (mevcut.Any(x => string.Equals(x.Name.Trim(), kat.Name, StringComparison.OrdinalIgnoreCase)))
                return OturumYardimcilari.Hata("Bu adda bir kategori zaten var.", 409);
            await db.KategoriKaydetAsync(kat, null);
            kayit.Yaz(OturumYardimcilari.KullaniciAdi(c), OturumYardimcilari.Ip(c), "Kategori ekle", kat.Name + " " + kat.Color, "Tamam");
            return Results.Json(new { ok = true });
        })), "medya");

        OturumYardimcilari.Yetki(app.MapPut("/api/kategoriler/{id:int}", async (HttpContext c, int id, KategoriIstegi i, MedyaVeritabani db, IslemKaydi kayit, PlayoutKanali kanal) => await Guvenli(async () =>
        {
            var mevcut = await db.KategorilerAsync();
            var eski = mevcut.FirstOrDefault(x => x.Id == id);
            if (eski is null) return OturumYardimcilari.Hata("Kategori bulunamadı (silinmiş olabilir).", 404);
            // Validation runs after the existence check, so a missing id gives 404 even when the
            // body is invalid.
            var kat = KategoriOlustur(i, id);
            if (mevcut.Any(x => x.Id != id && string.Equals(x.Name.Trim(), kat.Name, StringComparison.OrdinalIgnoreCase)))
                return OturumYardimcilari.Hata("Bu adda başka bir kategori var.", 409);
            // The rename test is ordinal, so a change only in letter case still counts as a
            // rename. Usage in playout settings is checked under the old name before saving, and
            // the old name is passed to the save.
            var adDegisti = !string.Equals(eski.Name, kat.Name, StringComparison.Ordinal);
            var ayardaKullaniliyor = adDegisti && db.AyarlardaKullaniliyor(eski.Name);
            await db.KategoriKaydetAsync(kat, eski.Name);
            PlayoutaMedyaDegistiBildir(kanal, c);
            kayit.Yaz(OturumYardimcilari.KullaniciAdi(c), OturumYardimcilari.Ip(c), "Kategori düzenle",
                adDegisti ? $"{eski.Name} → {kat.Name} {kat.Color}" : kat.Name + " " + kat.Color, "Tamam");
            return Results.Json(new { ok = true, uyari = ayardaKullaniliyor
                ? $"\"{eski.Name}\" kategorisi Playout'un bant reklam / promo ayarlarında seçili. Playout'ta Ayarlar'dan yeni adı yeniden seçin."
                : null });
        })), "medya");

        OturumYardimcilari.Yetki(app.MapDelete("/api/kategoriler/{id:int}", async (HttpContext c, int id, MedyaVeritabani db, IslemKaydi kayit, PlayoutKanali kanal) => await Guvenli(async () =>
        {
            // The media count logged and returned is the one read before the delete. ok is false
            // when the delete affected no rows.
            var kat = (await db.KategorilerAsync()).FirstOrDefault(x => x.Id == id);
            if (kat is null) return OturumYardimcilari.Hata("Kategori bulunamadı.", 404);
            var etkilenen = await db.KategoriSilAsync(kat.Id, kat.Name);
            PlayoutaMedyaDegistiBildir(kanal, c);
            kayit.Yaz(OturumYardimcilari.KullaniciAdi(c), OturumYardimcilari.Ip(c), "Kategori sil",
                $"{kat.Name} ({kat.Sayi} medya Kategori Yok'a düştü)", etkilenen > 0 ? "Tamam" : "Bulunamadı");
            return Results.Json(new { ok = etkilenen > 0, sayi = kat.Sayi });
        })), "medya");

        // Gelen Kutusu klasöründeki dosyalar.
        OturumYardimcilari.Yetki(app.MapGet("/api/medya/gelen-kutusu", async (MedyaVeritabani db) => await Guvenli(async () =>
        {
            // İzinli uzantılar dosya seçici için her durumda döner.
            var izinli = YuklemeServisi.VideoUzantilari.Concat(YuklemeServisi.DigerUzantilar);
            // Only the first root hosts the inbox. With no root configured, klasor is null, the
            // file list is empty and the allowed extensions are still returned.
            var kok = (await db.MedyaKokleriAsync()).FirstOrDefault();
            if (kok is null) return Results.Json(new { klasor = (string?)null, dosyalar = Array.Empty<object>(), izinli });
            var klasor = Path.Combine(kok, "Gelen Kutusu");
            List<MedyaKaydi>? kutuphane = null;
            // If the library database is missing, the path set stays empty and every file reports
            // kutuphanede false.
            try { kutuphane = await db.MedyalarAsync(); }
            catch (MedyaVeritabaniYokHatasi) { /* kütüphane yoksa hiçbiri kütüphanede sayılmaz */ }
            // Library membership is an exact case-insensitive match between each stored path and
            // the file's full path.
            var yollar = new HashSet<string>(kutuphane?.Select(x => x.Medya.FilePath) ?? Enumerable.Empty<string>(),
                StringComparer.OrdinalIgnoreCase);
            // The listing runs on the thread pool and is awaited for at most 10 seconds; past
            // that, WaitAsync throws a TimeoutException instead of returning a partial list.
            var dosyalar = await Task.Run(() =>
            {
                if (!Directory.Exists(klasor)) return new List<object>();
                // Files ending in ".part" are skipped, and only the 500 most recently written
                // files are returned, newest first.
                return new DirectoryInfo(klasor).GetFiles()
                    // Yarım kalan yüklemeler listelenmez
                    .Where(f => !f.Name.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(f => f.LastWriteTime).Take(500)
                    .Select(f => (object)new
                    {
                        ad = f.Name, boyut = f.Length, tarih = f.LastWriteTime,
                        kutuphanede = yollar.Contains(f.FullName),
                        video = YuklemeServisi.VideoUzantilari.Contains(f.Extension.ToLowerInvariant()),
                    }).ToList();
            }).WaitAsync(TimeSpan.FromSeconds(10));
            return Results.Json(new { klasor, dosyalar, izinli });
        })), "izle");

        // The upload itself, its audit line and the library scan request live in YukleAsync, and
        // Guvenli converts its known errors.
        OturumYardimcilari.Yetki(app.MapPost("/api/medya/yukle", async (HttpContext c, MedyaVeritabani db, PlayoutKanali kanal, IslemKaydi kayit) =>
            await Guvenli(() => YukleAsync(c, db, kanal, kayit))), "medya");
    }

    /// <summary>Medya listesindeki tek bir satır. Dosya bilgileri buradan gelir.</summary>
    private static object Satir(MedyaKaydi k, DosyaDenetcisi denetci, HashSet<string> yayindakiler, Dictionary<string, MediaKjDefaults.Entry> varsayilanKj)
    {
        // Builds the JSON row used by the list, the browser and the detail routes.
        var m = k.Medya;
        // Counts only the enabled items in the stored default KJ set; media without stored
        // defaults report 0.
        var varsayilanSayi = varsayilanKj.TryGetValue(MediaKjDefaults.NormalizeKey(m.FilePath), out var pack)
            ? pack.KjItems.Count(x => x.IsEnabled) : 0;
        return new
        {
            id = m.Id,
            baslik = m.DisplayTitle,
            dosyaAdi = m.FileName,
            klasor = k.Klasor,
            sureSn = m.DurationSeconds,
            cozunurlukGenislik = m.Width,
            cozunurlukYukseklik = m.Height,
            fps = m.Fps,
            kategori = string.IsNullOrWhiteSpace(m.CategoryName) ? null : m.CategoryName,
            renk = m.CategoryColor,
            // Diske erişimi bekletmeden önbellekte yoksa null döner; istemci tekrar sorgular.
            kayip = denetci.VarMi(m.FilePath) is bool v ? !v : (bool?)null,
            // Yayın listesinde mi; U+0001 önekli kayıt o an yayında olanı gösterir.
            yayinda = yayindakiler.Contains(m.FilePath),
            oynatiliyor = yayindakiler.Contains("\u0001" + m.FilePath),
            varsayilanKjSayisi = varsayilanSayi,
        };
    }

    /// <summary>LUT klasöründeki .cube dosyalarını listeler.</summary>
    public static List<object> LutListesi(string klasor)
    {
        // Lists the .cube files directly in the folder, sorted by Turkish name, with their full
        // paths. The extension is checked again exactly, so only names ending in ".cube" are kept.
        // With IgnoreInaccessible false an access error ends the enumeration, and any exception is
        // logged and gives an empty list.
        try
        {
            var karsilastirici = StringComparer.Create(CultureInfo.GetCultureInfo("tr-TR"), true);
            return Directory.EnumerateFiles(klasor, "*.cube", new EnumerationOptions
                    { MatchCasing = MatchCasing.CaseInsensitive, AttributesToSkip = 0, IgnoreInaccessible = false })
                .Where(f => string.Equals(Path.GetExtension(f), ".cube", StringComparison.OrdinalIgnoreCase))
                .Select(f => new { ad = Path.GetFileNameWithoutExtension(f), dosya = Path.GetFullPath(f) })
                .OrderBy(x => x.ad, karsilastirici)
                .Cast<object>().ToList();
        }
        catch (Exception ex)
        {
            App.Core.Logging.AppLog.Warn(ex, "LUT klasörü okunamadı: " + klasor);
            return [];
        }   // LUT yok → menü boş kalır
    }

    /// <summary>
    /// For a "sablon" item with template data, the summary joins the non-blank values of its JSON
    /// dictionary with " • ", e.g. {"a":"X","b":"","c":"Y"} gives "X • Y". The type test is exact
    /// and case-sensitive. Invalid JSON, non-string values or an empty result from another type
    /// fall back to joining the non-blank text fields.
    /// </summary>
    private static string KjOzeti(MediaKjItem k)
    {
        try
        {
            if (k.Type == "sablon" && !string.IsNullOrWhiteSpace(k.TemplateData))
            {
                var d = JsonSerializer.Deserialize<Dictionary<string, string>>(k.TemplateData) ?? new();
                return string.Join(" • ", d.Values.Where(v => !string.IsNullOrWhiteSpace(v)));
            }
        }
        catch { }
        return string.Join(" • ", new[] { k.Text, k.TextLine1, k.TextLine2 }.Where(v => !string.IsNullOrWhiteSpace(v)));
    }

    /// <summary>Yayın listesindeki dosya kümesi: öğeler düz, o an yayında olanlar ayrıca U+0001 önekli.
    /// Playout kapalı/cevapsız ise boş.</summary>
    private static async Task<HashSet<string>> YayinYollariAsync(HttpContext c)
    {
        // Within the expiry the same set instance is returned to every caller.
        if (_yayinOnbellek is { } onb && DateTime.UtcNow < onb.bitis) return onb.kume;
        var kume = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A failure keeps the empty set for 30 seconds, so an unreachable playout is not asked
        // again on every list request; a successful list read shortens this to 5 seconds.
        var gecerlilik = TimeSpan.FromSeconds(30);   // Playout kapalıyken daha uzun önbellek
        try
        {
            var onbellek = c.RequestServices.GetRequiredService<YayinDurumOnbellegi>();
            // The status and the list are each awaited for at most 3 seconds. A status that is not
            // Ok, a timeout or any other exception leaves the set empty.
            ControlResponse durum = await onbellek.DurumAsync(c.RequestAborted).WaitAsync(TimeSpan.FromSeconds(3));
            if (!durum.Ok) throw new InvalidOperationException("Playout kapalı");
            var liste = await onbellek.ListeAsync(c.RequestAborted).WaitAsync(TimeSpan.FromSeconds(3));
            if (liste.Ok) gecerlilik = TimeSpan.FromSeconds(5);
            if (liste.Ok && liste.Veri?["ogeler"] is JsonArray ogeler)
                foreach (var o in ogeler)
                {
                    // The path is taken from "dosyaYolu" and, if that is missing or not a string,
                    // from "filePath". Items with neither are skipped.
                    var yol = Metin(o?["dosyaYolu"]) ?? Metin(o?["filePath"]);
                    if (string.IsNullOrEmpty(yol)) continue;
                    kume.Add(yol);
                    // An item flagged true under "yayinda" is added a second time with the U+0001
                    // prefix, which Satir reads as currently playing.
                    if (o?["yayinda"] is JsonValue jv && jv.TryGetValue<bool>(out var yayinda) && yayinda)
                        kume.Add("\u0001" + yol);
                }
        }
        catch { /* kapalı/cevapsız Playout → boş küme */ }
        // The result is cached even when empty, with the lifetime chosen above.
        _yayinOnbellek = (DateTime.UtcNow + gecerlilik, kume);
        return kume;
    }

    /// <summary>
    /// Returns only JSON string values; numbers, booleans, objects and null give null.
    /// </summary>
    private static string? Metin(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>Yol karşılaştırması: ayraç çeşidinden bağımsız.</summary>
    public static bool DosyaYoluAyni(string? a, string? b)
        => !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
           && string.Equals(a!.Trim().Replace('/', '\\'), b!.Trim().Replace('/', '\\'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Önizlemenin HTTP cevabı: dosya hazırsa aralık destekli dosya, hazırlanıyorsa 202 ile
    /// ilerleme, aksi halde 415.
    /// </summary>
    public static async Task<IResult> OnizlemeCevabi(HttpContext c, string dosya, OnizlemeVekili vekil)
    {
        // The preview proxy decides whether the file is ready, still being prepared, or cannot be
        // previewed.
        var sonuc = await vekil.HazirlaAsync(dosya, c.RequestAborted);
        switch (sonuc.Tur)
        {
            case OnizlemeVekili.SonucTuru.Dosya:
                // A ready preview is cached privately for ten minutes and served with range
                // support, so the player can seek.
                c.Response.Headers.CacheControl = "private, max-age=600";
                return Results.File(sonuc.Yol!, sonuc.Icerik!, enableRangeProcessing: true,
                    lastModified: File.GetLastWriteTimeUtc(sonuc.Yol!));
            case OnizlemeVekili.SonucTuru.Hazirlaniyor:
                // Progress responses are never cached. The progress is rounded to three decimals,
                // e.g. 0.41666 becomes 0.417, and returned with 202 so the client polls again.
                c.Response.Headers.CacheControl = "no-store";
                return Results.Json(new { hazirlaniyor = true,
                    ilerleme = Math.Round(sonuc.Ilerleme, 3) }, statusCode: 202);
            default:
                // Any other outcome returns the proxy's message, or a default text, with 415.
                return OturumYardimcilari.Hata(sonuc.Mesaj ?? "Video önizlenemiyor.", 415);
        }
    }

    /// <summary>
    /// Gelen Kutusu'na (ilk medya kökünün altında) tek dosya yükler; video dosyası yüklendiyse
    /// Playout'tan medya taraması istenir ki kütüphaneye girsin.
    /// </summary>
    private static async Task<IResult> YukleAsync(HttpContext c, MedyaVeritabani db, PlayoutKanali kanal, IslemKaydi kayit)
    {
        // Uploads always go under the first configured root; with none configured the upload is
        // refused with 409.
        var kok = (await db.MedyaKokleriAsync()).FirstOrDefault();
        if (kok is null) return OturumYardimcilari.Hata("Medya klasörü tanımlı değil; önce ayarlardan bir medya klasörü ekleyin.", 409);
        var sonuc = await YuklemeServisi.YukleAsync(c, Path.Combine(kok, YuklemeServisi.GelenKutusuAdi), c.RequestAborted);
        // The audit entry is written after YuklemeServisi returns, so it records the stored name
        // and size.
        kayit.Yaz(c.KullaniciAdi(), c.Ip(), "Medya yükle", $"{sonuc.Ad} ({sonuc.Boyut} bayt)", "Tamam");
        // The scan is requested only when the service reports the file as one for the library;
        // tarandi is true only if playout answered Ok within 10 seconds.
        bool tarandi = sonuc.Kutuphaneye && (await kanal.GonderAsync("medya.yenile", null,
            c.KullaniciAdi(), c.Ip(), TimeSpan.FromSeconds(10))).Ok;
        return Results.Json(new { ok = true, ad = sonuc.Ad, boyut = sonuc.Boyut, kutuphaneye = sonuc.Kutuphaneye, tarandi });
    }

    /// <summary>
    /// Medya değişikliğini Playout'a arka planda bildirir; panel isteği beklemez.
    /// </summary>
    private static void PlayoutaMedyaDegistiBildir(PlayoutKanali kanal, HttpContext c)
    {
        // User and IP are read from the request before the background task starts, so the task
        // does not touch the HttpContext after the request may have ended.
        var kullanici = OturumYardimcilari.KullaniciAdi(c);
        var ip = OturumYardimcilari.Ip(c);
        // The task is not awaited and runs with CancellationToken.None, so a closed panel request
        // does not cancel the notice; failures are only logged.
        _ = Task.Run(async () =>
        {
            try { await kanal.GonderAsync("medya.veri-yenile", null, kullanici, ip,
                    TimeSpan.FromSeconds(10), CancellationToken.None); }
            catch (Exception ex) { App.Core.Logging.AppLog.Warn("Playout'a medya değişikliği bildirilemedi: " + ex.Message); }
        });
    }

    /// <summary>Uzantıya göre Content-Type.</summary>
    public static string OynatmaTuru(string yol) => Path.GetExtension(yol).ToLowerInvariant() switch
    {
        ".mp4" or ".m4v" => "video/mp4",
        ".mov" => "video/quicktime",
        ".webm" => "video/webm",
        ".mkv" => "video/x-matroska",
        ".mts" or ".m2ts" or ".ts" => "video/mp2t",
        ".mpg" or ".mpeg" => "video/mpeg",
        ".avi" => "video/x-msvideo",
        ".wmv" => "video/x-ms-wmv",
        ".mxf" => "application/mxf",
        ".mp3" => "audio/mpeg",
        ".wav" => "audio/wav",
        ".m4a" or ".aac" => "audio/mp4",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        _ => "application/octet-stream",
    };

    /// <summary>Medyanın küçük resim yolu; küçük resim klasörünün dışına çıkmaz.</summary>
    public static string? KucukResimYolu(string klasor, MediaFile m)
    {
        // The root is normalised to exactly one trailing separator so the prefix test below cannot
        // match a sibling folder whose name merely starts the same way.
        var kok = Path.GetFullPath(klasor).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Candidates are tried in order: the name derived from the media path first, then the file
        // name of the stored thumbnail path.
        var adaylar = new List<string>();
        if (!string.IsNullOrWhiteSpace(m.FilePath))
        {
            // Dosya yolunun URL-temiz Base64 anahtarı, playout'un yazdığı ad.
            adaylar.Add(AppPaths.ThumbnailFileName(m.FilePath));
        }
        // Kayıtlı küçük resim yolunun dosya adı da denenir.
        if (!string.IsNullOrWhiteSpace(m.ThumbnailPath))
        {
            // Only the file name of the stored path is used, so its directory part is ignored and
            // the lookup stays in the thumbnail folder.
            try { adaylar.Add(Path.GetFileName(m.ThumbnailPath)); } catch { /* geçersiz biçimde yok say */ }
        }
        foreach (var aday in adaylar)
        {
            // Candidates containing invalid file-name characters, separators included, are skipped
            // before any path is built.
            if (string.IsNullOrWhiteSpace(aday) || aday.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) continue;
            var tam = Path.GetFullPath(Path.Combine(kok, aday));
            // Returns the first candidate that resolves under the root and exists on disk.
            if (tam.StartsWith(kok, StringComparison.OrdinalIgnoreCase) && File.Exists(tam)) return tam;
        }
        // Null means neither candidate exists, which the thumbnail route answers with 404.
        return null;
    }

    // Şablon KJ verisini sözlük olarak çözer; boş ya da bozuksa boş sözlük döner.
    private static Dictionary<string, string> SablonVerisi(string? json)
    {
        // Values must be JSON strings: {"a":"X"} decodes, while {"a":1} throws on deserialisation
        // and falls into the catch, giving an empty dictionary.
        try
        {
            return string.IsNullOrWhiteSpace(json)
                ? new Dictionary<string, string>()
                : JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
        }
        catch { return new Dictionary<string, string>(); }
    }
}
