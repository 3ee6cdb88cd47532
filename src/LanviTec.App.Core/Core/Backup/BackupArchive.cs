using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using LanviTec.App.Core.Security;

namespace LanviTec.App.Core.Backup;

/// <summary>
/// Full backup archive: the data tree under "dosyalar/", the database dump and a manifest in one
/// zip. A restore is staged under "geri-yukleme" and applied at the next program start, while no
/// data files are held open.
/// </summary>
public static class BackupArchive
{
    private const string ManifestEntry = "manifest.json";
    private const string FilesPrefix = "dosyalar/";
    private const string DatabaseEntry = "veritabani.sql";
    /// <summary>With a password, the content zip is stored AES-encrypted under this entry.</summary>
    private const string EncryptedEntry = "sifreli.bin";
    private const string RestoreFolder = "geri-yukleme";
    private const string SecretProbe = "LanviTec";
    /// <summary>
    /// PBKDF2 iteration count. Changing it makes every previously encrypted backup unreadable.
    /// </summary>
    private const int KeyIterations = 600_000;
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public sealed class Options
    {
        public bool IncludeThumbnails { get; init; }
        /// <summary>Null means the archive is written unencrypted.</summary>
        public string? Password { get; init; }
        public string AppVersion { get; init; } = "";
        public string? CreatedBy { get; init; }
    }

    public sealed class Manifest
    {
        public DateTime Tarih { get; set; }
        public string Surum { get; set; } = "";
        public string? Olusturan { get; set; }
        public string Makine { get; set; } = "";
        public bool KucukResimler { get; set; }
        public bool Sifreli { get; set; }
        public int DosyaSayisi { get; set; }
        public bool Veritabani { get; set; }
        /// <summary>True when a backed-up file holds a machine-protected secret.</summary>
        public bool GizliBilgiler { get; set; }
        /// <summary>A protected constant; restore tries to unprotect it to see if the secrets are readable here.</summary>
        public string? GizliDenetim { get; set; }
        public List<string> Uyarilar { get; set; } = new();
    }

    /// <param name="DatabaseDumpPath">Temporary SQL file for the caller to import and delete; null when the backup has no dump.</param>
    /// <param name="SecretsRestored">True when the backup's protected secrets can be read on this machine.</param>
    public sealed record RestorePlan(Manifest Manifest, int StagedFiles, string? DatabaseDumpPath, bool SecretsRestored);

    private static string RestoreRoot(string dataRoot) => Path.Combine(dataRoot, RestoreFolder);
    private static string StagingFolder(string dataRoot) => Path.Combine(dataRoot, RestoreFolder, "bekleyen");
    /// <summary>Marks a complete staged restore; written last, so a half-staged restore is never applied.</summary>
    private static string MarkerFile(string dataRoot) => Path.Combine(dataRoot, RestoreFolder, "bekleyen.json");

    // ---------------------------------------------------------------- create

    /// <summary>
    /// Writes the backup to <paramref name="targetZip"/>. <paramref name="dumpDatabase"/> writes the
    /// SQL dump to the given path; its failure becomes a warning and the backup goes on without
    /// the database. Unreadable files are also skipped with a warning.
    /// </summary>
    public static async Task<Manifest> CreateAsync(string dataRoot, string targetZip, Options options,
        Func<string, CancellationToken, Task> dumpDatabase, CancellationToken cancel)
    {
        var root = Path.GetFullPath(dataRoot);
        var target = Path.GetFullPath(targetZip);
        var manifest = new Manifest
        {
            Tarih = DateTime.Now, Surum = options.AppVersion, Olusturan = options.CreatedBy,
            Makine = Environment.MachineName, KucukResimler = options.IncludeThumbnails,
            Sifreli = options.Password != null, GizliDenetim = SecretProtector.Protect(SecretProbe),
        };

        // The backup folder, restore leftovers and logs are never archived; a custom backup folder
        // inside the data root is skipped too. The database's own files (mysql) go in as the dump.
        var skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Path.Combine(root, "yedekler"), RestoreRoot(root), Path.Combine(root, "data", "logs"), Path.Combine(root, "mysql"),
            Path.TrimEndingDirectorySeparator(Path.GetDirectoryName(target)!),
        };
        if (!options.IncludeThumbnails) skip.Add(Path.Combine(root, "data", "thumbnails"));

        var dump = Path.Combine(Path.GetTempPath(), $"selvabex-db-{Guid.NewGuid():N}.sql");
        // Written under a temporary suffix so the "*.zip" listing never shows a half-written backup.
        var temp = target + ".yaziliyor";
        try
        {
            try
            {
                await dumpDatabase(dump, cancel);
                manifest.Veritabani = File.Exists(dump) && new FileInfo(dump).Length > 0;
                if (!manifest.Veritabani) manifest.Uyarilar.Add("Veritabanı dökümü boş çıktı.");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                manifest.Uyarilar.Add("Veritabanı dökümü alınamadı: " + ex.Message);
            }

            using (var outer = new ZipArchive(File.Create(temp), ZipArchiveMode.Create))
            {
                using var aes = Aes.Create();
                var content = options.Password == null ? outer : Encrypt(outer, options.Password, aes);
                try
                {
                    if (manifest.Veritabani) await AddFileAsync(content, dump, DatabaseEntry, cancel);
                    foreach (var file in EnumerateFiles(root, skip))
                    {
                        try
                        {
                            if (!manifest.GizliBilgiler && file.EndsWith(".json", StringComparison.OrdinalIgnoreCase) && new FileInfo(file).Length < 1 << 20)
                                manifest.GizliBilgiler = File.ReadAllText(file).Contains(SecretProtector.Prefix);
                            await AddFileAsync(content, file, FilesPrefix + Path.GetRelativePath(root, file).Replace('\\', '/'), cancel);
                            manifest.DosyaSayisi++;
                        }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                        {
                            manifest.Uyarilar.Add($"{Path.GetRelativePath(root, file)}: {ex.Message}");
                        }
                    }
                }
                // Disposing the inner zip flushes the final AES block and closes the outer entry,
                // which must happen before the manifest entry is created.
                finally { if (content != outer) content.Dispose(); }

                // The manifest stays readable without the password so the restore can ask for it.
                await using var m = outer.CreateEntry(ManifestEntry).Open();
                await JsonSerializer.SerializeAsync(m, manifest, Json, cancel);
            }
            File.Move(temp, target, true);
            return manifest;
        }
        catch
        {
            try { File.Delete(temp); } catch { }
            throw;
        }
        finally { try { File.Delete(dump); } catch { } }
    }

    /// <summary>Files under <paramref name="dir"/>; skipped folders are not even entered.</summary>
    private static IEnumerable<string> EnumerateFiles(string dir, HashSet<string> skip)
    {
        foreach (var f in Directory.EnumerateFiles(dir)) yield return f;
        foreach (var d in Directory.EnumerateDirectories(dir))
            if (!skip.Contains(d))
                foreach (var f in EnumerateFiles(d, skip)) yield return f;
    }

    private static async Task AddFileAsync(ZipArchive zip, string file, string entryName, CancellationToken cancel)
    {
        // Shared read lets files that the running program keeps open still be copied.
        await using var src = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var entry = zip.CreateEntry(entryName);
        entry.LastWriteTime = File.GetLastWriteTime(file);
        await using var dst = entry.Open();
        await src.CopyToAsync(dst, cancel);
    }

    /// <summary>
    /// Opens the encrypted entry and returns a zip that writes into it. Entry layout: salt (16),
    /// password check (16), IV (16), then the AES-CBC encrypted content zip.
    /// </summary>
    private static ZipArchive Encrypt(ZipArchive outer, string password, Aes aes)
    {
        var entry = outer.CreateEntry(EncryptedEntry, CompressionLevel.NoCompression).Open();
        var salt = RandomNumberGenerator.GetBytes(16);
        var key = DeriveKey(password, salt);
        aes.Key = key[..32];
        aes.IV = RandomNumberGenerator.GetBytes(16);
        entry.Write(salt);
        entry.Write(key[32..]);
        entry.Write(aes.IV);
        return new ZipArchive(new CryptoStream(entry, aes.CreateEncryptor(), CryptoStreamMode.Write), ZipArchiveMode.Create);
    }

    /// <summary>48 bytes: the AES-256 key, then a 16-byte check that tells a wrong password at once.</summary>
    private static byte[] DeriveKey(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, KeyIterations, HashAlgorithmName.SHA256, 48);

    // --------------------------------------------------------------- restore

    /// <summary>
    /// Extracts the backup's files into the staging folder and its database dump into a temporary
    /// file. The files are put in place later by <see cref="ApplyPendingRestore"/>.
    /// </summary>
    /// <exception cref="InvalidDataException">Not a backup, missing or wrong password, or a corrupt archive.</exception>
    public static RestorePlan StageRestore(string zip, string dataRoot, string? password)
    {
        var root = Path.GetFullPath(dataRoot);
        using var outer = ZipFile.OpenRead(zip);
        var manifestEntry = outer.GetEntry(ManifestEntry) ?? throw new InvalidDataException("Bu dosya bir yedek değil (manifest.json yok).");
        Manifest manifest;
        using (var s = manifestEntry.Open())
            manifest = JsonSerializer.Deserialize<Manifest>(s) ?? throw new InvalidDataException("Yedeğin manifest'i okunamadı.");

        // Any earlier staged restore is replaced by this one. The second delete only runs, and
        // throws, when the quiet one in CancelPendingRestore failed.
        var staging = StagingFolder(root);
        CancelPendingRestore(root);
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        Directory.CreateDirectory(staging);

        var decrypted = Path.Combine(RestoreRoot(root), $"icerik-{Guid.NewGuid():N}.tmp");
        string? dump = null;
        try
        {
            using var content = manifest.Sifreli ? Decrypt(outer, password, decrypted) : null;
            int staged = 0;
            foreach (var entry in (content ?? outer).Entries)
            {
                if (entry.FullName == DatabaseEntry)
                {
                    dump = Path.Combine(Path.GetTempPath(), $"selvabex-geri-db-{Guid.NewGuid():N}.sql");
                    entry.ExtractToFile(dump, true);
                }
                else if (entry.FullName.StartsWith(FilesPrefix, StringComparison.Ordinal) && !entry.FullName.EndsWith('/'))
                {
                    var path = Path.GetFullPath(Path.Combine(staging, entry.FullName[FilesPrefix.Length..]));
                    if (!path.StartsWith(staging + Path.DirectorySeparatorChar, StringComparison.Ordinal)) throw new InvalidDataException("Yedekte geçersiz dosya yolu: " + entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    entry.ExtractToFile(path, true);
                    staged++;
                }
            }

            File.WriteAllText(MarkerFile(root), JsonSerializer.Serialize(new
            {
                Hazirlandi = DateTime.Now, Dosya = Path.GetFileName(zip), DosyaSayisi = staged, Yedek = manifest,
            }, Json));
            var secrets = manifest.GizliBilgiler && SecretProtector.Unprotect(manifest.GizliDenetim) == SecretProbe;
            return new RestorePlan(manifest, staged, dump, secrets);
        }
        catch
        {
            if (dump != null) try { File.Delete(dump); } catch { }
            throw;
        }
        finally { try { File.Delete(decrypted); } catch { } }
    }

    /// <summary>Decrypts the content zip into <paramref name="tempZip"/> and opens it.</summary>
    private static ZipArchive Decrypt(ZipArchive outer, string? password, string tempZip)
    {
        if (string.IsNullOrEmpty(password)) throw new InvalidDataException("Bu yedek parolalı; geri yüklemek için parolayı girin.");
        var entry = outer.GetEntry(EncryptedEntry) ?? throw new InvalidDataException("Parolalı yedeğin içeriği eksik.");
        using (var src = entry.Open())
        {
            var header = new byte[48];
            src.ReadExactly(header);
            var key = DeriveKey(password, header[..16]);
            if (!CryptographicOperations.FixedTimeEquals(key[32..], header[16..32])) throw new InvalidDataException("Yedek parolası yanlış.");
            using var aes = Aes.Create();
            aes.Key = key[..32];
            aes.IV = header[32..];
            try
            {
                using var plain = new CryptoStream(src, aes.CreateDecryptor(), CryptoStreamMode.Read);
                using var dst = File.Create(tempZip);
                plain.CopyTo(dst);
            }
            catch (CryptographicException ex) { throw new InvalidDataException("Parolalı yedek çözülemedi (dosya bozuk): " + ex.Message); }
        }
        return ZipFile.OpenRead(tempZip);
    }

    /// <summary>Drops a staged restore. Never throws for a missing one.</summary>
    public static void CancelPendingRestore(string dataRoot)
    {
        var marker = MarkerFile(dataRoot);
        if (File.Exists(marker)) File.Delete(marker);
        // Without the marker a leftover staging folder is ignored, so a failed delete is harmless.
        try { Directory.Delete(StagingFolder(dataRoot), true); } catch { }
    }

    /// <summary>
    /// Moves the staged files into the data root. Each overwritten file's old version is moved to
    /// "geri-yukleme/onceki-&lt;time&gt;" first. Returns the number of files put in place; 0 when
    /// nothing is staged.
    /// </summary>
    public static int ApplyPendingRestore(string dataRoot, Action<string> log)
    {
        var root = Path.GetFullPath(dataRoot);
        var marker = MarkerFile(root);
        if (!File.Exists(marker)) return 0;
        var staging = StagingFolder(root);
        var previous = Path.Combine(RestoreRoot(root), $"onceki-{DateTime.Now:yyyyMMdd-HHmmss}");
        int count = 0;
        if (Directory.Exists(staging))
        {
            // A failure leaves the marker and the remaining staged files, so the next start retries.
            foreach (var file in Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories).ToList())
            {
                var rel = Path.GetRelativePath(staging, file);
                var target = Path.Combine(root, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                if (File.Exists(target))
                {
                    var old = Path.Combine(previous, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(old)!);
                    File.Move(target, old, true);
                }
                File.Move(file, target);
                count++;
            }
        }
        CancelPendingRestore(root);
        log($"Geri yükleme uygulandı: {count} dosya yerine kondu" + (Directory.Exists(previous) ? $", eski halleri: {previous}" : "") + ".");
        return count;
    }
}
