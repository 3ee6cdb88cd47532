/*
 * Writes, reads and sums accessibility records as tab-separated lines, one file per month, under a
 * subfolder of the logs directory. Append formats each record with Line and puts the header first
 * only in a new file. Parse reads those lines back, treating the first line as the header. Totals
 * and ByDay add up seconds for all records and for each start date.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace LanviTec.App.Core.Playout;

/// <summary>Erişilebilirlik uyum kayıtları: yayınlanan her öğenin süresi, altyazı, işaret dili ve sesli
/// betimleme bilgisi aylık TSV dosyalarına yazılır, okunur ve toplanır.</summary>
public static class AccessibilityLog
{
    /// <summary>Logların altında alt klasör. Günlük dökümü ile erişilebilirlik uyum kayıtları
    /// (yyyy-MM.tsv) aynı düzeyde durmasın.</summary>
    public const string Folder = "erisim";

    /// <summary>Sekmeyle ayrılan TSV olduğu için alanlar sekme/satır içermemeli; temizle.</summary>
    private static string Temiz(string s) => (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();

    /// <summary>Tek satır — sayılar gösterim kültüründen bağımsız nokta ile.</summary>
    public static string Line(AccessibilityRecord r) => string.Join('\t',
        r.Start.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        r.End.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        ((int)Math.Round(r.Seconds)).ToString(CultureInfo.InvariantCulture),
        Temiz(r.Title), r.Subtitled ? "evet" : "hayır", Temiz(r.SubtitleMode), r.SignLanguage ? "evet" : "hayır", r.AudioDescription ? "evet" : "hayır",
        Temiz(r.AgeRating), Temiz(r.Warnings));

    public static void Append(string logsDirectory, AccessibilityRecord r)
    {
        // Records under one second, including zero and negative durations, are dropped before any
        // folder or file is created.
        if (r.Seconds < 1) return; // 1 sn'den kısa kayıtlar yazılmaz
        var yolKlasor = Path.Combine(logsDirectory, Folder);
        Directory.CreateDirectory(yolKlasor);
        // The file is chosen by the month of Start, so an item that runs past the end of a month
        // stays in its starting month's file.
        var path = Path.Combine(yolKlasor, r.Start.ToString("yyyy-MM", CultureInfo.InvariantCulture) + ".tsv");
        var fresh = !File.Exists(path);
        // FileShare.ReadWrite lets the file be open elsewhere during the append, and
        // UTF8Encoding(false) writes no byte-order mark.
        using var w = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false));
        // Parse skips exactly one leading line, so the header must be written only once, when the
        // file is new.
        if (fresh) w.WriteLine(string.Join('\t', Header));
        w.WriteLine(Line(r));
    }

    public static readonly string[] Header = ["Başlangıç", "Bitiş", "Süre (sn)", "Öğe", "Altyazı", "Altyazı kipi", "İşaret dili", "Sesli betimleme", "Yaş", "İçerik"];

    public static List<AccessibilityRecord> Parse(IEnumerable<string> lines)
    {
        var list = new List<AccessibilityRecord>();
        foreach (var l in lines.Skip(1))
        {
            var f = l.TrimEnd('\r').Split('\t');
            // Lines with fewer than ten fields or an unreadable start or end time are skipped
            // silently, and the seconds column f[2] is not read back.
            if (f.Length >= 10 && DateTime.TryParseExact(f[0], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var s)
                && DateTime.TryParseExact(f[1], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var e))
                list.Add(new AccessibilityRecord(s, e, f[3], f[4] == "evet", f[5], f[6] == "evet", f[7] == "evet", f[8], f[9]));
        }
        return list;
    }

    /// <summary>
    /// The input is buffered once with ToList, and each of the four sums then runs over it
    /// separately.
    /// </summary>
    public static AccessibilityTotals Totals(IEnumerable<AccessibilityRecord> r) { var l = r.ToList(); return new(l.Sum(x => x.Seconds), l.Where(x => x.Subtitled).Sum(x => x.Seconds), l.Where(x => x.SignLanguage).Sum(x => x.Seconds), l.Where(x => x.AudioDescription).Sum(x => x.Seconds)); }

    /// <summary>
    /// Records are grouped by the date of Start, so an item that crosses midnight counts entirely
    /// toward its starting day.
    /// </summary>
    public static List<(DateTime Start, AccessibilityTotals Totals)> ByDay(IEnumerable<AccessibilityRecord> r) =>
        r.GroupBy(x => x.Start.Date).OrderBy(g => g.Key).Select(g => (g.Key, Totals(g))).ToList();
}
