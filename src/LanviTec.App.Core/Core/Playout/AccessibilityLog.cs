/*
 * Keeps a per-item record of which accessibility features an aired item carried. Append writes one
 * tab-separated line per item into a monthly file under the erisim folder. Parse reads those lines
 * back using the same column positions that Line writes. Totals and ByDay sum seconds per feature,
 * and Percent turns the sums into shares for display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace LanviTec.App.Core.Playout;

/// <summary>Tek bir yayında oynatılan item: hangi erişilebilirlik olanakları var.</summary>
public sealed record AccessibilityRecord(
    DateTime Start, DateTime End, string Title,
    bool Subtitled, string SubtitleMode, bool SignLanguage,
    bool AudioDescription, string AgeRating, string Warnings)
{
    /// <summary>
    /// An End before Start gives 0 instead of a negative duration.
    /// </summary>
    public double Seconds => Math.Max(0, (End - Start).TotalSeconds);
}

/// <summary>Bir dönemin toplamı — saniye cinsinden; yüzde görüntüde hesaplanır.</summary>
public sealed record AccessibilityTotals(
    double Seconds, double Subtitled, double SignLanguage, double AudioDescription)
{
    /// <summary>
    /// A zero or negative whole yields 0 instead of dividing. For example, 90 of 3600 seconds gives
    /// 2.5.
    /// </summary>
    public static double Percent(double part, double whole) =>
        whole <= 0 ? 0 : Math.Round(part * 100.0 / whole, 1);
}

/// <summary>
/// Erişilebilirlik raporu — günlük klasörü altında <c>erisim/</c> içindeki aylık TSV.
/// </summary>
public static class AccessibilityLog
{
    public const string Folder = "erisim";

    /// <summary>
    /// The column order must match Line and the indexes in Parse. Parse skips the duration column
    /// and recomputes it from Start and End.
    /// </summary>
    public static readonly string[] Header =
    {
        "Başlangıç", "Bitiş", "Süre (sn)", "Öğe", "Altyazı",
        "Altyazı kipi", "İşaret dili", "Sesli betimleme", "Yaş", "İçerik",
    };

    /// <summary>
    /// Tabs and line breaks become spaces so a field cannot split a column or a row. A null value
    /// becomes an empty string.
    /// </summary>
    static string Temiz(string s) =>
        (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();

    public static string Line(AccessibilityRecord r) => string.Join("\t", new[]
    {
        r.Start.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        r.End.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        ((int)Math.Round(r.Seconds)).ToString(CultureInfo.InvariantCulture),
        Temiz(r.Title), r.Subtitled ? "evet" : "hayır", Temiz(r.SubtitleMode),
        r.SignLanguage ? "evet" : "hayır", r.AudioDescription ? "evet" : "hayır",
        Temiz(r.AgeRating), Temiz(r.Warnings),
    });

    /// <summary>Bir satırı aylık dosyanın sonuna ekler; dosya yeni ise önce başlığı yazar.</summary>
    public static void Append(string logsDirectory, AccessibilityRecord r)
    {
        // Items shorter than one second, including zero-length ones, are not logged.
        if (r.Seconds < 1) return;
        string dir = Path.Combine(logsDirectory, Folder);
        Directory.CreateDirectory(dir);
        // The month comes from Start, so an item that runs past the month's end lands in its
        // starting month's file.
        string path = Path.Combine(dir, r.Start.ToString("yyyy-MM", CultureInfo.InvariantCulture) + ".tsv");
        // Existence is checked before opening because Append mode creates the file.
        bool yeni = !File.Exists(path);
        // ReadWrite sharing lets readers open the file while it is being appended to.
        using var sw = new StreamWriter(
            new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite),
            new UTF8Encoding(false));
        if (yeni) sw.WriteLine(string.Join("\t", Header));
        sw.WriteLine(Line(r));
    }

    /// <summary>TSV satırlarını oku (başlık hariç) — bozuk satır atlanır.</summary>
    public static List<AccessibilityRecord> Parse(IEnumerable<string> lines)
    {
        var list = new List<AccessibilityRecord>();
        // The first line is always skipped as the header.
        foreach (string raw in lines.Skip(1))
        {
            var p = raw.TrimEnd('\r').Split('\t');
            // Rows with fewer than ten fields are dropped. Any extra fields are ignored.
            if (p.Length < 10) continue;
            if (!DateTime.TryParseExact(p[0], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var start)) continue;
            if (!DateTime.TryParseExact(p[1], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var end)) continue;
            // Only the exact text "evet" counts as true. Any other value reads as false.
            list.Add(new AccessibilityRecord(start, end, p[3], p[4] == "evet", p[5],
                p[6] == "evet", p[7] == "evet", p[8], p[9]));
        }
        return list;
    }

    /// <summary>Kayıtların toplamı.</summary>
    public static AccessibilityTotals Totals(IEnumerable<AccessibilityRecord> r)
    {
        // The records are materialized once because they are enumerated four times below.
        var list = r.ToList();
        // Each feature total adds the full duration of every record flagged with that feature. For
        // example, 600 s subtitled out of 3600 s gives Subtitled 600.
        return new AccessibilityTotals(
            Seconds: list.Sum(x => x.Seconds),
            Subtitled: list.Where(x => x.Subtitled).Sum(x => x.Seconds),
            SignLanguage: list.Where(x => x.SignLanguage).Sum(x => x.Seconds),
            AudioDescription: list.Where(x => x.AudioDescription).Sum(x => x.Seconds));
    }

    /// <summary>Günlere göre toplu görünüm.</summary>
    public static List<(DateTime Day, AccessibilityTotals Totals)> ByDay(IEnumerable<AccessibilityRecord> r) =>
        r.GroupBy(x => x.Start.Date)
         .OrderBy(g => g.Key)
         .Select(g => (g.Key, Totals(g)))
         .ToList();
}
