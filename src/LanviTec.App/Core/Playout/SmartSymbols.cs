using System.IO;

namespace LanviTec.App.Core.Playout;

/// <summary>Akıllı işaretler: bir öğenin yaş ve içerik uyarısı işaretleri, ekrandaki etiketleri ve
/// işaret görsellerinin bulunduğu klasör.</summary>
public static class SmartSymbols
{
    public const string DefaultFolderName = "akilli-isaretler";

    /// <summary>Yaş işaretlerinin sırası (genelden 18'e).</summary>
    public static readonly string[] AgeOrder = ["genel", "7", "13", "18"];

    /// <summary>Uyarı işaretlerinin sırası.</summary>
    public static readonly string[] WarningOrder = ["siddet", "cinsellik", "olumsuz"];

    /// <summary>Bir öğenin o anki işaretleri: önce geçerli yaş, sonra uyarılar sabit sırayla.</summary>
    public static List<string> Symbols(string age, IEnumerable<string> warnings)
    {
        var overlay = new List<string>();
        // An unknown or blank age is left out instead of being shown as it is.
        if (!string.IsNullOrWhiteSpace(age) && AgeOrder.Contains(age)) overlay.Add(age);
        // A null warnings list counts as empty; duplicates and unknown warnings fall away, because
        // only WarningOrder entries are taken, in that order.
        var set = new HashSet<string>(warnings ?? []);
        // The output order follows WarningOrder, not the order of the input.
        overlay.AddRange(WarningOrder.Where(set.Contains));
        return overlay;
    }

    /// <summary>Ekran üzerinde gösterilecek yazı; bilinmeyen işaret olduğu gibi döner.</summary>
    public static string Label(string s) => s switch
    {
        "genel" => "GENEL", "7" => "7+", "13" => "13+", "18" => "18+",
        "siddet" => "ŞİDDET", "cinsellik" => "CİNSELLİK", "olumsuz" => "OLUMSUZ ÖRNEK", _ => s
    };

    /// <summary>Beklenen dosya adları: her işaret için bir .png.</summary>
    public static IEnumerable<string> FileNames => AgeOrder.Concat(WarningOrder).Select(x => x + ".png");

    /// <summary>Veri klasörünün altındaki varsayılan işaret klasörü.</summary>
    public static string DefaultFolder(string dataRoot) => Path.Combine(dataRoot, DefaultFolderName);

    /// <summary>Etkin klasör: ayardaki yol boş değilse ve klasör varsa o kazanır — yoksa varsayılan.</summary>
    public static string ResolveFolder(string configured, string defaultFolder, Func<string, bool>? exists = null)
    {
        // A path that is only whitespace counts as not set.
        var c = (configured ?? "").Trim();
        if (c.Length == 0) return defaultFolder;
        bool ok;
        // Any exception from the existence check counts as "missing", so a bad path falls back to
        // the default folder instead of throwing.
        try { ok = (exists ?? Directory.Exists)(c); } catch { ok = false; }
        return ok ? c : defaultFolder;
    }

    /// <summary>Hedefte eksik olan işaret dosyalarını kaynaktan kopyalar; var olanların üzerine yazmaz.
    /// Kopyalanan dosya sayısını döner.</summary>
    public static int EnsureDefaultFiles(string sourceFolder, string targetFolder)
    {
        var copied = 0;
        // If the target folder cannot be created, nothing is copied and 0 is returned.
        try { Directory.CreateDirectory(targetFolder); } catch { return 0; }
        foreach (var name in FileNames)
        {
            try
            {
                var source = Path.Combine(sourceFolder, name);
                var target = Path.Combine(targetFolder, name);
                // Existing files are never overwritten, so symbols replaced by the user stay in
                // place; symbols missing from the source are skipped.
                if (File.Exists(target) || !File.Exists(source)) continue;
                File.Copy(source, target, false);
                copied++;
            }
            catch { }
        }
        return copied;
    }
}
