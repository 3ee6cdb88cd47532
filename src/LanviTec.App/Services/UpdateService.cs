/*
 * Checks for, downloads and applies application updates through Velopack's UpdateManager, which is
 * created on first use for the chosen channel ("beta" or "stable") at the update URL; a runtime
 * override can replace that URL. CheckForUpdatesAsync stores the update it finds in
 * _availableUpdate. DownloadUpdateAsync reuses that update or checks again, and
 * ApplyUpdateAndRestart requires it; ApplyPendingUpdateAndRestart uses the manager's
 * pending-restart update instead. Check and download share a one-slot semaphore, so they run one
 * at a time; the apply methods and property getters do not take it. Check and download failures
 * are returned as result objects and logged to the app log and to update_errors.log.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using LanviTec.App.Core.Runtime;
using Velopack;

namespace LanviTec.App.Services;

public sealed class UpdateService
{
    private const string DefaultUpdateUrl = "https://updates.example/playout-update";
    /// <summary>
    /// A shared static client with a 15-second timeout, used here only to fetch the release
    /// manifest.
    /// </summary>
    private static readonly HttpClient HttpClient = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    /// <summary>
    /// The runtime override wins whenever it is non-null.
    /// </summary>
    private static string UpdateUrl => RuntimeEnvironment.UpdateUrlOverride ?? DefaultUpdateUrl;

    /// <summary>
    /// Null until EnsureManager runs; after that the same manager is reused for this instance's
    /// lifetime.
    /// </summary>
    private UpdateManager? _manager;
    /// <summary>
    /// Set by a check or download; a check that finds nothing overwrites it with null.
    /// </summary>
    private UpdateInfo? _availableUpdate;
    private readonly string _channel;

    /// <summary>
    /// IsChecking and IsDownloading are true only while the lock is held, and are cleared in
    /// finally.
    /// </summary>
    public bool IsChecking { get; private set; }
    public bool IsDownloading { get; private set; }

    private readonly SemaphoreSlim _operationLock = new(1, 1);

    /// <summary>
    /// Any channel other than "beta" (in any case, with surrounding spaces allowed) becomes
    /// "stable".
    /// </summary>
    public UpdateService(string channel = "stable")
    {
        _channel = NormalizeChannel(channel);
    }

    /// <summary>
    /// Uses the manager's version and falls back to the assembly version when the manager reports
    /// none or throws.
    /// </summary>
    public string CurrentVersion
    {
        get
        {
            try
            {
                EnsureManager();
                return _manager?.CurrentVersion?.ToString() ?? GetAssemblyVersion();
            }
            catch
            {
                return GetAssemblyVersion();
            }
        }
    }

    /// <summary>
    /// Null until a check or download has found an update.
    /// </summary>
    public string? AvailableVersion => _availableUpdate?.TargetFullRelease?.Version?.ToString();

    /// <summary>
    /// Reports false rather than throwing if the manager cannot be created.
    /// </summary>
    public bool IsInstalled
    {
        get
        {
            try
            {
                EnsureManager();
                return _manager?.IsInstalled ?? false;
            }
            catch
            {
                return false;
            }
        }
    }

    public string? PendingUpdateReleaseNotes
    {
        get
        {
            try
            {
                EnsureManager();
                return _manager?.UpdatePendingRestart?.NotesMarkdown;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// The lock wait has no cancellation. An app that is not installed yields a Success result with
    /// AppIsInstalled false, not a failure.
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdatesAsync()
    {
        await _operationLock.WaitAsync();
        try
        {
            IsChecking = true;
            EnsureManager();

            if (_manager == null)
            {
                return UpdateCheckResult.Failed("Güncelleme yöneticisi oluşturulamadı.");
            }

            if (!_manager.IsInstalled)
            {
                return UpdateCheckResult.NotInstalled(CurrentVersion);
            }

            // Replaces any earlier result, so a later ApplyUpdateAndRestart uses only the latest
            // check.
            _availableUpdate = await _manager.CheckForUpdatesAsync();

            if (_availableUpdate == null)
            {
                // A failed notes fetch gives null notes but still returns a successful NoUpdate
                // result.
                var notes = await GetReleaseNotesForVersionAsync(CurrentVersion);
                return UpdateCheckResult.NoUpdate(CurrentVersion, notes);
            }

            var releaseNotes = _availableUpdate.TargetFullRelease.NotesMarkdown;

            return UpdateCheckResult.UpdateAvailable(
                CurrentVersion,
                _availableUpdate.TargetFullRelease.Version.ToString(),
                releaseNotes);
        }
        catch (Exception ex)
        {
            LogUpdateError("Güncelleme kontrolü başarısız", ex);

            // The exception message becomes ErrorMessage; the full exception goes only to the
            // logs.
            return UpdateCheckResult.Failed(
                ex.Message);
        }
        finally
        {
            IsChecking = false;
            _operationLock.Release();
        }
    }

    /// <summary>
    /// The token covers both the lock wait and the download. Progress values are passed straight to
    /// the manager.
    /// </summary>
    public async Task<UpdateDownloadResult> DownloadUpdateAsync(
        Action<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // This wait sits outside the try, so a cancellation here propagates as
        // OperationCanceledException instead of returning Cancelled. The lock is never acquired in
        // that case, so finally must not run its Release.
        await _operationLock.WaitAsync(cancellationToken);
        try
        {
            IsDownloading = true;

            EnsureManager();

            if (_manager == null)
            {
                return UpdateDownloadResult.Failed("Güncelleme yöneticisi oluşturulamadı.");
            }

            // Without an earlier check, this checks now, and a null result ends the call as a
            // failure.
            if (_availableUpdate == null)
            {
                _availableUpdate = await _manager.CheckForUpdatesAsync();

                if (_availableUpdate == null)
                {
                    return UpdateDownloadResult.Failed("İndirilecek yeni sürüm bulunamadı.");
                }
            }

            await _manager.DownloadUpdatesAsync(
                _availableUpdate,
                progress,
                cancellationToken);

            return UpdateDownloadResult.Completed(
                _availableUpdate.TargetFullRelease.Version.ToString());
        }
        catch (OperationCanceledException)
        {
            // Cancellation during the download is returned as Cancelled and is not logged.
            return UpdateDownloadResult.Cancelled();
        }
        catch (Exception ex)
        {
            LogUpdateError("Güncelleme indirilemedi", ex);

            return UpdateDownloadResult.Failed(
                ex.Message);
        }
        finally
        {
            IsDownloading = false;
            _operationLock.Release();
        }
    }

    public bool HasPendingUpdate
    {
        get
        {
            try
            {
                EnsureManager();
                return _manager?.UpdatePendingRestart != null;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Prefers the manager's pending-restart version; falls back to AvailableVersion when that is
    /// blank or the manager fails.
    /// </summary>
    public string? PendingUpdateVersion
    {
        get
        {
            try
            {
                EnsureManager();
                var pendingVersion = _manager?.UpdatePendingRestart?.Version?.ToString();
                if (!string.IsNullOrWhiteSpace(pendingVersion))
                    return pendingVersion;

                return AvailableVersion;
            }
            catch
            {
                return AvailableVersion;
            }
        }
    }

    /// <summary>
    /// Throws InvalidOperationException when there is no manager or nothing is pending. It applies
    /// the update already staged for restart, not _availableUpdate.
    /// </summary>
    public void ApplyPendingUpdateAndRestart()
    {
        EnsureManager();

        if (_manager == null)
            throw new InvalidOperationException("Güncelleme yöneticisi hazır değil.");

        var pending = _manager.UpdatePendingRestart;
        if (pending == null)
            throw new InvalidOperationException("Kurulmayı bekleyen bir güncelleme bulunamadı.");

        _manager.ApplyUpdatesAndRestart(pending);
    }

    /// <summary>
    /// Requires _availableUpdate from an earlier check or download on this same instance; otherwise
    /// throws InvalidOperationException.
    /// </summary>
    public void ApplyUpdateAndRestart()
    {
        EnsureManager();

        if (_manager == null)
        {
            throw new InvalidOperationException(
                "Güncelleme yöneticisi hazır değil.");
        }

        if (_availableUpdate == null)
        {
            throw new InvalidOperationException(
                "Uygulanacak güncelleme bulunamadı.");
        }

        _manager.ApplyUpdatesAndRestart(_availableUpdate.TargetFullRelease);
    }

    /// <summary>
    /// Builds the manifest address from the base URL without its trailing slash, e.g.
    /// "&lt;base&gt;/" on the beta channel gives "&lt;base&gt;/releases.beta.json". It returns the
    /// trimmed notes of the first asset whose Version matches case-insensitively and whose Type is
    /// "Full". Returns null when there is no match, the notes are blank or any error occurs; errors
    /// are also logged.
    /// </summary>
    private async Task<string?> GetReleaseNotesForVersionAsync(string version)
    {
        try
        {
            var manifestUrl = UpdateUrl.TrimEnd('/') + "/releases." + _channel + ".json";
            var json = await HttpClient.GetStringAsync(manifestUrl);
            // Case-insensitive binding lets manifest keys such as "assets" or "Assets" fill the
            // same properties.
            var options = new System.Text.Json.JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            var manifest = System.Text.Json.JsonSerializer.Deserialize<ReleaseManifest>(json, options);
            if (manifest?.Assets == null || manifest.Assets.Count == 0)
                return null;

            var asset = manifest.Assets.FirstOrDefault(asset =>
                string.Equals(asset.Version, version, StringComparison.OrdinalIgnoreCase)
                && string.Equals(asset.Type, "Full", StringComparison.OrdinalIgnoreCase));

            if (asset == null)
                return null;

            return string.IsNullOrWhiteSpace(asset.NotesMarkdown)
                ? null
                : asset.NotesMarkdown.Trim();
        }
        catch (Exception ex)
        {
            LogUpdateError("Mevcut sürüm notları alınamadı", ex);
            return null;
        }
    }

    private static string NormalizeChannel(string? channel)
    {
        var value = (channel ?? "").Trim().ToLowerInvariant();
        return value == "beta" ? "beta" : "stable";
    }

    /// <summary>
    /// Creates the manager once and passes the channel explicitly in its options.
    /// </summary>
    private void EnsureManager()
    {
        if (_manager != null)
            return;

        var options = new UpdateOptions
        {
            ExplicitChannel = _channel
        };

        _manager = new UpdateManager(
            UpdateUrl,
            options,
            null);
    }

    private static string GetAssemblyVersion()
    {
        try
        {
            return typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        }
        catch
        {
            return "0.0.0";
        }
    }

    /// <summary>
    /// Writes to the app log, then appends a separator, local timestamp, operation name and full
    /// exception text to update_errors.log, creating the folder if needed. Any exception here is
    /// swallowed, and a null exception just leaves an empty line.
    /// </summary>
    private static void LogUpdateError(string operation, Exception? ex)
    {
        try
        {
            // Logs klasörüne tüm güncelleme hatalarını yaz.
            // Böylece cihaza erişmeden destek ekibi sorunu görebilmiş olur.
            var logsDir = Helpers.AppPaths.LogsDirectory;

            Core.Logging.AppLog.Error(ex, "Güncelleme hatası: " + operation);
            System.IO.Directory.CreateDirectory(logsDir);

            var logPath = System.IO.Path.Combine(
                logsDir,
                "update_errors.log");

            var text =
                "========================================" + Environment.NewLine +
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine +
                operation + Environment.NewLine +
                ex?.ToString() + Environment.NewLine +
                Environment.NewLine;

            System.IO.File.AppendAllText(logPath, text);
        }
        catch
        {
            // Log hatası güncellemeyi asla etkilemesin diye sessiz.
        }
    }
}

/// <summary>
/// GetReleaseNotesForVersionAsync reads only Assets, which defaults to an empty list.
/// </summary>
internal sealed class ReleaseManifest
{
    public System.Collections.Generic.List<ReleaseManifestAsset> Assets { get; set; } = new();
}

/// <summary>
/// The shown code reads only Version, Type and NotesMarkdown from each asset.
/// </summary>
internal sealed class ReleaseManifestAsset
{
    public string PackageId { get; set; } = "";
    public string Version { get; set; } = "";
    public string Type { get; set; } = "";
    public string FileName { get; set; } = "";
    public string? NotesMarkdown { get; set; }
    public string? NotesHTML { get; set; }
}

/// <summary>
/// Built only through its four factory methods, since every setter is private init. NotInstalled
/// counts as Success, while Failed leaves CurrentVersion as "" and AppIsInstalled false.
/// </summary>
public sealed class UpdateCheckResult
{
    public bool Success { get; private init; }
    public bool UpdateFound { get; private init; }
    public bool AppIsInstalled { get; private init; }

    public string CurrentVersion { get; private init; } = "";
    public string? NewVersion { get; private init; }
    public string? ErrorMessage { get; private init; }
    public string? ReleaseNotes { get; private init; }

    public static UpdateCheckResult UpdateAvailable(
        string currentVersion,
        string newVersion,
        string? releaseNotes)
    {
        return new UpdateCheckResult
        {
            Success = true,
            UpdateFound = true,
            AppIsInstalled = true,
            CurrentVersion = currentVersion,
            NewVersion = newVersion,
            ReleaseNotes = releaseNotes
        };
    }

    public static UpdateCheckResult NoUpdate(string currentVersion, string? releaseNotes)
    {
        return new UpdateCheckResult
        {
            Success = true,
            UpdateFound = false,
            AppIsInstalled = true,
            CurrentVersion = currentVersion,
            ReleaseNotes = releaseNotes
        };
    }

    public static UpdateCheckResult NotInstalled(string currentVersion)
    {
        return new UpdateCheckResult
        {
            Success = true,
            UpdateFound = false,
            AppIsInstalled = false,
            CurrentVersion = currentVersion
        };
    }

    public static UpdateCheckResult Failed(string message)
    {
        return new UpdateCheckResult
        {
            Success = false,
            UpdateFound = false,
            AppIsInstalled = false,
            ErrorMessage = message
        };
    }
}

/// <summary>
/// A cancelled download has Success false, WasCancelled true and no ErrorMessage, so callers should
/// check WasCancelled before showing an error.
/// </summary>
public sealed class UpdateDownloadResult
{
    public bool Success { get; private init; }
    public bool WasCancelled { get; private init; }
    public string? Version { get; private init; }
    public string? ErrorMessage { get; private init; }

    public static UpdateDownloadResult Completed(string version)
    {
        return new UpdateDownloadResult
        {
            Success = true,
            Version = version
        };
    }

    public static UpdateDownloadResult Failed(string message)
    {
        return new UpdateDownloadResult
        {
            Success = false,
            ErrorMessage = message
        };
    }

    public static UpdateDownloadResult Cancelled()
    {
        return new UpdateDownloadResult
        {
            Success = false,
            WasCancelled = true
        };
    }
}
