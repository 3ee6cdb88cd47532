/*
 * Maps the name of the folder that holds a media file to a user-defined program title and KJ
 * items, stored as a JSON document of rules. Load and Save both pass rules through Clean, so the
 * trimming, caps and duplicate removal apply to what is read and to what is written. Load keeps
 * one cached rule list and hands out copies. Find and ProgramName compare folder names through
 * Key, so spelling variants of one folder hit the same rule. EpisodeNumber separately pulls an
 * episode number out of file names or KJ texts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using LanviTec.App.Core.IO;
using LanviTec.App.Models;

namespace LanviTec.App.Core.Media
{
    /// <summary>
    /// Medya ekranındaki Program başlığı kutucuğu için kullanıcı tanımlı
    /// adlandırma kuralları. Bir kural, medyanın bulunduğu klasörün adına
    /// bağlanır; kural bulunamazsa klasörün adı kullanılır.
    /// </summary>
    public static class ProgramNames
    {
        /// <summary>
        /// Name of the rules file; FileNextTo places it in the same directory as the defaults file.
        /// </summary>
        public const string FileName = "program-adlari.json";
        /// <summary>
        /// Clean stops adding rules once this many are kept, so any rules after the 2000th are
        /// dropped.
        /// </summary>
        public const int MaxRules = 2000;
        /// <summary>
        /// Clean keeps at most this many non-fixed KJ items per rule and drops the rest.
        /// </summary>
        public const int MaxKjPerRule = 5;

        public sealed class Rule
        {
            public string Folder { get; set; } = "";
            public string Name { get; set; } = "";
            public List<MediaKjItem> KjItems { get; set; } = new();
            public DateTime UpdatedAt { get; set; } = DateTime.Now;
            public string UpdatedBy { get; set; } = "";
        }

        public sealed class Document
        {
            public int Version { get; set; } = 1;
            public List<Rule> Items { get; set; } = new();
        }

        /// <summary>
        /// If the defaults path has no directory part, this returns the bare file name, which
        /// resolves relative to the working directory.
        /// </summary>
        public static string FileNextTo(string defaultsFile)
        {
            return Path.Combine(Path.GetDirectoryName(defaultsFile) ?? "", FileName);
        }

        /// <summary>
        /// Klasör adının büyük/küçük harf, Türkçe harf, aksan ve birden fazla
        /// boşluk farklarından arındırılmış karşılaştırma anahtarı.
        /// </summary>
        public static string Key(string folder)
        {
            // Trimming happens before the whitespace collapse, so "  Çocuk   Bölümü " becomes
            // "cocuk bolumu" with no leading or trailing space.
            string s = (folder ?? "")
                .Trim()
                .ToLowerInvariant()
                .Replace('ı', 'i').Replace('İ', 'i')
                .Replace('ş', 's').Replace('ğ', 'g').Replace('ü', 'u').Replace('ö', 'o').Replace('ç', 'c')
                .Replace('â', 'a').Replace('î', 'i').Replace('û', 'u');
            // Aksanlı harfleri de temizle (NFD ayrıştır, birleştirme işaretlerini at).
            string folded = new string(s.Normalize(NormalizationForm.FormD)
                .Where(ch => CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                .ToArray());
            return Regex.Replace(folded, @"\s+", " ");
        }

        /// <summary>Medyanın bulunduğu klasörün adı.</summary>
        public static string FolderOf(string mediaPath)
        {
            // Returns the name of the immediate parent folder only. "D:\Arsiv\Dizi A\01.mp4" gives
            // "Dizi A", while a file at a drive root gives "". Path exceptions also yield "",
            // which makes Find return null.
            try { return Path.GetFileName(Path.GetDirectoryName(mediaPath ?? "") ?? "") ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Dosya adı/KJ metinlerinden bölüm numarası. "1.bölüm"→"1",
        /// "33. bolum"→"33", "30 BÖLÜM"→"30"; bulunamazsa metnin başındaki sayı. Without the dot
        /// only when no number follows, so "Sezon 2 Bölüm 15" is left to "Bölüm 15".
        /// </summary>
        private static readonly Regex BolumDeseni = new Regex(
            @"(\d{1,4})\s*(?:\.\s*(?:b[öo]l[üu]m|bolum)|(?:b[öo]l[üu]m|bolum)(?!\s*\d))",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex BastakiSayi = new Regex(
            @"^\s*(\d{1,4})(?!\d)",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// The first loop finds a "bölüm" marker in any text before the second loop falls back to a
        /// leading number, so a marker in a later text beats a bare number in an earlier one.
        /// int.Parse strips leading zeros: "007. bölüm" gives "7".
        /// </summary>
        public static string? EpisodeNumber(params string[] texts)
        {
            foreach (string? raw in texts)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                Match m = BolumDeseni.Match(raw);
                if (m.Success) return int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                // Catches "Sezon 2 Bölüm 15", where the first pattern rejects "2 Bölüm" because a
                // digit follows, yielding "15".
                m = Regex.Match(raw, @"b[öo]l[üu]m\s*(\d{1,4})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                if (m.Success) return int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            }
            foreach (string? raw in texts)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                // At most four leading digits, not followed by another digit: "12345 x" gives no
                // match.
                Match m = BastakiSayi.Match(raw);
                if (m.Success) return int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            }
            return null;
        }

        private static readonly object CacheLock = new();
        /// <summary>
        /// A single cached entry: the file path, its last UTC write time and its length when it was
        /// read, plus the cleaned rules. Any change to one of these three forces a re-read.
        /// </summary>
        private static (string Path, DateTime Modified, long Length, List<Rule> Items)? _cache;

        public static List<Rule> Load(string filePath)
        {
            try
            {
                var info = new FileInfo(filePath);
                // A missing file returns an empty list and leaves the cache untouched.
                if (!info.Exists) return new List<Rule>();
                lock (CacheLock)
                {
                    if (_cache is var (path, writtenAt, size, items)
                        && string.Equals(path, filePath, StringComparison.OrdinalIgnoreCase)
                        && writtenAt == info.LastWriteTimeUtc
                        && size == info.Length)
                    {
                        // A copy is returned so callers that edit the list or its rules cannot
                        // change the cached entry.
                        return Copy(items);
                    }
                }

                string? text = AtomicFile.ReadAllTextWithBackup(filePath,
                    json => { try { return JsonSerializer.Deserialize<Document>(json, MediaKjDefaults.Json) != null; } catch { return false; } });
                if (text is null) return new List<Rule>();
                var doc = JsonSerializer.Deserialize<Document>(text, MediaKjDefaults.Json) ?? new Document();
                var loaded = Clean(doc.Items);
                lock (CacheLock)
                {
                    // The stamp stored here was taken before the read. A write made during the
                    // read therefore leaves a stamp that no longer matches, and the next Load
                    // re-reads the file.
                    _cache = (filePath, info.LastWriteTimeUtc, info.Length, loaded);
                }
                return Copy(loaded);
            }
            catch { return new List<Rule>(); }
        }

        public static void Save(string filePath, IEnumerable<Rule> rules)
        {
            Document doc = new() { Items = Clean(rules) };
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            AtomicFile.WriteAllText(filePath, JsonSerializer.Serialize(doc, MediaKjDefaults.Json), true);
            // The cache is cleared rather than refreshed, so the next Load re-reads the file even
            // if its time and size happen to match the old stamp.
            lock (CacheLock) { _cache = null; }
        }

        public static List<Rule> Clean(IEnumerable<Rule>? rules)
        {
            var list = new List<Rule>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (Rule? r in rules ?? Enumerable.Empty<Rule>())
            {
                if (r is null) continue;
                string folder = (r.Folder ?? "").Trim();
                string name = (r.Name ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
                if (folder.Length == 0 || folder.Length > 260) continue;
                string key = Key(folder);
                // Duplicates are detected by Key, so "Çocuk" and "cocuk" count as one folder.
                if (!seen.Add(key)) continue; // aynı klasör için ilk kayıt geçerli
                if (name.Length > 200) name = name[..200];
                list.Add(new Rule
                {
                    Folder = folder,
                    Name = name,
                    KjItems = (r.KjItems ?? new List<MediaKjItem>())
                        .Where(k => k != null && !MediaKjDefaults.IsFixedType(k.Type))
                        .Take(MaxKjPerRule)
                        .ToList(),
                    UpdatedAt = r.UpdatedAt,
                    UpdatedBy = r.UpdatedBy ?? ""
                });
                if (list.Count >= MaxRules) break;
            }
            return list;
        }

        /// <summary>Medyanın bulunduğu klasörün adına uyan kuralı bulur.</summary>
        public static Rule? Find(string rulesFile, string mediaPath)
        {
            if (string.IsNullOrWhiteSpace(rulesFile) || string.IsNullOrWhiteSpace(mediaPath)) return null;
            string parent = Key(FolderOf(mediaPath));
            if (parent.Length > 0)
                return Load(rulesFile).FirstOrDefault(r => Key(r.Folder) == parent);
            return null;
        }

        public static string ProgramName(string rulesFile, string mediaPath)
        {
            Rule? rule = Find(rulesFile, mediaPath);
            // A rule with an empty name, for example one that carries only KJ items, falls back to
            // the folder name.
            return rule is { Name.Length: > 0 } ? rule.Name : FolderOf(mediaPath);
        }

        /// <summary>
        /// Builds new Rule objects and new KjItems lists, passing each item through
        /// MediaKjDefaults.Clone.
        /// </summary>
        private static List<Rule> Copy(List<Rule> rules)
            => rules.Select(r => new Rule
            {
                Folder = r.Folder,
                Name = r.Name,
                KjItems = r.KjItems.Select(MediaKjDefaults.Clone).ToList(),
                UpdatedAt = r.UpdatedAt,
                UpdatedBy = r.UpdatedBy
            }).ToList();
    }
}
