/*
 * Holds a fixed table of Turkish provinces with their latitude and longitude in degrees, and finds
 * one by name. Lookups run both the caller's text and each table name through Sade, so they are
 * compared in the same uppercase ASCII form. A tr-TR culture instance is also kept here for shared
 * use.
 */
using System.Globalization;

namespace LanviTec.Server.Veri;

/// <summary>
/// Namaz vakitleri için şehir veritabanı: 81 il ve koordinatları.
/// </summary>
public static class Iller
{
    /// <summary>
    /// Aksanlı harfleri ASCII'ye indirir, büyük harfe çevirir —
    /// karşılaştırma için ("istanbul" → "ISTANBUL").
    /// </summary>
    public static string Sade(string? s)
    {
        // Null, empty or whitespace-only input yields an empty string. That string matches no
        // table name in Bul, because every entry has a non-empty name.
        if (string.IsNullOrWhiteSpace(s)) return "";
        // Capacity comes from the untrimmed length, which is never smaller than the output, since
        // each input character maps to exactly one output character.
        var sonuc = new System.Text.StringBuilder(s.Length);
        string metin = s.Trim();
        for (int i = 0; i < metin.Length; i++)
        {
            // Each Turkish letter, upper or lower case, is mapped explicitly, so the result does
            // not depend on the current culture: 'i', 'ı', 'I' and 'İ' all become 'I'. Other
            // characters go through ToUpperInvariant. Example: "  ığdır " trims to "ığdır" and
            // becomes "IGDIR".
            sonuc.Append(metin[i] switch
            {
                'Ç' or 'ç' => 'C',
                'Ğ' or 'ğ' => 'G',
                'I' or 'i' or 'İ' or 'ı' => 'I',
                'Ö' or 'ö' => 'O',
                'Ş' or 'ş' => 'S',
                'Ü' or 'ü' => 'U',
                'Â' or 'â' => 'A',
                'Î' or 'î' => 'I',
                'Û' or 'û' => 'U',
                _ => char.ToUpperInvariant(metin[i])
            });
        }
        return sonuc.ToString();
    }

    /// <summary>Vilayet adına göre şehri bulur (aksan/büyük-küçük harfe duyarsız).</summary>
    public static Il? Bul(string? ad)
    {
        // The input is normalized once, but every table entry is normalized again on each call in
        // a linear scan. The first entry whose normalized name equals the input wins, and no match
        // returns null. Example: "istanbul" and "İSTANBUL" both become "ISTANBUL" and match the
        // İstanbul entry.
        string hedef = Sade(ad);
        return Tumu.FirstOrDefault(i => Sade(i.Ad) == hedef);
    }

    /// <summary>
    /// Enlem is latitude and Boylam is longitude, in decimal degrees with north and east positive.
    /// </summary>
    public sealed record Il(string Ad, double Enlem, double Boylam);

    /// <summary>
    /// Entry order matters only if two names normalize to the same string, since Bul returns the
    /// first match.
    /// </summary>
    public static readonly IReadOnlyList<Il> Tumu = new Il[]
    {
        new("Adana",           37.00, 35.32),
        new("Adıyaman",        37.76, 38.28),
        new("Afyonkarahisar",  38.76, 30.54),
        new("Ağrı",            39.72, 43.05),
        new("Aksaray",         38.37, 34.03),
        new("Amasya",          40.65, 35.83),
        new("Ankara",          39.93, 32.86),
        new("Antalya",         36.89, 30.71),
        new("Ardahan",         41.11, 42.70),
        new("Artvin",          41.18, 41.82),
        new("Aydın",           37.85, 27.85),
        new("Balıkesir",       39.65, 27.88),
        new("Bartın",          41.64, 32.34),
        new("Batman",          37.88, 41.13),
        new("Bayburt",         40.26, 40.23),
        new("Bilecik",         40.14, 29.98),
        new("Bingöl",          38.88, 40.50),
        new("Bitlis",          38.40, 42.11),
        new("Bolu",            40.74, 31.61),
        new("Burdur",          37.72, 30.29),
        new("Bursa",           40.19, 29.06),
        new("Çanakkale",       40.15, 26.41),
        new("Çankırı",         40.60, 33.62),
        new("Çorum",           40.55, 34.95),
        new("Denizli",         37.78, 29.09),
        new("Diyarbakır",      37.91, 40.24),
        new("Düzce",           40.84, 31.16),
        new("Edirne",          41.68, 26.56),
        new("Elazığ",          38.67, 39.22),
        new("Erzincan",        39.75, 39.49),
        new("Erzurum",         39.90, 41.27),
        new("Eskişehir",       39.78, 30.52),
        new("Gaziantep",       37.07, 37.38),
        new("Giresun",         40.91, 38.39),
        new("Gümüşhane",       40.46, 39.48),
        new("Hakkari",         37.58, 43.74),
        new("Hatay",           36.20, 36.16),
        new("Iğdır",           39.92, 44.04),
        new("Isparta",         37.76, 30.55),
        new("İstanbul",        41.01, 28.98),
        new("İzmir",           38.42, 27.14),
        new("Kahramanmaraş",   37.58, 36.94),
        new("Karabük",         41.20, 32.62),
        new("Karaman",         37.18, 33.22),
        new("Kars",            40.60, 43.10),
        new("Kastamonu",       41.38, 33.78),
        new("Kayseri",         38.72, 35.48),
        new("Kilis",           36.72, 37.12),
        new("Kırıkkale",       39.85, 33.51),
        new("Kırklareli",      41.74, 27.22),
        new("Kırşehir",        39.15, 34.16),
        new("Kocaeli",         40.77, 29.92),
        new("Konya",           37.87, 32.48),
        new("Kütahya",         39.42, 29.98),
        new("Malatya",         38.35, 38.31),
        new("Manisa",          38.61, 27.43),
        new("Mardin",          37.31, 40.74),
        new("Mersin",          36.81, 34.64),
        new("Muğla",           37.22, 28.36),
        new("Muş",             38.74, 41.49),
        new("Nevşehir",        38.62, 34.71),
        new("Niğde",           37.97, 34.68),
        new("Ordu",            40.98, 37.88),
        new("Osmaniye",        37.07, 36.25),
        new("Rize",            41.02, 40.52),
        new("Sakarya",         40.78, 30.40),
        new("Samsun",          41.29, 36.33),
        new("Şanlıurfa",       37.16, 38.79),
        new("Siirt",           37.93, 41.94),
        new("Sinop",           42.03, 35.15),
        new("Şırnak",          37.52, 42.46),
        new("Sivas",           39.75, 37.02),
        new("Tekirdağ",        40.98, 27.51),
        new("Tokat",           40.31, 36.55),
        new("Trabzon",         41.00, 39.72),
        new("Tunceli",         39.11, 39.55),
        new("Uşak",            38.68, 29.41),
        new("Van",             38.50, 43.38),
        new("Yalova",          40.65, 29.27),
        new("Yozgat",          39.82, 34.81),
        new("Zonguldak",       41.45, 31.79)
    };

    /// <summary>
    /// GetCultureInfo returns a cached, read-only culture, so sharing this one instance is cheap.
    /// </summary>
    public static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
}
