/*
 * Watches the media files behind playlist items and reacts when they become unreadable. A
 * throttled check on the on-air file counts consecutive access failures before it raises a network
 * playback fault. Newly added items get a quick existence and size test with a time limit, then go
 * to a background worker that probes each file through _ffprobe and caches the result per path
 * under a size-plus-write-time signature. When the storage root or several files are unreachable,
 * an outage state keeps the waiting item at the top, plays filler and polls every 3 seconds until
 * the file reads again, then resumes from the saved position. The local playback counter is also
 * aligned with the elapsed time the engine reports, and the on-screen time texts are refreshed
 * here.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using LanviTec.App.Core.Logging;
using LanviTec.App.Core.Notifications;
using LanviTec.App.Models;
using LanviTec.App.Services;
using Microsoft.Win32;
using MySqlConnector;
using Velopack;
using Velopack.Sources;

namespace LanviTec.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns true when a network playback fault is already active or has just been raised for
        /// the on-air item, and false in every other case, including while a check is still running
        /// or the throttle interval has not passed. The guards run in order, so an active outage, a
        /// live source or an uncheckable path wins over an existing fault flag.
        /// </summary>
        private async Task<bool> DetectProgramMediaAccessFaultAsync()
        {
            if (_currentPlayingItem == null || _mediaOutageActive)
            {
                return false;
            }

            if (IsLiveSourceItem(_currentPlayingItem))
            {
                return false;
            }

            if (!CanCheckMediaPath(_currentPlayingItem))
            {
                return false;
            }

            if (_networkPlaybackFaultActive)
            {
                return true;
            }

            if (_isCheckingProgramMediaAccess)
            {
                return false;
            }

            // Throttle: at most one access check per ProgramMediaAccessCheckIntervalMs, measured
            // on local wall-clock time. The timestamp is stamped before the await below, so a slow
            // check still counts toward the interval.
            if ((DateTime.Now - _lastProgramMediaAccessCheckTime).TotalMilliseconds < ProgramMediaAccessCheckIntervalMs)
            {
                return false;
            }

            _lastProgramMediaAccessCheckTime = DateTime.Now;

            // Reentrancy guard for overlapping callers while the awaited check is pending; the
            // finally block clears it even when the check throws.
            _isCheckingProgramMediaAccess = true;
            // The item is captured because _currentPlayingItem can change during the await.
            var checkedItem = _currentPlayingItem;

            try
            {
                // Ağ kesintisinde Path.Exists() kilitlenebiliyordu; erişim denetimi zaman aşımına kadar sınırlıdır.
                bool accessible = await IsPlaylistItemMediaAvailableAsync(checkedItem, 1500);

                if (accessible)
                {
                    _programMediaAccessFailures = 0;
                    return false;
                }

                // Counts consecutive failures only; any successful check above resets the count to
                // zero.
                _programMediaAccessFailures++;

                // Clamped to at least 1, so a setting of 0 or below still needs one failed check.
                // With a setting of 3, failures one and two only log "1/3" and "2/3", and the
                // third raises the fault.
                int confirmChecks = Math.Max(1, SafetySettings.NetworkFaultConfirmChecks);

                // Tek seferlik erişim hataları arızaya sayılmaz; yalnızca art arda başarısız denetimler arızayı başlatır.
                if (_programMediaAccessFailures < confirmChecks)
                {
                    AppLog.Warn(
                        $"Yayındaki dosyaya erişim kontrolü başarısız ({_programMediaAccessFailures}/{confirmChecks}): {GetPlaylistItemFileSystemPath(checkedItem)}");
                    return false;
                }

                // Reset before raising, so a later fault needs a fresh run of confirmCheck
                // failures.
                _programMediaAccessFailures = 0;

                // If playback moved to another item while the check awaited, the failure belonged
                // to a file that is no longer on air, and no fault is raised.
                if (!ReferenceEquals(checkedItem, _currentPlayingItem))
                {
                    return false;
                }

                await HandleNetworkPlaybackFaultAsync(
                    checkedItem,
                    "Yayındaki medya dosyasına erişim kesildi. Yayın motoru dosyayı okuyamadığı için yayın durabilir veya 404 hatası oluşabilir.");

                return true;
            }
            finally
            {
                _isCheckingProgramMediaAccess = false;
            }
        }

        /// <summary>
        /// Oynatılan öğeler için arka planda derin medya denetimi döngüsü (bir kez başlatılır).
        /// ffprobe ile dosyanın gerçekten okunduğu, bozuk olmadığı, süresinin beklenen süreyle uyumlu olduğu denetlenir.
        /// </summary>
        private void StartMediaDeepCheckWorker()
        {
            // Guarded by a flag so repeated calls start only one worker loop; the task is
            // discarded, and the loop catches its own exceptions.
            if (_deepProbeWorkerStarted)
            {
                return;
            }

            _deepProbeWorkerStarted = true;
            _ = RunDeepProbeWorkerAsync();
        }

        /// <summary>Hızlı (sistem) denetimi: dosya yok / boş dosya.</summary>
        private static string? GetQuickMediaProblem(string path)
        {
            try
            {
                var fi = new FileInfo(path);
                if (!fi.Exists)
                {
                    return "Dosya bulunamadı";
                }

                if (fi.Length == 0)
                {
                    return "Dosya boş (0 bayt)";
                }

                return null;
            }
            catch (Exception ex)
            {
                return "Dosyaya erişilemiyor: " + ex.Message;
            }
        }

        /// <summary>Dosyanın değişip değişmediğini anlamak için imza (boyut + zaman damgası).</summary>
        private static string? GetFileSignature(string path)
        {
            try
            {
                var fi = new FileInfo(path);
                if (!fi.Exists)
                {
                    return null;
                }

                return fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the cached problem text only when the stored signature matches the current one.
        /// A null result therefore means either "probed and clean" or "not known";
        /// HasFreshDeepProbe tells these two apart.
        /// </summary>
        private string? GetCachedDeepProblem(string path, string? signature)
        {
            if (signature == null)
            {
                return null;
            }

            if (_deepProbeCache.TryGetValue(path, out var cached) && cached.Signature == signature)
            {
                return cached.Problem;
            }

            return null;
        }

        private bool HasFreshDeepProbe(string path, string? signature)
        {
            return signature != null
                && _deepProbeCache.TryGetValue(path, out var cached)
                && cached.Signature == signature;
        }

        /// <summary>
        /// Skips items whose path cannot be checked or is blank, adds the rest to the priority set,
        /// then releases the signal once so a worker waiting up to 60 seconds wakes immediately.
        /// </summary>
        private void QueueDeepProbe(IEnumerable<PlaylistItem> items)
        {
            foreach (var item in items)
            {
                if (!CanCheckMediaPath(item))
                {
                    continue;
                }

                var path = GetPlaylistItemFileSystemPath(item);
                if (!string.IsNullOrWhiteSpace(path))
                {
                    _deepProbePriority.Add(path);
                }
            }

            _deepProbeSignal.Release();
        }

        /// <summary>
        /// Runs until the app closes, handling one file per pass: pick, probe off the UI path
        /// through Task.Run, record the result, pause briefly. When nothing is left to probe it
        /// sleeps until QueueDeepProbe signals it, or for 60 seconds, whichever comes first.
        /// </summary>
        private async Task RunDeepProbeWorkerAsync()
        {
            while (!_isClosingApp)
            {
                try
                {
                    // Sıradaki: önce öncelikli (yeni eklenen) öğeler, sonra henüz denetlenmemiş öğeler.
                    var candidate = PickNextDeepProbe();
                    if (candidate == null)
                    {
                        await _deepProbeSignal.WaitAsync(TimeSpan.FromSeconds(60));
                        continue;
                    }

                    var (path, item) = candidate.Value;
                    // Removed from the priority set before probing, so a priority entry triggers
                    // one probe; queuing it again forces another.
                    _deepProbePriority.Remove(path);

                    var expectedSeconds = item.DurationSeconds;
                    // Anything whose MediaType is not "image" (case-insensitive) is probed as
                    // video, including an empty or unknown type.
                    var isVideo = !string.Equals(item.MediaType, "image", StringComparison.OrdinalIgnoreCase);

                    var probeResult = await Task.Run(() => ProbeFileAsync(path, expectedSeconds, isVideo));
                    var signature = probeResult.Signature;
                    var problem = probeResult.Problem;

                    // A null signature means the file was missing or the probe timed out. Nothing
                    // is cached; the path is deferred and retried after the other unprobed paths.
                    if (signature == null)
                    {
                        _deepProbeDeferred.Add(path);
                    }
                    else
                    {
                        _deepProbeDeferred.Remove(path);
                        // Overwrites any older entry for the path, so a changed file's new
                        // signature and problem replace the stale ones.
                        _deepProbeCache[path] = new DeepProbeResult
                        {
                            Signature = signature,
                            Problem = problem
                        };

                        if (problem != null)
                        {
                            AppLog.Warn("Yayın listesindeki dosya sorunlu: " + path + " — " + problem);
                            // Only a found problem is pushed to the items here. A clean result
                            // stores a null problem in the cache but does not clear an earlier
                            // deep problem already set on the items.
                            ApplyMediaProblem(path, problem, announce: true);
                        }
                    }

                    // Diskin okuma akışını boğmamak için kısa aralık.
                    await Task.Delay(_deepProbePriority.Count > 0 ? 300 : 1500);
                }
                catch (Exception ex)
                {
                    AppLog.Warn(ex, "Medya derin denetimi sırasında hata.");
                    // Backs off 5 seconds after an unexpected error so a persistent failure does
                    // not spin the loop.
                    await Task.Delay(5000);
                }
            }
        }

        /// <summary>
        /// Paths whose last probe gave no signature (missing file or timeout). PickNextDeepProbe
        /// tries them only after every other unprobed path, and a successful probe removes them
        /// again.
        /// </summary>
        private readonly HashSet<string> _deepProbeDeferred = new();

        /// <summary>Önce öncelikli sıradaki öğe, yoksa yayın listesi ya da planlayıcıda henüz denetlenmemiş ilk öğe.</summary>
        private (string Path, PlaylistItem Item)? PickNextDeepProbe()
        {
            (string Path, PlaylistItem Item)? fallback = null;
            (string Path, PlaylistItem Item)? deferred = null;
            var items = _playlistItems.ToList().Concat(_builderItems.ToList());

            foreach (var item in items)
            {
                if (item == null || !CanCheckMediaPath(item))
                {
                    continue;
                }

                if (item.MediaProblemIsQuick)
                {
                    continue;
                }

                var path = GetPlaylistItemFileSystemPath(item);
                if (string.IsNullOrWhiteSpace(path))
                {
                    continue;
                }

                if (!_deepProbeCache.ContainsKey(path) || _deepProbePriority.Contains(path))
                {
                    if (_deepProbePriority.Contains(path))
                    {
                        return (path, item);
                    }

                    if (_deepProbeDeferred.Contains(path))
                    {
                        // ??= keeps only the first match in list order, so the earliest item wins
                        // within each group.
                        deferred ??= (path, item);
                    }
                    else
                    {
                        fallback ??= (path, item);
                    }
                }
            }

            return fallback ?? deferred;
        }

        /// <summary>Dosyanın gerçekten okunduğunu, bozuk olmadığını ve süresinin beklenen süreyle uyumlu olduğunu ffprobe ile denetler.</summary>
        private async Task<(string Signature, string? Problem)> ProbeFileAsync(string path, double expectedSeconds, bool isVideo)
        {
            var signature = GetFileSignature(path);
            if (signature == null)
            {
                return (null!, null);
            }

            try
            {
                var probe = await _ffprobe.AnalyzeAsync(path);

                // For video, a stream with no picture width and no audio codec counts as corrupt.
                // Images skip all three duration and stream checks and fail only if the probe
                // throws.
                if (isVideo && probe.Width <= 0 && string.IsNullOrWhiteSpace(probe.AudioCodec))
                {
                    return (signature, "Dosya bozuk: görüntü / ses akışı bulunamadı");
                }

                if (isVideo && probe.DurationSeconds <= 0)
                {
                    return (signature, "Dosya bozuk: süresi okunamıyor");
                }

                // A 3-second tolerance: with 600 s listed, a probed length of 596 s gives 599 <
                // 600 and is flagged, while 597 s gives 600 and passes.
                if (isVideo && expectedSeconds > 0 && probe.DurationSeconds + 3 < expectedSeconds)
                {
                    return (
                        signature,
                        $"Dosya eksik olabilir: süresi {FormatProbeSeconds(probe.DurationSeconds)}, " +
                            $"listede {FormatProbeSeconds(expectedSeconds)}");
                }

                return (signature, null);
            }
            catch (Exception ex)
            {
                // A message containing "zaman aşımı" (timeout) is treated as a timeout, so the
                // path is retried later. Every other exception is cached as a corrupt or
                // unopenable file.
                var message = ex.Message ?? "";

                // Zaman aşımı dosyanın bozuk olduğunu göstermez; sonuç önbelleğe alınmaz.
                if (message.Contains("zaman aşımı", StringComparison.OrdinalIgnoreCase))
                {
                    return (null!, null);
                }

                return (signature, "Dosya bozuk ya da açılamıyor");
            }
        }

        /// <summary>
        /// Negative values clamp to zero. Under an hour the format is m:ss, for example 95 s gives
        /// "1:35"; from an hour up it is h:mm:ss, for example 3725 s gives "1:02:05".
        /// </summary>
        private static string FormatProbeSeconds(double seconds)
        {
            var ts = TimeSpan.FromSeconds(Math.Max(0, seconds));
            return ts.TotalHours >= 1
                ? ts.ToString(@"h\:mm\:ss")
                : ts.ToString(@"m\:ss");
        }

        /// <summary>
        /// Applies a deep-probe result to every playlist and builder item with the same path
        /// (case-insensitive), so duplicates of one file are marked together. Grids refresh and an
        /// alarm fires only when at least one item's text actually changed, which keeps a repeated
        /// identical result from re-alarming.
        /// </summary>
        private void ApplyMediaProblem(string path, string? problem, bool announce)
        {
            bool changed = false;
            PlaylistItem? firstAffected = null;

            foreach (var item in _playlistItems.Concat(_builderItems))
            {
                if (!string.Equals(GetPlaylistItemFileSystemPath(item), path, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Hızlı sistem hatası varken derin denetim ona dokunmaz.
                if (item.MediaProblemIsQuick)
                {
                    continue;
                }

                if (item.MediaProblem != problem)
                {
                    item.MediaProblem = problem;
                    changed = true;
                    // The alarm names only the first changed item, even when several entries share
                    // the file.
                    firstAffected ??= item;
                }
            }

            if (!changed)
            {
                return;
            }

            RefreshMediaProblemViews();

            if (announce && problem != null && firstAffected != null)
            {
                ShowAlarm(
                    "Sorunlu dosya: " + GetPlaylistItemFullDisplayName(firstAffected) + " — " + problem,
                    AlarmLevel.Warning);
            }
        }

        private void RefreshMediaProblemViews()
        {
            PlaylistDataGrid.Items.Refresh();
            PlaylistBuilderDataGrid.Items.Refresh();
        }

        /// <summary>
        /// Runs the quick check on each added item one by one, with up to 3 seconds per file. It
        /// marks results on the items, then queues all checkable items for deep probing and reports
        /// quick problems once. Exceptions are logged rather than thrown to the caller.
        /// </summary>
        private async Task CheckAddedItemsAsync(List<PlaylistItem> added)
        {
            try
            {
                var files = added.Where(CanCheckMediaPath).ToList();
                if (files.Count == 0)
                {
                    return;
                }

                var problems = new List<string>();

                foreach (var item in files)
                {
                    var path = GetPlaylistItemFileSystemPath(item);

                    // Yanıt vermeyen sürücü arayüzü kilitlemesin diye denetim zaman aşımıyla sınırlıdır.
                    string? quickProblem;
                    try
                    {
                        // WaitAsync throws on timeout, and the catch below turns that into an
                        // "unreachable" problem. The background FileInfo call may keep running
                        // after the wait gives up.
                        quickProblem = await Task.Run(() => GetQuickMediaProblem(path))
                            .WaitAsync(TimeSpan.FromSeconds(3));
                    }
                    catch
                    {
                        quickProblem = "Dosyaya erişilemiyor (sürücü yanıt vermiyor)";
                    }

                    item.MediaProblem = quickProblem;
                    // MediaProblemIsQuick makes the deep probe skip the item and stops
                    // ApplyMediaProblem from overwriting this message. A passing quick check
                    // clears both the flag and any old problem.
                    item.MediaProblemIsQuick = quickProblem != null;

                    if (quickProblem != null)
                    {
                        problems.Add($"• {GetPlaylistItemFullDisplayName(item)}\n   {quickProblem}\n   {path}");
                    }
                }

                RefreshMediaProblemViews();

                // Arka planda derin denetim başlasın.
                QueueDeepProbe(files);

                if (problems.Count == 0)
                {
                    return;
                }

                ShowAlarm($"Listeye eklenen {problems.Count} öğenin dosyası sorunlu.", AlarmLevel.Warning);

                // Lists at most 10 problems. With 13 problems the dialog shows ten entries
                // followed by "... ve 3 öğe daha".
                LanviTec.App.Views.Common.AppMessageBox.Show(
                    "Eklenen öğelerden bazılarının dosyasında sorun var:\n\n" +
                    string.Join("\n\n", problems.Take(10)) +
                    (problems.Count > 10 ? $"\n\n... ve {problems.Count - 10} öğe daha" : "") +
                    "\n\nÖğeler listeye eklendi; sırası gelmeden düzeltin ya da silin.",
                    "Dosya Sorunu",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                AppLog.Warn(ex, "Eklenen öğelerin dosya denetimi yapılamadı.");
            }
        }

        /// <summary>Ağ kesintisinde dolguya geçiş ayarlarda etkin mi.</summary>
        private bool MediaOutageFillerEnabled =>
            SafetySettings.NetworkFaultAutoRecoverSeconds > 0;

        /// <summary>Yayın mağazası yolunun kökü (ör. Y:\) erişilebilir mi.</summary>
        private static async Task<bool> IsStorageRootReachableAsync(string path, int timeoutMs = 2500)
        {
            string root;
            try
            {
                root = System.IO.Path.GetPathRoot(path) ?? "";
            }
            catch
            {
                return true;
            }

            if (root.Length == 0)
            {
                return true;
            }

            try
            {
                return await Task.Run(() =>
                {
                    try { return Directory.Exists(root); }
                    catch { return false; }
                }).WaitAsync(TimeSpan.FromMilliseconds(timeoutMs));
            }
            catch
            {
                return false; // sürücü yanıt vermiyor = erişilemiyor
            }
        }

        /// <summary>
        /// Bu öğenin dosyasına şu an ulaşılamıyor ve depo kökü ya da listedeki diğer dosyalar da erişilemiyorsa ağ kesintisi kabul edilir.
        /// </summary>
        private async Task<bool> IsMediaStorageOutageAsync(PlaylistItem item)
        {
            if (!MediaOutageFillerEnabled || item == null || !CanCheckMediaPath(item))
            {
                return false;
            }

            if (await IsPlaylistItemMediaAvailableAsync(item, 2500))
            {
                return false;
            }

            var itemPath = GetPlaylistItemFileSystemPath(item);
            if (string.IsNullOrWhiteSpace(itemPath))
            {
                return false;
            }

            // En belirleyici kanıt: yayın mağazasının kök dizini artık yanıt vermiyor.
            if (!await IsStorageRootReachableAsync(itemPath))
            {
                return true;
            }

            // Kök dizin erişilebilirse listedeki diğer dosyalar denenir; hepsi erişilemiyorsa kesinti sayılır.
            var sameStorageItems = _playlistItems
                .Where(x => x != item && !IsLiveSourceItem(x) && CanCheckMediaPath(x))
                .Take(3)
                .ToList();

            // With fewer than two items to compare, the evidence is too thin, so a single missing
            // file is not called an outage.
            if (sameStorageItems.Count < 2)
            {
                return false;
            }

            foreach (var other in sameStorageItems)
            {
                if (await IsPlaylistItemMediaAvailableAsync(other, 1500))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Puts playback into a waiting state for the given item: flags and position are recorded,
        /// the item is kept at list index 0, on-air state is cleared, filler starts, and a 3-second
        /// timer is armed to poll for recovery. A second call for the same item while active does
        /// nothing.
        /// </summary>
        private async Task EnterMediaOutageAsync(PlaylistItem item, double resumeSeconds, string reason)
        {
            if (item == null)
            {
                return;
            }

            if (_mediaOutageActive && ReferenceEquals(_mediaOutageItem, item))
            {
                return;
            }

            var itemName = GetPlaylistItemFullDisplayName(item);
            var itemPath = GetPlaylistItemFileSystemPath(item);
            var root = "";
            try
            {
                // Root lookup errors are swallowed and leave root empty, which only drops the
                // drive hint from messages.
                root = string.IsNullOrWhiteSpace(itemPath) ? "" : (System.IO.Path.GetPathRoot(itemPath) ?? "");
            }
            catch { }

            _mediaOutageActive = true;
            _mediaOutageItem = item;
            // Negative resume positions clamp to zero, which means "start from the beginning" on
            // recovery.
            _mediaOutageResumeSeconds = Math.Max(0, resumeSeconds);
            _mediaOutageStartedAt = DateTime.Now;
            _mediaOutageRoot = root;

            // Ağ arızası kurtarmasıyla çakışmasın diye onun bayrağını temizle.
            _networkPlaybackFaultActive = false;
            _networkFaultItem = null;

            // Kaldığı yerden devam edebilsin diye öğeyi başta tut (silinmesin).
            if (!_playlistItems.Contains(item))
            {
                _playlistItems.Insert(0, item);
            }
            else if (_playlistItems.IndexOf(item) > 0)
            {
                _playlistItems.Move(_playlistItems.IndexOf(item), 0);
            }

            // Stopping the playback timer and clearing the current item keeps the normal playout
            // logic from advancing the list while filler runs.
            _playbackTimer.Stop();
            _currentPlayingItem = null;
            _currentPlayStartTime = null;
            _currentActualStartTime = null;
            _elapsedBeforePause = TimeSpan.Zero;
            _isPaused = false;
            SetPauseResumeButton(false);

            var where = string.IsNullOrWhiteSpace(root) ? "" : $" ({root.TrimEnd('\\')})";
            var resumeAt = _mediaOutageResumeSeconds > 0
                ? $" {TimeSpan.FromSeconds(_mediaOutageResumeSeconds):hh\\:mm\\:ss} noktasında"
                : "";

            AppLog.Warn($"Ağ / medya deposu kesintisi{where}: {reason} Bekleyen öğe: {itemName}{resumeAt}.");
            WriteAsRun("ARIZA", item, "Ağ bağlantısı koptu" + where + "; dolguya geçildi" + resumeAt);

            bool fillerOk = await PlayFillerAsync("Ağ bağlantısı koptu" + where);

            if (!fillerOk)
            {
                // Dolgu açılamadıysa yayın motorundaki görüntü dondurulur.
                try
                {
                    if (_engine.IsConnected)
                    {
                        // Freezes the engine output when no filler could start; errors here are
                        // ignored so the alarm and timer setup below still run.
                        await _engine.SendAsync("PAUSE 1-10");
                    }
                }
                catch { }
            }

            ShowAlarm(
                "AĞ BAĞLANTISI KOPTU" + where + ". Medya dosyalarına erişilemiyor. " +
                (fillerOk
                    ? "Dolgu yayında; "
                    : "Dolgu oynatılamadı (dolgu bu bilgisayarın diskinde olmalı); ") +
                "liste korunuyor, bağlantı gelince \"" + itemName + "\" kaldığı yerden devam edecek.",
                AlarmLevel.Error);

            SetSystemStatus(SystemHealth.Warning, "Ağ bağlantısı yok — dolgu yayında");

            Notifier.Send(
                "ag",
                "AĞ BAĞLANTISI KOPTU",
                $"Medya dosyalarına erişilemiyor{where}. {(fillerOk ? "Yayın dolguya geçti." : "Dolgu da açılamadı!")}\n" +
                $"Bekleyen: {itemName}{resumeAt}. Liste korunuyor; bağlantı gelince kaldığı yerden devam edecek.",
                "ag-koptu");

            RecalculatePlaylist();
            PlaylistDataGrid.Items.Refresh();
            // Persists the session after the list reorder, so a restart still sees the waiting
            // item first.
            SavePlayoutSessionState();

            if (_mediaOutageTimer == null)
            {
                _mediaOutageTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(3)
                };
            }

            // Unsubscribe before subscribing, so reusing the same timer across several outages
            // never attaches the handler twice.
            _mediaOutageTimer.Tick -= MediaOutageTimer_Tick;
            _mediaOutageTimer.Tick += MediaOutageTimer_Tick;
            _mediaOutageTimer.Start();
        }

        /// <summary>
        /// Ends the waiting state without resuming playback. It does nothing when no outage is
        /// active.
        /// </summary>
        private void CancelMediaOutage(string why)
        {
            if (!_mediaOutageActive)
            {
                return;
            }

            _mediaOutageActive = false;
            _mediaOutageItem = null;
            _mediaOutageTimer?.Stop();
            AppLog.Info("Ağ kesintisi beklemesi bitti (" + why + ").");
        }

        /// <summary>
        /// Async void timer handler; the try/catch below keeps its exceptions from escaping.
        /// _mediaOutageCheckBusy stops overlapping ticks while an availability check or restart is
        /// pending.
        /// </summary>
        private async void MediaOutageTimer_Tick(object? sender, EventArgs e)
        {
            if (!_mediaOutageActive || _mediaOutageCheckBusy || _isClosingApp)
            {
                return;
            }

            var item = _mediaOutageItem;

            // Operatör öğeyi sildiyse ya da el ile farklı bir şey oynattıysa (dolgu durdu ya da
            // bekleyen öğe artık yayında değil) bekleme anlamını yitirir.
            if (item == null || (_currentPlayingItem != null && !_fillerActive) || !_playlistItems.Contains(item))
            {
                CancelMediaOutage(item == null || !_playlistItems.Contains(item)
                    ? "öğe listeden çıkarıldı"
                    : "operatör yayına başka öğe aldı");
                return;
            }

            // Skips this tick while another transport command, engine recovery or disconnection is
            // in progress; the timer keeps running, so the check repeats 3 seconds later.
            if (_transportBusy || _engineRecoveryInProgress || !_engine.IsConnected)
            {
                return;
            }

            _mediaOutageCheckBusy = true;
            try
            {
                // Kesinti devam ediyorsa bekle.
                if (!await IsPlaylistItemMediaAvailableAsync(item, 2500))
                {
                    return;
                }

                // Denetim sırasında bekleme bittiyse ya da başka öğe beklemeye alındıysa müdahale etme.
                if (!_mediaOutageActive || !ReferenceEquals(_mediaOutageItem, item))
                {
                    return;
                }

                var down = DateTime.Now - _mediaOutageStartedAt;
                var resume = _mediaOutageResumeSeconds;
                var itemName = GetPlaylistItemFullDisplayName(item);

                bool ok = false;
                await RunTransportAsync("Ağ geri geldi", async () =>
                {
                    // A position above 1 second resumes from that point; otherwise the item plays
                    // from the start.
                    if (resume > 1)
                    {
                        ok = await RestoreProgramPlaybackAsync(item, resume, false, true);
                    }
                    else
                    {
                        ok = await PlayPlaylistItemAsync(item, true);
                    }
                });

                // On failure the outage flags and timer stay active, so the next tick tries again.
                if (!ok)
                {
                    // Dosya erişimi tekrar başarısız olabilir; sonraki denetimde tekrar denensin.
                    AppLog.Warn("Ağ geri geldi ama öğe başlatılamadı, yeniden denenecek: " + itemName);
                    return;
                }

                _mediaOutageActive = false;
                _mediaOutageItem = null;
                _mediaOutageTimer?.Stop();
                // Outage length is shown as m:ss under an hour, for example 95 s gives "1:35", and
                // as h:mm:ss beyond that.
                var downText = down.TotalHours >= 1 ? down.ToString(@"h\:mm\:ss") : down.ToString(@"m\:ss");
                var resumeText = resume > 1 ? $" ({TimeSpan.FromSeconds(resume):hh\\:mm\\:ss} noktasından)" : "";

                ShowAlarm(
                    $"Ağ bağlantısı geri geldi ({downText} kesinti). Dolgu bitti, yayın kaldığı yerden devam ediyor: {itemName}{resumeText}",
                    AlarmLevel.Info);

                SetSystemStatus(SystemHealth.Ok, "Yayın motoru bağlı");

                LogAsRun("TOPARLANDI", itemName, null, null, null, "Ağ bağlantısı geri geldi (" + downText + " kesinti)");

                Notifier.Send(
                    "ag",
                    "Ağ bağlantısı geri geldi",
                    $"Kesinti {downText} sürdü. Dolgu bitti, yayın kaldığı yerden devam ediyor: {itemName}{resumeText}",
                    "ag-geldi");

                SavePlayoutSessionState();
            }
            catch (Exception ex)
            {
                AppLog.Warn(ex, "Ağ kesintisi denetimi başarısız.");
            }
            finally
            {
                _mediaOutageCheckBusy = false;
            }
        }

        private async Task RefreshProgramChannelFpsAsync()
        {
            try
            {
                if (!_engine.IsConnected)
                {
                    return;
                }

                // Asks the engine for channel 1 info with a 4-second timeout. The first two
                // FramerateRegex groups are read as numerator and denominator, for example 30000
                // and 1001 give about 29.97 fps.
                var infoResult = await _engine.SendAsync(
                    "INFO 1",
                    TimeSpan.FromSeconds(4));

                var match = FramerateRegex.Match(infoResult);
                // Both parts must parse in invariant culture and be positive; otherwise
                // _programChannelFps keeps its previous value.
                if (match.Success
                    && double.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var numerator)
                    && double.TryParse(match.Groups[2].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var denominator)
                    && numerator > 0 && denominator > 0)
                {
                    _programChannelFps = numerator / denominator;

                    AppLog.Info($"Program kanalı kare hızı: {_programChannelFps:0.###} fps");
                }
            }
            catch (Exception ex)
            {
                AppLog.Warn(ex, "Program kanalı kare hızı okunamadı; 50 fps varsayılıyor.");
            }
        }

        /// <summary>
        /// Yerel oynatma sayacını yayın motorunun gerçek oynatım süresiyle eşitler: oynatım başladıktan sonra ilk kez,
        /// sonra her 10 saniyede bir.
        /// </summary>
        private void MaybeSyncPositionWithEngine()
        {
            if (_enginePositionSyncRunning || _currentPlayingItem == null || _isPaused || _fillerActive)
            {
                return;
            }

            if (!_currentPlayStartTime.HasValue || IsLiveSourceItem(_currentPlayingItem))
            {
                return;
            }

            var sinceStart = (DateTime.Now - _currentPlayStartTime.Value).TotalSeconds;
            var sinceLastSyncSeconds = (DateTime.UtcNow - _lastEnginePositionSyncUtc).TotalSeconds;

            // The initial sync is due once 1.5 s have passed since this play started and the last
            // sync happened before that start. For example, play started 2 s ago and last sync 30
            // s ago gives true; any later sync for this play makes it false.
            bool needsInitialSync = sinceStart >= 1.5 && _lastEnginePositionSyncUtc < DateTime.UtcNow.AddSeconds(-sinceStart);
            bool needsPeriodicSync = sinceLastSyncSeconds >= 10;

            if (!needsInitialSync && !needsPeriodicSync)
            {
                return;
            }

            _ = SyncPositionWithEngineAsync();
        }

        /// <summary>
        /// Reads elapsed and total seconds for the on-air layer from the engine and, when they
        /// differ enough from the local counter, moves the counter onto the engine's value. It can
        /// also fill in an unknown duration from the engine's total.
        /// </summary>
        private async Task SyncPositionWithEngineAsync()
        {
            _enginePositionSyncRunning = true;
            // Stamped before the query, so a failed or slow query still delays the next periodic
            // attempt by 10 seconds.
            _lastEnginePositionSyncUtc = DateTime.UtcNow;

            try
            {
                var syncedItem = _currentPlayingItem;

                if (syncedItem == null || !_engine.IsConnected)
                {
                    return;
                }

                var progressResult = await _engine.SendAsync(
                    "INFO 1-10",
                    TimeSpan.FromSeconds(3));

                // Sorgu bitene kadar durum değişebilir (duraklatıldı, başka öğeye geçildi, operatör el ile ilerletti);
                // her böyle durumda bayat bir ölçümle onun yerine geçmemeli.
                if (!ReferenceEquals(syncedItem, _currentPlayingItem) || _isPaused || _fillerActive || _transportBusy)
                {
                    return;
                }

                var match = ForegroundTimeRegex.Match(progressResult);

                if (!match.Success
                    || !double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var engineElapsed)
                    || !double.TryParse(match.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var engineTotal))
                {
                    return;
                }

                // Süresi bilinmeyen öğe için yayın motorunun bildirdiği toplam süre kullanılır.
                if (syncedItem.DurationSeconds <= 0 && engineTotal > 0)
                {
                    syncedItem.DurationSeconds = engineTotal;

                    if (syncedItem.TrimEndSeconds <= 0 || syncedItem.TrimEndSeconds > engineTotal)
                    {
                        syncedItem.TrimEndSeconds = engineTotal;
                    }

                    AppLog.Warn($"Süresi bilinmeyen dosyanın gerçek süresi yayın motorundan alındı: {engineTotal:0.0} sn — {syncedItem.DisplayTitle}");

                    RecalculatePlaylist();
                    PlaylistDataGrid.Items.Refresh();
                }

                // At or within 0.05 s of the end the counter is left alone, leaving end-of-item
                // handling to the local timing.
                if (engineTotal > 0 && engineElapsed >= engineTotal - 0.05)
                {
                    return;
                }

                var currentElapsed = GetCurrentElapsed().TotalSeconds;

                // An engine reading near zero while the local counter is past 3 s is treated as a
                // bad sample, not a restart.
                if (engineElapsed < 0.5 && currentElapsed > 3)
                {
                    // Geçersiz ölçüm — sayaca dokunulmaz.
                    return;
                }

                // Drift under 0.4 s is ignored. For example, engine 12.3 s against local 12.0 s
                // changes nothing, while engine 15.0 s against local 12.0 s gives +3.0, which is
                // logged (2 s or more) and applied.
                var drift = engineElapsed - currentElapsed;

                if (Math.Abs(drift) < 0.4)
                {
                    return;
                }

                if (Math.Abs(drift) >= 2)
                {
                    AppLog.Info($"Sayaç yayın motoru ile eşitlendi: program {currentElapsed:0.0} sn, yayın motoru {engineElapsed:0.0} sn (fark {drift:+0.0;-0.0} sn) — {syncedItem.DisplayTitle}");
                }

                // Resynced by treating the engine value as time already played and restarting the
                // local clock from now, so GetCurrentElapsed continues from the engine position.
                _elapsedBeforePause = TimeSpan.FromSeconds(engineElapsed);
                _currentPlayStartTime = DateTime.Now;
            }
            catch (Exception ex)
            {
                AppLog.Debug("Konum eşitleme yapılamadı: " + ex.Message);
            }
            finally
            {
                _enginePositionSyncRunning = false;
            }
        }

        private void ClockTimer_Tick(object? sender, EventArgs e)
        {
            SystemClockText.Text = DateTime.Now.ToString("HH:mm:ss");
        }

        /// <summary>
        /// Writes elapsed, remaining and total for the on-air item, or zeros when nothing plays,
        /// then the playlist's remaining time. The total comes from GetPlaylistItemEndSeconds
        /// rather than the raw duration.
        /// </summary>
        private void RefreshAllVisibleTimeTexts()
        {
            if (_currentPlayingItem != null)
            {
                var elapsed = GetCurrentElapsed();
                var endSeconds = GetPlaylistItemEndSeconds(_currentPlayingItem);
                var total = TimeSpan.FromSeconds(endSeconds);
                var remaining = total - elapsed;

                // Remaining is clamped at zero, so an overrun past the end shows 00 rather than a
                // negative time.
                if (remaining < TimeSpan.Zero)
                {
                    remaining = TimeSpan.Zero;
                }

                VideoElapsedTimeText.Text = ToClockText(elapsed);
                VideoRemainingTimeText.Text = ToClockText(remaining);
                VideoTotalTimeText.Text = ToClockText(total);
            }
            else
            {
                VideoElapsedTimeText.Text = ToClockText(TimeSpan.Zero);
                VideoRemainingTimeText.Text = ToClockText(TimeSpan.Zero);
                VideoTotalTimeText.Text = ToClockText(TimeSpan.Zero);
            }

            PlaylistTotalTimeText.Text = ToClockText(CalculatePlaylistRemainingTime());

            // The Kj timeline texts update only when all three of its controls exist.
            if (KjVideoCurrentTimeText != null && KjVideoTotalTimeText != null && KjVideoTimelineSlider != null)
            {
                UpdateKjVideoTimelineTexts();
            }
        }

        private async void PlaybackTimer_Tick(object? sender, EventArgs e)
        {
            try
            {
                await PlaybackTimerTickCoreAsync();
            }
            catch (Exception ex)
            {
                // Zamanlayıcı tepkileri async void: burada çıkan istisna WPF'in işleme alanında uygulamanın çökmesine yol açardı.
                AppLog.Error(ex, "Yayın zamanlayıcısında hata.");
            }
        }
    }
}
