/*
 * Translates Turkish UI text into English or German from an embedded JSON table whose keys are
 * Turkish strings and whose values hold the English and German columns. Yukle must run first: it
 * builds an exact-match table, an upper-case table and placeholder templates grouped by their
 * first three characters, then swaps them into the static fields in one step. T is the entry point
 * and caches its results. Cevir trims whitespace and a leading bracket tag, then tries Bul (exact
 * keys, punctuation-trimmed keys, templates). If those fail, it splits the text on separators and
 * translates each piece recursively, up to depth 6.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace LanviTec.App.Core.Dil;

/// <summary>
/// İngilizce / Almanca çeviri motoru.
///
/// Çeviriler gömülü ceviri.json kaynağından okunur: anahtar Türkçe metin,
/// değer İngilizce ve Almanca karşılıklar. {n} yer tutuculu satırlar şablon
/// olarak eşleştirilir. Dil seçimi veri klasöründeki dil.txt'de saklanır.
/// </summary>
public static class Ceviri
{
    /// <summary>
    /// Order matters: for Diller index i, the translation is dictionary column i - 1, so "en" reads
    /// column 0 and "de" reads column 1. Adlar runs parallel to Diller.
    /// </summary>
    public static readonly string[] Diller = ["tr", "en", "de"];
    public static readonly string[] Adlar = ["Türkçe", "English", "Deutsch"];

    public static string Aktif { get; private set; } = "tr";
    /// <summary>
    /// When false, T returns its input unchanged and Yukle leaves every table empty.
    /// </summary>
    public static bool Acik => Aktif != "tr";

    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    // Tablolar Yukle() sonunda bir kerede değiştirilir; okuma tarafı yazma yapmaz.
    private static Dictionary<string, string> _tam = new(StringComparer.Ordinal);
    /// <summary>
    /// Upper-cased Turkish keys mapped to upper-cased translations, so all-caps labels still match.
    /// </summary>
    private static Dictionary<string, string> _buyuk = new(StringComparer.Ordinal);
    /// <summary>
    /// Templates keyed by the first three characters of their leading literal and sorted longest
    /// first; _oneksiz holds templates whose leading literal is shorter than that.
    /// </summary>
    private static Dictionary<string, List<Sablon>> _onekli = new(StringComparer.Ordinal);
    private static List<Sablon> _oneksiz = new();
    /// <summary>
    /// Emptied by Yukle and whenever it grows past 8000 entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> Onbellek = new(StringComparer.Ordinal);

    /// <summary>Anahtar Türkçe metin; değer sütunları en, de sırasıyla.</summary>
    public static Dictionary<string, string[]> Sozluk()
    {
        using var akim = typeof(Ceviri).Assembly.GetManifestResourceStream("ceviri.json")
            ?? throw new InvalidOperationException("ceviri.json gömülü değil.");
        return JsonSerializer.Deserialize<Dictionary<string, string[]>>(akim) ?? new();
    }

    public static string Dosya(string veriKoku) => Path.Combine(veriKoku, "data", "dil.txt");

    public static string? Oku(string veriKoku)
    {
        try
        {
            var yol = Dosya(veriKoku);
            if (!File.Exists(yol)) return null;
            // A value like " EN\n" becomes "en"; an unknown value or any IO failure yields null.
            var d = File.ReadAllText(yol).Trim().ToLowerInvariant();
            return Array.IndexOf(Diller, d) >= 0 ? d : null;
        }
        catch
        {
            return null;
        }
    }

    public static void Kaydet(string veriKoku, string dil)
    {
        var yol = Dosya(veriKoku);
        Directory.CreateDirectory(Path.GetDirectoryName(yol)!);
        File.WriteAllText(yol, dil);
    }

    public static string SistemDili()
    {
        var iki = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // Unsupported UI languages fall back to English, so "fr" gives "en".
        return Array.IndexOf(Diller, iki) >= 0 ? iki : "en";
    }

    public static void Yukle(string dil)
    {
        // A null language counts as "tr"; an unknown one gives i = -1, which sets Aktif to "tr",
        // so the sat[i - 1] read below never runs with -1.
        var i = Array.IndexOf(Diller, dil ?? "tr");
        Aktif = i < 0 ? "tr" : Diller[i];
        Onbellek.Clear();

        var tam = new Dictionary<string, string>(StringComparer.Ordinal);
        var buyuk = new Dictionary<string, string>(StringComparer.Ordinal);
        var onekli = new Dictionary<string, List<Sablon>>(StringComparer.Ordinal);
        var oneksiz = new List<Sablon>();

        if (Acik)
        {
            foreach (var (ham, sat) in Sozluk())
            {
                var karsilik = sat[i - 1];
                var parca = SablonParcala(ham);
                // A key without placeholders splits into one part and goes into the exact table.
                if (parca.Length == 1)
                {
                    tam[ham] = karsilik;
                    continue;
                }
                var sb = new Sablon
                {
                    Parca = parca,
                    Karsilik = karsilik,
                    Uzunluk = parca.Sum(p => p.Trim().Length)
                };
                // Templates with fewer than 3 literal characters, such as "{0}: {1}", are dropped
                // as too unspecific.
                if (sb.Uzunluk < 3) continue;
                if (parca[0].Length >= 3)
                {
                    var o = parca[0][..3];
                    if (!onekli.TryGetValue(o, out var l)) onekli[o] = l = new();
                    l.Add(sb);
                }
                else
                {
                    oneksiz.Add(sb);
                }
            }
            // Longest first, so Bul tries the most specific template before the looser ones.
            foreach (var l in onekli.Values) l.Sort((a, b) => b.Uzunluk - a.Uzunluk);
            oneksiz.Sort((a, b) => b.Uzunluk - a.Uzunluk);

            // Büyük harfle yazılmış metinler için ayrı tablo.
            foreach (var (ad, karsilik) in tam)
            {
                // Turkish culture maps i to İ. An upper-case form is added only when it differs
                // from the key and is not itself an exact key.
                var b = ad.ToUpper(Tr);
                if (b != ad && !tam.ContainsKey(b))
                    buyuk.TryAdd(b, karsilik.ToUpper(CultureInfo.InvariantCulture));
            }
        }

        // Yalnız burada kurulur.
        (_tam, _buyuk, _onekli, _oneksiz) = (tam, buyuk, onekli, oneksiz);
    }

    /// <summary>{n} yer tutucularına göre böler.</summary>
    private static string[] SablonParcala(string t)
    {
        var p = new List<string>();
        int b = 0;
        // Only "{" followed by one or more digits and "}" counts as a placeholder, so "{}" and
        // "{x}" stay literal. "{0} / {1} dosya" splits into "", " / " and " dosya".
        for (int i = 0; i < t.Length; i++)
        {
            if (t[i] != '{') continue;
            int j = i + 1;
            while (j < t.Length && char.IsDigit(t[j])) j++;
            if (j != i + 1 && j < t.Length && t[j] == '}')
            {
                p.Add(t[b..i]);
                b = j + 1;
                i = j;
            }
        }
        p.Add(t[b..]);
        return p.ToArray();
    }

    // ============================================================== Çekirdek

    /// <summary>
    /// Tek çeviri kapısı. Türkçe etkinse metni olduğu gibi döndürür; sonuçlar
    /// önbelleğe alınır.
    /// </summary>
    public static string T(string metin)
    {
        if (string.IsNullOrEmpty(metin) || !Acik) return metin ?? "";

        if (Onbellek.TryGetValue(metin, out var cevrilmis)) return cevrilmis;

        cevrilmis = Cevir(metin, 0);
        // Crude bound: the whole cache is dropped at once, not evicted per entry.
        if (Onbellek.Count > 8000) Onbellek.Clear();
        Onbellek[metin] = cevrilmis;
        return cevrilmis;
    }

    /// <summary>Art arda en az iki harf varsa true.</summary>
    private static bool HarfVar(string s)
    {
        int ardisik = 0;
        // "ab" returns true; "a1b" returns false because the digit resets the run.
        foreach (var hf in s)
            if (char.IsLetter(hf) && ++ardisik == 2) return true;
            else if (!char.IsLetter(hf)) ardisik = 0;
        return false;
    }

    private static string Cevir(string ham, int derinlik)
    {
        // Text over 4000 characters, or text without two adjacent letters, is returned untouched.
        if (ham.Length > 4000 || !HarfVar(ham)) return ham;

        int bas = 0, son = ham.Length;
        while (bas < son && char.IsWhiteSpace(ham[bas])) bas++;
        while (son > bas && char.IsWhiteSpace(ham[son - 1])) son--;

        // Skips a leading tag such as "[12:30] " when its "]" falls within 12 characters of the
        // start. The tag is kept in the output and only the rest is translated.
        if (son - bas > 12 && ham[bas] == '[')
        {
            int k = ham.IndexOf(']', bas, 12);
            if (k > bas && k < son - 1 && char.IsDigit(ham[bas + 1]))
            {
                bas = k + 1;
                while (bas < son && char.IsWhiteSpace(ham[bas])) bas++;
            }
        }

        // CRLF is normalised so the "\n" separator can split lines; rebuilt output uses "\n".
        var cekirdek = ham[bas..son].Replace("\r\n", "\n");
        string? sonuc = Bul(cekirdek, derinlik);

        if (sonuc is null && derinlik < 6)
        {
            // Separators are tried in Ayiricilar order, and the first one that changes anything
            // wins.
            foreach (var ayirici in Ayiricilar)
            {
                if (!cekirdek.Contains(ayirici, StringComparison.Ordinal)) continue;

                // Splits only at the first ": ", and only when the left side is a known exact
                // label; the right side is translated recursively.
                if (ayirici == ": ")
                {
                    int i = cekirdek.IndexOf(ayirici, StringComparison.Ordinal);
                    var solKarsilik = Tam(cekirdek[..i]);
                    if (solKarsilik is null) continue;
                    sonuc = solKarsilik + ayirici + Cevir(cekirdek[(i + 2)..], derinlik + 1);
                    break;
                }

                var parcalar = cekirdek.Split(ayirici);
                if (ayirici == ", ")
                {
                    // A comma split is accepted only when every piece is letterless or known, so
                    // ordinary sentences containing commas are not torn apart.
                    bool hepsiTanidik = parcalar.All(x =>
                        !HarfVar(x) || Tam(x) is not null || Bul(x, derinlik + 1) is not null);
                    if (!hepsiTanidik) continue;
                }

                bool degisti = false;
                for (int i = 0; i < parcalar.Length; i++)
                {
                    string cevrilmisParca = Cevir(parcalar[i], derinlik + 1);
                    degisti |= cevrilmisParca != parcalar[i];
                    parcalar[i] = cevrilmisParca;
                }
                if (degisti) { sonuc = string.Join(ayirici, parcalar); break; }
            }
        }

        // Original surrounding whitespace and any skipped tag are put back around the translation.
        return sonuc is null ? ham : ham[..bas] + sonuc + ham[son..];
    }

    private static string? Tam(string s)
    {
        if (_tam.TryGetValue(s, out var t) || _buyuk.TryGetValue(s, out t)) return t;
        // Lets "Ad" match a key stored as "Ad:"; the trailing colon and spaces are removed from
        // the translation.
        if (_tam.TryGetValue(s + ":", out t)) return t.TrimEnd(':', ' ');
        return null;
    }

    private static string? Bul(string s, int derinlik)
    {
        var t = Tam(s);
        if (t is not null) return t;

        int bas = 0, bit = s.Length;
        while (bas < bit && !char.IsLetterOrDigit(s[bas]) && s[bas] != '(' && s[bas] != '{') bas++;
        while (bit > bas && (s[bit - 1] == ':' || s[bit - 1] == '…' || s[bit - 1] == '*' || s[bit - 1] == ' ')) bit--;

        // Only the exact table is consulted here, not the upper-case one.
        if ((bas > 0 || bit < s.Length) && bit > bas && _tam.TryGetValue(s[bas..bit], out t))
            return s[..bas] + t + s[bit..];

        if (derinlik >= 6) return null;

        // Tries the prefix bucket first, then scans every template without a usable prefix.
        if (s.Length >= 3 && _onekli.TryGetValue(s[..3], out var adaylar))
        {
            foreach (var sb in adaylar)
            {
                var v = Eslestir(sb, s);
                if (v is not null) return Doldur(sb, v, derinlik);
            }
        }
        foreach (var sb in _oneksiz)
        {
            var v = Eslestir(sb, s);
            if (v is not null) return Doldur(sb, v, derinlik);
        }
        return null;
    }

    private static string[]? Eslestir(Sablon sb, string s)
    {
        var parca = sb.Parca;
        // Cheap rejections: the text is shorter than the template literals, or the prefix or
        // suffix does not match.
        if (s.Length < sb.Uzunluk
            || !s.StartsWith(parca[0], StringComparison.Ordinal)
            || !s.EndsWith(parca[^1], StringComparison.Ordinal))
            return null;

        var degerler = new string[parca.Length - 1];
        // Short templates without a colon label accept only values without adjacent letters, so
        // "{0} adet" matches "5 adet" but not "çok adet".
        bool kisaSablon = sb.Uzunluk < 10 && !parca[0].TrimEnd().EndsWith(':');

        int p = parca[0].Length;
        int ss = s.Length - parca[^1].Length;
        // Overlapping prefix and suffix means there is no room for values.
        if (p > ss) return null;

        for (int i = 1; i < parca.Length; i++)
        {
            int j;
            // The last value runs up to the suffix; an empty literal between adjacent placeholders
            // gives an empty value.
            if (i == parca.Length - 1) j = ss;
            else if (parca[i].Length == 0) j = p;
            else
            {
                // Takes the leftmost occurrence, so earlier values are as short as possible.
                j = s.IndexOf(parca[i], p, ss - p, StringComparison.Ordinal);
                if (j < 0) return null;
            }
            degerler[i - 1] = s[p..j];
            if (kisaSablon && HarfVar(degerler[i - 1])) return null;
            p = j + parca[i].Length;
        }
        return degerler;
    }

    private static string Doldur(Sablon sb, string[] v, int derinlik)
    {
        var sonuc = new StringBuilder(sb.Karsilik.Length + 32);
        var k = sb.Karsilik;
        for (int i = 0; i < k.Length; i++)
        {
            if (k[i] == '{')
            {
                int j = i + 1, n = 0;
                while (j < k.Length && char.IsDigit(k[j])) n = n * 10 + (k[j++] - '0');
                if (j > i + 1 && j < k.Length && k[j] == '}' && n < v.Length)
                {
                    // Values are translated in turn, so a filled-in label or nested template is
                    // also translated.
                    sonuc.Append(Cevir(v[n], derinlik + 1));
                    i = j;
                    continue;
                }
            }
            sonuc.Append(k[i]);
        }
        return sonuc.ToString();
    }

    /// <summary>
    /// Newline is tried first and comma last; the double space is tried before ": " and ", ".
    /// </summary>
    private static readonly string[] Ayiricilar = ["\n", " • ", " | ", "  ·  ", " · ", " — ", "  ", ": ", ", "];

    private sealed class Sablon
    {
        /// <summary>
        /// Literal pieces between placeholders; there is always one more piece than placeholders.
        /// </summary>
        public string[] Parca = Array.Empty<string>();
        public string Karsilik = "";
        public int Uzunluk;
    }
}
