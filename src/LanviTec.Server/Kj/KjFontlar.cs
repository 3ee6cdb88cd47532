/*
 * Discovers fonts for the server from two sources. One is a bundled CSS file whose @font-face
 * blocks are parsed once and kept in a static list. The other is the set of TrueType/OpenType
 * files from the Windows font folders plus asset fonts, whose binary name and OS/2 tables are read
 * into KjFontStili entries. Those entries are cached per path by size and write time, reduced to
 * one per family, weight and italic, and turned into @font-face CSS. Tumu, Bul and Css each call
 * Yenile first, which rescans at most every ten minutes, then read the list, id map and CSS
 * published together under _kilit.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using LanviTec.Server.Altyapi;

namespace LanviTec.Server.Kj;

/// <summary>Sunucu tarafı font keşfi: varlık listesindeki yazı tipleri + kurulu Windows fontları.
/// Aileler ve ağırlık/italik stilleri TTF başlıklarından okunur; kimlik dosya yolundan üretilir.
/// Desteklenmeyen web fontları (woff/woff2) ve aynı aile/ağırlık/italikteki tekrarlar susarak elenir.</summary>
public sealed class KjFontlar
{
    /// <summary>Programla gelen yerleşik fontların klasörü; yazi-tipleri.css burada aranır.</summary>
    public static string? YerlesikKlasor { get; set; }

    public sealed record YerlesikBlok(string Aile, string Css, string Dosya, string Agirlik);

    /// <summary>
    /// Set after the first call even when the list is empty, so a folder assigned or a CSS file
    /// added later is not seen by this process.
    /// </summary>
    private static List<YerlesikBlok>? _yerlesik;

    public static IReadOnlyList<YerlesikBlok> YerlesikBloklar()
    {
        if (_yerlesik != null) return _yerlesik;
        var liste = new List<YerlesikBlok>();
        try
        {
            // With YerlesikKlasor null the path is just "yazi-tipleri.css", resolved against the
            // current directory.
            var dosya = Path.Combine(YerlesikKlasor ?? "", "yazi-tipleri.css");
            if (File.Exists(dosya))
            {
                var metin = File.ReadAllText(dosya, Encoding.UTF8);
                // Each match runs from @font-face to the first closing brace; the url pattern
                // accepts only unquoted lower-case names of letters, digits, dot, underscore and
                // hyphen, so a quoted url leaves its block out.
                foreach (Match m in Regex.Matches(metin, @"@font-face\s*\{[^}]*\}"))
                {
                    var blok = m.Value;
                    var a = Regex.Match(blok, @"font-family:\s*""([^""]+)""");
                    var u = Regex.Match(blok, @"url\(([a-z0-9._-]+)\)");
                    // Digits and spaces up to the semicolon are captured, so a range like "300
                    // 900" survives as text; a block without a weight gets "400".
                    var w = Regex.Match(blok, @"font-weight:\s*([0-9 ]+);");
                    if (a.Success && u.Success)
                        liste.Add(new YerlesikBlok(a.Groups[1].Value, blok, u.Groups[1].Value,
                            w.Success ? w.Groups[1].Value.Trim() : "400"));
                }
            }
        }
        catch { /* yerleşik yoksa sessizce boş geçilir */ }
        return _yerlesik = liste;
    }

    /// <summary>Yerleşik fontların @font-face blokları; dosya adları onek ile başlayan url'lere çevrilir.
    /// aileler verilirse yalnız o ailelerin (küçük harfle) blokları, verilmezse hepsi.</summary>
    public static string YerlesikCss(string onek, ISet<string>? aileler = null)
    {
        var sb = new StringBuilder();
        // The family is lower-cased before the lookup, so the set must hold lower-case names; e.g.
        // prefix "/kj-yazi-tipleri/" turns url(a.ttf) into url("/kj-yazi-tipleri/a.ttf").
        foreach (var b in YerlesikBloklar())
            if (aileler == null || aileler.Contains(b.Aile.ToLowerInvariant()))
                sb.Append(b.Css.Replace("url(" + b.Dosya + ")",
                    "url(\"" + onek + b.Dosya + "\")")).Append('\n');
        return sb.ToString();
    }

    /// <summary>Aile başına yerleşik ağırlıklar; ağırlık aralığı verilmiş bloklar 300–900 arasını kapsar.</summary>
    public static IEnumerable<(string Aile, int[] Agirliklar)> YerlesikAileler()
        => YerlesikBloklar().GroupBy(b => b.Aile).Select(g => (g.Key,
            g.SelectMany(b => b.Agirlik.Contains(' ')
                ? new[] { 300, 400, 500, 600, 700, 800, 900 } : new[] { int.TryParse(b.Agirlik, out var v) ? v : 400 })
            .Distinct().OrderBy(x => x).ToArray()));

    private readonly KjVarliklar _varliklar;
    private readonly string _varlikKlasoru;
    private readonly object _kilit = new();
    /// <summary>
    /// _liste, _kimlikle, _css and _zaman are replaced together by Tara under _kilit; _zaman at
    /// MinValue marks the data stale.
    /// </summary>
    private List<KjFontStili> _liste = new();
    private Dictionary<string, KjFontStili> _kimlikle = new();
    private DateTime _zaman = DateTime.MinValue;
    private string _css = "";
    // Önbellek: dosya yolu → (boyut, son değişim) + o dosyadaki fontlar (TTC'de birden çok).
    private readonly Dictionary<string, (long Boyut, DateTime Zaman, List<KjFontStili> Fontlar)> _dosyaOnbellegi = new(StringComparer.OrdinalIgnoreCase);
    // Eşzamanlı istekler Yenile'ye girince tarama yalnız bir kez koşsun.
    private readonly object _yenilemeKilidi = new();

    public KjFontlar(KjVarliklar varliklar, SunucuAyarlari ayar)
    {
        _varliklar = varliklar;
        _varlikKlasoru = ayar.KjVarlikKlasoru;
    }

    /// <summary>
    /// Tara swaps in a new list instead of changing the old one, so the returned reference stays a
    /// stable snapshot.
    /// </summary>
    public IReadOnlyList<KjFontStili> Tumu() { Yenile(); lock (_kilit) return _liste; }
    /// <summary>
    /// Returns null for an id that the latest scan did not produce.
    /// </summary>
    public KjFontStili? Bul(string id) { Yenile(); lock (_kilit) return _kimlikle.GetValueOrDefault(id); }

    /// <summary>Taranan fontların ve yerleşik fontların @font-face CSS'i.</summary>
    public string Css()
    {
        Yenile();
        // The bundled blocks are rebuilt on every call rather than stored in _css.
        lock (_kilit) return _css + YerlesikCss("/kj-yazi-tipleri/");
    }

    /// <summary>Önbelleği bayatlatır; sonraki istekte fontlar yeniden taranır.</summary>
    public void Gecersiz() { lock (_kilit) _zaman = DateTime.MinValue; }

    private void Yenile()
    {
        // Fresh data lets callers return here without waiting on a running scan.
        lock (_kilit) if (DateTime.UtcNow - _zaman < TimeSpan.FromMinutes(10)) return;
        // Tarama yavaştır; aynı anda gelenlerden biri tarar, bekleyenler onun sonucunu kullanır.
        lock (_yenilemeKilidi)
        {
            // Checked again after taking _yenilemeKilidi, so a caller that waited behind another
            // scan reuses its result; Tara, and with it _dosyaOnbellegi, is only ever entered by
            // one thread at a time.
            lock (_kilit) if (DateTime.UtcNow - _zaman < TimeSpan.FromMinutes(10)) return;
            Tara();
        }
    }

    private void Tara()
    {
        var adaylar = new List<(string Yol, bool Varlik)>();
        var windowsKlasoru = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        var kullaniciKlasoru = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts");
        foreach (var klasor in new[] { windowsKlasoru, kullaniciKlasoru })
        {
            // Extensions are compared ignoring case; a folder that cannot be listed is skipped
            // without stopping the other.
            try { if (Directory.Exists(klasor)) adaylar.AddRange(Directory.GetFiles(klasor).Where(f => f.EndsWith(".ttf", true, null) || f.EndsWith(".otf", true, null) || f.EndsWith(".ttc", true, null)).Select(f => (f, false))); }
            catch { }
        }
        // Asset fonts are flagged so they win over installed copies; any extension passes here,
        // and woff/woff2 are dropped later in Oku.
        foreach (var dosya in _varliklar.YaziTipiVarliklari())
            adaylar.Add((Path.Combine(_varlikKlasoru, dosya), true));

        var liste = new List<KjFontStili>();
        var gorulen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (yol, varlik) in adaylar)
        {
            try
            {
                var bilgi = new FileInfo(yol);
                // The path is marked as seen before reading, so a file that throws keeps its
                // earlier cache entry but adds no fonts in this pass.
                gorulen.Add(yol);
                // A cached entry is reused only while both length and last write time are
                // unchanged; otherwise the file is parsed again.
                if (!_dosyaOnbellegi.TryGetValue(yol, out var onceki) || onceki.Boyut != bilgi.Length || onceki.Zaman != bilgi.LastWriteTimeUtc)
                {
                    onceki = (bilgi.Length, bilgi.LastWriteTimeUtc, Oku(yol, varlik).ToList());
                    _dosyaOnbellegi[yol] = onceki;
                }
                liste.AddRange(onceki.Fontlar);
            }
            catch { /* bozuk dosya — atla, taramayı durdurma */ }
        }
        // Entries for files no longer found are dropped so the cache does not keep deleted fonts.
        foreach (var eskiYol in _dosyaOnbellegi.Keys.Where(k => !gorulen.Contains(k)).ToList()) _dosyaOnbellegi.Remove(eskiYol);

        // Aile/ağırlık/italik başına tek font; varlık klasöründeki, kurulu fonta yeğlenir.
        liste = liste.GroupBy(f => (f.Aile.ToLowerInvariant(), f.Agirlik, f.Italik))
            .Select(g => g.OrderByDescending(x => x.Varlik).First())
            .OrderBy(f => f.Aile, StringComparer.Create(new System.Globalization.CultureInfo("tr-TR"), true)).ThenBy(f => f.Agirlik).ThenBy(f => f.Italik).ToList();

        var css = new StringBuilder();
        // src tries local() with the full font name first, then the server url keyed by id; names
        // pass through CssAd so they cannot close the string or the block.
        foreach (var f in liste)
            css.Append("@font-face{font-family:\"").Append(CssAd(f.Aile)).Append("\";src:local(\"").Append(CssAd(f.TamAd)).Append("\"),url(\"/api/kj/fontlar/dosya/").Append(f.Id).Append("\");font-weight:").Append(f.Agirlik).Append(";font-style:").Append(f.Italik ? "italic" : "normal").Append(";font-display:swap}\n");
        // Publishing all four in one lock keeps readers from seeing a list and map from different
        // scans.
        lock (_kilit) { _liste = liste; _kimlikle = liste.ToDictionary(x => x.Id); _css = css.ToString(); _zaman = DateTime.UtcNow; }
    }

    /// <summary>
    /// E.g. Foo "Bold" {x} becomes Foo Bold x.
    /// </summary>
    public static string CssAd(string s) => new(s.Where(c => c is not ('"' or '\\' or '\n' or '\r' or '<' or '>' or ';' or '{' or '}')).ToArray());

    /// <summary>
    /// Any other extension is served as font/ttf.
    /// </summary>
    public static string IcerikTuru(string yol) => Path.GetExtension(yol).ToLowerInvariant() switch { ".otf" => "font/otf", ".ttc" => "font/collection", ".woff" => "font/woff", ".woff2" => "font/woff2", _ => "font/ttf" };

    private static IEnumerable<KjFontStili> Oku(string yol, bool varlik)
    {
        var bilgi = new FileInfo(yol);
        // Files over 60 MiB, or shorter than the 12-byte header read below, yield nothing.
        if (bilgi.Length > 60 * 1024 * 1024 || bilgi.Length < 12) yield break;
        var uzanti = bilgi.Extension.ToLowerInvariant();
        if (uzanti is ".woff" or ".woff2") yield break; // desteklenmeyen tipler — susarak elenir
        var b = File.ReadAllBytes(yol);
        var basliklar = new List<int>();
        // A collection stores its font count at offset 8 and one offset per font from 12; a count
        // of 3 reads offsets at 12, 16 and 20, and at most 64 are taken.
        if (Etiket(b, 0) == "ttcf")
        {
            var adet = (int)Math.Min(System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(8)), 64);
            for (var i = 0; i < adet; i++) basliklar.Add((int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(12 + i * 4)));
        }
        else basliklar.Add(0);
        for (var sira = 0; sira < basliklar.Count; sira++)
        {
            // sira is the font's index in the collection and becomes part of its id.
            KjFontStili? f = null; try { f = Coz(b, basliklar[sira], yol, sira, varlik); } catch { } // tek bozuk font koleksiyondakileri düşürmesin
            if (f != null) yield return f;
        }
    }

    private static string Etiket(byte[] b, int konum) => Encoding.ASCII.GetString(b, konum, 4);

    private static KjFontStili? Coz(byte[] b, int baslik, string yol, int sira, bool varlik)
    {
        // Table records are 16 bytes from baslik+12, tag first and table offset at +8; only name
        // and OS/2 are kept.
        var tablolar = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(baslik + 4));
        var ad = -1; var os2 = -1;
        for (var i = 0; i < tablolar; i++)
        {
            var yazici = baslik + 12 + i * 16; var etiket = Etiket(b, yazici); var konum = (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(yazici + 8));
            if (etiket == "name") ad = konum; else if (etiket == "OS/2") os2 = konum;
        }
        if (ad < 0) return null;
        // The name table's record count sits at +2 and its string storage offset, relative to the
        // table, at +4.
        var kayitAdet = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(ad + 2));
        var yigin = ad + System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(ad + 4));
        var adlar = new Dictionary<int, (int Oncelik, string Deger)>();
        for (var i = 0; i < kayitAdet; i++)
        {
            var yazici = ad + 6 + i * 12;
            var platform = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(yazici));
            var kodlama = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(yazici + 2));
            var dil = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(yazici + 4));
            var id = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(yazici + 6));
            var boy = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(yazici + 8));
            var konum = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(yazici + 10));
            // Only name ids 1, 2, 4, 16 and 17 are kept; a record whose text would run past the
            // file end is skipped.
            if (id is not (1 or 2 or 4 or 16 or 17) || yigin + konum + boy > b.Length) continue;
            string? deger; int oncelik;
            // Windows UTF-16BE records rank 3 for language 1033 and 2 otherwise, Mac Roman records
            // read as Latin1 rank 1; a higher rank replaces a stored value, a tie keeps the first.
            if (platform == 3 && kodlama is 1 or 10) { deger = Encoding.BigEndianUnicode.GetString(b, yigin + konum, boy); oncelik = dil == 1033 ? 3 : 2; }
            else if (platform == 1 && kodlama == 0) { deger = Encoding.Latin1.GetString(b, yigin + konum, boy); oncelik = 1; }
            else continue;
            deger = deger.Trim('\0', ' ');
            if (deger.Length > 0 && (!adlar.TryGetValue(id, out var mevcut) || oncelik > mevcut.Oncelik)) adlar[id] = (oncelik, deger);
        }
        // Family prefers id 16 over 1, full name takes id 4 or falls back to the family, and
        // subfamily takes 17, then 2, then empty text.
        var aile = adlar.TryGetValue(16, out var e16) ? e16.Deger : adlar.TryGetValue(1, out var e1) ? e1.Deger : null;
        if (string.IsNullOrWhiteSpace(aile)) return null;
        var yazitipiAdi = adlar.TryGetValue(4, out var e4) ? e4.Deger : aile;
        var altAile = adlar.TryGetValue(17, out var e17) ? e17.Deger : adlar.TryGetValue(2, out var e2) ? e2.Deger : "";
        var agirlik = 400; var italik = altAile.Contains("Italic", StringComparison.OrdinalIgnoreCase) || altAile.Contains("Oblique", StringComparison.OrdinalIgnoreCase);
        // Needs at least 64 bytes of OS/2: the weight class comes from +4 and bit 0 of the
        // selection flags at +62 also marks italic.
        if (os2 > 0 && os2 + 64 <= b.Length) { agirlik = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(os2 + 4)); var secim = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(os2 + 62)); italik = italik || (secim & 1) == 1; }
        if (agirlik is > 0 and < 10) agirlik *= 100;
        // Weights 1–9 are scaled by 100 first; rounding is to even at .5, so 350 gives 400 and 450
        // also gives 400, 0 becomes 100 and 1000 becomes 900.
        agirlik = Math.Clamp((int)Math.Round(agirlik / 100d) * 100, 100, 900);
        // The id is the first 8 bytes of SHA-1 over the lower-cased path, "#" and the index, as 16
        // lower-case hex characters, so it stays stable across scans while path and index stay the
        // same.
        var kimlik = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(yol.ToLowerInvariant() + "#" + sira))[..8]).ToLowerInvariant();
        return new KjFontStili(kimlik, aile.Trim(), yazitipiAdi.Trim(), agirlik, italik, yol, sira, varlik);
    }
}
