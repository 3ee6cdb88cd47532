/*
 * Keeps per-media-file defaults (KJ items plus video, overlay and symbol settings) in one JSON
 * file keyed by normalized path, and applies them when a file becomes a playlist item. Load reads
 * the file through a backup-aware reader, drops fixed-type and surplus KJs, caches the parsed map
 * together with the file's path, write time and size, and hands callers deep copies; Save writes
 * atomically and clears that cache. ApplyToNewPlaylistItem chains Load, For and the program rules
 * run through Personalize and FillPlaceholders, deduplicates by Identity and finishes with
 * ResolveLayerConflicts. Merge combines KJ lists by mode, and SetSymbols loads strictly so that a
 * read failure aborts instead of saving an empty map over the file.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;
using LanviTec.App.Core.IO;
using LanviTec.App.Models;

namespace LanviTec.App.Core.Media;

public static class MediaKjDefaults
{
    public const string FileName = "medya-kj-varsayilan.json";
    /// <summary>
    /// Load keeps only the first 20 non-fixed KJs of each entry and silently drops the rest.
    /// </summary>
    public const int MaxKjPerMedia = 20;
    /// <summary>
    /// Inclusive range of user layers, 100 to 579, which gives 480 layers for ResolveLayerConflicts
    /// to search.
    /// </summary>
    public const int FirstUserLayer = 100;
    public const int LastUserLayer = 579;

    /// <summary>
    /// Merge matches these values exactly and case-sensitively; any other mode string, including
    /// "Ekle", falls through to the add behaviour.
    /// </summary>
    public const string ModeAdd = "ekle";
    public const string ModeReplace = "degistir";
    public const string ModeRemove = "kaldir";

    /// <summary>
    /// Shared by file reads, file writes and Clone; the UnicodeRanges.All encoder leaves Turkish
    /// letters unescaped in the written JSON.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        // Tüm alanları yaz (null olanları da).
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
    };

    /// <summary>
    /// Fixed types are never read from the file, never accepted as incoming in Merge and never
    /// moved by ResolveLayerConflicts.
    /// </summary>
    private static readonly HashSet<string> FixedTypes =
        new(StringComparer.OrdinalIgnoreCase) { "live_logo", "news_ticker", "normal_logo", "ad_logo" };

    /// <summary>
    /// Null becomes empty and the value is trimmed, so " Live_Logo " counts as fixed.
    /// </summary>
    public static bool IsFixedType(string? type) => FixedTypes.Contains((type ?? "").Trim());

    /// <summary>
    /// Converts slashes to backslashes, collapses doubled backslashes and strips trailing ones. For
    /// example "C:/a//b/" becomes "C:\a\\b\", then "C:\a\b\", then "C:\a\b". Map keys are compared
    /// case-insensitively.
    /// </summary>
    public static string NormalizeKey(string? path)
    {
        var s = (path ?? "").Trim().Replace('/', '\\');
        // A path that begins with "\\" skips the collapsing entirely, so a UNC path keeps any
        // inner doubled backslashes.
        while (s.Contains("\\\\", StringComparison.Ordinal) && !s.StartsWith("\\\\", StringComparison.Ordinal))
            s = s.Replace("\\\\", "\\", StringComparison.Ordinal);
        return s.TrimEnd('\\');
    }

    /// <summary>
    /// Templates are identified by Source and other items by SourceKjId, never by Id. Two copies
    /// with different Ids but the same source therefore collide when Merge and
    /// ApplyToNewPlaylistItem deduplicate.
    /// </summary>
    public static string Identity(MediaKjItem k)
        => string.Equals(k.Type, "sablon", StringComparison.OrdinalIgnoreCase)
            ? "sablon:" + k.Source
            : "kart:" + k.SourceKjId;

    // ---- Yer tutucu doldurma --------------------------------------------------------------

    public static string FillPlaceholders(string? text, MediaFile media, string? programName = null)
    {
        // Text without '{' is returned unchanged, and null becomes "".
        if (string.IsNullOrEmpty(text) || text.IndexOf('{') < 0) return text ?? "";
        string folder = "", file = "";
        // Takes the name of the file's parent directory; invalid path characters throw, and the
        // catch leaves the value empty.
        try { folder = Path.GetFileName(Path.GetDirectoryName(media.FilePath ?? "") ?? "") ?? ""; } catch { }
        try { file = Path.GetFileNameWithoutExtension(media.FilePath ?? "") ?? ""; } catch { }
        // Falls back to FileName when FilePath yields no name.
        if (string.IsNullOrEmpty(file)) file = Path.GetFileNameWithoutExtension(media.FileName ?? "");

        // The duration is rounded to whole seconds and negatives are clamped to zero. Hours come
        // from TotalHours, so 90061.4 s is shown as 25:01:01 rather than wrapping at a day.
        var d = TimeSpan.FromSeconds(Math.Round(Math.Max(0, media.DurationSeconds)));
        string sure = $"{(int)d.TotalHours:00}:{d.Minutes:00}:{d.Seconds:00}";
        // The episode number may be null, and {bolumno} and {bolum} both handle that case below.
        string bolum = ProgramNames.EpisodeNumber(media.Title, file, media.FileName);
        string program = string.IsNullOrWhiteSpace(programName) ? folder : programName.Trim();

        // Replacements run one after another, so a substituted value that contains a later token
        // is expanded as well. {bolum} becomes "7. Bölüm" when an episode number exists and the
        // display title otherwise.
        return text
            .Replace("{program}", program, StringComparison.OrdinalIgnoreCase)
            .Replace("{bolumno}", bolum ?? "", StringComparison.OrdinalIgnoreCase)
            .Replace("{bolum}", bolum != null ? bolum + ". Bölüm" : (media.DisplayTitle ?? ""), StringComparison.OrdinalIgnoreCase)
            .Replace("{baslik}", media.DisplayTitle ?? "", StringComparison.OrdinalIgnoreCase)
            .Replace("{klasor}", folder, StringComparison.OrdinalIgnoreCase)
            .Replace("{dosya}", file, StringComparison.OrdinalIgnoreCase)
            .Replace("{kategori}", media.CategoryName ?? "", StringComparison.OrdinalIgnoreCase)
            .Replace("{sure}", sure, StringComparison.OrdinalIgnoreCase);
    }

    // Bir şablon KJ'yi, bir medyanın tek örneği için kişiselleştirir: yer tutucular doldurulur,
    // yeni kimlik verilir, template_data değerlerindeki yer tutucular da doldurulur.
    public static MediaKjItem Personalize(MediaKjItem template, MediaFile media, string? programName = null)
    {
        // The JSON round-trip copy means the template item itself is never modified.
        var k = Clone(template);
        // A fresh Id makes each personalized instance distinct, while Identity still matches the
        // template because it does not use Id.
        k.Id = Guid.NewGuid().ToString();
        k.Text = FillPlaceholders(k.Text, media, programName);
        k.TextLine1 = FillPlaceholders(k.TextLine1, media, programName);
        k.TextLine2 = FillPlaceholders(k.TextLine2, media, programName);
        // The search starts at index 1 to skip the opening brace of the JSON object, so it only
        // finds a brace inside the data. An earlier pattern is kept so that re-personalizing
        // starts from the unfilled text.
        if (!string.IsNullOrWhiteSpace(k.TemplateData) && k.TemplateData.IndexOf('{', 1) >= 0)
        {
            // Şablonun özgün verisi desen olarak korunur.
            k.TemplateDataPattern = template.TemplateDataPattern ?? template.TemplateData;
        }
        if (!string.IsNullOrWhiteSpace(k.TemplateData))
        {
            try
            {
                // TemplateData must be a flat JSON object of string values. Anything else throws,
                // and the catch leaves it as it was. The rewritten text uses only the shared
                // encoder, so it is not indented.
                var dict = (JsonSerializer.Deserialize<Dictionary<string, string>>(k.TemplateData)
                            ?? new Dictionary<string, string>())
                    .ToDictionary(x => x.Key, x => FillPlaceholders(x.Value, media, programName));
                k.TemplateData = JsonSerializer.Serialize(dict, new JsonSerializerOptions { Encoder = Json.Encoder });
            }
            catch { /* bozuksa dokunma */ }
        }
        return k;
    }

    /// <summary>
    /// Copies only what serializes under the shared options.
    /// </summary>
    public static MediaKjItem Clone(MediaKjItem k)
        => JsonSerializer.Deserialize<MediaKjItem>(JsonSerializer.Serialize(k, Json), Json)!;

    // ---- Birleştir ------------------------------------------------------------------------

    // Mevcut listeye yeni KJ'leri mode göre işler. Sabit türleri korur (tüm modlarda).
    public static List<MediaKjItem> Merge(
        IEnumerable<MediaKjItem> existing,
        IEnumerable<MediaKjItem> added,
        string mode,
        IReadOnlyCollection<string>? removeIdentities = null)
    {
        // Null entries are dropped from both lists.
        var current = (existing ?? Enumerable.Empty<MediaKjItem>()).Where(x => x != null).ToList();
        // Fixed types in the incoming list are discarded, so fixed items can only come from the
        // existing list.
        var incoming = (added ?? Enumerable.Empty<MediaKjItem>())
            .Where(x => x != null && !IsFixedType(x.Type)).ToList();
        var incomingKeys = new HashSet<string>(incoming.Select(Identity), StringComparer.Ordinal);

        switch (mode)
        {
            // Keeps existing fixed items, drops every other existing item and appends the incoming
            // items in their own order.
            case ModeReplace:
                // Sabit türler (canlı/normal/ad logo, kayan yazı) korunur.
                return current.Where(x => IsFixedType(x.Type)).Concat(incoming).ToList();

            case ModeRemove:
                // With no identities given, every non-fixed item is removed.
                if (removeIdentities == null || removeIdentities.Count == 0)
                    return current.Where(x => IsFixedType(x.Type)).ToList();
                var toRemove = new HashSet<string>(removeIdentities, StringComparer.Ordinal);
                return current.Where(x => IsFixedType(x.Type) || !toRemove.Contains(Identity(x))).ToList();

            case ModeAdd:
            default:
                // Yenilerle aynı kimliğe sahip mevcutlar çıkarılır; yeniler sona eklenir.
                return current.Where(x => IsFixedType(x.Type) || !incomingKeys.Contains(Identity(x)))
                              .Concat(incoming).ToList();
        }
    }

    // Başka bir KJ ile aynı katmanı paylaşan şablon KJ'ler boş bir kullanıcı katmanına taşınır.
    public static void ResolveLayerConflicts(List<MediaKjItem> items, IEnumerable<int>? reservedLayers = null)
    {
        const int first = FirstUserLayer, count = LastUserLayer - FirstUserLayer + 1;
        // dolu holds the layers claimed so far in the walk, while kullanilan starts with every
        // layer used by enabled non-fixed items and grows as items move. ayrilmis lists layers to
        // avoid when possible.
        var dolu = new HashSet<int>();
        var ayrilmis = new HashSet<int>(reservedLayers ?? Enumerable.Empty<int>());
        var kullanilan = new HashSet<int>(items.Where(x => x.IsEnabled && !IsFixedType(x.Type)).Select(x => x.Layer));
        foreach (var k in items.Where(x => x.IsEnabled && !IsFixedType(x.Type)))
        {
            // The first item on a layer keeps it, and only later duplicates are considered. A
            // duplicate that is not a template stays where it is.
            if (dolu.Add(k.Layer)) continue;

            // Önce ayrılmış olmayan, yoksa herhangi bir boş katman seçilir.
            if (string.Equals(k.Type, "sablon", StringComparison.OrdinalIgnoreCase))
            {
                // FirstOrDefault returns 0 when nothing matches, and 0 lies outside 100..579, so
                // it means "no free layer". The retry ignores reservations, and if all 480 layers
                // are used the layer is left unchanged. Example: templates on 100, 100 and 101
                // move the second one to 102.
                int g = Enumerable.Range(first, count).FirstOrDefault(l => !kullanilan.Contains(l) && !ayrilmis.Contains(l));
                if (g == 0) g = Enumerable.Range(first, count).FirstOrDefault(l => !kullanilan.Contains(l));
                if (g != 0) { k.Layer = g; dolu.Add(g); kullanilan.Add(g); }
            }
        }
    }

    // ---- Dosya ----------------------------------------------------------------------------

    // Dönen harita önbelleğin kopyasıdır; Save tam haritayı yazar. A read error gives an empty
    // map, or with strict is thrown, so a caller that saves the map back cannot wipe the file.
    public static Dictionary<string, Entry> Load(string filePath, bool strict = false)
    {
        try
        {
            var fi = new FileInfo(filePath);
            // A missing file gives an empty map and is not cached.
            if (!fi.Exists) return NewMap();
            // The cache is reused only when the path (ignoring case), the write time and the size
            // all match.
            lock (CacheLock)
                if (_cache is { } c && string.Equals(c.filePath, filePath, StringComparison.OrdinalIgnoreCase)
                                    && c.stamp == fi.LastWriteTimeUtc && c.size == fi.Length)
                    return Copy(c.map);

            // Dosya bozuksa yedekten okunur.
            var json = AtomicFile.ReadAllTextWithBackup(filePath, metin =>
            {
                // The backup reader accepts a text only if it deserializes to a non-null Document.
                try { return JsonSerializer.Deserialize<Document>(metin, Json) != null; }
                catch { return false; }
            });
            var map = NewMap();
            if (json != null)
            {
                var doc = JsonSerializer.Deserialize<Document>(json, Json) ?? new Document();
                foreach (var e in doc.Items ?? new List<Entry>())
                {
                    if (e == null || string.IsNullOrWhiteSpace(e.FilePath)) continue;
                    // A null KjItems list becomes empty, and fixed types are removed before the
                    // cap is applied.
                    e.KjItems = (e.KjItems ?? new List<MediaKjItem>()).Where(x => x != null && !IsFixedType(x.Type))
                        .Take(MaxKjPerMedia).ToList();
                    // Empty symbol settings are stored as null, so they do not count toward
                    // HasContent.
                    e.Symbols = e.Symbols == null || e.Symbols.IsEmpty ? null : e.Symbols.Clean();
                    // İçeriği olmayan kayıt atlanır.
                    if (e.HasContent) map[NormalizeKey(e.FilePath)] = e;
                }
            }
            lock (CacheLock) _cache = (filePath, fi.LastWriteTimeUtc, fi.Length, map);
            // Returning a copy keeps callers' edits out of the cache.
            return Copy(map);
        }
        catch when (!strict) { return NewMap(); }
    }

    public static void Save(string filePath, Dictionary<string, Entry> map)
    {
        // Entries without content are dropped, and sorting by path keeps the file output stable.
        var doc = new Document { Items = map.Values.Where(e => e.HasContent).OrderBy(e => e.FilePath, StringComparer.OrdinalIgnoreCase).ToList() };
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        AtomicFile.WriteAllText(filePath, JsonSerializer.Serialize(doc, Json), true);
        // Clearing the cache makes the next Load re-read the file just written.
        lock (CacheLock) _cache = null;
    }

    /// <summary>
    /// Each call goes through Load, which is usually served from the cache, and returns clones with
    /// fresh Ids, so stored items are never shared.
    /// </summary>
    public static List<MediaKjItem> For(string defaultsFile, string mediaPath)
    {
        if (string.IsNullOrWhiteSpace(mediaPath)) return new List<MediaKjItem>();
        return Load(defaultsFile).TryGetValue(NormalizeKey(mediaPath), out var e)
            ? e.KjItems.Select(k => { var c = Clone(k); c.Id = Guid.NewGuid().ToString(); return c; }).ToList()
            : new List<MediaKjItem>();
    }

    // Bir medyanın kayıtlı video ve yazı ayarlarını yeni öğeye uygular; sonra KJ'leri ekler.
    public static int ApplyToNewPlaylistItem(PlaylistItem item, string defaultsFile)
    {
        try
        {
            // Only file-sourced items get defaults, and a null SourceType counts as a file.
            if (item == null || !string.Equals(item.SourceType ?? "file", "file", StringComparison.OrdinalIgnoreCase)) return 0;
            // Video and overlay each call Load separately; the second call is answered from the
            // cache.
            if (!string.IsNullOrWhiteSpace(item.FilePath) && Load(defaultsFile).TryGetValue(NormalizeKey(item.FilePath), out var savedVideo)
                && savedVideo.Video != null) savedVideo.Video.ApplyTo(item);
            // Yazı / logo / geçiş.
            if (!string.IsNullOrWhiteSpace(item.FilePath) && Load(defaultsFile).TryGetValue(NormalizeKey(item.FilePath), out var savedOverlay)
                && savedOverlay.Overlay != null) savedOverlay.Overlay.ApplyTo(item);
            var incoming = For(defaultsFile, item.FilePath);
            // Program (dizi) kuralı: o klasörün bütün bölümlerine aynı KJ seti, her bölüm kendi değerleriyle doldurulur.
            // Aynı kimlikli KJ zaten varsa eklenmez.
            var pkural = ProgramNames.Find(ProgramNames.FileNextTo(defaultsFile), item.FilePath);
            if (pkural != null && pkural.KjItems.Count > 0)
            {
                // An empty rule name falls back to the media's folder name.
                string program = pkural.Name.Length > 0 ? pkural.Name : ProgramNames.FolderOf(item.FilePath);
                var have = new HashSet<string>(incoming.Select(Identity), StringComparer.Ordinal);
                foreach (var pk in pkural.KjItems)
                {
                    var kj = Personalize(pk, item, program);
                    // Personalized KJs whose identity is already stored are skipped.
                    if (have.Add(Identity(kj))) incoming.Add(kj);
                }
            }
            if (incoming.Count == 0) return 0;
            item.MediaKjItems ??= new List<MediaKjItem>();
            // KJs the item already carries, by identity, are not added twice.
            var existing = new HashSet<string>(item.MediaKjItems.Select(Identity), StringComparer.Ordinal);
            int added = 0;
            foreach (var k in incoming)
                if (existing.Add(Identity(k))) { item.MediaKjItems.Add(k); added++; }
            // Layer conflicts are resolved over the item's whole KJ list, including items that
            // were already there.
            ResolveLayerConflicts(item.MediaKjItems);
            return added;
        }
        catch { return 0; }
    }

    public static MediaSymbolSettings? SymbolsFor(string defaultsFile, string mediaPath)
    {
        if (string.IsNullOrWhiteSpace(mediaPath)) return null;
        try
        {
            // Reads the live cached map instead of a copy, so nothing here may modify it. On a
            // cache miss, Load refills the cache and the map is read again; a missing or
            // unreadable file gives null.
            var map = Cached(defaultsFile);
            if (map == null) { Load(defaultsFile); map = Cached(defaultsFile); }
            return map != null && map.TryGetValue(NormalizeKey(mediaPath), out var e) ? e.Symbols?.Clean() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns how many paths actually changed and saves only when at least one did.
    /// </summary>
    public static int SetSymbols(string defaultsFile, IEnumerable<string> mediaPaths, MediaSymbolSettings? symbols, string? updatedBy)
    {
        // Boş sembol ayarı, ayarın kaldırılması sayılır.
        var normalized = symbols?.Clean();
        if (normalized != null && normalized.IsEmpty) normalized = null;

        var map = Load(defaultsFile, true);
        // Settings are compared by their serialized form, with "" standing for no symbols.
        string fingerprint = normalized == null ? "" : JsonSerializer.Serialize(normalized);
        int changed = 0;
        // Paths are trimmed and deduplicated ignoring case before normalization, so "a/b" and
        // "a\b" both pass. The second is skipped because its fingerprint already matches once the
        // first has been applied.
        foreach (var raw in (mediaPaths ?? Enumerable.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            string key = NormalizeKey(raw);
            map.TryGetValue(key, out var existing);
            string current = existing?.Symbols == null ? "" : JsonSerializer.Serialize(existing.Symbols.Clean());
            // An unchanged path is skipped without touching UpdatedAt.
            if (current == fingerprint) continue;
            // A new entry keeps the raw trimmed path as its FilePath.
            existing ??= map[key] = new Entry { FilePath = raw };
            existing.Symbols = normalized?.Clean();
            existing.UpdatedAt = DateTime.Now;
            existing.UpdatedBy = updatedBy ?? "";
            // KJ'si yoksa ve sembolü de kalmadıysa kaydı tamamen kaldır.
            if (!existing.HasContent) map.Remove(key);
            changed++;
        }
        if (changed > 0) Save(defaultsFile, map);
        return changed;
    }

    /// <summary>
    /// Returns the cache's own map, not a copy.
    /// </summary>
    private static Dictionary<string, Entry>? Cached(string filePath)
    {
        var fi = new FileInfo(filePath);
        if (!fi.Exists) return null;
        lock (CacheLock)
            return _cache is { } c && string.Equals(c.filePath, filePath, StringComparison.OrdinalIgnoreCase)
                   && c.stamp == fi.LastWriteTimeUtc && c.size == fi.Length ? c.map : null;
    }

    /// <summary>
    /// Keys are case-insensitive to match NormalizeKey's Windows-style paths.
    /// </summary>
    private static Dictionary<string, Entry> NewMap() => new(StringComparer.OrdinalIgnoreCase);

    // Önbelleğin referansını dışarı sızdırmayalım.
    private static Dictionary<string, Entry> Copy(Dictionary<string, Entry> map)
    {
        // KJs are cloned and each setting goes through Clamped or Clean, so the result shares no
        // KJ objects with the cache.
        var result = NewMap();
        foreach (var (key, e) in map)
            result[key] = new Entry
            {
                FilePath = e.FilePath,
                UpdatedAt = e.UpdatedAt,
                UpdatedBy = e.UpdatedBy,
                KjItems = e.KjItems.Select(Clone).ToList(),
                Video = e.Video?.Clamped(),
                Overlay = e.Overlay?.Clean(),
                Symbols = e.Symbols?.Clean(),
            };
        return result;
    }
    /// <summary>
    /// Only one file is cached at a time; loading another path replaces the entry.
    /// </summary>
    private static (string filePath, DateTime stamp, long size, Dictionary<string, Entry> map)? _cache;
    private static readonly object CacheLock = new();

    public sealed class Entry
    {
        public string FilePath { get; set; } = "";
        public DateTime UpdatedAt { get; set; } = DateTime.Now;
        public string UpdatedBy { get; set; } = "";
        public List<MediaKjItem> KjItems { get; set; } = new();
        // O medyanın video ayarı.
        public MediaVideoSettings? Video { get; set; }
        // Yazı / logo / geçiş ayarı.
        public MediaOverlaySettings? Overlay { get; set; }
        // Sembol ayarları.
        public MediaSymbolSettings? Symbols { get; set; }
        // KJ, video, yazı ya da sembol ayarından biri varsa kayıt anlamlıdır.
        [JsonIgnore]
        public bool HasContent => (KjItems != null && KjItems.Count > 0) || Video != null || (Overlay != null && !Overlay.IsEmpty) || (Symbols != null && !Symbols.IsEmpty);
    }

    public sealed class Document
    {
        /// <summary>
        /// Written as 1 and not checked when read.
        /// </summary>
        public int Version { get; set; } = 1;
        public List<Entry> Items { get; set; } = new();
    }
}
