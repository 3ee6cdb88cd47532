namespace LanviTec.App.Core.Playout;


/// <summary>
/// Teletekst (ETS 300 706) yardımcıları: mesaj sayfası paketlerinin üretimi.
/// Saf yardımcı, durum tutmaz.
///
/// Paket (45 bayt): [0-1] saat senkronu 0x55 0x55; [2] framing kodu;
/// [3-4] Hamming-8/4 kodlu adres (magazin + satır numarası); [5-44]
/// 40 baytlık satır verisi.
/// </summary>
public static class Teletext
{
    /// <summary>Bir satırda gösterilen en çok karakter; 40 sütunun kalanı
    /// denetim kodlarına ve kenar boşluğuna ayrılır.</summary>
    public const int MaxRowText = 34;

    /// <summary>Hamming-8/4 kodlama tablosu: 4 bitlik değer → korumalı bayt.</summary>
    public static readonly byte[] Ham84 =
    {
        0x15, 0x02, 0x49, 0x5E, 0x64, 0x73, 0x38, 0x2F,
        0xD0, 0xC7, 0x8C, 0x9B, 0xA1, 0xB6, 0xFD, 0xEA,
    };

    /// <summary>7 bitlik değere tek eşlik biti ekler (bit 7).</summary>
    public static byte Parity(int c)
    {
        c &= 0x7F;
        int bitler = 0;
        for (int i = 0; i < 7; i++)
        {
            // Shift binds tighter than &, so this is (c >> i) & 1.
            bitler += c >> i & 1;
        }
        // The top bit is set when the seven bits hold an even count of ones, giving odd parity
        // over all eight: 0x20 has one bit and stays 0x20.
        return (byte)(bitler % 2 == 0 ? c | 0x80 : c);   // EK-PARE: 7 bit + tek bit
    }

    /// <summary>Senkron + framing + Hamming kodlu adres, ardından 40 baytlık veri.</summary>
    public static byte[] Packet(int magazine, int row, byte[] data40)
    {
        byte[] p = new byte[45];
        p[0] = 0x55;
        p[1] = 0x55;
        p[2] = 0x27;                                            // framing kodu
        int mag = magazine & 0x07;
        // The low three bits hold the magazine and bit 3 the low bit of the row; the next byte
        // holds row bits 1-4, so rows go up to 31.
        p[3] = Ham84[mag | (row & 0x01) << 3];                  // magazin + satır no'nun alt biti
        p[4] = Ham84[(row >> 1) & 0x0F];
        // data40 must have at least 40 bytes or Array.Copy throws.
        Array.Copy(data40, 0, p, 5, 40);
        return p;
    }

    /// <summary>Sayfa başlığı (satır 0): sayfa no, erase biti, altyazı biti,
    /// ulusal seçenek; metin alanı boşluklarla doldurulur.</summary>
    public static byte[] Header(int magazine, int page, bool erase, int nationalOption)
    {
        byte[] d = new byte[40];
        // The page number goes in low nibble first, then high nibble; a page of 0x88 sends 8 then
        // 8.
        d[0] = Ham84[page & 0x0F];
        d[1] = Ham84[(page >> 4) & 0x0F];
        d[2] = Ham84[0x0];                                  // alt sayfa
        d[3] = Ham84[(erase ? 8 : 0) | 0x0];                // erase + alt sayfa
        d[4] = Ham84[0x0];
        d[5] = Ham84[0x8];                                  // subtitle
        d[6] = Ham84[0x3];                                  // denetim bitleri
        // Only three bits of the national option are kept, so values above 7 wrap.
        d[7] = Ham84[0x1 | (nationalOption & 0x7) << 1];    // seri kip + ulusal seçenek
        for (int i = 8; i < 40; i++)
        {
            d[i] = Parity(' ');
        }
        return Packet(magazine, 0, d);
    }

    /// <summary>Unicode karakter → teletekst kod noktası (0x20-0x7E). turkish
    /// ise Türkçe harfler ulusal seçenek alt kümesindeki konumlarına yazılır,
    /// o konumlardaki ASCII işaretler benzerlerine indirilir. Düzeltme işaretli
    /// harfler ve tipografik noktalama düz karşılıklarına iner; diğerleri '?'.</summary>
    public static byte MapChar(char c, bool turkish)
    {
        if (turkish)
        {
            switch (c)
            {
                case 'ğ': return 0x24;
                case 'İ': return 0x40;
                case 'Ş': return 0x5B;
                case 'Ö': return 0x5C;
                case 'Ç': return 0x5D;
                case 'Ü': return 0x5E;
                case 'Ğ': return 0x5F;
                case 'ı': return 0x60;
                case 'ş': return 0x7B;
                case 'ö': return 0x7C;
                case 'ç': return 0x7D;
                case 'ü': return 0x7E;
                // Türkçe harflere ayrılan konumlardaki ASCII işaretler benzerlerine indirilir.
                case '#': return 0x3F;
                case '$': return 0x53;
                case '@': return 0x61;
                case '[': return 0x28;
                case ']': return 0x29;
                case '\\': return 0x2F;
                case '^': return 0x20;
                case '_': return 0x2D;
                case '`': return 0x27;
                case '{': return 0x28;
                case '}': return 0x29;
                case '|': return 0x21;
                case '~': return 0x2D;
            }
        }
        switch (c)
        {
            case 'â': return 0x61;
            case 'î': return 0x69;
            case 'û': return 0x75;
            case 'Â': return 0x41;
            case '“':
            case '”':
            case '„': return 0x22;
            case '‘':
            case '’': return 0x27;
            case '–':
            case '—': return 0x2D;
            case '…': return 0x2E;
        }
        return c is >= ' ' and < (char)127 ? (byte)c : (byte)'?';
    }

    /// <summary>Sayfa numarası (100-899'a sıkıştırılır) onaltılık okunur:
    /// 888 → 0x888 = 2184.</summary>
    public static int PageCode(int page)
    {
        // Numbers below 100 or above 899 are clamped, and digits are read as hex: 150 → 0x150 =
        // 336.
        page = Math.Clamp(page, 100, 899);
        return Convert.ToInt32(page.ToString(System.Globalization.CultureInfo.InvariantCulture), 16);
    }

    /// <summary>40 sütunluk satır: metin MaxRowText'e kesilir, denetim kodlarıyla
    /// birlikte ortalanır, karakterler MapChar ile dönüştürülür.</summary>
    public static byte[] Row(int magazine, int row, string text, bool turkish)
    {
        byte[] d = Enumerable.Repeat(Parity(' '), 40).ToArray();
        string görülebilir = text.Length > MaxRowText ? text[..MaxRowText] : text;
        // With 34 characters the width is 39, so the start is 0 and the last control byte lands on
        // index 39.
        int geniş = görülebilir.Length + 5;                 // önde 3, sonda 2 denetim baytı
        int bas = Math.Max(0, (40 - geniş) / 2);
        // Control codes get the same parity as text bytes.
        d[bas++] = Parity(0x0D);                            // çift yükseklik
        d[bas++] = Parity(0x0B);                            // kutu başlangıcı
        d[bas++] = Parity(0x0B);
        foreach (char c in görülebilir)
        {
            d[bas++] = Parity(MapChar(c, turkish));
        }
        d[bas++] = Parity(0x0A);                            // kutu sonu
        d[bas] = Parity(0x0A);
        return Packet(magazine, row, d);
    }

    /// <summary>Metni satır sonlarından ve sözcük sınırlarından en çok max
    /// karakterlik satırlara böler; max'tan uzun sözcük kesilir.</summary>
    public static IEnumerable<string> Wrap(string text, int max)
    {
        foreach (string para in text.Replace("\r", "").Split('\n'))
        {
            var satir = new System.Text.StringBuilder();
            foreach (string kelime in para.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (satir.Length > 0 && satir.Length + 1 + kelime.Length > max)
                {
                    yield return satir.ToString();
                    satir.Clear();
                }
                if (satir.Length > 0)
                {
                    satir.Append(' ');
                }
                // A word longer than max is cut rather than split over lines.
                satir.Append(kelime.Length > max ? kelime[..max] : kelime);
            }
            if (satir.Length > 0)
            {
                yield return satir.ToString();
            }
        }
    }

    /// <summary>Bir mesaj sayfası: header + 1-2 satır. Tek satır → satır 22,
    /// iki satır → 20 + 22. Boş metinde yalnız header (sayfayı temizler).</summary>
    public static List<byte[]> Page(string text, int pageNumber = 0x888, int nationalOption = 3)
    {
        // Bits 8-10 carry the magazine and the low byte carries the page: 0x888 gives magazine 0
        // and page 0x88.
        int mag = (pageNumber >> 8) & 0x07;
        int page = pageNumber & 0xFF;
        var pak = new List<byte[]> { Header(mag, page, erase: true, nationalOption: nationalOption) };
        if (string.IsNullOrWhiteSpace(text))
        {
            return pak;
        }
        // Turkish character mapping is used only with national option 3.
        bool tr = nationalOption == 3;                      // Türkçe harf eşlemesi
        // En çok iki satır gösterilir, kalanı atılır.
        List<string> satirlar = Wrap(text, MaxRowText).Take(2).ToList();
        // One line goes on row 22; two lines take rows 20 and 22, leaving row 21 empty between
        // them.
        int[] satirNoları = satirlar.Count == 1 ? new[] { 22 } : new[] { 20, 22 };
        for (int i = 0; i < satirlar.Count; i++)
        {
            pak.Add(Row(mag, satirNoları[i], satirlar[i], tr));
        }
        return pak;
    }
}
