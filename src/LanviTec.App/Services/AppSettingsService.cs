/*
 * Loads, migrates and saves the application's settings JSON file. Stream keys and the remote sync
 * API token stay in plain text in memory but are written to disk only in protected form. LoadAsync
 * reads the file through AtomicFile with a deserialization check, and falls back to a fresh
 * AppSettings when the text is empty or corrupt. It then fills null sections via Normalize and
 * decrypts the secrets. It rewrites the file once when the file still holds unprotected secrets or
 * legacy database fields. SaveAsync writes a protected copy under a process-wide gate, and
 * UpdateAsync chains load, caller mutation and save.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using LanviTec.App.Core.IO;
using LanviTec.App.Core.Logging;
using LanviTec.App.Core.Security;
using LanviTec.App.Helpers;
using LanviTec.App.Models;

namespace LanviTec.App.Services;

public class AppSettingsService
{
    // Eşzamanlı dosya yazımlarını sıraya koyar (bkz. SaveAsync)
    private static readonly System.Threading.SemaphoreSlim WriteGate = new(1, 1);

    private readonly string _settingsPath;

    /// <summary>
    /// Used both for reading the file and for the cloning round trip in SerializeForDisk, so names
    /// in the file match regardless of casing.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true
    };

    public AppSettingsService()
    {
        // Runs before the path is taken and before EnsureDefaultSettingsFile writes anything.
        AppPaths.EnsureDefaultFolders();
        _settingsPath = AppPaths.SettingsFile;

        // Create the default settings file synchronously at construction time.
        EnsureDefaultSettingsFile();
    }

    public async Task<AppSettings> LoadAsync()
    {
        // A lone backup file also counts as present, so a surviving backup is read through
        // AtomicFile below instead of being replaced by defaults.
        if (!File.Exists(_settingsPath) &&
            !File.Exists(AtomicFile.BackupPathFor(_settingsPath)))
        {
            var defaultSettings = new AppSettings();
            Normalize(defaultSettings);
            await SaveAsync(defaultSettings); // persist defaults so Settings shows real values
            return defaultSettings;
        }

        // The validator accepts text only when it deserializes to a non-null AppSettings.
        var json = await Task.Run(() => AtomicFile.ReadAllTextWithBackup(
            _settingsPath,
            text => JsonSerializer.Deserialize<AppSettings>(text, ReadOptions) is not null));

        AppSettings? settings = null;
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                // On a JsonException, settings stays null and the bad file is copied aside; the
                // line after then replaces null with defaults.
                settings = JsonSerializer.Deserialize<AppSettings>(json, ReadOptions);
            }
            catch (JsonException ex)
            {
                AppLog.Error(ex, "settings.json okunamadı (bozuk). Varsayılan ayarlar kullanılacak.");
                PreserveCorruptFile();
            }
        }

        settings ??= new AppSettings();

        // Yeni biçime çevir: şifrelenmemiş sır ya da artık kullanılmayan MySQL alanları
        // varsa dosyayı hemen düzelt (her açılışta tekrarlamasın)
        bool needsMigration = !string.IsNullOrWhiteSpace(json) &&
            (HasUnprotectedSecrets(settings) || ContainsLegacyRemoteDbFields(json));

        // The secret check above ran on the raw file values, before decryption. Normalize then
        // makes every section non-null for callers.
        Normalize(settings);
        UnprotectSecrets(settings); // bellekte düz metin tut; diske yalnız şifreli yazılır

        // A failed rewrite is logged and swallowed, and the loaded settings are still returned.
        // The next successful SaveAsync writes the new format anyway.
        if (needsMigration)
        {
            try
            {
                await SaveAsync(settings).ConfigureAwait(false);
                AppLog.Info("Ayar dosyası yeni biçime çevrildi (gizli alanlar şifrelendi, eski veritabanı bağlantı bilgileri silindi).");
            }
            catch (Exception ex)
            {
                AppLog.Warn(ex, "Ayar dosyası yeni biçime çevrilemedi; ilk kayıtta yeniden denenecek.");
            }
        }

        return settings;
    }

    // Dosyadan okunan (henüz çözülmemiş) ayarlarda şifrelenmemiş stream anahtarı
    // ya da API token'ı var mı.
    private static bool HasUnprotectedSecrets(AppSettings s)
    {
        var streamKey = s.Stream?.StreamKey;
        // An extra target counts only when its key is non-empty and not already protected. The ==
        // true turns a missing Stream or missing list (null) into false.
        var extraUnprotected = s.Stream?.ExtraTargets?.Exists(t =>
            t is not null &&
            !string.IsNullOrEmpty(t.StreamKey) &&
            !SecretProtector.IsProtected(t.StreamKey)) == true;
        var apiToken = s.RemoteScheduleSync?.ApiToken;

        // Any single unprotected value is enough, e.g. a plain non-empty API token returns true
        // even when every stream key is protected.
        return extraUnprotected ||
            (!string.IsNullOrEmpty(streamKey) && !SecretProtector.IsProtected(streamKey)) ||
            (!string.IsNullOrEmpty(apiToken) && !SecretProtector.IsProtected(apiToken));
    }

    // Dosyada "RemoteScheduleSync" altında artık kullanılmayan eski veritabanı
    // bağlantı alanları (Host/Port/Database/Username/Password/UseSsl) var mı.
    // Varsa dosya yeniden yazılarak bu alanlar temizlenir.
    private static bool ContainsLegacyRemoteDbFields(string json)
    {
        // TryGetProperty matches names exactly, unlike the case-insensitive ReadOptions, so a
        // differently cased "remoteScheduleSync" or "host" is not detected. A parse failure ends
        // in false.
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("RemoteScheduleSync", out var node) ||
                node.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            foreach (var legacy in new[] { "Host", "Port", "Database", "Username", "Password", "UseSsl" })
            {
                if (node.TryGetProperty(legacy, out _))
                {
                    return true;
                }
            }
        }
        catch (JsonException)
        {
            // bozuk dosya ya da olağandışı biçim -- buradan dolaylı migrasyon denenmiyor
        }

        return false;
    }

    /// <summary>Diske şifreli haliyle güvenli (atomik + yedekli) kayıt.</summary>
    public async Task SaveAsync(AppSettings settings)
    {
        // A null argument is ignored without writing or throwing.
        if (settings is null)
        {
            return;
        }

        // Serialization also runs inside the gate, so a second caller waits for the whole first
        // write. Release in finally frees the gate even when the write throws.
        await WriteGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var json = SerializeForDisk(settings);
            await AtomicFile.WriteAllTextAsync(_settingsPath, json, true).ConfigureAwait(false);
        }
        finally
        {
            WriteGate.Release();
        }
    }

    /// <summary>
    /// Ayarları yükler, verilen değişikliği uygular ve kaydeder.
    /// </summary>
    public async Task UpdateAsync(System.Action<AppSettings> mutate)
    {
        // Only the final save is serialized by WriteGate; the load and the mutate callback run
        // outside it. The callback sees decrypted secrets, and LoadAsync may itself rewrite the
        // file first.
        var settings = await LoadAsync().ConfigureAwait(false);
        mutate(settings);
        await SaveAsync(settings).ConfigureAwait(false);
    }

    /// <summary>Bellekteki düz ayar nesnesini dosya biçimine çevirir (sırlar şifreli).</summary>
    private static string SerializeForDisk(AppSettings settings)
    {
        // Bellek nesnesini bozmadan diske yazılacak bir kopya şifrele
        var copy = JsonSerializer.Deserialize<AppSettings>(
            JsonSerializer.Serialize(settings, WriteOptions), ReadOptions) ?? new AppSettings();
        // Protecting the JSON round-tripped copy leaves the caller's object holding its plain-text
        // secrets.
        ProtectSecrets(copy);
        return JsonSerializer.Serialize(copy, WriteOptions);
    }

    /// <summary>
    /// Covers the main stream key, each non-null extra target key and the API token. Only the token
    /// is coerced to an empty string when Protect gives null.
    /// </summary>
    private static void ProtectSecrets(AppSettings s)
    {
        if (s.Stream is not null)
        {
            s.Stream.StreamKey = SecretProtector.Protect(s.Stream.StreamKey);
            foreach (var target in s.Stream.ExtraTargets ?? [])
            {
                if (target is not null)
                {
                    target.StreamKey = SecretProtector.Protect(target.StreamKey);
                }
            }
        }

        if (s.RemoteScheduleSync is not null)
        {
            s.RemoteScheduleSync.ApiToken = SecretProtector.Protect(s.RemoteScheduleSync.ApiToken) ?? "";
        }
    }

    /// <summary>
    /// Reverse of ProtectSecrets, applied after loading; a null token result becomes an empty
    /// string, stream keys keep whatever Unprotect returns.
    /// </summary>
    private static void UnprotectSecrets(AppSettings s)
    {
        if (s.Stream is not null)
        {
            s.Stream.StreamKey = SecretProtector.Unprotect(s.Stream.StreamKey);
            foreach (var target in s.Stream.ExtraTargets ?? [])
            {
                if (target is not null)
                {
                    target.StreamKey = SecretProtector.Unprotect(target.StreamKey);
                }
            }
        }

        if (s.RemoteScheduleSync is not null)
        {
            s.RemoteScheduleSync.ApiToken = SecretProtector.Unprotect(s.RemoteScheduleSync.ApiToken) ?? "";
        }
    }

    /// <summary>
    /// Makes every section non-null so later code can dereference them without checks, and runs
    /// one-time codec migrations. A second call on already normalized settings changes nothing.
    /// </summary>
    private static void Normalize(AppSettings s)
    {
        s.External ??= new ExternalSettings();
        s.NdiOutput ??= new NdiOutputSettings();
        s.Fullscreen ??= new FullscreenSettings();
        s.RtukRecord ??= new RtukRecordSettings();
        s.Stream ??= new StreamSettings();

        // Varsayılan codec artık "auto": kayıtlı "libx264" değeri yalnız bir kez
        // "auto"ya çevrilir; sonradan bilerek seçilen libx264 korunur.
        if (!s.Stream.CodecAutoMigrated)
        {
            // Example: a stored " LibX264 " with the flag false becomes "auto" and the flag is
            // set. The flag is set even for other codecs, so once it is saved, a libx264 chosen
            // later is kept.
            if (string.Equals(s.Stream.Codec?.Trim(), "libx264", StringComparison.OrdinalIgnoreCase))
            {
                s.Stream.Codec = "auto";
            }
            s.Stream.CodecAutoMigrated = true;
        }

        // Same one-time rule for the recording codec, tracked by its own flag.
        if (!s.RtukRecord.CodecAutoMigrated)
        {
            if (string.Equals(s.RtukRecord.Codec?.Trim(), "libx264", StringComparison.OrdinalIgnoreCase))
            {
                s.RtukRecord.Codec = "auto";
            }
            s.RtukRecord.CodecAutoMigrated = true;
        }

        s.Logos ??= new LogoSettings();
        s.LiveLogo ??= new LiveLogoSettings();
        s.NewsTicker ??= new NewsTickerSettings();
        s.AutoBannerOverlay ??= new AutoBannerOverlaySettings();
        s.PromoOverlay ??= new PromoOverlaySettings();
        // Blank or whitespace ids are replaced too, not only missing ones.
        if (string.IsNullOrWhiteSpace(s.PromoOverlay.KjTemplateId))
        {
            s.PromoOverlay.KjTemplateId = PromoOverlaySettings.DefaultKjTemplateId;
        }
        s.RemoteScheduleSync ??= new RemoteScheduleSyncSettings();
        s.UiCustomization ??= new UiCustomizationSettings();
        s.Updates ??= new UpdateSettings();
        s.PlayoutSafety ??= new PlayoutSafetySettings();
        s.MediaRootFolders ??= [];
    }

    /// <summary>Bozuk dosyayı silmeden korur; sonraki yazımlar temiz üstüne yazar.</summary>
    private void PreserveCorruptFile()
    {
        // Any failure is swallowed so copying never stops LoadAsync from continuing with defaults.
        try
        {
            if (File.Exists(_settingsPath))
            {
                // Local time to the second; two corruptions within the same second share a name,
                // and overwrite: true replaces the earlier copy.
                var corrupt = _settingsPath + ".bozuk-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                File.Copy(_settingsPath, corrupt, overwrite: true); // kopyala; orijinal sonraki yazımda temiz üstüne yazılır
            }
        }
        catch
        {
            // ignore
        }
    }

    private void EnsureDefaultSettingsFile()
    {
        if (File.Exists(_settingsPath) || File.Exists(AtomicFile.BackupPathFor(_settingsPath)))
        {
            return;
        }

        try
        {
            var settings = new AppSettings();
            // Writes raw defaults without Normalize or WriteGate; LoadAsync normalizes them when
            // read. Errors are only logged, so the constructor does not throw from this step.
            AtomicFile.WriteAllText(_settingsPath, SerializeForDisk(settings), false);
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Varsayılan settings.json oluşturulamadı.");
        }
    }
}
