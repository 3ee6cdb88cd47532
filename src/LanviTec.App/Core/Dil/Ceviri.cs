using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace LanviTec.App.Core.Dil;

/// <summary>
/// Dil motoru: etkin dil Türkçe değilse Türkçe arayüz metinleri gömülü ceviri.json sözlüğüyle çevrilir.
/// Tam eşleşmeler, büyük harfli biçimler ve {N} yer tutuculu şablonlar kullanılır; eşleşmeyen metin
/// ayırıcılardan bölünüp parça parça çevrilir. WPF tarafı: CeviriWpf.
/// </summary>
public static class Ceviri
{
    /// <summary>
    /// Order matters: the index of a language here selects column index-1 of each dictionary entry,
    /// so "en" maps to column 0 and "de" to column 1.
    /// </summary>
    public static readonly string[] Diller = { "tr", "en", "de" };
    public static readonly string[] Adlar = { "Türkçe", "English", "Deutsch" };
    public static string Aktif { get; private set; } = "tr";
    public static bool Acik => Aktif != "tr";

    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    private static Dictionary<string, string> _tam = new(StringComparer.Ordinal);
    private static Dictionary<string, string> _buyuk = new(StringComparer.Ordinal); // ÖZET, ÇALAN İÇERİK…
    private static Dictionary<string, List<Sablon>> _onekli = new(StringComparer.Ordinal);
    private static List<Sablon> _oneksiz = new();

    public static string Dosya(string veriKoku) => Path.Combine(veriKoku, "data", "dil.txt");

    /// <summary>
    /// Returns null when the file is missing, unreadable or holds a code not in Diller, so the
    /// caller falls back to the system language.
    /// </summary>
    public static string? Oku(string veriKoku)
    {
        try
        {
            var p = Dosya(veriKoku);
            if (!File.Exists(p)) return null;
            var d = File.ReadAllText(p).Trim().ToLowerInvariant();
            return Array.IndexOf(Diller, d) >= 0 ? d : null;
        }
        catch { return null; }
    }

    public static void Kaydet(string veriKoku, string dil)
    {
        var p = Dosya(veriKoku);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllText(p, dil);
    }

    /// <summary>İlk açılışta kullanılacak dil: İşletim sisteminin dili (desteklenmiyorsa İngilizce).</summary>
    public static string SistemDili()
    {
        // Any OS language other than tr, en or de yields "en".
        var d = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        return Array.IndexOf(Diller, d) >= 0 ? d : "en";
    }

    /// <summary>Gömülü sözlük: Türkçe → [İngilizce, Almanca]. {N} içeren anahtarlar şablon olarak
    /// kullanılır; yer tutucuların yerine gelen metin de ayrıca çevrilir.</summary>
    public static Dictionary<string, string[]> Sozluk()
    {
        using var s = typeof(Ceviri).Assembly.GetManifestResourceStream("ceviri.json")
            ?? throw new InvalidOperationException("ceviri.json gömülü değil.");
        return JsonSerializer.Deserialize<Dictionary<string, string[]>>(s) ?? new();
    }

    public static void Yukle(string dil)
    {
        // A null or unknown code loads Turkish, which leaves every table empty and makes T return
        // its input unchanged.
        var i = Array.IndexOf(Diller, dil ?? "tr");
        Aktif = i < 0 ? "tr" : Diller[i];
        // Cached results belong to the previous language and must go before any new lookup.
        Onbellek.Clear();
        var tam = new Dictionary<string, string>(StringComparer.Ordinal);
        var buyuk = new Dictionary<string, string>(StringComparer.Ordinal);
        var onekli = new Dictionary<string, List<Sablon>>(StringComparer.Ordinal);
        var oneksiz = new List<Sablon>();
        if (Acik)
        {
            foreach (var (kaynak, cumleler) in Sozluk())
            {
                // Throws if an entry has fewer than two translations; Aktif is already changed by
                // then but the old tables stay in place.
                var hedef = cumleler[i - 1];
                var parca = SablonParcala(kaynak);
                if (parca.Length == 1) { tam[kaynak] = hedef; continue; }
                var sb = new Sablon { Parca = parca, Karsilik = hedef, Uzunluk = parca.Sum(p => p.Trim().Length) };
                // Templates with under three fixed characters, such as a bare "{0}", would match
                // almost anything and are dropped.
                if (sb.Uzunluk < 3) continue;
                if (parca[0].Length >= 3)
                {
                    // Templates are bucketed by their first three characters so Bul only tries the
                    // ones whose start can match; a shorter first part goes to the unbucketed
                    // list.
                    var anahtar = parca[0][..3];
                    if (!onekli.TryGetValue(anahtar, out var liste)) onekli[anahtar] = liste = new List<Sablon>();
                    liste.Add(sb);
                }
                else oneksiz.Add(sb);
            }
            // uzun şablonlar önce dene
            foreach (var l in onekli.Values) l.Sort((a, b) => b.Uzunluk - a.Uzunluk);
            oneksiz.Sort((a, b) => b.Uzunluk - a.Uzunluk);
            foreach (var (kaynak, hedef) in tam)
            {
                // Turkish casing is needed so that "i" becomes "İ"; an uppercase key already in
                // the dictionary keeps its own translation.
                var buyukKaynak = kaynak.ToUpper(Tr); // «Çalan İçerik» → «ÇALAN İÇERİK»
                if (buyukKaynak != kaynak && !tam.ContainsKey(buyukKaynak))
                    buyuk.TryAdd(buyukKaynak, hedef.ToUpper(CultureInfo.InvariantCulture)); // «Hazır» → «HAZIR»
            }
        }
        // Sözlükler hazırlandıktan sonra tek seferde değiştirilir; okuyucular hep tutarlı bir takım görür.
        (_tam, _buyuk, _onekli, _oneksiz) = (tam, buyuk, onekli, oneksiz);
    }

    /// <summary>Anahtarı {N} yer tutucularından parçalara böler; yer tutucusuz anahtar tek parçadır.</summary>
    private static string[] SablonParcala(string t)
    {
        var parcalar = new List<string>();
        var bas = 0;
        for (int i = 0; i < t.Length; i++)
        {
            if (t[i] != '{') continue;
            var j = i + 1;
            while (j < t.Length && char.IsDigit(t[j])) j++;
            // Only "{digits}" counts as a placeholder; "{}" or "{x}" stay literal text, so "a{0}b"
            // splits into "a" and "b".
            if (j != i + 1 && j < t.Length && t[j] == '}')
            {
                parcalar.Add(t[bas..i]);
                bas = j + 1;
                i = j;
            }
        }
        parcalar.Add(t[bas..]);
        return parcalar.ToArray();
    }

    public static string T(string? metin)
    {
        // Empty input returns "", and null returns "" rather than null.
        if (string.IsNullOrEmpty(metin) || !Acik) return metin ?? "";
        if (Onbellek.TryGetValue(metin, out var ce)) return ce;
        var c = Cevir(metin, 0);
        // Wiping the whole cache past 8000 entries bounds memory when many distinct strings, such
        // as live data, pass through.
        if (Onbellek.Count > 8000) Onbellek.Clear(); // taşmasın
        Onbellek[metin] = c;
        return c;
    }

    /// <summary>Metinde art arda en az iki harf varsa true.</summary>
    private static bool HarfVar(string s)
    {
        var h = 0;
        foreach (var x in s)
            if (char.IsLetter(x)) { if (++h == 2) return true; }
            else h = 0;
        return false;
    }

    private static string Cevir(string ham, int derinlik)
    {
        // Text without two adjacent letters, such as "12:30" or "A1", is returned as is, and so is
        // text over 4000 characters.
        if (ham.Length > 4000 || !HarfVar(ham)) return ham;
        // baştaki ve sondaki boşluklar korunur
        var bas = 0; var son = ham.Length;
        while (bas < son && char.IsWhiteSpace(ham[bas])) bas++;
        while (son > bas && char.IsWhiteSpace(ham[son - 1])) son--;
        // başlangıçtaki «[n]» öneki çevrilmez, olduğu gibi korunur.
        if (son - bas > 12 && ham[bas] == '[')
        {
            var sonParen = ham.IndexOf(']', bas, 12);
            if (sonParen > bas && sonParen < son - 1 && char.IsDigit(ham[bas + 1]))
            {
                bas = sonParen + 1;
                while (bas < son && char.IsWhiteSpace(ham[bas])) bas++;
            }
        }
        var d = ham[bas..son].Replace("\r\n", "\n");

        var sonuc = Bul(d, derinlik);
        // Depth 6 caps the recursion through separators and placeholder values.
        if (sonuc is null && derinlik < 6)
        {
            // Ayırıcılardan bölünen her parça ayrı çevrilir, ayırıcılar yerinde kalır.
            // ": " yalnız soldaki parçanın tam karşılığı varsa kullanılır; ", " ancak tüm harfli
            // parçalar çevrilebiliyorsa.
            foreach (var ay in Ayiricilar)
            {
                if (!d.Contains(ay, StringComparison.Ordinal)) continue;
                // Only the first ": " is used, so "Kaynak: Dosya: x" keeps the left label whole
                // and translates the rest recursively.
                if (ay == ": ")
                {
                    var e = d.IndexOf(ay, StringComparison.Ordinal);
                    var soldaki = Tam(d[..e]);
                    if (soldaki is null) continue;
                    sonuc = soldaki + ay + Cevir(d[(e + 2)..], derinlik + 1);
                    break;
                }
                var parca = d.Split(ay);
                // A list is split at ", " only when every lettered part is translatable, so
                // ordinary sentences containing commas are not partly translated.
                if (ay == ", " && Array.Exists(parca, x => HarfVar(x) && Tam(x) is null && Bul(x, derinlik + 1) is null)) continue;
                var degisti = false;
                for (int n = 0; n < parca.Length; n++)
                {
                    var ye = Cevir(parca[n], derinlik + 1);
                    degisti |= ye != parca[n];
                    parca[n] = ye;
                }
                // If no part changed, the next separator is tried.
                if (degisti) { sonuc = string.Join(ay, parca); break; }
            }
        }
        // The surrounding whitespace and any "[n]" prefix are put back around the translation.
        if (sonuc is not null) return ham[..bas] + sonuc + ham[son..];
        return ham;
    }

    /// <summary>Tam eşleşme (büyük harfli biçimler dahil); yoksa sonuna «:» eklenmiş anahtara bakar
    /// ve çeviriden sondaki «:» ile boşlukları kırpar.</summary>
    private static string? Tam(string s)
    {
        if (_tam.TryGetValue(s, out var t) || _buyuk.TryGetValue(s, out t)) return t;
        // Lets "Kaynak" use a "Kaynak:" key: the translation "Source:" gives "Source".
        if (!_tam.TryGetValue(s + ":", out var d)) return null;
        return d.TrimEnd(':', ' ');
    }

    private static string? Bul(string s, int derinlik)
    {
        if (Tam(s) is { } x) return x;
        // baştaki işaretleri (parantez ve süslü parantez hariç), sondaki «:», «…», «*» ve boşlukları sıyır
        var bas = 0; var son = s.Length;
        while (bas < s.Length && !char.IsLetterOrDigit(s[bas]) && s[bas] != '(' && s[bas] != '{') bas++;
        while (son > bas && (s[son - 1] == ':' || s[son - 1] == '…' || s[son - 1] == '*' || s[son - 1] == ' ')) son--;
        if (bas > 0 || son < s.Length)
            if (son > bas && _tam.TryGetValue(s[bas..son], out var kenar))
                return s[..bas] + kenar + s[son..];
        if (derinlik >= 6) return null;

        // 1) ilk üç harfiyle eşleşen şablonlar
        if (s.Length >= 3 && _onekli.TryGetValue(s[..3], out var l))
            foreach (var sb in l)
            {
                if (Eslestir(sb, s) is { } arg) return Doldur(sb, arg, derinlik);
            }
        // 2) başı kısa olan şablonlar (uzunluğa göre sıralı)
        foreach (var sb in _oneksiz)
        {
            if (Eslestir(sb, s) is { } arg) return Doldur(sb, arg, derinlik);
        }
        return null;
    }

    private sealed class Sablon
    {
        public string[] Parca = Array.Empty<string>();
        public string Karsilik = "";
        public int Uzunluk;
    }

    /// <summary>
    /// Order is priority: line breaks split before bullets and bars, and ", " is tried last. "  ·
    /// " must come before " · ".
    /// </summary>
    private static readonly string[] Ayiricilar =
    {
        "\n", " • ", " | ", "  ·  ", " · ", " — ", "  ", ": ", ", "
    };

    /// <summary>Metni şablonun sabit parçalarına göre böler ve yer tutucuların değerlerini döndürür;
    /// eşleşmezse null.</summary>
    private static string[]? Eslestir(Sablon sb, string s)
    {
        var p = sb.Parca;
        // Uzunluk counts trimmed fixed text, so it is only a lower bound for the length check.
        if (s.Length < sb.Uzunluk || !s.StartsWith(p[0], StringComparison.Ordinal) ||
            !s.EndsWith(p[^1], StringComparison.Ordinal)) return null;
        var v = new string[p.Length - 1];
        // Kısa ve «:» ile bitmeyen şablonlarda yer tutucuya harfli metin girmez.
        var tekli = sb.Uzunluk < 10 && !p[0].TrimEnd().EndsWith(':');
        var imlec = p[0].Length;
        // Son parça yalnız metnin sonunda aranır.
        var sonKonum = s.Length - p[^1].Length;
        // Rejects text where the first and last fixed parts would overlap.
        if (imlec > sonKonum) return null;
        for (int i = 1; i < p.Length; i++)
        {
            int konum;
            if (i == p.Length - 1) konum = sonKonum;
            else if (p[i].Length == 0) konum = imlec; // peş peşe {0}{1}
            else if ((konum = s.IndexOf(p[i], imlec, sonKonum - imlec, StringComparison.Ordinal)) < 0) return null;
            v[i - 1] = s[imlec..konum];
            if (tekli && HarfVar(v[i - 1])) return null;
            imlec = konum + p[i].Length;
        }
        return v;
    }

    private static string Doldur(Sablon sb, string[] v, int derinlik)
    {
        var sonuc = new StringBuilder(sb.Karsilik.Length + 32);
        var k = sb.Karsilik;
        for (int i = 0; i < k.Length; i++)
        {
            if (k[i] == '{')
            {
                int j = i + 1; int n = 0;
                while (j < k.Length && char.IsDigit(k[j])) n = n * 10 + (k[j++] - '0');
                // A placeholder number without a captured value is copied literally, for example
                // "{2}" when the template has two values.
                if (j > i + 1 && j < k.Length && k[j] == '}' && n < v.Length)
                {
                    // Placeholder values are translated too, so "{0} hazır" with "Kamera 1"
                    // becomes "Camera 1 ready".
                    sonuc.Append(Cevir(v[n], derinlik + 1));
                    i = j; continue;
                }
            }
            sonuc.Append(k[i]);
        }
        return sonuc.ToString();
    }

    /// <summary>Çevrilmiş metinlerin önbelleği. Dil değişince Yukle temizler.</summary>
    private static readonly ConcurrentDictionary<string, string> Onbellek =
        new(StringComparer.Ordinal);
}
