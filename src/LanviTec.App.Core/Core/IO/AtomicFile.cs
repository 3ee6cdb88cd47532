using System.Collections.Concurrent;
using System.Text;
using LanviTec.App.Core.Logging;

namespace LanviTec.App.Core.IO;

/// <summary>
/// Dosyaları yarım yazmadan korur. Temel akış: gelen metin <c>.tmp</c>'ye gider, sonra
/// <c>File.Replace</c> ile hedefin yerine geçer. Yol başına tutulan kilit aynı dosyaya
/// eşzamanlı iki yazmayı sıraya koyar.
/// </summary>
public static class AtomicFile
{
    static readonly UTF8Encoding Utf8NoBom = new(false);

    /// <summary>
    /// Yedek dosyanın yolu. Her kayıtta aynı dosyaya yedek yazıldığı için yalnız bir önceki
    /// sürüm korunur.
    /// </summary>
    public static string BackupPathFor(string path) => path + ".bak";
    /// <summary>
    /// Keyed by the full path without case, so different spellings of one file share one lock.
    /// </summary>
    static readonly ConcurrentDictionary<string, SemaphoreSlim> Locks =
        new(StringComparer.OrdinalIgnoreCase);

    static SemaphoreSlim LockFor(string path) =>
        Locks.GetOrAdd(Path.GetFullPath(path), _ => new SemaphoreSlim(1, 1));

    /// <summary>Engellemeli yazma.</summary>
    public static void WriteAllText(string path, string content, bool keepBackup = true)
    {
        var gate = LockFor(path);
        gate.Wait();
        try { WriteCore(path, content, keepBackup); }
        finally { gate.Release(); }
    }

    /// <summary>Asenkron yazma.</summary>
    public static async Task WriteAllTextAsync(string path, string content, bool keepBackup = true)
    {
        var gate = LockFor(path);
        await gate.WaitAsync().ConfigureAwait(false);
        // The write runs on the thread pool so the caller's thread does not block on disk I/O.
        try { await Task.Run(() => WriteCore(path, content, keepBackup)).ConfigureAwait(false); }
        finally { gate.Release(); }
    }

    static void WriteCore(string path, string content, bool keepBackup)
    {
        var full = Path.GetFullPath(path);
        var dir = Path.GetDirectoryName(full);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // One fixed temp name per target; the per-path lock keeps two writers from sharing it.
        var tmp = full + ".tmp";
        var bytes = Utf8NoBom.GetBytes(content ?? "");
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None,
                   bufferSize: 4096, options: FileOptions.WriteThrough))
        {
            fs.Write(bytes, 0, bytes.Length);
            // Data must be on disk before the swap, or a power cut could leave the target pointing
            // at empty content.
            fs.Flush(flushToDisk: true); // fsync — elektrik kesilmesine karşı
        }

        if (File.Exists(full))
        {
            // File.Replace atomik taşıma — yarıda kesilse bile hedef dosya ya eski hâlinde kalır
            // ya da yeni hâlini alır.
            string? backup = keepBackup ? BackupPathFor(full) : null;
            try
            {
                // The old file becomes the backup in the same step, so each save keeps only the
                // previous version.
                File.Replace(tmp, full, backup, ignoreMetadataErrors: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
            {
                // Cross-volume veya kısıtlı izin: Replace olmadan direkt Move dene.
                AppLog.Debug($"File.Replace kullanılamadı, yedek yöntem uygulanıyor: {full} ({ex.Message})");
                // Here backup and move are two steps, so a failure between them can leave only the
                // backup updated.
                if (backup is not null) File.Copy(full, backup, overwrite: true);
                File.Move(tmp, full, overwrite: true);
            }
        }
        else
        {
            // No target yet, so there is nothing to back up.
            File.Move(tmp, full, overwrite: true);
        }
    }

    /// <summary>
    /// Ana dosya okunamıyor, boş ya da geçersizse <c>.bak</c>'tan okumayı dener.
    /// <paramref name="validate"/> imzası: içerik geçerliyse <c>true</c> dönmelidir.
    /// </summary>
    public static string? ReadAllTextWithBackup(string path, Func<string, bool>? validate = null)
    {
        string? text = TryRead(path);
        // Whitespace-only text counts as invalid, the same as failing the validator.
        if (text is not null && IsValid(text, validate)) return text;

        var backup = BackupPathFor(path);
        string? fromBackup = TryRead(backup);
        if (fromBackup is not null && IsValid(fromBackup, validate))
        {
            AppLog.Warn($"Dosya bozuk veya boş, yedekten yüklendi: {path}");
            return fromBackup;
        }
        // If the backup is not usable either, the main text is returned even when invalid; null
        // only if neither file could be read.
        return text;
    }

    static bool IsValid(string? text, Func<string, bool>? validate)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        if (validate is null) return true;
        // A throwing validator is treated as rejecting the content.
        try { return validate(text); }
        catch { return false; }
    }

    static string? TryRead(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path) : null; }
        catch (Exception ex)
        {
            AppLog.Warn(ex, $"Dosya okunamadı: {path}");
            return null;
        }
    }
}
