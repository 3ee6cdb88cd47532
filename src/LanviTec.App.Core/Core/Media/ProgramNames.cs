using System.Text.Json;
using System.Text.RegularExpressions;
using LanviTec.App.Core.IO;
using LanviTec.App.Models;

namespace LanviTec.App.Core.Media;

/// <summary>
/// Program adları: medyanın bulunduğu klasöre göre program adı ve KJ öğeleri.
/// Bilgi dosyaya değil ada (klasör kuralına) konuyor; tek kural o klasördeki tüm dosyalara uyuyor.
///
/// EŞLEME: KLASÖR ADI. Küçük harf, Türkçe-duyarsız karşılaştırma; bulanık eşleme yok.
/// </summary>
public static class ProgramNames
{
    /// <summary>
    /// The table is stored next to the defaults file under this name; see FileNextTo.
    /// </summary>
    public const string FileName = "program-adlari.json";
    public const int MaxRules = 2000;
    public const int MaxKjPerRule = 5;
    private static readonly object CacheLock = new();
    /// <summary>
    /// Cache of the last table read, keyed by path, UTC write time and length; it is only ever
    /// handed out through Copy, so callers cannot change it.
    /// </summary>
    private static (string Path, DateTime Zaman, long Boyut, List<Rule> Kurallar)? _cache;

    /// <summary>DefaultsFile ile aynı klasör.</summary>
    public static string FileNextTo(string defaultsFile) =>
        Path.Combine(Path.GetDirectoryName(defaultsFile) ?? "", FileName);

    // ═══ KLASÖR ADI ANAHTARI ═══

    /// <summary>Klasör adı anahtarı: küçük harf + Türkçe ı→i + birleşik işaretler + boşluk sadeleştirme.</summary>
    public static string Key(string folder)
    {
        // Turkish letters are mapped by hand before the invariant lower-casing can matter: 'I'
        // becomes plain 'i', so "ISPARTA" and "ıspARTA" both give "isparta".
        var s = (folder ?? "").Trim().ToLowerInvariant()
            .Replace('ı', 'i').Replace('İ', 'i')
            .Replace('ş', 's').Replace('ğ', 'g').Replace('ü', 'u').Replace('ö', 'o').Replace('ç', 'c')
            .Replace('â', 'a').Replace('î', 'i').Replace('û', 'u');
        // Decomposing and then dropping non-spacing marks removes the accents the manual mapping
        // did not cover, e.g. "é" becomes "e".
        s = s.Normalize(System.Text.NormalizationForm.FormD);
        s = new string(s.Where(ch => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch)
            != System.Globalization.UnicodeCategory.NonSpacingMark).ToArray());
        // Runs of whitespace collapse to one space, so "Antalya   Ege" and "antalya ege" give the
        // same key.
        return Regex.Replace(s, @"\s+", " ");
    }

    /// <summary>Kuralın uygulandığı yerin adı: medyanın bulunduğu klasörün adı.</summary>
    public static string FolderOf(string mediaPath)
    {
        // A path with no directory part, or one the Path methods reject, gives "" rather than
        // throwing; Find then returns null.
        try { return Path.GetFileName(Path.GetDirectoryName(mediaPath ?? "") ?? "") ?? ""; }
        catch { return ""; }
    }

    /// <summary>
    /// BÖLÜM / EPİZOD NUMARASI: önce "42. Bölüm" / "Bölüm 42" kalıpları, bulunamazsa
    /// metnin başındaki sayı. Hiçbiri yoksa null.
    /// </summary>
    public static string? EpisodeNumber(params string?[] texts)
    {
        foreach (var t in texts)
        {
            if (string.IsNullOrWhiteSpace(t)) continue;
            // Only the patterns with "Bölüm" are tried across all texts first; the leading-number
            // fallback runs only after every text has failed them.
            var m = BolumDeseni.Match(t!);
            // int.Parse drops leading zeros: "007. Bölüm" gives "7". At most four digits are
            // captured, so the parse cannot overflow.
            if (m.Success) return int.Parse(m.Groups[1].Value).ToString();
            // "Bölüm 7" / "BOLUM7" biçimi.
            m = Regex.Match(t!, @"b[öo]l[üu]m\s*(\d{1,4})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (m.Success) return int.Parse(m.Groups[1].Value).ToString();
        }
        // İsim başındaki 1-4 haneli sayı; ardından başka rakam gelirse sayılmaz.
        foreach (var t in texts)
        {
            // This second pass runs only when no text held a "Bölüm" pattern, so a leading number
            // in the first text never beats a "Bölüm 3" in a later one.
            if (string.IsNullOrWhiteSpace(t)) continue;
            var m = BastakiSayi.Match(t!);
            if (m.Success) return int.Parse(m.Groups[1].Value).ToString();
        }
        return null;
    }

    /// <summary>"42. BÖLÜM" / "42.Bölüm" / "42. bolum"; without the dot only when no number follows, so "Sezon 2 Bölüm 15" is left to "Bölüm 15".</summary>
    private static readonly Regex BolumDeseni =
        new(@"(\d{1,4})\s*(?:\.\s*(?:b[öo]l[üu]m|bolum)|(?:b[öo]l[üu]m|bolum)(?!\s*\d))",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Dosya adı başındaki sayı; baştaki boşluklar atlanıyor. Negatif lookahead — 5 ve daha çok haneli sayı bölüm DEĞİL.
    /// </summary>
    private static readonly Regex BastakiSayi =
        new(@"^\s*(\d{1,4})(?!\d)", RegexOptions.CultureInvariant);

    /// <summary>
    /// One rule per folder key; Clean enforces it.
    /// </summary>
    public sealed class Rule
    {
        public string Folder { get; set; } = "";
        /// <summary>Program adı.</summary>
        public string Name { get; set; } = "";
        /// <summary>En çok <see cref="MaxKjPerRule"/> öğe.</summary>
        public List<MediaKjItem> KjItems { get; set; } = new();
        /// <summary>
        /// This default is local time at construction; Clean keeps whatever value arrives.
        /// </summary>
        public DateTime UpdatedAt { get; set; } = DateTime.Now;
        public string UpdatedBy { get; set; } = "";
    }

    public sealed class Document
    {
        public int Version { get; set; } = 1;
        public List<Rule> Items { get; set; } = new();
    }

    /// <summary>Tablo okunur; eksik/bozuk dosya boş tablo.</summary>
    public static List<Rule> Load(string filePath)
    {
        try
        {
            var fi = new FileInfo(filePath);
            // A missing file is not cached; an empty list is returned each time.
            if (!fi.Exists) return new List<Rule>();
            // Dosya değişmediyse (yol, zaman, boyut) önbellekteki tablonun kopyası döner.
            lock (CacheLock)
                if (_cache is { } c && string.Equals(c.Path, filePath, StringComparison.OrdinalIgnoreCase)
                    && c.Zaman == fi.LastWriteTimeUtc && c.Boyut == fi.Length)
                    return Copy(c.Kurallar);

            // The validator accepts only content that deserializes to a non-null Document, so a
            // corrupt main file can fall back to its backup.
            var text = LanviTec.App.Core.IO.AtomicFile.ReadAllTextWithBackup(filePath,
                m => { try { return System.Text.Json.JsonSerializer.Deserialize<Document>(m, MediaKjDefaults.Json) != null; } catch { return false; } });
            var doc = text == null ? null : System.Text.Json.JsonSerializer.Deserialize<Document>(text, MediaKjDefaults.Json);
            // Loaded items go through the same Clean as saved ones, so a hand-edited file cannot
            // break the limits.
            var kurallar = Clean(doc?.Items ?? new List<Rule>());
            // The cache stores the FileInfo taken before the read; a write during the read leaves
            // a stamp that will differ on the next Load.
            lock (CacheLock) _cache = (filePath, fi.LastWriteTimeUtc, fi.Length, kurallar);
            return Copy(kurallar);
        }
        catch { return new List<Rule>(); }
    }

    public static void Save(string filePath, IEnumerable<Rule> rules)
    {
        var doc = new Document { Items = Clean(rules) };
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        LanviTec.App.Core.IO.AtomicFile.WriteAllText(filePath, JsonSerializer.Serialize(doc, MediaKjDefaults.Json), true);
        // Clearing the cache forces the next Load to read again, even if the write time and length
        // happen to match the old stamp.
        lock (CacheLock) _cache = null;
    }

    /// <summary>Boş/çift klasör, uzun ad, öğe sayısı burada; okuyan hep temiz tabloyu görür.</summary>
    public static List<Rule> Clean(IEnumerable<Rule> rules)
    {
        var sonuc = new List<Rule>();
        var gorulen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var r in rules ?? Enumerable.Empty<Rule>())
        {
            if (r == null) continue;
            var folder = (r.Folder ?? "").Trim();
            // Folders that are empty or longer than 260 characters are dropped silently, not
            // truncated.
            if (folder.Length == 0 || folder.Length > 260) continue;
            var key = Key(folder);
            // The first rule for a key wins; later duplicates are dropped, even if they hold
            // different names or items.
            if (!gorulen.Add(key)) continue;                     // «ANTALYA EGE» ve «antalya ege» iki değil, BİR
            var name = (r.Name ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            // Line breaks become spaces, so the name stays on one line; it is then cut to 200
            // characters.
            if (name.Length > 200) name = name.Substring(0, 200);
            sonuc.Add(new Rule
            {
                Folder = folder,
                Name = name,
                // Sabit türler atlanır; en çok MaxKjPerRule öğe.
                KjItems = (r.KjItems ?? new List<MediaKjItem>())
                    .Where(k => k != null && !MediaKjDefaults.IsFixedType(k.Type))
                    .Take(MaxKjPerRule).ToList(),
                UpdatedAt = r.UpdatedAt,
                UpdatedBy = r.UpdatedBy ?? "",
            });
            // The cap counts kept rules, so skipped empty or duplicate entries do not use up the
            // 2000 slots.
            if (sonuc.Count >= MaxRules) break;
        }
        return sonuc;
    }

    /// <summary>Medyanın klasörüne uyan kural — yoksa null.</summary>
    public static Rule? Find(string rulesFile, string mediaPath)
    {
        if (string.IsNullOrWhiteSpace(rulesFile) || string.IsNullOrWhiteSpace(mediaPath)) return null;
        var key = Key(FolderOf(mediaPath));
        // Every call runs Load, which returns a fresh copy even on a cache hit, and compares keys,
        // so stored folder spelling does not matter.
        return key.Length == 0 ? null
            : Load(rulesFile).FirstOrDefault(r => Key(r.Folder) == key);
    }

    /// <summary>Program adı: kural varsa ad, değilse klasör adı.</summary>
    public static string ProgramName(string rulesFile, string mediaPath)
    {
        var r = Find(rulesFile, mediaPath);
        // A rule with an empty name still falls back to the folder name; its caption items are
        // reached through Find.
        return (r != null && r.Name.Length > 0) ? r.Name : FolderOf(mediaPath);
    }

    private static List<Rule> Copy(List<Rule> rules) => rules.Select(r => new Rule
    {
        Folder = r.Folder,
        Name = r.Name,
        KjItems = r.KjItems.Select(MediaKjDefaults.Clone).ToList(),
        UpdatedAt = r.UpdatedAt,
        UpdatedBy = r.UpdatedBy,
    }).ToList();
}
