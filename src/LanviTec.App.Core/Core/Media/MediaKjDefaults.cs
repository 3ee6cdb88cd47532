using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using LanviTec.App.Core.IO;
using LanviTec.App.Models;

namespace LanviTec.App.Core.Media;

/// <summary>
/// Her medya dosyasının (ör. dizi!\yemin!\e_001.mp4) KEND.MODEL yansıması:
/// ses/video seçenekleri + rumuz karosu KJ'ler. Yayın listesine bu medyayla
/// ekleme yapılınca ORADAN otomatik gelir; üzerinde değiştire değiştire
/// her seferinde elle kurmaya gerek kalmaz.
/// </summary>
public static class MediaKjDefaults
{
    public const string FileName = "medya-kj-varsayilan.json";
    public const int MaxKjPerMedia = 20;
    public const int FirstUserLayer = 100;
    public const int LastUserLayer = 579;
    public const string ModeAdd = "ekle";
    public const string ModeReplace = "degistir";
    public const string ModeRemove = "kaldir";

    public sealed class Entry
    {
        public string FilePath { get; set; } = "";
        public DateTime UpdatedAt { get; set; } = DateTime.Now;
        public string UpdatedBy { get; set; } = "";
        public List<MediaKjItem> KjItems { get; set; } = [];
        public MediaVideoSettings? Video { get; set; }
        /// <summary>Canlı altyazı/bant ayarı — bu dosyaya gelince ORADAN uygulanır; elle giriş yok.</summary>
        public MediaOverlaySettings? Overlay { get; set; }
        /// <summary>Sabit semboller.</summary>
        public MediaSymbolSettings? Symbols { get; set; }
        [System.Text.Json.Serialization.JsonIgnore]
        public bool HasContent => (KjItems != null && KjItems.Count > 0) || Video != null || (Overlay != null && !Overlay.IsEmpty) || (Symbols != null && !Symbols.IsEmpty);
    }

    public sealed class Document
    {
        public int Version { get; set; } = 1;
        public List<Entry> Items { get; set; } = [];
    }

    public static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never,
        Encoder = JavaScriptEncoder.Create(System.Text.Unicode.UnicodeRanges.All)
    };

    private static readonly HashSet<string> FixedTypes = new(StringComparer.OrdinalIgnoreCase)
        { "live_logo", "news_ticker", "normal_logo", "ad_logo" };

    public static bool IsFixedType(string? type) => FixedTypes.Contains((type ?? "").Trim());

    /// <summary>Medya yolunu tutarlı bir anahtar biçimine indirger (slash, tekrarlar, sonrası).</summary>
    public static string NormalizeKey(string? path)
    {
        string value = (path ?? "").Trim().Replace('/', '\\');
        // Collapses runs of backslashes into one, but a leading "\\" (UNC share) stops the loop so
        // the share prefix is never flattened; such a path keeps any inner doubles. Example:
        // "a//b\\\c/" becomes "a\b\c".
        while (value.Contains("\\\\", StringComparison.Ordinal) && !value.StartsWith("\\\\", StringComparison.Ordinal))
            value = value.Replace("\\\\", "\\", StringComparison.Ordinal);
        return value.TrimEnd('\\');
    }

    /// <summary>KJ'nin kimlik anahtarı: şablonlar kaynaklarına, kartlar kaynak KJ kimliğine göre.</summary>
    public static string Identity(MediaKjItem k)
        => string.Equals(k.Type, "sablon", StringComparison.OrdinalIgnoreCase)
            ? "sablon:" + k.Source
            : "kart:" + k.SourceKjId;

    /// <summary>
    /// KJ metinlerindeki {program} {bolum} {bolumno} {baslik} {klasor} {dosya} {kategori} {sure}
    /// kalıplarını, KJ'nin takıldığı İÇERİĞE göre doldurur. Böylece aynı şablon her bölüme ayrı uygulanabilir.
    /// </summary>
    public static string FillPlaceholders(string? text, MediaFile media, string? programName = null)
    {
        if (string.IsNullOrEmpty(text) || text!.IndexOf('{') < 0) return text ?? "";
        string folder = "";
        string file = "";
        try { folder = Path.GetFileName(Path.GetDirectoryName(media.FilePath ?? "") ?? "") ?? ""; } catch { }
        try { file = Path.GetFileNameWithoutExtension(media.FilePath ?? "") ?? ""; } catch { }
        if (string.IsNullOrEmpty(file)) file = Path.GetFileNameWithoutExtension(media.FileName ?? "");
        double totalSeconds = Math.Max(0, media.DurationSeconds);
        // Duration is rounded to whole seconds and negatives clamp to zero; hours are not wrapped,
        // so 90061 s gives "25:01:01".
        var ts = TimeSpan.FromSeconds(Math.Round(totalSeconds));
        string sure = $"{(int)ts.TotalHours:00}:{ts.Minutes:00}:{ts.Seconds:00}";
        // Bölüm numarası başlık→dosya→dosya adı sırasıyla aranır; bulunamazsa {bolumno} boş, {bolum} medya başlığı olur.
        string? bolumNo = ProgramNames.EpisodeNumber(new[] { media.Title, file, media.FileName });
        // With no program name, the parent folder name stands in, e.g. "e_001.mp4" under "yemin"
        // gives "yemin".
        string prog = string.IsNullOrWhiteSpace(programName) ? folder : programName!.Trim();
        string bolumKalip = bolumNo != null ? (bolumNo + ". Bölüm") : (media.DisplayTitle ?? "");
        return text.Replace("{program}", prog, StringComparison.OrdinalIgnoreCase)
            .Replace("{bolumno}", bolumNo ?? "", StringComparison.OrdinalIgnoreCase)
            .Replace("{bolum}", bolumKalip, StringComparison.OrdinalIgnoreCase)
            .Replace("{baslik}", media.DisplayTitle ?? "", StringComparison.OrdinalIgnoreCase)
            .Replace("{klasor}", folder, StringComparison.OrdinalIgnoreCase)
            .Replace("{dosya}", file, StringComparison.OrdinalIgnoreCase)
            .Replace("{kategori}", media.CategoryName ?? "", StringComparison.OrdinalIgnoreCase)
            .Replace("{sure}", sure, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Şablon KJ → bu medyaya özel KJ: yeni kimlik + kalıplar doldurulmuş metinler/veri.</summary>
    public static MediaKjItem Personalize(MediaKjItem template, MediaFile media, string? programName = null)
    {
        MediaKjItem k = Clone(template);
        k.Id = Guid.NewGuid().ToString();
        k.Text = FillPlaceholders(k.Text, media, programName);
        k.TextLine1 = FillPlaceholders(k.TextLine1, media, programName);
        k.TextLine2 = FillPlaceholders(k.TextLine2, media, programName);
        if (!string.IsNullOrWhiteSpace(k.TemplateData))
        {
            // Kalıp içeren şablon verisinin özgün hâli saklanır.
            if (k.TemplateData.IndexOf('{', 1) >= 0)
                k.TemplateDataPattern = template.TemplateDataPattern ?? template.TemplateData;
            try
            {
                // Data that is not a flat string-to-string JSON object is left unfilled, as the
                // exception is swallowed.
                var values = JsonSerializer.Deserialize<Dictionary<string, string>>(k.TemplateData) ?? new();
                var filled = values.ToDictionary(x => x.Key, x => FillPlaceholders(x.Value, media, programName));
                k.TemplateData = JsonSerializer.Serialize(filled, new JsonSerializerOptions { Encoder = Json.Encoder });
            }
            catch { }
        }
        return k;
    }

    public static MediaKjItem Clone(MediaKjItem k) => JsonSerializer.Deserialize<MediaKjItem>(JsonSerializer.Serialize(k, Json), Json)!;

    /// <summary>
    /// Elle eklemeyi birleştir: ekle (üzerine yaz, aynı şablon varsa o karo atlanır — "tekrar eklenmezse"),
    /// degistir (aynı olanı güncelle, yoksa ekle), kaldir (seçilenleri çıkar).
    /// Sabit semboller bu KJ listesine hiçbir zaman girmez — kutu editöründe ayrı tutulur (MediaSymbolSettings).
    /// </summary>
    public static List<MediaKjItem> Merge(IEnumerable<MediaKjItem> existing, IEnumerable<MediaKjItem> added, string mode,
        IReadOnlyCollection<string>? removeIdentities = null)
    {
        List<MediaKjItem> result = (existing ?? Enumerable.Empty<MediaKjItem>()).Where(x => x != null).ToList();
        List<MediaKjItem> incoming = (added ?? Enumerable.Empty<MediaKjItem>()).Where(x => x != null && !IsFixedType(x.Type)).ToList();
        // Identities use ordinal comparison, so "sablon:" sources differing only in case count as
        // different.
        var incomingIds = new HashSet<string>(incoming.Select(Identity), StringComparer.Ordinal);

        switch (mode)
        {
            case ModeReplace:
                // Bu (kart/şablon) KJ'lerin tamamı değiştirilir; sabitler ayrı tutulur.
                return result.Where(x => IsFixedType(x.Type)).Concat(incoming).ToList();

            case ModeRemove:
                if (removeIdentities == null || removeIdentities.Count == 0)
                    return result.Where(x => IsFixedType(x.Type)).ToList();
                var toRemove = new HashSet<string>(removeIdentities, StringComparer.Ordinal);
                return result.Where(x => IsFixedType(x.Type) || !toRemove.Contains(Identity(x))).ToList();

            default: // ModeAdd — mevcutlar korunur; aynı kimlik (aynı şablon/kart) olanlar atlanır.
                // Add drops existing items with the same identity and appends the incoming copy,
                // so the newer version wins and moves to the end.
                return result.Where(x => IsFixedType(x.Type) || !incomingIds.Contains(Identity(x)))
                             .Concat(incoming).ToList();
        }
    }

    /// <summary>Aynı layer'a düşen şablon KJ'leri (player'da katmanlar örtüşür) yeniden dağıtır; sabit semboller dokunulmaz.</summary>
    public static void ResolveLayerConflicts(List<MediaKjItem> items, IEnumerable<int>? reservedLayers = null)
    {
        var occupied = new HashSet<int>();
        var reserved = new HashSet<int>(reservedLayers ?? Enumerable.Empty<int>());
        var used = new HashSet<int>(items.Where(x => x.IsEnabled && !IsFixedType(x.Type)).Select(x => x.Layer));
        foreach (MediaKjItem k in items.Where(x => x.IsEnabled && !IsFixedType(x.Type)))
        {
            // The first item on a layer keeps it; only later duplicates are moved, so list order
            // decides who stays. Disabled items and fixed types neither claim nor move.
            if (!occupied.Contains(k.Layer)) { occupied.Add(k.Layer); continue; }
            // Yalnızca şablon KJ'ler boş bir kullanıcı katmanına taşınır.
            if (string.Equals(k.Type, "sablon", StringComparison.OrdinalIgnoreCase))
            {
                // Searches 100..579 (480 layers) for the first layer that no enabled item uses and
                // that is not reserved; FirstOrDefault returns 0 when none is found, which is why 0
                // means "no free layer".
                int free = Enumerable.Range(FirstUserLayer, LastUserLayer - FirstUserLayer + 1)
                                     .FirstOrDefault(l => !used.Contains(l) && !reserved.Contains(l));
                // If every free layer is reserved, the reservation is ignored and any unused user
                // layer is taken.
                if (free == 0) free = Enumerable.Range(FirstUserLayer, LastUserLayer - FirstUserLayer + 1)
                                                .FirstOrDefault(l => !used.Contains(l));
                if (free != 0) { k.Layer = free; occupied.Add(free); used.Add(free); }
            }
        }
    }

    private static readonly object CacheLock = new();
    private static (string File, DateTime Modified, long Length, Dictionary<string, Entry> Map)? _cache;

    /// <summary>A read error gives an empty map, or with <paramref name="strict"/> is thrown, so a caller that saves the map back cannot wipe the file.</summary>
    public static Dictionary<string, Entry> Load(string filePath, bool strict = false)
    {
        try
        {
            var fi = new FileInfo(filePath);
            if (!fi.Exists) return NewMap();
            // The cache is reused only when path, UTC write time and length all match; any write
            // through Save also clears it.
            lock (CacheLock)
                if (_cache is { } c
                    && string.Equals(c.File, filePath, StringComparison.OrdinalIgnoreCase)
                    && c.Modified == fi.LastWriteTimeUtc && c.Length == fi.Length)
                    return Copy(c.Map);
            // The validator accepts a candidate only if it parses as a Document, letting the
            // backup be used when the main file is unreadable.
            string? json = AtomicFile.ReadAllTextWithBackup(filePath, candidate =>
            {
                try { return JsonSerializer.Deserialize<Document>(candidate, Json) != null; } catch { return false; }
            });
            var map = NewMap();
            if (json != null)
            {
                var doc = JsonSerializer.Deserialize<Document>(json, Json) ?? new Document();
                foreach (Entry entry in doc.Items ?? [])
                {
                    if (entry == null || string.IsNullOrWhiteSpace(entry.FilePath)) continue;
                    // Fixed symbol types are dropped here and capped at MaxKjPerMedia, so a
                    // hand-edited file cannot bring symbols into the KJ list or exceed 20 items
                    // per media.
                    entry.KjItems = (entry.KjItems ?? []).Where(x => x != null && !IsFixedType(x.Type)).Take(MaxKjPerMedia).ToList();
                    entry.Symbols = entry.Symbols == null || entry.Symbols.IsEmpty ? null : entry.Symbols.Clean();
                    // Entries with nothing left after cleaning are not kept; keys are normalized,
                    // so two spellings of one path collapse to the last entry read.
                    if (entry.HasContent) map[NormalizeKey(entry.FilePath)] = entry;
                }
            }
            lock (CacheLock)
                _cache = (filePath, fi.LastWriteTimeUtc, fi.Length, map);
            return Copy(map);
        }
        catch when (!strict)
        {
            return NewMap();
        }
    }

    public static void Save(string filePath, Dictionary<string, Entry> map)
    {
        // Only entries with content are written, sorted by path so the file stays stable across
        // saves.
        var doc = new Document { Items = map.Values.Where(e => e.HasContent).OrderBy(e => e.FilePath, StringComparer.OrdinalIgnoreCase).ToList() };
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        AtomicFile.WriteAllText(filePath, JsonSerializer.Serialize(doc, Json), true);
        lock (CacheLock) { _cache = null; }
    }

    /// <summary>Belirli bir medya için KJ listesi; yayınlanmış liste kimlikleri medyanınki olsa bile yeni kimlikli kopya.</summary>
    public static List<MediaKjItem> For(string defaultsFile, string mediaPath)
    {
        if (string.IsNullOrWhiteSpace(mediaPath)) return [];
        Dictionary<string, Entry> map = Load(defaultsFile);
        if (!map.TryGetValue(NormalizeKey(mediaPath), out Entry? entry)) return [];
        return entry.KjItems.Select(k =>
        {
            MediaKjItem copy = Clone(k);
            // Each call returns fresh ids, so two playlist items from the same media never share
            // KJ ids.
            copy.Id = Guid.NewGuid().ToString();
            return copy;
        }).ToList();
    }

    /// <summary>Yeni yayın listesi kaydı eklenirken çağrılır: medyanın video ve KJ varsayılanlarını otomatik işler.</summary>
    public static int ApplyToNewPlaylistItem(PlaylistItem item, string defaultsFile)
    {
        int added = 0;
        try
        {
            // Only file sources get defaults; a null SourceType is treated as a file.
            if (item == null || !string.Equals(item.SourceType ?? "file", "file", StringComparison.OrdinalIgnoreCase))
                return 0;
            // 1) Video/ses seçenekleri
            if (!string.IsNullOrWhiteSpace(item.FilePath) && Load(defaultsFile).TryGetValue(NormalizeKey(item.FilePath), out var v1) && v1.Video != null)
                v1.Video.ApplyTo(item);
            // 1b) Canlı altyazı/bant
            if (!string.IsNullOrWhiteSpace(item.FilePath) && Load(defaultsFile).TryGetValue(NormalizeKey(item.FilePath), out var v2) && v2.Overlay != null)
                v2.Overlay.ApplyTo(item);
            // 2) Medyaya kayıtlı KJ listesi
            var items = For(defaultsFile, item.FilePath);
            // 2b) Varsayılanlar dosyasının yanındaki program adı tanımında bu dosyaya uyan KJ şablonları varsa
            //     içeriğe göre doldurulup eklenir; aynı kimlik tekrar eklenmez.
            var rule = ProgramNames.Find(ProgramNames.FileNextTo(defaultsFile), item.FilePath);
            if (rule != null && rule.KjItems.Count > 0)
            {
                string prog = rule.Name.Length > 0 ? rule.Name : ProgramNames.FolderOf(item.FilePath);
                // Personalized templates are skipped when their identity is already among the
                // media's own KJs, so stored defaults take precedence.
                var seen = new HashSet<string>(items.Select(Identity), StringComparer.Ordinal);
                foreach (var tmpl in rule.KjItems)
                {
                    var k = Personalize(tmpl, item, prog);
                    if (seen.Add(Identity(k))) items.Add(k);
                }
            }
            // 3) Kayda ekleme (dolu layer'lar yeniden dağıtılır)
            if (items.Count == 0) return 0;
            item.MediaKjItems ??= [];
            var existing = new HashSet<string>(item.MediaKjItems.Select(Identity), StringComparer.Ordinal);
            int imported = 0;
            foreach (var k in items)
            {
                // Items whose identity is already on the playlist entry are not added twice, which
                // keeps repeated application idempotent.
                if (!existing.Add(Identity(k))) continue;
                item.MediaKjItems.Add(k);
                imported++;
            }
            // Layer conflicts are resolved over the whole list, so existing template KJs may be
            // moved too, not only new ones.
            ResolveLayerConflicts(item.MediaKjItems);
            added = imported;
        }
        catch { }
        return added;
    }

    private static Dictionary<string, Entry>? Cached(string filePath)
    {
        var fi = new FileInfo(filePath);
        if (!fi.Exists) return null;
        lock (CacheLock)
            return _cache is { } c
                   && string.Equals(c.File, filePath, StringComparison.OrdinalIgnoreCase)
                   && c.Modified == fi.LastWriteTimeUtc && c.Length == fi.Length
                   ? c.Map : null;
    }

    /// <summary>Sistemdeki semboller — KJ listesine dokunmadan doğrudan okunur.</summary>
    public static MediaSymbolSettings? SymbolsFor(string defaultsFile, string mediaPath)
    {
        if (string.IsNullOrWhiteSpace(mediaPath)) return null;
        try
        {
            // Reads the cached map directly without copying; Load is called only to fill the
            // cache. Returned symbols are cleaned copies, so the cache is not exposed.
            Dictionary<string, Entry>? map = Cached(defaultsFile); if (map == null) { Load(defaultsFile); map = Cached(defaultsFile); }
            return map != null && map.TryGetValue(NormalizeKey(mediaPath), out Entry? e) ? e.Symbols?.Clean() : null;
        }
        catch { return null; }
    }

    /// <summary>Toplu sembol ayarla/kaldır — KJ listeleri/diğer kayıt içerikleri değişmez; tek dosya yazımı.</summary>
    public static int SetSymbols(string defaultsFile, IEnumerable<string> mediaPaths, MediaSymbolSettings? symbols, string updatedBy)
    {
        MediaSymbolSettings? clean = symbols?.Clean(); if (clean != null && clean.IsEmpty) clean = null;
        Dictionary<string, Entry> map = Load(defaultsFile, true);
        // Settings are compared by their serialized cleaned form, so only real changes count and
        // trigger a write.
        string after = clean == null ? "" : JsonSerializer.Serialize(clean);
        int n = 0;
        foreach (string p in (mediaPaths ?? Enumerable.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            string key = NormalizeKey(p);
            map.TryGetValue(key, out Entry? entry);
            string before = entry?.Symbols == null ? "" : JsonSerializer.Serialize(entry.Symbols.Clean());
            if (before == after) continue;
            // A new entry keeps the trimmed, not normalized, path as FilePath, while the key is
            // normalized.
            entry ??= map[key] = new Entry { FilePath = p };
            entry.Symbols = clean == null ? null : clean.Clean();
            entry.UpdatedAt = DateTime.Now; entry.UpdatedBy = updatedBy ?? "";
            // Clearing the last content removes the entry entirely, and it still counts as a
            // change.
            if (!entry.HasContent) map.Remove(key);
            n++;
        }
        // The file is written once for the whole batch and only when something changed.
        if (n > 0) Save(defaultsFile, map);
        return n;
    }

    private static Dictionary<string, Entry> NewMap() => new(StringComparer.OrdinalIgnoreCase);

    private static Dictionary<string, Entry> Copy(Dictionary<string, Entry> map)
    {
        var copy = NewMap();
        foreach ((string key, Entry value) in map)
            copy[key] = new Entry
            {
                FilePath = value.FilePath,
                UpdatedAt = value.UpdatedAt,
                UpdatedBy = value.UpdatedBy,
                KjItems = (value.KjItems ?? []).Select(Clone).ToList(),
                Video = value.Video?.Clamped(),
                Overlay = value.Overlay?.Clean(),
                Symbols = value.Symbols?.Clean()
            };
        return copy;
    }
}
