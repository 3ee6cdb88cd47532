/*
 * Computes six daily times in this order: imsak, sunrise, noon, afternoon (ikindi), evening
 * (akşam) and yatsı, from a date, coordinates, a UTC offset and a method record. HamSaatler takes
 * the Julian day, then runs two passes: each pass turns the current hour guesses into day
 * fractions and reads the sun's declination and equation of time for them. It then solves each
 * target angle as an hour offset from solar noon. The local solar results are shifted to clock
 * time, and the method's minute and second adjustments plus the caller's corrections are added.
 * Sec picks the method by code and otherwise by country, with "mwl" as the last fallback.
 */
using System.Runtime.InteropServices;

namespace LanviTec.Server.Veri;

/// <summary>
/// Namaz vakti hesap yöntemi.
/// </summary>
public sealed record NamazYontemi(
    string Kod,
    string Ad,
    double ImsakAci,
    double YatsiAci,
    int YatsiDk = 0,
    double AksamAci = 0,
    int[]? Temkin = null,
    bool GunlukKonum = false,
    double[]? SaniyeAyari = null);

/// <summary>
/// Namaz vakti hesabı (Meeus tabanlı).
/// </summary>
public static class NamazHesabi
{
    /// <summary>Ön yüzdeki "Otomatik" satırı.</summary>
    public const string Otomatik = "otomatik";

    /// <summary>Güneşin ufuk düzeltmesi (derece).</summary>
    private const double GunDogumAcisi = 0.833;

    /// <summary>
    /// Bu enlemin üstünde imsak ve yatsı, gecenin açı/60 payıyla sınırlanır.
    /// </summary>
    private const double YuksekEnlem = 45.0;

    /// <summary>
    /// Each space-separated country code maps to its method code, matched case-insensitively; a
    /// code listed twice keeps the later method.
    /// </summary>
    private static Dictionary<string, string> Kur(params (string Kod, string Ulkeler)[] l)
    {
        var sonuc = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (kod, ulkeler) in l)
        {
            foreach (var u in ulkeler.Split(' '))
            {
                sonuc[u] = kod;
            }
        }
        return sonuc;
    }

    /// <summary>Ülke koduna göre yöntem (bulunamazsa MWL).</summary>
    public static NamazYontemi UlkeYontemi(string ulke)
    {
        // A null or unknown country becomes the "mwl" lookup, and that entry exists in Yontemler,
        // so the result is non-null.
        return Bul(UlkeYontemleri.TryGetValue(ulke ?? "", out var k) ? k : "mwl")!;
    }

    public static NamazYontemi? Bul(string kod)
    {
        return Yontemler.FirstOrDefault(y => string.Equals(y.Kod, kod, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Kod bilinen bir yöntem değilse (örn. <c>"otomatik"</c>) yöntem ülkeden seçilir.
    /// </summary>
    public static NamazYontemi Sec(string kod, string ulke)
    {
        // "otomatik" matches no Kod in Yontemler, so it always falls through to the country table.
        return Bul(kod) ?? UlkeYontemi(ulke);
    }

    /// <summary>
    /// O günün altı vakti, gece yarısından itibaren dakika olarak.
    /// </summary>
    /// <param name="duzeltme">Yerel dakika düzeltmesi</param>
    public static int[] Dakikalar(DateOnly tarih, double enlem, double boylam, double utcSaat,
        NamazYontemi yontem, bool hanefi = false, IReadOnlyList<int>? duzeltme = null)
    {
        var s = HamSaatler(tarih, enlem, boylam, utcSaat, yontem, hanefi, duzeltme);
        var r = new int[6];
        for (var i = 0; i < 6; i++)
        {
            // Rounds half up to whole minutes: 5.2583 h gives 315.498, which becomes 315, while
            // 5.2584 h gives 316.
            r[i] = (int)Math.Floor(s[i] * 60 + 0.5);
        }
        return r;
    }

    public static double[] HamSaatler(DateOnly tarih, double enlem, double boylam, double utcSaat,
        NamazYontemi y, bool hanefi = false, IReadOnlyList<int>? duzeltme = null)
    {
        var h = new Durum { enlem = enlem };

        // This is the Julian day at 0h UT, so it ends in .5.
        double jd = Julian(tarih.Year, tarih.Month, tarih.Day);
        // Local midnight comes boylam/15 hours before UT midnight, so jd + kesir approximates the
        // moment kesir of a local solar day.
        h.jd = jd - boylam / 360.0;
        // With GunlukKonum, one sun position taken at 0h UT serves all six times, and the per-time
        // lookups are skipped.
        h.sabit = y.GunlukKonum ? GunesKonumu(jd) : null;

        double[] saat = [05.0, 06.0, 12.0, 13.0, 18.0, 18.0];
        const int SAFII = 1, HANEFI = 2;

        // The second pass recomputes each time using the sun position at the first pass's results
        // instead of at the fixed guesses.
        for (var kere = 0; kere < 2; kere++)
        {
            var d = saat.Select(x => x / 24.0).ToArray();

            double n = AciSaati(d[1], GunDogumAcisi, true, ref h);
            double u = AciSaati(d[4], GunDogumAcisi, false, ref h);
            double i = AciSaati(d[0], y.ImsakAci, true, ref h);
            // With a fixed minute count (for example 90 for ummulkura), yatsı is that long after
            // sunset and no angle is solved.
            double a = y.YatsiDk > 0 ? u + y.YatsiDk / 60.0 : AciSaati(d[5], y.YatsiAci, false, ref h);

            if (Math.Abs(h.enlem) > YuksekEnlem)
            {
                // The night length is in hours. For example, with 18° and an 8 h night, imsak may
                // start at most 2.4 h before sunrise.
                var gece = 24 - (u - n);
                var imsakPayi = y.ImsakAci / 60.0 * gece;
                var yatsiPayi = y.YatsiAci / 60.0 * gece;
                if (n - i > imsakPayi)
                {
                    i = n - imsakPayi;
                }
                // The yatsı cap applies only to angle-based yatsı, so a fixed minute offset is
                // never shortened.
                if (y.YatsiDk == 0 && a - u > yatsiPayi)
                {
                    a = u + yatsiPayi;
                }
            }

            // Evening is sunset unless the method gives its own depression angle, as tahran does
            // with 4.5°.
            saat = [i, n, Ogle(d[2], ref h), IkindiSaati(d[3], hanefi ? HANEFI : SAFII, ref h),
                y.AksamAci > 0 ? AciSaati(d[4], y.AksamAci, false, ref h) : u, a];
        }

        var sonuc = new double[6];
        for (var i = 0; i < 6; i++)
        {
            var temkin = y.Temkin?[i] ?? 0;
            // A null or shorter correction list contributes 0 for the missing entries.
            var duz = duzeltme is not null && i < duzeltme.Count ? duzeltme[i] : 0;
            // boylamdan yerel saat düzeltmesi: 4 dk/derece
            sonuc[i] = saat[i] + utcSaat - boylam / 15.0 + (temkin + duz) / 60.0
                       + (y.SaniyeAyari?[i] ?? 0) / 3600.0;
        }

        // İmsak güneşten sonra, yatsı akşamdan önce olamaz
        if (sonuc[0] > sonuc[1]) sonuc[0] = sonuc[1];
        // Cleared at this point, so callers can rely on yatsı never preceding evening.
        if (sonuc[5] < sonuc[4]) sonuc[5] = sonuc[4];
        return sonuc;
    }

    // ---------------------------------------------------------------
    // Matematik
    // ---------------------------------------------------------------

    /// <summary>
    /// Tarihin Jülyen günü (Meeus).
    /// </summary>
    private static double Julian(int y, int m, int d)
    {
        // Meeus treats January and February as months 13 and 14 of the previous year. For example,
        // 2000-01-01 gives y=1999, m=13, a=19, b=-13, and the result is 2451544.5.
        if (m <= 2)
        {
            y--;
            m += 12;
        }
        var a = Math.Floor(y / 100.0);
        var b = 2 - a + Math.Floor(a / 4.0);
        return Math.Floor(365.25 * (y + 4716)) + Math.Floor(30.6001 * (m + 1)) + d + b - 1524.5;
    }

    private static double Sin(double derece) => Math.Sin(derece * Math.PI / 180.0);
    private static double Cos(double derece) => Math.Cos(derece * Math.PI / 180.0);
    /// <summary>
    /// Floor makes negative inputs wrap upward: Aci(-30) is 330, and Saat(-1) is 23.
    /// </summary>
    private static double Aci(double a) => a - 360.0 * Math.Floor(a / 360.0);
    private static double Saat(double a) => a - 24.0 * Math.Floor(a / 24.0);

    /// <summary>
    /// Güneşin sapması (derece) ve zaman denklemi (saat).
    /// </summary>
    private static (double Declination, double EquationOfTime) GunesKonumu(double jd)
    {
        // Days since J2000.0; g is the mean anomaly, q the mean longitude, l the ecliptic
        // longitude and e the obliquity, all in degrees.
        var d = jd - 2451545.0;
        var g = Aci(357.529 + 0.98560028 * d);
        var q = Aci(280.459 + 0.98564736 * d);
        var l = Aci(q + 1.915 * Sin(g) + 0.020 * Sin(2 * g));
        var e = 23.439 - 0.00000036 * d;

        var ra = Math.Atan2(Cos(e) * Sin(l), Cos(l)) * 180.0 / Math.PI / 15.0;
        // The difference can be off by a whole day near the 0/24 wrap, but Ogle passes 12 - eot
        // through Saat, which removes it.
        var eotHours = q / 15.0 - Saat(ra);
        var decl = Math.Asin(Sin(e) * Sin(l)) * 180.0 / Math.PI;
        return (decl, eotHours);
    }

    public static readonly IReadOnlyList<NamazYontemi> Yontemler =
    [
        new("diyanet", "Diyanet İşleri Başkanlığı (Türkiye)", 18, 17,
            Temkin: [0, -7, 5, 4, 7, 0], GunlukKonum: true, SaniyeAyari: [0, 0, -1, 1.2, 0, 0]),
        new("mwl", "Müslüman Dünya Birliği (MWL)", 18, 17),
        new("misir", "Mısır Genel Mesaha Kurumu", 19.5, 17.5),
        new("ummulkura", "Ümmü'l-Kurâ (Mekke)", 18.5, 0, YatsiDk: 90),
        new("isna", "Kuzey Amerika İslam Cemiyeti (ISNA)", 15, 15),
        new("karaci", "Karaçi İslami İlimler Üniversitesi", 18, 18),
        new("guneydogu", "Güneydoğu Asya (Endonezya, Malezya, Singapur)", 20, 18),
        new("tahran", "Tahran Üniversitesi Jeofizik Enstitüsü", 17.7, 14, AksamAci: 4.5),
    ];

    private static readonly Dictionary<string, string> UlkeYontemleri = Kur(
        ("diyanet", "TR CY AL BA XK MK ME BG RS HR GR RO"),
        ("misir", "EG SY IQ LB JO PS IL LY SD SS"),
        ("ummulkura", "SA AE QA BH KW OM YE"),
        ("isna", "US CA MX"),
        ("karaci", "PK IN BD AF LK NP"),
        ("guneydogu", "ID MY SG BN"),
        ("tahran", "IR"));

    // ---------------------------------------------------------------
    // Hesap motoru
    // ---------------------------------------------------------------

    /// <summary>
    /// Saatlerle birlikte gezdirilen durum.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct Durum
    {
        public (double Declination, double EquationOfTime)? sabit;
        public double jd;
        public double enlem;
    }

    /// <summary>
    /// Without a fixed daily position, the sun is evaluated at the shifted day plus the time's own
    /// fraction.
    /// </summary>
    private static (double Declination, double EquationOfTime) GunesDurumu(double kesir, ref Durum a) =>
        a.sabit ?? GunesKonumu(a.jd + kesir);

    private static double Ogle(double kesir, ref Durum a) => Saat(12 - GunesDurumu(kesir, ref a).EquationOfTime);

    /// <summary>
    /// Güneşin <paramref name="aci"/> derece aşağı girdiği/ufuktan kalktığı anı.
    /// Güneş o açıya hiç ulaşmıyorsa günün en yakın noktası alınır.
    /// </summary>
    private static double AciSaati(double kesir, double aci, bool once, ref Durum a)
    {
        var (dec, _) = GunesDurumu(kesir, ref a);
        // Cosine of the hour angle at which the sun's altitude is -aci. Clamping turns an
        // unreachable angle into 0 h or 12 h from noon.
        var oran = (-Sin(aci) - Sin(dec) * Sin(a.enlem)) / (Cos(dec) * Cos(a.enlem));
        var sure = Math.Acos(Math.Clamp(oran, -1.0, 1.0)) * 180.0 / Math.PI / 15.0;
        var ogle = Ogle(kesir, ref a);
        return ogle + (once ? -sure : sure);
    }

    /// <summary>
    /// İkindi: gölge boyunun cismin <paramref name="kat"/> katı artı öğle gölgesi olduğu an.
    /// </summary>
    private static double IkindiSaati(double kesir, double kat, ref Durum a)
    {
        var (dec, _) = GunesDurumu(kesir, ref a);
        // z is the negative of the sun's altitude when the shadow is kat lengths plus the noon
        // shadow. For example, with kat 1 at latitude 41° and declination 0, the altitude is about
        // 28.1°, so AciSaati receives -28.1 and solves for a time after noon.
        var z = -Math.Atan(1.0 / (kat + Math.Tan(Math.Abs(a.enlem - dec) * Math.PI / 180.0))) * 180.0 / Math.PI;
        return AciSaati(kesir, z, false, ref a);
    }
}
