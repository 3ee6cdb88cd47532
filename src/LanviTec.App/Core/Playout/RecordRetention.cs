using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace LanviTec.App.Core.Playout;

/// <summary>Otomatik kayıt saklama temizliği. Silme kararı dosyanın tarihine ya da boyutuna değil, adındaki kayıt damgasına
/// (önek_yyyyMMdd_HHmmss, InvariantCulture) dayanır; yalnız bu biçimdeki video dosyaları ve boş kalan tarih klasörleri silinir.</summary>
public static class RecordRetention
{
    /// <summary>
    /// This constant is not used by the code shown; the retention comes from retentionDays.
    /// </summary>
    public const int RtukMinimumDays = 365;

    private static readonly string[] Uzantilar = new[] { ".mp4", ".mov", ".mxf", ".ts", ".mkv" };

    /// <summary>Dosya adındaki kayıt zamanı; ad önek_yyyyMMdd_HHmmss biçiminde ve uzantı bir video uzantısı değilse null.</summary>
    public static DateTime? RecordTimeOf(string fileName, string prefix)
    {
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        if (!Uzantilar.Contains(ext)) return null;
        var mac = Regex.Match(stem, "^" + Regex.Escape(prefix) + "_(\\d{8}_\\d{6})$");
        if (!mac.Success) return null;
        // The regex has already checked the digits, but an impossible date such as 20250230 still
        // fails here and the file is kept.
        return DateTime.TryParseExact(mac.Groups[1].Value, "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t : null;
    }

    /// <summary>Saklama süresi dolmuş kayıt dosyaları, en eskisi önce; keepPath (süren kayıt) hiç listelenmez.</summary>
    public static List<string> Expired(string folder, string prefix, int retentionDays, DateTime now, string? keepPath)
    {
        var list = new List<(string Path, DateTime When)>();
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder) || retentionDays < 1)
            return new List<string>();
        // Example: with now at 2025-03-10 14:00 and 30 days, every stamp before 2025-02-08 14:00
        // has expired.
        var cutoff = now.AddDays(-retentionDays);
        var keep = keepPath is null ? null : Path.GetFullPath(keepPath);
        // The wildcard only narrows the search; the strict check is done by RecordTimeOf, so names
        // such as prefix_notes.txt or prefix_2024.mp4 are skipped.
        foreach (var f in Directory.EnumerateFiles(folder, prefix + "_*.*", SearchOption.AllDirectories))
        {
            // Full paths are compared without regard to case, so a relative keepPath or one with
            // different casing still protects the recording that is in progress.
            if (keep is not null && string.Equals(Path.GetFullPath(f), keep, StringComparison.OrdinalIgnoreCase)) continue;
            if (RecordTimeOf(Path.GetFileName(f), prefix) is { } t && t < cutoff)
                list.Add((f, t));
        }
        return list.OrderBy(x => x.When).Select(x => x.Path).ToList();
    }

    /// <summary>Süresi dolmuş dosyaları siler, sonra süresi dolmuş ve boş kalan yyyy-MM-dd klasörlerini kaldırır.
    /// Silinen dosya sayısı, toplam bayt ve silinemeyen dosyaların hataları döner.</summary>
    public static (int SilinenDosya, long SilinenBayt, List<string> Hatalar) Apply(string folder, string prefix, int retentionDays, DateTime now, string? keepPath)
    {
        int sayi = 0;
        long bayt = 0;
        var hatalar = new List<string>();
        foreach (var path in Expired(folder, prefix, retentionDays, now, keepPath))
        {
            // The length is read before the delete, so the byte total counts only files that were
            // really removed; a failure leaves the counters unchanged.
            try { var len = new FileInfo(path).Length; File.Delete(path); sayi++; bayt += len; }
            catch (Exception ex) { hatalar.Add(Path.GetFileName(path) + ": " + ex.Message); }
        }
        // süresi dolmuş tarih klasörlerini yalnızca boşsa sil.
        try
        {
            var cutoffDate = now.AddDays(-retentionDays).Date;
            // Only the direct children of the folder are checked, so nested date folders are never
            // removed.
            foreach (var dir in Directory.EnumerateDirectories(folder))
            {
                var name = Path.GetFileName(dir);
                if (!DateTime.TryParseExact(name, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) continue;
                // A date folder is removed only when it is older than the cutoff day and empty; a
                // folder that still holds a file that could not be deleted stays.
                if (d < cutoffDate && !Directory.EnumerateFileSystemEntries(dir).Any())
                    Directory.Delete(dir);
            }
        }
        catch { /* klasör temizliği hatası dosya sonucunu etkilemez */ }
        return (sayi, bayt, hatalar);
    }
}
