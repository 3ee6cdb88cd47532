namespace LanviTec.App.Core.Media;

/// <summary>Medya yenilemede silinecek kayıtların kararı.</summary>
public static class MediaLibraryDiff
{
    /// <summary>
    /// Diskte bulunmayan kayıtlar; yalnız içinde durduğu köklerin hepsi tam taranmışsa. Okunamayan
    /// bir kökün (ör. bağlanmamış ağ sürücüsü) altındaki kayıt, ayrıca tam taranmış bir üst kökün de
    /// altında olsa, silinmez. Hiçbir kökte olmayan ve yolu boş kayıt da silinmez.
    /// </summary>
    public static List<T> FindDeleted<T>(
        IEnumerable<T> records,
        Func<T, string?> pathOf,
        IEnumerable<string> physicalKeys,
        IEnumerable<string> fullyScannedRoots,
        IEnumerable<string> roots,
        Func<string, string> normalizeKey,
        Func<string, string, bool> isInsideRoot)
    {
        // A dictionary's key collection keeps its own comparer for Contains.
        var present = physicalKeys as ICollection<string> ?? physicalKeys.ToHashSet();
        var scanned = new HashSet<string>(fullyScannedRoots, StringComparer.OrdinalIgnoreCase);
        var allRoots = roots.ToList();
        var deleted = new List<T>();
        foreach (var record in records)
        {
            var path = pathOf(record);
            if (string.IsNullOrWhiteSpace(path) || present.Contains(normalizeKey(path))) continue;
            var containing = allRoots.Where(r => isInsideRoot(path, r)).ToList();
            if (containing.Count > 0 && containing.All(scanned.Contains)) deleted.Add(record);
        }
        return deleted;
    }
}
