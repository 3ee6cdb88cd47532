/*
 * Watches the live source each tick and, once it stops advancing for the configured seconds, puts
 * a looping filler (or a plain colour) on layer 1-10. It then opens a muted probe of the same
 * source on layer 8-{LiveProbeLayer} and routes that probe into 1-10 once it has kept moving long
 * enough. The watched item, failover item, source layer and probe fields persist across ticks, and
 * _liveFailoverBusy stops ticks from overlapping. A 250 ms timer shows loudness readings coloured
 * against the target and, every 10 seconds, queues measurement of upcoming playlist files for
 * per-item gain. A separate check tests playlist and builder files with a per-drive timeout,
 * updates each item's media problem, and shows a dialog for listed items with problems.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LanviTec.App.Core.Engine;
using LanviTec.App.Core.Logging;
using LanviTec.App.Core.Media;
using LanviTec.App.Models;
using LanviTec.App.Views.Common;

namespace LanviTec.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Decides whether a layer is alive from a signal flag and a progress reading, storing the
    /// reading in onceki for the next call. A false signal always means not alive, and a NaN
    /// progress falls back to signal == true. Otherwise the layer is alive when progress moved by
    /// more than 1e-6, or when onceki was NaN (first reading). Example: onceki NaN, progress 5.0,
    /// signal null gives alive and onceki 5.0; the next call with 5.0 gives not alive.
    /// </summary>
    private static bool Akiyor(bool? sinyal, double ilerleme, ref double onceki)
    {
        var ilerledi = !double.IsNaN(ilerleme) && !double.IsNaN(onceki) && Math.Abs(ilerleme - onceki) > 1e-6;
        var ilkOlcum = double.IsNaN(onceki);
        // Stored before any return, so the next comparison uses this reading even when the signal
        // is false.
        onceki = ilerleme;
        if (sinyal == false) return false;
        if (double.IsNaN(ilerleme)) return sinyal == true;
        return ilerledi || ilkOlcum;
    }

    /// <summary>
    /// Runs one failover check. The busy flag matters because the awaits inside let the next timer
    /// tick start before this one ends.
    /// </summary>
    private async Task LiveFailoverTickAsync()
    {
        if (_liveFailoverBusy || _isClosingApp || !_engine.IsConnected) return;
        _liveFailoverBusy = true;
        try
        {
            var settings = _appSettings?.PlayoutSafety;
            var current = _currentPlayingItem;

            // When the next item shares the live source while the source is already taken from the
            // probe layer, the watch just moves to the new item, so the routed probe keeps running
            // instead of being stopped.
            if (!ReferenceEquals(current, _liveWatchItem) && current != null &&
                _liveWatchItem != null && _liveSourceLayer != "1-10" && IsSameLiveSource(_liveWatchItem, current))
            {
                _liveWatchItem = current;
            }

            // A different item, or none, resets the watch. The probe stops, failover clears, a NaN
            // baseline makes the next reading count as first, and the silence clock restarts from
            // now.
            if (!ReferenceEquals(current, _liveWatchItem))
            {
                await CloseLiveProbeAsync();
                _liveFailoverItem = null;

                _liveWatchItem = current;
                _liveLastProgress = double.NaN;
                _liveLastAliveUtc = DateTime.UtcNow;
                _liveSourceLayer = "1-10";
            }

            // The reset above happens even when the rest of the check is skipped here.
            if (current == null || settings == null ||
                !settings.LiveFailoverEnabled || _isPaused || _transportBusy ||
                !IsFailoverEligible(current))
            {
                return;
            }

            if (_liveFailoverItem == null)
            {
                var (signal, progress) = await LiveLayerStateAsync(_liveSourceLayer);
                if (Akiyor(signal, progress, ref _liveLastProgress))
                {
                    _liveLastAliveUtc = DateTime.UtcNow;
                    return;
                }

                // Failover waits at least max(2, LiveFailoverSeconds) seconds since the last alive
                // reading. A setting of 0 or 1 still waits 2 seconds, and 5 waits 5.
                if ((DateTime.UtcNow - _liveLastAliveUtc).TotalSeconds >= Math.Max(2, settings.LiveFailoverSeconds))
                {
                    await EnterLiveFailoverAsync(current);
                }
                return;
            }

            // Dolguda takılı canlı kaynak: arka planda toparlanma için yoklama girişi açık tutulur.
            if (settings.LiveFailoverAutoReturn)
            {
                // Without auto return, 1-10 stays on the filler until the playing item changes and
                // the reset above runs.
                await WatchLiveProbeAsync(current, settings);
            }
        }
        catch (Exception exception)
        {
            // Errors are only logged; the finally still clears the busy flag so later ticks run.
            AppLog.Warn(exception, "Canlı kaynak koruması denetimi hatası.");
        }
        finally
        {
            _liveFailoverBusy = false;
        }
    }

    /// <summary>
    /// The filler is resolved on the thread pool, its backslashes are turned into forward slashes,
    /// and it is quoted and looped on 1-10. The probe fields are reset so the next
    /// WatchLiveProbeAsync call opens a fresh probe.
    /// </summary>
    private async Task EnterLiveFailoverAsync(PlaylistItem item)
    {
        var filler = await Task.Run(ResolveFillerFile);
        var itemName = item.DisplayTitle;

        var command = filler != null
            ? $"PLAY 1-10 {Amcp.Quote(filler.Replace("\\", "/"))} LOOP"
            : "PLAY 1-10 #FF000000";

        await _engine.SendAsync(command);
        _liveFailoverItem = item;
        _liveProbeOpen = false;
        _liveProbeLastProgress = double.NaN;
        _liveProbeAliveSinceUtc = DateTime.MinValue;

        var message = $"CANLI KAYNAK KOPTU: {itemName}. {(filler != null ? "Dolgu yayında" : "Dolgu tanımlı değil, siyah yayında")}; kaynak gelince kendiliğinden dönülecek.";
        ShowAlarm(message, AlarmLevel.Error);
        AppLog.Warn(message);
        WriteAsRun("ARIZA", item, "Canlı kaynak koptu, dolgu");
    }

    /// <summary>
    /// Called each tick during failover when auto return is on. The first call opens the probe;
    /// later calls read it. Once the probe has moved continuously for max(1, LiveReturnSeconds)
    /// seconds, it is unmuted and routed into 1-10.
    /// </summary>
    private async Task WatchLiveProbeAsync(PlaylistItem item, PlayoutSafetySettings settings)
    {
        var ustKatman = $"8-{LiveProbeLayer}";

        if (!_liveProbeOpen)
        {
            // Only the text "PLAY 1-10" is rewritten, so the item's own play command (source and
            // options) is reused for the probe.
            var probeCommand = BuildProgramPlayCommand(item).Replace("PLAY 1-10", $"PLAY {ustKatman}");
            var probeResponse = await _engine.SendAsync(probeCommand);
            // A rejected open leaves the flag false, so the next tick tries again.
            _liveProbeOpen = IsEngineSuccess(probeResponse);

            _liveProbeLastProgress = double.NaN;
            _liveProbeAliveSinceUtc = DateTime.MinValue;

            if (_liveProbeOpen)
            {
                // Muted while only being watched; it is unmuted just before it is routed to 1-10.
                await _engine.SendAsync($"MIXER {ustKatman} VOLUME 0");
            }
            // Readings start on the next tick, giving the new probe time to start.
            return;
        }

        var (signal, progress) = await LiveLayerStateAsync(ustKatman);
        var moving = Akiyor(signal, progress, ref _liveProbeLastProgress);
        if (!moving)
        {
            // Any stalled reading restarts the stability window. A false signal or missing
            // progress also marks the probe closed so it is reopened; a present but stalled layer
            // is left running.
            _liveProbeAliveSinceUtc = DateTime.MinValue;
            if (signal == false || double.IsNaN(progress))
            {
                _liveProbeOpen = false;
            }
            return;
        }

        // The stability window starts at the first moving reading, and MinValue means no window is
        // open.
        if (_liveProbeAliveSinceUtc == DateTime.MinValue)
        {
            _liveProbeAliveSinceUtc = DateTime.UtcNow;
        }
        // For example, LiveReturnSeconds 0 still needs 1 second of movement, and 3 needs 3
        // seconds.
        if ((DateTime.UtcNow - _liveProbeAliveSinceUtc).TotalSeconds < Math.Max(1, settings.LiveReturnSeconds))
        {
            return;
        }

        await _engine.SendAsync($"MIXER {ustKatman} VOLUME 1");
        var returnResponse = await _engine.SendAsync($"PLAY 1-10 route://{ustKatman}");
        // If the route is rejected, failover stays active with the probe unmuted. The next moving
        // tick retries at once because the window has already passed.
        if (!IsEngineSuccess(returnResponse))
        {
            return;
        }

        _liveFailoverItem = null;
        // _liveProbeOpen stays true, so CloseLiveProbeAsync stops this layer when the watched item
        // changes. Until then the normal watch reads this layer.
        _liveSourceLayer = ustKatman;
        _liveLastProgress = double.NaN;
        _liveLastAliveUtc = DateTime.UtcNow;

        var resumeMessage = $"Canlı kaynak geri geldi: {item.DisplayTitle}. Yayına dönüldü.";
        ShowAlarm(resumeMessage, AlarmLevel.Info);
        AppLog.Info(resumeMessage);
        WriteAsRun("TOPARLANDI", item, "Canlı kaynak geri geldi");
    }

    /// <summary>
    /// Stops the probe layer only when a probe is open or failover is active. Send errors are
    /// ignored so the caller's reset continues.
    /// </summary>
    private async Task CloseLiveProbeAsync()
    {
        if (!_liveProbeOpen && _liveFailoverItem == null) return;
        _liveProbeOpen = false;
        try
        {
            await _engine.SendAsync($"STOP 8-{LiveProbeLayer}");
        }
        catch { }
    }

    /// <summary>
    /// Missing settings objects are created on first access and kept in _appSettings, so callers
    /// never get null.
    /// </summary>
    private AudioLoudnessSettings LoudnessSettings
    {
        get
        {
            _appSettings ??= new AppSettings();
            return _appSettings.Loudness ??= new AudioLoudnessSettings();
        }
    }

    /// <summary>
    /// Removing the handler before adding it leaves exactly one handler on the reused timer,
    /// however often this is called.
    /// </summary>
    private void StartLoudnessMonitor()
    {
        LoudnessNormalizeToggle.IsChecked = LoudnessSettings.NormalizeEnabled;
        _loudnessUiTimer ??= new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(250) };
        _loudnessUiTimer.Tick -= LoudnessUiTimer_Tick;
        _loudnessUiTimer.Tick += LoudnessUiTimer_Tick;
        _loudnessUiTimer.Start();
    }

    /// <summary>
    /// Gain starts at 1.0 and changes only for a file item with normalization on; any error sets it
    /// back to 1.0.
    /// </summary>
    private void UpdateLoudnessGainForItem(PlaylistItem? item)
    {
        _loudnessGain = 1.0;
        try
        {
            if (item == null || !LoudnessSettings.NormalizeEnabled || IsLiveSourceItem(item)) return;
            var cfg = LoudnessSettings;
            _loudnessGain = LoudnessAnalyzer.GainFor(item.FilePath, cfg.TargetLufs, cfg.MaxTruePeak, out var result);
            if (result != null)
            {
                // The logged dB is 20·log10(gain) with an explicit sign, so a gain of 2.0 logs
                // +6.0 dB, 0.5 logs -6.0 dB and 1.0 logs 0.
                AppLog.Info($"Ses eşitleme: {item.DisplayTitle} I={result.Integrated:0.0} LUFS → kazanç {20.0 * Math.Log10(_loudnessGain):+0.0;-0.0;0} dB.");
            }
            else
            {
                AppLog.Info($"Ses eşitleme: {item.DisplayTitle} henüz ölçülmedi, eşitlenmeden yayında (yayındaki öğe ölçülmez; sıradakiler önceden ölçülür).");
            }
        }
        catch (Exception exception)
        {
            AppLog.Warn(exception, "Ses eşitleme kazancı hesaplanamadı.");
            _loudnessGain = 1.0;
        }
    }

    /// <summary>
    /// Readings older than 3 seconds, or without lufs_s, show a grey placeholder. Otherwise the
    /// colour is grey at or below -60, red above target+5 or true peak above -1, and orange above
    /// target+2 or below target-6; anything else is green. With target -23, S -17 is red, -19
    /// orange and -24 green. Exceptions are swallowed so the timer keeps running.
    /// </summary>
    private void LoudnessUiTimer_Tick(object? sender, EventArgs e)
    {
        try
        {
            var fresh = DateTime.UtcNow - _healthLastUpdateUtc < TimeSpan.FromSeconds(3) && _healthValues.ContainsKey("lufs_s");
            if (!fresh)
            {
                LoudnessText.Text = "— LUFS";
                LoudnessText.Foreground = LoudnessGray;
            }
            else
            {
                var shortTerm = HealthValueOf("lufs_s");
                var integrated = HealthValueOf("lufs_i");
                var truePeak = HealthValueOf("true_peak");
                var target = LoudnessSettings.TargetLufs;
                // The momentary reading is accumulated for the as-run log on every fresh tick.
                AccumulateAsRunLoudness(HealthValueOf("lufs_m"));

                LoudnessText.Text = $"S {Fmt(shortTerm)}  I {Fmt(integrated)}  TP {Fmt(truePeak)}";
                Brush brush;
                if (shortTerm <= -60) brush = LoudnessGray;
                else if (shortTerm > target + 5 || truePeak > -1) brush = LoudnessRed;
                else if (shortTerm > target + 2 || shortTerm < target - 6) brush = LoudnessOrange;
                else brush = LoudnessGreen;
                LoudnessText.Foreground = brush;

                LoudnessBadge.ToolTip =
                    $"Yayın ses yüksekliği (EBU R128)\n" +
                    $"Anlık (M): {Fmt(HealthValueOf("lufs_m"))} LUFS\n" +
                    $"Kısa süreli (S, 3 sn): {Fmt(shortTerm)} LUFS\n" +
                    $"Ortalama (I): {Fmt(integrated)} LUFS\n" +
                    $"Aralık (LRA): {HealthValueOf("lra").ToString("0.0", TrCulture)} LU\n" +
                    $"True peak: {Fmt(truePeak)} dBTP (en yüksek {Fmt(HealthValueOf("true_peak_max"))})\n" +
                    $"Hedef: {target.ToString("0", TrCulture)} LUFS. Tıklayınca ortalama sıfırlanır.";
            }

            // Runs whether or not readings are fresh, at most once per 10 seconds.
            if ((DateTime.UtcNow - _loudnessLastPrefetchUtc).TotalSeconds >= 10)
            {
                _loudnessLastPrefetchUtc = DateTime.UtcNow;
                PrefetchPlaylistLoudness();
            }
        }
        catch { }
    }

    /// <summary>
    /// Readings at or below -100 show as a dash; other readings show one decimal in TrCulture.
    /// </summary>
    private static string Fmt(double v) => v <= -100 ? "—" : v.ToString("0.0", TrCulture);

    /// <summary>
    /// A frozen brush is read-only, so one instance can be shared by every tick and across threads.
    /// </summary>
    private static Brush Frozen(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Takes the first 25 playlist entries, minus the playing item, live sources and empty paths,
    /// and starts measuring them on the thread pool. The running flag blocks new batches until the
    /// continuation clears it on the UI thread, after the loop that calls EnsureAsync returns.
    /// </summary>
    private void PrefetchPlaylistLoudness()
    {
        if (!LoudnessSettings.NormalizeEnabled || _loudnessPrefetchRunning) return;
        var current = _currentPlayingItem;
        var paths = _playlistItems.Take(25)
                                  .Where(item => item != null && !ReferenceEquals(item, current) && !IsLiveSourceItem(item) && !string.IsNullOrWhiteSpace(item.FilePath))
                                  .Select(item => item.FilePath)
                                  .ToList();
        if (paths.Count == 0) return;
        _loudnessPrefetchRunning = true;
        Task.Run(() =>
        {
            try
            {
                foreach (var path in paths) LoudnessAnalyzer.EnsureAsync(path);
            }
            catch (Exception exception)
            {
                AppLog.Warn(exception, "Ses yüksekliği ön ölçümü başlatılamadı.");
            }
        }).ContinueWith(_ => Dispatcher.InvokeAsync(() => _loudnessPrefetchRunning = false), TaskScheduler.Default);
    }

    /// <summary>
    /// The setting is saved, the playing item's gain is recomputed, and only then is the program
    /// volume reapplied (skipped while muted). Exceptions are caught here because this is an async
    /// void handler.
    /// </summary>
    private async void LoudnessNormalizeToggle_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var on = LoudnessNormalizeToggle.IsChecked == true;
            LoudnessSettings.NormalizeEnabled = on;
            await _settingsService.SaveAsync(_appSettings);
            AppLog.Info(on ? "Ses eşitleme (EBU R128) açıldı." : "Ses eşitleme (EBU R128) kapatıldı.");
            UpdateLoudnessGainForItem(_currentPlayingItem);
            if (!_programMuted)
            {
                await SetProgramVolumeAsync(_programVolume);
            }
            PrefetchPlaylistLoudness();
        }
        catch (Exception exception)
        {
            AppLog.Warn(exception, "Ses eşitleme ayarı kaydedilemedi.");
        }
    }

    private async void LoudnessBadge_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Per the log line and the tooltip, this is how the integrated average is reset on click.
        await EnsureBroadcastHealthConsumerAsync();
        AppLog.Info("Yayın ses yüksekliği ortalaması (I) sıfırlandı.");
    }

    private async void PlaylistMediaAvailabilityTimer_Tick(object? sender, EventArgs e)
    {
        await CheckPlaylistMediaAvailabilityAsync(false);
    }

    /// <summary>
    /// Skips when a check is running, the dialog is open or the playlist is empty. Builder items
    /// get their problem flags updated too, but only playlist items can appear in the dialog.
    /// </summary>
    private async Task CheckPlaylistMediaAvailabilityAsync(bool showNoMissingMessage)
    {
        if (_isCheckingPlaylistMediaAvailability)
        {
            return;
        }

        if (_playlistMissingFilesDialogOpen)
        {
            return;
        }

        if (_playlistItems.Count == 0)
        {
            return;
        }

        _isCheckingPlaylistMediaAvailability = true;

        try
        {
            var missingFiles = new List<MissingPlaylistMediaInfo>();

            var sidebarList = _playlistItems.ToList();
            var onAirSet = new HashSet<PlaylistItem>(sidebarList);
            var allItems = sidebarList.Concat(_builderItems.ToList()).ToList();

            // Per-run cache keyed case-insensitively, so a path shared by many items is checked
            // once.
            var checkedPaths = new Dictionary<string, (string? problem, string? signature)>(StringComparer.OrdinalIgnoreCase);
            // After a failure on a drive root, later paths on that root are marked inaccessible
            // without waiting. A dead drive therefore costs one 1.2 second wait per run.
            var unresponsiveRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var anyChanged = false;

            foreach (var item in allItems)
            {
                if (item == null || IsLiveSourceItem(item))
                {
                    continue;
                }

                var path = GetPlaylistItemFileSystemPath(item);
                if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
                {
                    continue;
                }

                if (!checkedPaths.TryGetValue(path, out var info))
                {
                    var root = System.IO.Path.GetPathRoot(path) ?? "";
                    if (unresponsiveRoots.Contains(root))
                    {
                        info = ("Dosyaya erişilemiyor (sürücü yanıt vermiyor)", null);
                    }
                    else
                    {
                        try
                        {
                            var checkPath = path;
                            // WaitAsync stops waiting after 1.2 seconds, but the background check
                            // itself keeps running.
                            info = await Task.Run(() => (GetQuickMediaProblem(checkPath), GetFileSignature(checkPath)))
                                             .WaitAsync(TimeSpan.FromMilliseconds(1200));
                        }
                        catch
                        {
                            // Any failure, not only a timeout, marks the whole root unresponsive
                            // for the rest of this run.
                            unresponsiveRoots.Add(root);
                            info = ("Dosyaya erişilemiyor (sürücü yanıt vermiyor)", null);
                        }
                    }

                    checkedPaths[path] = info;

                    // A cached deep probe that is not fresh for the current file signature is
                    // dropped, so it is redone.
                    if (info.signature != null && !HasFreshDeepProbe(path, info.signature) && _deepProbeCache.ContainsKey(path))
                    {
                        _deepProbeCache.Remove(path);
                    }
                }

                // A quick problem takes priority over the cached deep result, and
                // MediaProblemIsQuick records which one applied.
                var effective = info.problem ?? GetCachedDeepProblem(path, info.signature);
                var quickOnly = info.problem != null;
                if (item.MediaProblem != effective || item.MediaProblemIsQuick != quickOnly)
                {
                    item.MediaProblem = effective;
                    item.MediaProblemIsQuick = quickOnly;
                    anyChanged = true;
                }

                if (effective != null && onAirSet.Contains(item))
                {
                    missingFiles.Add(new MissingPlaylistMediaInfo
                    {
                        Item = item,
                        DisplayName = $"{GetPlaylistItemFullDisplayName(item)}  —  {effective}",
                        MissingPath = path
                    });
                }
            }

            if (anyChanged)
            {
                RefreshMediaProblemViews();
            }

            // Signalled once per run, after stale deep results were removed above.
            _deepProbeSignal.Release();

            if (missingFiles.Count == 0)
            {
                // Clearing the signature lets the next problem set be shown at once.
                _lastMissingPlaylistFilesSignature = "";

                if (showNoMissingMessage)
                {
                    AppMessageBox.Show(
                        "Yayın listesindeki tüm medya dosyalarına erişilebiliyor.",
                        "Medya Dosya Kontrolü",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }

                return;
            }

            // The timer does not repeat the same path set within 5 minutes, nor show anything
            // during a media outage. A manual check (showNoMissingMessage true) bypasses both.
            var currentSignature = BuildMissingPlaylistFilesSignature(missingFiles);
            var sameAsLastWarning = string.Equals(currentSignature, _lastMissingPlaylistFilesSignature, StringComparison.OrdinalIgnoreCase);
            var recentWarningIsStillVisible = (DateTime.Now - _lastMissingPlaylistFilesWarningTime).TotalMinutes < 5;
            if (sameAsLastWarning && recentWarningIsStillVisible && !showNoMissingMessage)
            {
                return;
            }

            if (_mediaOutageActive && !showNoMissingMessage)
            {
                return;
            }

            _lastMissingPlaylistFilesSignature = currentSignature;
            _lastMissingPlaylistFilesWarningTime = DateTime.Now;

            ShowMissingPlaylistFilesDialog(missingFiles);
        }
        finally
        {
            _isCheckingPlaylistMediaAvailability = false;
        }
    }

    /// <summary>
    /// Paths are trimmed, lower-cased, sorted and joined with '|', so item order and case don't
    /// matter; only paths count, not the problem text. For example, "D:\B.mp4" and "d:\a.mp4" give
    /// "d:\a.mp4|d:\b.mp4".
    /// </summary>
    private string BuildMissingPlaylistFilesSignature(List<MissingPlaylistMediaInfo> missingFiles)
    {
        if (missingFiles == null || missingFiles.Count == 0)
        {
            return "";
        }

        return string.Join(
            "|",
            missingFiles
                .Select(x => x.MissingPath.Trim().ToLowerInvariant())
                .OrderBy(x => x));
    }
}
