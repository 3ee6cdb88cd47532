/*
 * Writes text files by going through a temp file and a swap, with at most one writer per full
 * path, and reads them back with a fallback to the .bak copy. AtomicFile writes UTF-8 without a
 * BOM to path.tmp with write-through and a disk flush. It then puts the file in place with
 * File.Replace, keeping the old content as .bak on request, and falls back to a copy and a move
 * when Replace fails. Reads take the main file first, then the backup, checking both with an
 * optional validator. LatestValueFileWriter keeps only the newest pending string and runs one
 * background loop that drains it through AtomicFile.WriteAllText.
 */
using System.Collections.Concurrent;
using System.Text;
using LanviTec.App.Core.Logging;

namespace LanviTec.App.Core.IO;

/// <summary>
/// Güvenli dosya yazma yardımcıları.
/// </summary>
public static class AtomicFile
{
    private static readonly UTF8Encoding Utf8NoBom = new(false);
    /// <summary>
    /// Keys are full paths compared case-insensitively, so relative and absolute forms of the same
    /// file share one gate; entries are only added, never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Locks = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Yedek dosyası yolu (ör. settings.json → settings.json.bak).</summary>
    public static string BackupPathFor(string path) => path + ".bak";

    private static SemaphoreSlim LockFor(string path) =>
        Locks.GetOrAdd(Path.GetFullPath(path), _ => new SemaphoreSlim(1, 1));

    /// <summary>Dosyaya atomik yaz: geçici dosyaya yaz, flush et, eskisiyle değiştir.</summary>
    public static void WriteAllText(string path, string content, bool makeBackup = true)
    {
        var gate = LockFor(path);
        // The sync and async writers take the same semaphore from LockFor, so they also exclude
        // each other on one path.
        gate.Wait();
        try { WriteCore(path, content, makeBackup); }
        finally { gate.Release(); }
    }

    /// <summary>Asenkron versiyon — UI thread'ini bloke etmez.</summary>
    public static async Task WriteAllTextAsync(string path, string content, bool keepBackup = true)
    {
        var gate = LockFor(path);
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The blocking file I/O runs on the thread pool while the gate is still held, so the
            // caller thread is not blocked.
            await Task.Run(() => WriteCore(path, content, keepBackup)).ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }

    private static void WriteCore(string path, string content, bool keepBackup)
    {
        var full = Path.GetFullPath(path);
        var dir = Path.GetDirectoryName(full);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // The temp name is fixed for each target; only the per-path gate keeps two writers in this
        // process from sharing it.
        var tempPath = full + ".tmp";
        var bytes = Utf8NoBom.GetBytes(content ?? "");
        using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            fs.Write(bytes, 0, bytes.Length);
            // The data is pushed to disk before the swap, so the file that replaces the target
            // already holds the full content.
            fs.Flush(flushToDisk: true);
        }

        if (File.Exists(full))
        {
            var backup = keepBackup ? BackupPathFor(full) : null;
            try
            {
                // When backup is non-null, File.Replace moves the previous content to .bak in the
                // same call; with null, no backup is kept.
                File.Replace(tempPath, full, backup, ignoreMetadataErrors: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
            {
                AppLog.Debug($"File.Replace kullanılamadı, yedek yöntem uygulanıyor: {full} ({ex.Message})");
                // The fallback is not one swap: the old file is copied to .bak first, and then the
                // temp file is moved over the target.
                if (backup != null) File.Copy(full, backup, overwrite: true);
                File.Move(tempPath, full, overwrite: true);
            }
        }
        else
        {
            // On a first write there is no previous file, so no backup is made even when
            // keepBackup is true.
            File.Move(tempPath, full, overwrite: true);
        }
    }

    /// <summary>
    /// Ana dosyayı okur; bozuk/boşsa `.bak` dosyasını dener. `validate` geçerse geçerli döndürür.
    /// Hiçbiri geçerli değilse ana içeriği olduğu gibi döndürür.
    /// </summary>
    public static string? ReadAllTextWithBackup(string path, Func<string, bool>? validate = null)
    {
        var main = TryRead(path);
        // Whitespace-only content counts as invalid, so an empty main file falls through to the
        // backup.
        if (main != null && IsValid(main, validate)) return main;

        var bak = TryRead(BackupPathFor(path));
        if (bak != null && IsValid(bak, validate))
        {
            AppLog.Warn($"Dosya bozuk veya boş, yedekten yüklendi: {path}");
            return bak;
        }
        // When neither file passes, the main text is returned as read, even if invalid; it is null
        // when the main file is missing or unreadable.
        return main;
    }

    private static bool IsValid(string text, Func<string, bool>? validate)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        if (validate == null) return true;
        // A validator that throws counts as a rejection, not as an error passed on to the caller.
        try { return validate(text); } catch { return false; }
    }

    private static string? TryRead(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path) : null; }
        catch (Exception ex) { AppLog.Warn(ex, $"Dosya okunamadı: {path}"); return null; }
    }
}

/// <summary>
/// Sık güncellenen küçük çıktı dosyaları için — arka planda en son değeri atomik yazar,
/// fazladan yazımları atlar, kuyruğa yığılmaz. Kapanmadan önce <see cref="Flush"/> çağrıl.
/// </summary>
public sealed class LatestValueFileWriter
{
    private readonly string _path;
    private string? _pending;
    private bool _writerRunning;
    private readonly object _sync = new();

    public LatestValueFileWriter(string path) => _path = path;

    public void Enqueue(string content)
    {
        lock (_sync)
        {
            // The value is overwritten, not queued: if A, B and C arrive during one write, only C
            // is written next.
            _pending = content;
            // The loop clears this flag under the same lock once it finds nothing pending, so an
            // Enqueue after that starts a fresh loop.
            if (_writerRunning) return;
            _writerRunning = true;
        }
        Task.Run(WriteLoop);
    }

    public void Flush()
    {
        string? content;
        // Taking the pending value here keeps the loop from writing it again; the write goes
        // through the same per-path gate as the loop.
        lock (_sync) { content = _pending; _pending = null; }
        if (content != null)
        {
            try { AtomicFile.WriteAllText(_path, content); }
            catch (Exception ex) { AppLog.Error(ex, $"Dosya yazılamadı: {_path}"); }
        }
    }

    private void WriteLoop()
    {
        while (true)
        {
            string? content;
            lock (_sync)
            {
                content = _pending;
                _pending = null;
                if (content == null)
                {
                    _writerRunning = false;
                    return;
                }
            }

            try { AtomicFile.WriteAllText(_path, content); }
            catch (Exception ex)
            {
                // Donmuş/yavaş ağ paylaşımına takılınca her tik için kuyruk yığılmasın: bir
                // soluklanma ver, en güncel değeri atomik yaz, bayat değeri ASLA yazma.
                AppLog.Error(ex, $"Dosya yazılamadı: {_path}");
                // The failed value is not retried; after the pause the loop writes only a newer
                // value enqueued meanwhile, or exits if there is none.
                Thread.Sleep(500);
            }
        }
    }
}
