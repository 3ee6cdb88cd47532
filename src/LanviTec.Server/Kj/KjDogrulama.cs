/*
 * Cleans client-supplied template and playlist objects into new objects and never edits the input.
 * Every string is filtered, every number is clamped, and every enum-like value is matched against
 * a fixed allow-list, with a default used when a value does not fit. Temizle(KjSablon) works in
 * two passes. The first pass cleans each layer on its own, using Gecis and Animasyon for the
 * transition and keyframe sub-objects. The second pass drops cross-layer links whose targets are
 * missing, because forward references can only be checked once every layer id is known.
 * CikisSuresiMs reads a template of this cleaned shape to work out how long its exit phase runs,
 * and Temizle(KjListe) applies the same id and text rules to playlist entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace LanviTec.Server.Kj;

/// <summary>
/// Kullanıcıdan gelen şablon verisini, sunum hattına girmeden temizler; yalnızca onaylı
/// türler, özellikler, sınırlanmış sayılar ve izinli bir öğe/animasyon kümesi kabul edilir.
/// </summary>
public static class KjDogrulama
{
    /// <summary>
    /// Template ids must be 8 to 32 lowercase ASCII letters or digits. Temizle(KjListe) uses this
    /// to reject entries whose template reference does not fit.
    /// </summary>
    public static readonly Regex KimlikKurali = new(@"^[a-z0-9]{8,32}$", RegexOptions.Compiled);
    /// <summary>
    /// Layer and entry ids are looser: 1 to 32 of the same characters. Ids made by
    /// YeniKatmanKimligi ("k" plus 8 hex digits) always fit.
    /// </summary>
    private static readonly Regex KatmanKimligi = new(@"^[a-z0-9]{1,32}$", RegexOptions.Compiled);
    /// <summary>
    /// Accepts only '#' followed by exactly 3, 4, 6 or 8 hex digits. For example, "#abc" and
    /// "#000000aa" pass, but "#12345" and "red" fail.
    /// </summary>
    private static readonly Regex RenkKurali = new(@"^#([0-9a-fA-F]{3}|[0-9a-fA-F]{4}|[0-9a-fA-F]{6}|[0-9a-fA-F]{8})$", RegexOptions.Compiled);
    /// <summary>
    /// An asset reference must be 32 lowercase hex characters, a dot and one of the listed
    /// lowercase extensions. Anything else becomes an empty string in Varlik.
    /// </summary>
    public static readonly Regex VarlikKurali = new(@"^[a-f0-9]{32}\.(png|jpg|jpeg|webp|gif|webm|mp4|ttf|otf|woff|woff2)$", RegexOptions.Compiled);
    /// <summary>
    /// Field keys allow letters and digits of any script, underscore and hyphen, 1 to 40
    /// characters, so "başlık_1" is valid but "a b" is not.
    /// </summary>
    private static readonly Regex AlanAnahtari = new(@"^[\p{L}\p{N}_-]{1,40}$", RegexOptions.Compiled);

    private static readonly HashSet<string> Turler = new() { "yazi", "kutu", "elips", "resim", "resimAlani", "kayan", "saat", "video", "ikon", "qr", "bant", "donen", "sonDakika" };
    private static readonly HashSet<string> GecisTurleri = new() { "yok", "belir", "kay", "kayKisa", "icKay", "yakinlas", "sil", "iris", "ahir", "bol", "dondur", "esnetX", "esnetY" };
    private static readonly HashSet<string> Yonler = new() { "sol", "sag", "ust", "alt" };
    private static readonly HashSet<string> Yumusatmalar = new() { "dogrusal", "yumusak", "hizlanan", "yavaslayan", "hizliYavas", "geri", "dengeli" };
    private static readonly HashSet<string> DolguTurleri = new() { "yok", "duz", "dogrusal", "dairesel" };
    /// <summary>
    /// "ozel" is added to the keyframe easings; choosing it makes Animasyon require four Bezier
    /// control values.
    /// </summary>
    private static readonly HashSet<string> KareYumusatmalari = new HashSet<string>(new[] { "dogrusal", "yumusak", "yumusakGiris", "yumusakCikis", "bekle" })
        { "ozel" };
    // Anahtar karelerle yalnız bu özellikler canlandırılabilir (sınırlarıyla).
    private static readonly Dictionary<string, (double Min, double Max)> AnimOzellikleri = new()
    {
        ["x"] = (-20000, 20000),
        ["y"] = (-20000, 20000),
        ["olcekX"] = (0, 50),
        ["olcekY"] = (0, 50),
        ["donme"] = (-36000, 36000),
        ["opaklik"] = (0, 1),
    };
    /// <summary>
    /// Caps on layers per template, entries per playlist, characters per multi-line text, keyframes
    /// per animated property, and milliseconds for any timeline value.
    /// </summary>
    public const int EnFazlaKatman = 200;
    public const int EnFazlaGirdi = 500;
    public const int EnFazlaMetin = 4000;
    public const int EnFazlaAnahtarKare = 300;
    public const double EnUzunZaman = 600_000;      // 10 dakika
    /// <summary>
    /// Kategori compares against this array exactly and case-sensitively; any other value becomes
    /// "Diğer".
    /// </summary>
    public static readonly string[] Kategoriler =
    {
        "Alt Bant", "Haber", "Son Dakika", "Bant", "Promo", "Ekonomi", "Saat / Hava",
        "Dini", "Tam Ekran", "Sosyal Medya", "Logo", "Diğer",
    };

    // ---- hücre düzeyi yardımcılar ----

    /// <summary>NUL ve (satır/sekme dışı) denetim karakterlerini ayıklar.</summary>
    public static string Metin(string? s, int enFazla, string varsayilan = "")
    {
        // A null input returns the caller's default, but an empty string stays empty: only
        // TekSatir swaps empty for the default.
        if (s is null) return varsayilan;
        // Keeps newline and tab but removes every other control character, including NUL and
        // carriage return. "a\r\nb" becomes "a\nb". Truncation happens after filtering, so the
        // length cap applies to the cleaned text.
        s = new string(s.Where(c => c is '\n' or '\t' || !char.IsControl(c)).ToArray());
        return s.Length <= enFazla ? s : s[..enFazla];
    }

    /// <summary>Tek satır alanlar; gömülü satır sonu yok.</summary>
    public static string TekSatir(string? s, int enFazla, string varsayilan = "")
    {
        // Newlines and tabs become spaces before trimming and filtering, so the result is always
        // one line. Text that is only whitespace trims to empty and then falls back to the
        // default.
        var t = Metin(s?.Replace('\n', ' ').Replace('\t', ' ').Trim(), enFazla, varsayilan);
        return string.IsNullOrEmpty(t) ? varsayilan : t;
    }

    /// <summary>
    /// NaN and infinities take the default, which is returned without clamping, while finite values
    /// are clamped. For example, Sinir(NaN, 320, 7680, 1920) gives 1920 and Sinir(99999, 320, 7680,
    /// 1920) gives 7680.
    /// </summary>
    private static double Sinir(double v, double enAz, double enCok, double varsayilan)
        => double.IsFinite(v) ? Math.Clamp(v, enAz, enCok) : varsayilan;

    private static string Renk(string? s, string varsayilan)
    {
        // Null is treated as empty, which cannot match the pattern, so it falls through to the
        // default.
        s = (s ?? "").Trim();
        // "transparent" is accepted in any letter case and always stored in lowercase.
        if (s.Equals("transparent", StringComparison.OrdinalIgnoreCase)) return "transparent";
        // Valid hex colours are lowercased, so "#FFF" is stored as "#fff".
        return RenkKurali.IsMatch(s) ? s.ToLowerInvariant() : varsayilan;
    }

    /// <summary>
    /// Membership uses the set's default, case-sensitive comparer, so "Sol" does not match "sol".
    /// </summary>
    private static string Secim(string? s, HashSet<string> izinli, string varsayilan)
        => s is not null && izinli.Contains(s) ? s : varsayilan;

    /// <summary>
    /// Font adı her yerde kullanılmadan önce yalnız görünür adı/ailesi olacak şekilde
    /// temizlenir; tırnak, ters bölü, CSS sınırlayıcıları ve markup karakterleri
    /// sunum tarayıcısının CSS/SVG bağlamına girmez.
    /// </summary>
    private static string FontAdi(string? s)
    {
        // The fallback is used both when the input is empty and when removing characters leaves
        // nothing.
        const string yedek = "Segoe UI";
        // Length is capped at 100 before the character stripping, so the final name can be
        // shorter.
        var t = TekSatir(s, 100, yedek);
        // For example, "Arial\";}<x>" is reduced to "Arialx".
        t = new string(t.Where(c => c is not ('"' or '\\' or ';' or '{' or '}' or '<' or '>')).ToArray())
            .Trim();
        return t.Length == 0 ? yedek : t;
    }
    public static string Varlik(string? s)
        => s is not null && VarlikKurali.IsMatch(s) ? s : "";
    /// <summary>
    /// A null value is never found in the array, so it also becomes "Diğer".
    /// </summary>
    public static string Kategori(string? s)
        => Kategoriler.Contains(s) ? s! : "Diğer";

    // ---- şablon ----
    public static KjSablon Temizle(KjSablon s)
    {
        // The template Id is copied as given, while every other top-level value is rebuilt from
        // defaults or cleaned input.
        var cikti = new KjSablon
        {
            Id = s.Id,
            Ad = TekSatir(s.Ad, 80, "Adsız Şablon"),
            Kategori = Kategori(s.Kategori),
            Genislik = (int)Sinir(s.Genislik, 320, 7680, 1920),
            Yukseklik = (int)Sinir(s.Yukseklik, 180, 4320, 1080),
            Ayarlar = new KjSablonAyarlari
            {
                Yayindayken = s.Ayarlar?.Yayindayken == "yerinde" ? "yerinde" : "cik-gir",
                Zemin = Secim(s.Ayarlar?.Zemin, new() { "dama", "siyah", "program" }, "dama"),
                Kilavuzlar = (s.Ayarlar?.Kilavuzlar ?? new()).Where(
                    k => k is not null && (k.Yon == "x" || k.Yon == "y") && double.IsFinite(k.Konum)).Take(100)
                    .Select(k => new KjKilavuz { Yon = k.Yon, Konum = Math.Round(Math.Clamp(k.Konum, -20000, 20000), 1) }).ToList(),
                KilavuzKilitli = s.Ayarlar?.KilavuzKilitli ?? false,
            },
            Zaman = new KjZaman
            {
                Fps = s.Zaman?.Fps is 25 or 30 or 50 or 60 ? s.Zaman.Fps : 25,
                Durus = s.Zaman is null || !double.IsFinite(s.Zaman.Durus) || s.Zaman.Durus < 0
                    ? -1 : Math.Round(Math.Min(s.Zaman.Durus, EnUzunZaman), 1),
            },
        };

        // Collects layer ids already assigned in this template, so a duplicate or malformed id
        // gets a fresh random one.
        var idler = new HashSet<string>();
        // Bir alan anahtarı şablon genelinde yalnız bir türe atanır; aynı anahtarı
        // yalnız video katmanları paylaşabilir.
        var alanAdlari = new Dictionary<string, string>(StringComparer.Ordinal);
        // Take is applied before the null check, so null entries still count toward the 200-layer
        // cap.
        foreach (var k in (s.Katmanlar ?? new()).Take(EnFazlaKatman))
        {
            if (k is null) continue;
            // The first layer to use an id keeps it, and later duplicates get a new id. Links
            // pointing at that id therefore resolve to the first layer.
            var id = k.Id is not null && KatmanKimligi.IsMatch(k.Id) && !idler.Contains(k.Id) ? k.Id : YeniKatmanKimligi(idler);
            idler.Add(id);
            // Unknown or missing types become "kutu", and every type-specific block below is
            // chosen by this cleaned value.
            var tur = Secim(k.Tur, Turler, "kutu");
            var temiz = new KjKatman
            {
                Id = id,
                Ad = TekSatir(k.Ad, 60, tur),
                Tur = tur,
                X = Sinir(k.X, -20000, 20000, 0),
                Y = Sinir(k.Y, -20000, 20000, 0),
                G = Sinir(k.G, 0, 20000, 100),
                H = Sinir(k.H, 0, 20000, 100),
                Donme = Sinir(k.Donme, -3600, 3600, 0),
                Opaklik = Sinir(k.Opaklik, 0, 1, 1),
                OlcekX = Sinir(k.OlcekX, 0, 50, 1),
                OlcekY = Sinir(k.OlcekY, 0, 50, 1),
                CapaX = Sinir(k.CapaX, 0, 1, 0.5),
                CapaY = Sinir(k.CapaY, 0, 1, 0.5),
                Animasyon = Animasyon(k.Animasyon),
                Gorunur = k.Gorunur,
                Kilitli = k.Kilitli,
                Dolgu = new KjDolgu
                {
                    Tur = Secim(k.Dolgu?.Tur, DolguTurleri, "duz"),
                    Renk = Renk(k.Dolgu?.Renk, "#ffffff"),
                    Renk2 = Renk(k.Dolgu?.Renk2, "#000000"),
                    Aci = Sinir(k.Dolgu?.Aci ?? 90, -360, 360, 90),
                },
                Kenar = new KjKenar { Kalinlik = Sinir(k.Kenar?.Kalinlik ?? 0, 0, 200, 0), Renk = Renk(k.Kenar?.Renk, "#000000") },
                Kose = Sinir(k.Kose, 0, 5000, 0),
                Golge = new KjGolge
                {
                    Acik = k.Golge?.Acik ?? false,
                    Renk = Renk(k.Golge?.Renk, "#000000aa"),
                    X = Sinir(k.Golge?.X ?? 0, -500, 500, 0),
                    Y = Sinir(k.Golge?.Y ?? 4, -500, 500, 4),
                    Bulanik = Sinir(k.Golge?.Bulanik ?? 12, 0, 500, 12),
                },
                Bulaniklik = Sinir(k.Bulaniklik, 0, 200, 0),
                Giris = Gecis(k.Giris),
                Cikis = Gecis(k.Cikis),
                Dongu = new KjDongu
                {
                    Tur = Secim(k.Dongu?.Tur, new() { "yok", "nabiz", "yanipSonme" }, "yok"),
                    Sure = Sinir(k.Dongu?.Sure ?? 1200, 200, 60000, 1200),
                },
            };

            // Only the listed content types may be bound to a data field; for other types any
            // field binding is dropped.
            if (k.Alan is not null && !string.IsNullOrWhiteSpace(k.Alan.Anahtar)
                && tur is "yazi" or "saat" or "kayan" or "resim" or "video" or "resimAlani" or "qr")
            {
                var ad = k.Alan.Anahtar.Trim();
                // The first layer to claim a key fixes its type. A later layer with the same key
                // gets a field only if both are video. For example, a yazi layer then a video
                // layer both keyed "baslik" leaves the video without a field.
                if (AlanAnahtari.IsMatch(ad)
                    && (alanAdlari.TryAdd(ad, tur) || (tur == "video" && alanAdlari[ad] == tur)))
                    temiz.Alan = new KjAlan { Anahtar = ad, Etiket = TekSatir(k.Alan.Etiket, 60, ad) };
            }
            // Text-bearing types always get a Yazi block. When the input has none, an empty one is
            // cleaned, so defaults fill every value.
            var yazi = tur is "yazi" or "kayan" or "saat" or "bant" or "donen" or "sonDakika" ? (k.Yazi ?? new()) : null;
            if (yazi is not null)
            {
                temiz.Yazi = new KjYazi
                {
                    Metin = Metin(yazi.Metin, EnFazlaMetin, ""),
                    Font = FontAdi(yazi.Font),
                    Boyut = Sinir(yazi.Boyut, 1, 1000, 48),
                    Kalinlik = (int)Math.Round(Sinir(yazi.Kalinlik, 100, 900, 400) / 100) * 100,
                    Italik = yazi.Italik,
                    HarfAraligi = Sinir(yazi.HarfAraligi, -50, 200, 0),
                    SatirYuksekligi = Sinir(yazi.SatirYuksekligi, 0.5, 5, 1.2),
                    Hizalama = Secim(yazi.Hizalama, new() { "sol", "orta", "sag" }, "sol"),
                    DikeyHizalama = Secim(yazi.DikeyHizalama, new() { "ust", "orta", "alt" }, "orta"),
                    BuyukHarf = yazi.BuyukHarf,
                    EsitRakam = yazi.EsitRakam,
                    Sigdir = yazi.Sigdir,
                    ArkaPlan = string.IsNullOrEmpty(yazi.ArkaPlan) ? "" : Renk(yazi.ArkaPlan, ""),
                    YonRengi = yazi.YonRengi,
                    YukselisRengi = Renk(yazi.YukselisRengi, "#2ecc71"),
                    DususRengi = Renk(yazi.DususRengi, "#ff4d4f"),
                    OtomatikYukseklik = tur == "yazi" && yazi.OtomatikYukseklik,
                };
            }
            if (tur == "kayan")
            {
                var x = k.Kayan ?? new();
                temiz.Kayan = new KjKayan
                {
                    Metin = Metin(x.Metin, EnFazlaMetin, ""),
                    Hiz = Sinir(x.Hiz, 5, 2000, 120),
                    Yon = x.Yon == "saga" ? "saga" : "sola",
                    Bosluk = Sinir(x.Bosluk, 0, 2000, 80),
                    Ayirac = TekSatir(x.Ayirac, 8, ""),
                };
            }
            if (tur == "bant")
            {
                var x = k.Bant ?? new();
                var bolumAnahtarlari = new HashSet<string> { "haber", "hava", "namaz", "yol" };
                // Only the four known section keys are kept. Duplicates are grouped by key and
                // only the first of each survives, in first-seen order.
                var bolumler = (x.Bolumler ?? new())
                    .Where(b => b is not null && bolumAnahtarlari.Contains(b.Anahtar ?? ""))
                    .GroupBy(b => b!.Anahtar)
                    .Select(g => g.First())
                    .Select(b => new KjBantBolumu
                    {
                        Anahtar = b!.Anahtar,
                        Etiket = TekSatir(b.Etiket, 40, ""),
                        Renk = Renk(b.Renk, "#000000"),
                        YaziRengi = Renk(b.YaziRengi, "#000000"),
                        Acik = b.Acik,
                    }).ToList();
                temiz.Bant = new KjBant
                {
                    Hiz = Sinir(x.Hiz, 0, 1000, 0),
                    EtiketGenislik = Sinir(x.EtiketGenislik, 0, 2000, 200),
                    EtiketFont = string.IsNullOrWhiteSpace(x.EtiketFont) ? "" : FontAdi(x.EtiketFont),
                    EtiketBoyut = Sinir(x.EtiketBoyut, 1, 400, 25),
                    EtiketKalinlik = (int)Math.Round(Sinir(x.EtiketKalinlik, 100, 900, 500) / 100) * 100,
                    EtiketYaziRengi = Renk(x.EtiketYaziRengi, "#ffffff"),
                    Ayirac = TekSatir(x.Ayirac, 8, ""),
                    AyiracBosluk = Sinir(x.AyiracBosluk, 0, 400, 45),
                    Bolumler = bolumler,
                };
            }
            if (tur == "donen")
            {
                var x = k.Donen ?? new();
                temiz.Donen = new KjDonen
                {
                    Kaynak = Secim(x.Kaynak, new() { "doviz", "iletisim", "metin" }, "doviz"),
                    Metin = Metin(x.Metin, EnFazlaMetin, ""),
                    Bekleme = Sinir(x.Bekleme, 1000, 120000, 5000),
                    Yon = x.Yon == "asagi" ? "asagi" : "yukari",
                    GecisSure = Sinir(x.GecisSure, 100, 5000, 500),
                    IcBosluk = Sinir(x.IcBosluk, 0, 400, 14),
                    GorunurSn = Sinir(x.GorunurSn, 0, 86400, 0),
                    GizliSn = Sinir(x.GizliSn, 0, 86400, 0),
                    Cekilme = x.Cekilme == "sol" ? "sol" : "sag",
                };
            }
            if (tur == "sonDakika")
            {
                var x = k.SonDakika ?? new();
                temiz.SonDakika = new KjSonDakika
                {
                    Etiket = TekSatir(x.Etiket, 40, ""),
                    EtiketGenislik = Sinir(x.EtiketGenislik, 0, 2000, 370),
                    EtiketFont = string.IsNullOrWhiteSpace(x.EtiketFont) ? "" : FontAdi(x.EtiketFont),
                    EtiketBoyut = Sinir(x.EtiketBoyut, 1, 400, 50),
                    EtiketKalinlik = (int)Math.Round(Sinir(x.EtiketKalinlik, 100, 900, 800) / 100) * 100,
                    EtiketZemin = Renk(x.EtiketZemin, "#0000002e"),
                    EtiketYaziRengi = Renk(x.EtiketYaziRengi, "#ffffff"),
                    Zemin = Renk(x.Zemin, "#620000"),
                    Zemin2 = Renk(x.Zemin2, "#8c0003"),
                    YaziRengi = Renk(x.YaziRengi, "#ffffff"),
                    Parilti = x.Parilti,
                    Sure = Sinir(x.Sure, 0, 60, 0),
                };
            }
            if (tur == "saat")
            {
                temiz.Saat = new KjSaat
                {
                    Bicim = TekSatir(k.Saat?.Bicim, 40, "HH:mm"),
                    Tur = Secim(k.Saat?.Tur, new() { "saat", "geriSayim", "ileriSayim" }, "saat"),
                    Hedef = TekSatir(k.Saat?.Hedef, 200, ""),
                    Bitis = TekSatir(k.Saat?.Bitis, 120, ""),
                };
            }
            // Icon and QR blocks are rebuilt only for their own types, so such data on other layer
            // types is dropped.
            if (tur == "ikon")
                temiz.Ikon = new KjIkon
                {
                    Ad = TekSatir(k.Ikon?.Ad, 200, "star"),
                    Kalinlik = Sinir(k.Ikon?.Kalinlik ?? 2, 0.5, 4, 2),
                };
            if (tur == "qr")
                temiz.Qr = new KjQr
                {
                    Metin = TekSatir(k.Qr?.Metin, 1200, ""),
                    OnRenk = Renk(k.Qr?.OnRenk, "#000000"),
                    ArkaRenk = Renk(k.Qr?.ArkaRenk, "#ffffff"),
                    Duzeltme = Secim(k.Qr?.Duzeltme, new() { "L", "M", "Q", "H" }, "M"),
                };
            // Media settings exist only for the three media types; an invalid asset name becomes
            // an empty string.
            if (tur is "resim" or "resimAlani" or "video")
            {
                var x = k.Medya ?? new();
                temiz.Medya = new KjMedya
                {
                    Varlik = Varlik(x.Varlik),
                    Sigdirma = Secim(x.Sigdirma, new() { "contain", "cover", "fill", "none" }, "contain"),
                    Dongu = x.Dongu,
                };
            }
            // The default tint depends on the glass style, so an invalid colour on "buzlu" falls
            // back to a different value than on "klasik".
            if (tur == "kutu" && k.Cam is not null && k.Cam.Tur is "klasik" or "buzlu")
                temiz.Cam = new KjCam
                {
                    Tur = k.Cam.Tur,
                    Renk = Renk(k.Cam.Renk, k.Cam.Tur == "buzlu" ? "#ffffff14" : "#878787b0"),
                    IsiltiRengi = Renk(k.Cam.IsiltiRengi, "#efe5cc"),
                    Bulanik = Sinir(k.Cam.Bulanik, 0, 100, 18),
                };
            // The light block is kept only when it is switched on for kutu or elips. Otherwise the
            // layer has no Isik at all.
            if ((tur == "kutu" || tur == "elips") && (k.Isik?.Acik ?? false))
                temiz.Isik = new KjIsik
                {
                    Acik = true,
                    Renk1 = Renk(k.Isik.Renk1, "#f5c676"),
                    Renk2 = Renk(k.Isik.Renk2, "#fecd88"),
                    Renk3 = Renk(k.Isik.Renk3, "#f2b57e"),
                    Parilti = Renk(k.Isik.Parilti, "#efd13f"),
                    Kalinlik = Sinir(k.Isik.Kalinlik, 1, 40, 4),
                    Sure = Sinir(k.Isik.Sure, 1, 600, 30),
                    MerkezX = Sinir(k.Isik.MerkezX, 0, 1, 0.5),
                    MerkezY = Sinir(k.Isik.MerkezY, 0, 1, 0.5),
                };
            // Akış bağı: hedef katman kimliği biçimce doğrulanır.
            if (k.Akis is not null && k.Akis.Hedef is not null && KatmanKimligi.IsMatch(k.Akis.Hedef))
                temiz.Akis = new KjAkis { Hedef = k.Akis.Hedef, Kenar = k.Akis.Kenar == "ust" ? "ust" : "alt",
                    Bosluk = Sinir(k.Akis.Bosluk, -5000, 5000, 0) };
            // Dikey ölçü bağı (kutu/elips/video/resim).
            if (tur is "kutu" or "elips" or "video" or "resim" && k.DikeyBoyut is not null
                && k.DikeyBoyut.Hedef is not null && KatmanKimligi.IsMatch(k.DikeyBoyut.Hedef))
                temiz.DikeyBoyut = new KjDikeyBoyut { Hedef = k.DikeyBoyut.Hedef,
                    Bosluk = Sinir(k.DikeyBoyut.Bosluk, -5000, 5000, 0), Ortala = k.DikeyBoyut.Ortala };
            // Otomatik arka kutu yükseklik bağı (kutu/elips).
            if ((tur is "kutu" or "elips") && k.OtomatikBoyut is not null && !string.IsNullOrEmpty(k.OtomatikBoyut.Hedef))
                temiz.OtomatikBoyut = new KjOtomatikBoyut
                {
                    Hedef = KatmanKimligi.IsMatch(k.OtomatikBoyut.Hedef) ? k.OtomatikBoyut.Hedef : "",
                    Bosluk = Sinir(k.OtomatikBoyut.Bosluk, 0, 2000, 24),
                    EnAz = Sinir(k.OtomatikBoyut.EnAz, 0, 20000, 0),
                    Sabit = Secim(k.OtomatikBoyut.Sabit, new() { "sol", "orta", "sag" }, "sol"),
                };
            // Layers are appended in input order, minus nulls and anything past the cap.
            cikti.Katmanlar.Add(temiz);
        }

        // Hedefi bir yazı katmanı olmayan otomatik boyut bağı kaldırılır.
        var yaziKimlikleri = cikti.Katmanlar.Where(k => k.Tur == "yazi").Select(k => k.Id).ToHashSet();
        // An auto-size link survives only if its target is a yazi layer in this template,
        // including layers that come later in the list.
        foreach (var k in cikti.Katmanlar)
            if (k.OtomatikBoyut is not null && !yaziKimlikleri.Contains(k.OtomatikBoyut.Hedef))
                k.OtomatikBoyut = null;
        // Akış/dikey ölçü bağı: hedef yoksa ya da katman kendini gösteriyorsa kaldırılır.
        var tumKimlikler = cikti.Katmanlar.Select(k => k.Id).ToHashSet();
        // Flow and vertical-size links are kept only when they point to another existing layer, so
        // a layer cannot link to itself.
        foreach (var k in cikti.Katmanlar)
            if (k.Akis is not null && (k.Akis.Hedef == k.Id || !tumKimlikler.Contains(k.Akis.Hedef)))
                k.Akis = null;
        foreach (var k in cikti.Katmanlar)
            if (k.DikeyBoyut is not null && (k.DikeyBoyut.Hedef == k.Id || !tumKimlikler.Contains(k.DikeyBoyut.Hedef)))
                k.DikeyBoyut = null;
        return cikti;
    }

    private static Dictionary<string, List<KjAnahtarKare>>? Animasyon(
        Dictionary<string, List<KjAnahtarKare>>? a)
    {
        // A missing animation stays null rather than becoming an empty dictionary.
        if (a is null) return null;
        var cikti = new Dictionary<string, List<KjAnahtarKare>>(StringComparer.Ordinal);
        foreach (var (ad, kareler) in a)
        {
            // Null names, properties missing from AnimOzellikleri and null keyframe lists are all
            // skipped; the matched entry supplies the value range.
            if (ad is null || !AnimOzellikleri.TryGetValue(ad, out var sinir) || kareler is null) continue;
            // Keyed by rounded time, so the output is sorted by time, and a later keyframe at the
            // same rounded time replaces an earlier one. For example, T=100.04 and then T=99.96
            // both round to 100.0, and only the second is kept.
            var zamandaBirlesik = new SortedDictionary<double, KjAnahtarKare>();
            // The 300-keyframe cap counts raw input entries, including nulls and ones dropped for
            // non-finite values.
            foreach (var kare in kareler.Take(EnFazlaAnahtarKare))
            {
                if (kare is null || !double.IsFinite(kare.T) || !double.IsFinite(kare.V)) continue;
                // Time is clamped to 0–600000 ms before rounding to 0.1 ms, so negative times
                // collapse to 0.
                var zaman = Math.Round(Math.Clamp(kare.T, 0, EnUzunZaman), 1);
                var kolay = Secim(kare.E, KareYumusatmalari, "dogrusal");
                double[]? bezier = null;
                if (kolay == "ozel")
                {
                    // A custom curve needs exactly four finite numbers. The x values are clamped
                    // to 0–1 and the y values to −2–3; otherwise the keyframe falls back to
                    // "yumusak" with no curve.
                    if (kare.B is { Length: 4 } && kare.B.All(double.IsFinite))
                        bezier = new[] { Math.Clamp(kare.B[0], 0, 1), Math.Clamp(kare.B[1], -2, 3),
                            Math.Clamp(kare.B[2], 0, 1), Math.Clamp(kare.B[3], -2, 3) };
                    else kolay = "yumusak";
                }
                zamandaBirlesik[zaman] = new KjAnahtarKare
                {
                    T = zaman,
                    V = Math.Clamp(kare.V, sinir.Min, sinir.Max),
                    E = kolay,
                    B = bezier,
                };
            }
            // Properties left with no valid keyframes are omitted, and an animation with no
            // properties at all comes back as null.
            if (zamandaBirlesik.Count > 0) cikti[ad] = zamandaBirlesik.Values.ToList();
        }
        return cikti.Count > 0 ? cikti : null;
    }

    /// <summary>
    /// Always returns a new, fully filled transition, even for null input, so cleaned layers never
    /// have a null Giris or Cikis.
    /// </summary>
    private static KjGecis Gecis(KjGecis? g) => new()
    {
        Tur = Secim(g?.Tur, GecisTurleri, "yok"),
        Yon = Secim(g?.Yon, Yonler, "sol"),
        Sure = Sinir(g?.Sure ?? 500, 0, 30000, 500),
        Gecikme = Sinir(g?.Gecikme ?? 0, 0, 60000, 0),
        Yumusatma = Secim(g?.Yumusatma, Yumusatmalar, "yumusak"),
    };

    private static string YeniKatmanKimligi(HashSet<string> kullanilan)
    {
        string k;
        do
        {
            // Four random bytes give 8 lowercase hex digits, so each id is 9 characters and fits
            // KatmanKimligi. The loop repeats until the id is not already in the given set.
            k = "k" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
        } while (kullanilan.Contains(k));
        return k;
    }

    /// <summary>Geçişin bitiş anı (ms): gecikme artı süre; "yok" türünde yalnız gecikme.</summary>
    private static double GecisBitis(KjGecis g) => g.Gecikme + (g.Tur == "yok" ? 0 : g.Sure);

    /// <summary>Çıkış süresi (ms).</summary>
    public static int CikisSuresiMs(KjSablon s)
    {
        // Only visible layers count toward the timing.
        var gorunur = s.Katmanlar.Where(k => k.Gorunur).ToList();
        // The latest moment any entrance transition ends; 0 when there are no visible layers.
        double gor = gorunur.Select(k => GecisBitis(k.Giris)).DefaultIfEmpty(0).Max();
        // The latest moment any exit transition ends, measured from the start of the exit.
        double gid = gorunur.Select(k => GecisBitis(k.Cikis)).DefaultIfEmpty(0).Max();
        // En son anahtar kare zamanı da hesaba katılır.
        double sonAnim = gorunur
            .Where(k => k.Animasyon is not null)
            .SelectMany(k => k.Animasyon!.Values)
            .Where(l => l.Count > 0)
            .Select(l => l[^1].T)
            .DefaultIfEmpty(0)
            .Max();
        // The hold time wins when it is 0 or more. Otherwise the hold lasts until the later of the
        // last entrance end and the last keyframe. The sonAnim step reads the last entry of each
        // list, which is the latest only in time-sorted lists such as those Animasyon builds.
        double toplam = s.Zaman is { Durus: >= 0 } z ? z.Durus : Math.Max(gor, sonAnim);
        // The result is the exit transition length, or how far keyframes run past the hold,
        // whichever is larger, rounded up. For example, with exit 600 and last keyframe 1500: a
        // hold of -1 gives 600, and a hold of 200 gives 1300.
        return (int)Math.Ceiling(Math.Max(0, Math.Max(gid, sonAnim - toplam)));
    }

    // ---- liste ----
    public static Dictionary<string, string> Veri(Dictionary<string, string>? v)
    {
        // Field values are capped at 60 entries. Invalid keys still count toward that cap, and
        // values keep their newlines.
        var cikti = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (k, x) in (v ?? new()).Take(60))
            if (k is not null && AlanAnahtari.IsMatch(k)) cikti[k] = Metin(x, EnFazlaMetin, "");
        return cikti;
    }

    public static KjListe Temizle(KjListe l)
    {
        // The playlist Id is copied unchanged, and its name falls back to "Adsız Liste" when
        // empty.
        var cikti = new KjListe { Id = l.Id, Ad = TekSatir(l.Ad, 80, "Adsız Liste") };
        var idler = new HashSet<string>();
        foreach (var g in (l.Girdiler ?? new()).Take(EnFazlaGirdi))
        {
            // An entry is dropped entirely unless it references a template id with a valid format.
            if (g is null || g.SablonId is null || !KimlikKurali.IsMatch(g.SablonId)) continue;
            // Entry ids follow the same rule as layer ids: the first valid use is kept, and
            // duplicates or malformed ids get a fresh random id.
            var id = g.Id is not null && KatmanKimligi.IsMatch(g.Id) && !idler.Contains(g.Id) ? g.Id : YeniKatmanKimligi(idler);
            idler.Add(id);
            cikti.Girdiler.Add(new KjListeGirdisi
            {
                Id = id,
                SablonId = g.SablonId,
                Ad = TekSatir(g.Ad, 120, ""),
                Veri = Veri(g.Veri),
            });
        }
        return cikti;
    }
}
