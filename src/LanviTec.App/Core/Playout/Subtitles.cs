namespace LanviTec.App.Core.Playout;

using System.IO;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Altyazı çözümleme: SRT, WebVTT ve EBU STL (ISO 6937 aksanlı Latin).
/// Saf yardımcı: durum ya da veritabanı yok; Load okuma hatasını çağırana bırakır.
/// </summary>
public static class Subtitles
{
    public static readonly string[] Extensions = { ".srt", ".vtt", ".stl" };

    /// <summary>Videonun yanındaki altyazı dosyası, öncelik sırasıyla: &lt;ad&gt;.tr.srt,
    /// .tur.srt, .srt, .tr.vtt, .vtt, .stl. Bulunmazsa null.</summary>
    public static string? FindFor(string videoPath)
    {
        if (string.IsNullOrWhiteSpace(videoPath))
        {
            return null;
        }
        try
        {
            // A bare file name yields an empty directory, so the probe paths stay relative to the
            // current directory.
            string dir = Path.GetDirectoryName(videoPath) ?? "";
            string baz = Path.Combine(dir, Path.GetFileNameWithoutExtension(videoPath));
            // Order is the priority: Turkish-tagged SRT wins over plain SRT, and any SRT wins over
            // VTT and STL.
            foreach (string uz in new[] { ".tr.srt", ".tur.srt", ".srt", ".tr.vtt", ".vtt", ".stl" })
            {
                if (File.Exists(baz + uz))
                {
                    return baz + uz;
                }
            }
        }
        catch
        {
        }
        return null;
    }

    public static List<SubtitleCue> Load(string path)
    {
        // The extension is lower-cased, so ".SRT" and ".Vtt" match; any extension other than .stl
        // or .vtt is parsed as SRT.
        string uzanti = Path.GetExtension(path).ToLowerInvariant();
        byte[] bytes = File.ReadAllBytes(path);
        return uzanti switch
        {
            ".stl" => ParseEbuStl(bytes),
            ".vtt" => ParseVtt(DecodeText(bytes)),
            _ => ParseSrt(DecodeText(bytes)),
        };
    }

    /// <summary>SRT/VTT metni: BOM varsa ona göre; yoksa UTF-8 denenir, geçersiz
    /// baytta Türkçe Windows-1254.</summary>
    public static string DecodeText(byte[] b)
    {
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE)
        {
            return Encoding.Unicode.GetString(b, 2, b.Length - 2);
        }
        if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF)
        {
            return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
        }
        // A UTF-8 BOM is skipped for the strict decode; the 1254 fallback below decodes the whole
        // array, BOM bytes included.
        int bas = b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF ? 3 : 0;
        try
        {
            // The throwing decoder makes invalid UTF-8 raise instead of silently producing
            // replacement characters, which is what triggers the fallback.
            return new UTF8Encoding(false, true).GetString(b, bas, b.Length - bas);
        }
        catch (DecoderFallbackException)
        {
            // Code page 1254 is not available in .NET without this provider; registering it again
            // on each fallback is harmless.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1254).GetString(b);
        }
    }

    /// <summary>
    /// Hours are optional so WebVTT "mm:ss.ttt" also matches; both ',' and '.' separate
    /// milliseconds.
    /// </summary>
    private static readonly Regex ZamanSatiri = new(@"^\s*(?:(\d+):)?(\d{1,2}):(\d{1,2})[,.](\d{1,3})\s*-->\s*(?:(\d+):)?(\d{1,2}):(\d{1,2})[,.](\d{1,3})", RegexOptions.Compiled);
    private static readonly Regex Etiket = new(@"<[^>]+>|\{\\[^}]*\}", RegexOptions.Compiled);

    private static double Saniye(Group sa, Group dk, Group sn, Group ms)
    {
        double s = sa.Success ? double.Parse(sa.Value, System.Globalization.CultureInfo.InvariantCulture) : 0;
        // Milliseconds are padded on the right, so ".5" reads as 500 ms: "01:02:03,5" gives 3723.5
        // s.
        string m = ms.Value.PadRight(3, '0');
        return (s * 3600) + (int.Parse(dk.Value, System.Globalization.CultureInfo.InvariantCulture) * 60)
            + int.Parse(sn.Value, System.Globalization.CultureInfo.InvariantCulture)
            + (int.Parse(m, System.Globalization.CultureInfo.InvariantCulture) / 1000.0);
    }

    private static string Temizle(IEnumerable<string> satirlar)
    {
        return string.Join("\n",
            satirlar.Select(s => Etiket.Replace(s, "").Trim())
                .Where(s => s.Length > 0));
    }

    public static List<SubtitleCue> ParseSrt(string metin) => ParseBlocks(metin, false);
    public static List<SubtitleCue> ParseVtt(string metin) => ParseBlocks(metin, true);

    private static List<SubtitleCue> ParseBlocks(string metin, bool vtt)
    {
        List<SubtitleCue> cues = new();
        // CRLF is replaced before lone CR, so "\r\n" becomes one newline and not two.
        string[] satirlar = metin.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        for (int i = 0; i < satirlar.Length; i++)
        {
            Match m = ZamanSatiri.Match(satirlar[i]);
            if (!m.Success)
            {
                continue;
            }
            double a = Saniye(m.Groups[1], m.Groups[2], m.Groups[3], m.Groups[4]);
            double b = Saniye(m.Groups[5], m.Groups[6], m.Groups[7], m.Groups[8]);
            List<string> metinSat = new();
            int j = i + 1;
            // Text ends at a blank line or at the next timing line, so a missing blank line
            // between cues still splits them.
            while (j < satirlar.Length && satirlar[j].Trim().Length > 0 && !ZamanSatiri.IsMatch(satirlar[j]))
            {
                metinSat.Add(satirlar[j]);
                j++;
            }
            // SRT: zaman satırından hemen önceki sayı satırı (sıra no) metne girmesin.
            if (!vtt && metinSat.Count > 0 && Regex.IsMatch(metinSat[^1], @"^\d+$")
                && j < satirlar.Length && ZamanSatiri.IsMatch(satirlar[j]))
            {
                metinSat.RemoveAt(metinSat.Count - 1);
            }
            string t = Temizle(metinSat);
            // Cues with zero or negative duration or with no text left after tag stripping are
            // dropped.
            if (b > a && t.Length > 0)
            {
                cues.Add(new SubtitleCue(a, b, t));
            }
            // The loop's i++ then lands on j, the line that stopped the text scan.
            i = j - 1;
        }
        // CueAt's binary search depends on this Start ordering.
        return cues.OrderBy(c => c.Start).ToList();
    }

    /// <summary>ISO 6937 aksan baytı + taban harf → aksanlı harf.</summary>
    private static readonly Dictionary<(byte, char), char> Aksan = new()
    {
        [(0xC1, 'a')] = 'à', [(0xC2, 'a')] = 'á', [(0xC3, 'a')] = 'â', [(0xC8, 'a')] = 'ä',
        [(0xC1, 'e')] = 'è', [(0xC2, 'e')] = 'é', [(0xC3, 'e')] = 'ê',
        [(0xC3, 'i')] = 'î',
        [(0xC8, 'o')] = 'ö', [(0xC8, 'O')] = 'Ö',
        [(0xC8, 'u')] = 'ü', [(0xC8, 'U')] = 'Ü',
        [(0xC3, 'u')] = 'û',
        [(0xC3, 'o')] = 'ô',
        [(0xCB, 'c')] = 'ç', [(0xCB, 'C')] = 'Ç',
        [(0xCB, 's')] = 'ş', [(0xCB, 'S')] = 'Ş',
        [(0xC6, 'g')] = 'ğ', [(0xC6, 'G')] = 'Ğ',
        [(0xC7, 'I')] = 'İ',
        [(0xC2, 'A')] = 'Á', [(0xC2, 'E')] = 'É', [(0xC1, 'A')] = 'À', [(0xC3, 'A')] = 'Â',
        [(0xC3, 'I')] = 'Î', [(0xC3, 'U')] = 'Û',
    };

    /// <summary>EBU STL: 1024 baytlık GSI başlığı (bayt 12-13 CCT; "00" = ISO 6937
    /// Latin) + 128 baytlık TTI blokları. Son olmayan blokların metni sonraki
    /// blokla doğrudan birleştirilir; yalnız yorum olmayan bloklar altyazı olur.</summary>
    public static List<SubtitleCue> ParseEbuStl(byte[] b)
    {
        List<SubtitleCue> cues = new();
        // Anything shorter than the GSI header plus one TTI block gives an empty list.
        if (b.Length < 1024 + 128)
        {
            return cues;
        }
        // TCP (GSI bayt 256, 8 bayt): program başlangıç zaman kodu.
        // Yalnız 8 rakamlı "HHMMSSFF" biçimi kabul edilir.
        string tcp = Encoding.ASCII.GetString(b, 256, 8);
        if (!Regex.IsMatch(tcp, @"^\d{8}$"))
        {
            tcp = "";
        }
        // Only a frame-rate code starting "STL30" selects 30 fps; every other value is treated as
        // 25.
        double fps = Encoding.ASCII.GetString(b, 3, 8).StartsWith("STL30", StringComparison.Ordinal) ? 30 : 25;
        string cct = Encoding.ASCII.GetString(b, 12, 2);
        StringBuilder tampon = new();
        double tBas = 0, tSon = 0;
        for (int p = 1024; p + 128 <= b.Length; p += 128)
        {
            byte sira = b[p + 3];
            byte sahne = b[p + 15];
            if (sira == 0xFE)
            {
                continue;                        // kullanıcı verisi bloğu
            }
            // Time-code bytes are binary values, not ASCII digits: hours 1, minutes 2, seconds 3,
            // frame 10 at 25 fps give 3723.4 s.
            double baslangic = (b[p + 5] * 3600) + (b[p + 6] * 60) + b[p + 7] + (b[p + 8] / fps);
            double bitis = (b[p + 9] * 3600) + (b[p + 10] * 60) + b[p + 11] + (b[p + 12] / fps);
            // A cue takes its times from its first block; later extension blocks only add text.
            if (tampon.Length == 0)
            {
                tBas = baslangic;
                tSon = bitis;
            }
            tampon.Append(StlText(b, p + 16, 112, cct));
            if (sira != 0xFF)
            {
                continue;                        // son olmayan blok: sonrakiyle birleşir
            }
            string metin = string.Join("\n", tampon.ToString().Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0));
            // Only blocks with a zero comment flag become cues, and empty or non-positive spans
            // are dropped.
            if (sahne == 0 && tSon > tBas && metin.Length > 0)
            {
                cues.Add(new SubtitleCue(tBas, tSon, metin));
            }
            tampon.Clear();
        }
        // TCP varsa ve tüm altyazılar ondan sonra başlıyorsa zamanlar
        // program başlangıcına göre göreli yapılır.
        if (tcp.Length == 0)
        {
            return cues.OrderBy(c => c.Start).ToList();
        }
        // Example at 25 fps: "01000000" gives t0 = 3600 s.
        double t0 = (int.Parse(tcp[..2]) * 3600) + (int.Parse(tcp[2..4]) * 60)
            + int.Parse(tcp[4..6]) + (int.Parse(tcp[6..8]) / fps);
        // If any cue starts before t0 all times stay absolute, so a partly offset file is never
        // shifted.
        return t0 > 0 && cues.All(c => c.Start >= t0)
            ? cues.Select(c => c with { Start = c.Start - t0, End = c.End - t0 }).OrderBy(c => c.Start).ToList()
            : cues.OrderBy(c => c.Start).ToList();
    }

    /// <summary>TTI metin alanı: 0x8A satır sonu, 0x8F bitiş, 0x20 altı ve
    /// 0x80-0x9F denetim kodları yok sayılır; CCT = "00" ise 0xC1-0xCF + harf
    /// ISO 6937 aksanı, 0xF5 = ı; diğer baytlar olduğu gibi karakter olur.</summary>
    private static string StlText(byte[] b, int o, int n, string cct)
    {
        StringBuilder satir = new();
        for (int i = o; i < o + n; i++)
        {
            byte c = b[i];
            if (c == 0x8F)
            {
                break;
            }
            if (c == 0x8A)
            {
                satir.Append('\n');
                continue;
            }
            if (c < 0x20 || (c is >= 0x80 and <= 0x9F))
            {
                continue;                        // denetim kodları yok sayılır
            }
            // The accent byte consumes the next byte as the base letter; an unknown pair keeps
            // just the base letter. A final accent byte with no room for a base falls through and
            // is appended by its byte value.
            if (cct == "00" && c is >= 0xC1 and <= 0xCF && i + 1 < o + n)
            {
                char taban = (char)b[i + 1];
                satir.Append(Aksan.TryGetValue((c, taban), out char a) ? a : taban);
                i++;
                continue;
            }
            if (cct == "00" && c == 0xF5)
            {
                satir.Append('ı');
                continue;
            }
            // Remaining bytes map to the same-numbered Unicode code point (Latin-1 range).
            satir.Append((char)c);
        }
        return satir.ToString();
    }

    /// <summary>Verilen zamanda yayında olan altyazı (yoksa null). Start'a göre
    /// sıralı listede ikili arama.</summary>
    public static SubtitleCue? CueAt(IReadOnlyList<SubtitleCue> cues, double t)
    {
        // With an empty list the search leaves adayEn at -1 and the result is null.
        int a = 0, b = cues.Count - 1, adayEn = -1;
        while (a <= b)
        {
            int m = (a + b) / 2;
            if (cues[m].Start <= t)
            {
                adayEn = m;
                a = m + 1;
            }
            else
            {
                b = m - 1;
            }
        }
        // Üst üste binen cue'lerde geriye tara: son başlayan bitmiş olabilir,
        // hemen önceki hâlâ yayında olabilir.
        for (int i = adayEn; i >= 0 && i > adayEn - 3; i--)
        {
            if (cues[i].Start <= t && t < cues[i].End)
            {
                return cues[i];
            }
        }
        return null;
    }
}
