using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LanviTec.App.Core.Playout;

/// <summary>
/// Kanal bandı üzerindeki yayın derecelendirme sembolleri — yaş ve içerik uyarıları.
/// </summary>
public static class SmartSymbols
{
    public const string DefaultFolderName = "akilli-isaretler";

    public static readonly string[] AgeOrder     = { "genel", "7", "13", "18" };
    public static readonly string[] WarningOrder = { "siddet", "cinsellik", "olumsuz" };

    /// <summary>Band üzerinde çizilecek semboller: yaş (tek) + uyarılar (sabit sırada).</summary>
    public static List<string> Symbols(string age, IEnumerable<string> warnings)
    {
        var list = new List<string>();
        // Only one age is kept, and only if it is one of the known values; an unknown age is
        // dropped.
        if (!string.IsNullOrWhiteSpace(age) && AgeOrder.Contains(age)) list.Add(age);
        var set = new HashSet<string>(warnings ?? Enumerable.Empty<string>());
        // Warnings come out in WarningOrder regardless of input order, and duplicates or unknown
        // names vanish.
        list.AddRange(WarningOrder.Where(set.Contains));
        return list;
    }

    /// <summary>Sembolün ekranda görünen adı.</summary>
    public static string Label(string s) => s switch
    {
        "genel" => "GENEL",
        "7" => "7+",
        "13" => "13+",
        "18" => "18+",
        "siddet" => "ŞİDDET",
        "cinsellik" => "CİNSELLİK",
        "olumsuz" => "OLUMSUZ ÖRNEK",
        _ => s,
    };

    /// <summary>Dosyaların tam adı (<c>.png</c> uzantılı).</summary>
    public static IEnumerable<string> FileNames => AgeOrder.Concat(WarningOrder).Select(x => x + ".png");

    /// <summary>Varsayılan klasör — veri kökü altında.</summary>
    public static string DefaultFolder(string dataRoot) => Path.Combine(dataRoot, DefaultFolderName);

    /// <summary>
    /// Kullanıcı ayarı boşsa ya da gösterdiği klasör yoksa varsayılan klasörü döndürür.
    /// </summary>
    public static string ResolveFolder(string configured, string defaultFolder, Func<string, bool>? exists = null)
    {
        var value = (configured ?? "").Trim();
        if (value.Length == 0) return defaultFolder;
        bool ok;
        // Any exception from the existence check counts as a missing folder, so the default is
        // used.
        try { ok = (exists ?? Directory.Exists)(value); }
        catch { ok = false; }
        return ok ? value : defaultFolder;
    }

    /// <summary>
    /// Kaynak klasördeki sembol dosyalarını hedef klasöre kopyalar. Mevcut dosya varsa
    /// dokunmaz; eklenen dosya sayısını döndürür.
    /// </summary>
    public static int EnsureDefaultFiles(string sourceFolder, string targetFolder)
    {
        int added = 0;
        // If the target cannot be created, nothing is copied and 0 is returned.
        try { Directory.CreateDirectory(targetFolder); }
        catch { return 0; }
        foreach (var name in FileNames)
        {
            try
            {
                var src = Path.Combine(sourceFolder, name);
                var dst = Path.Combine(targetFolder, name);
                // Existing files are never overwritten, so files the user has replaced are kept.
                if (File.Exists(dst) || !File.Exists(src)) continue;
                File.Copy(src, dst, false);
                added++;
            }
            catch { }
        }
        return added;
    }
}
