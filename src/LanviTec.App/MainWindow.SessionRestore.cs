/*
 * Saves the playout session to JSON on disk and restores it at startup. It also covers the gap
 * while a fixed-time item waits for its slot. SavePlayoutSessionState writes only after
 * LoadPlayoutSessionStateAsync has set the session flags, so nothing can overwrite the previous
 * session before it has been read. Loading runs in this order: the file is read, the top outputs
 * are reopened through RestoreTopControlStatesAsync, the playlist is rebuilt, and then
 * RestoreProgramPlaybackAsync resumes the on-air item at a frame derived from the saved or logged
 * position. EnterScheduleGapAsync takes the program off air and sets _scheduleGapFor.
 * ScheduleTimer_Tick polls that field and the head item's FixedStart, and starts the item once no
 * transport or auto-advance is busy.
 */
using LanviTec.App.Helpers;
using LanviTec.App.Models;
using LanviTec.App.Views;
using LanviTec.App.Core;
using LanviTec.App.Core.IO;
using LanviTec.App.Core.Logging;
using LanviTec.App.Core.Playout;
using LanviTec.App.Views.Common;
using LanviTec.App.Core.Engine;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ContextMenu = System.Windows.Controls.ContextMenu;

namespace LanviTec.App;

public partial class MainWindow
{

    // ── Dizideki sabit saatli boşluk ──────────────────────────
    // Sabit saatli bir öğenin vakti henüz gelmediyse çalan öğe listeden düşer ve
    // o öğe beklenirken dolgu oynatılır; dolgu açılamazsa siyaha geçilir.
    private async Task EnterScheduleGapAsync(PlaylistItem next)
    {
        // The on-air item is removed from the list rather than left in place, so the waiting item
        // becomes index 0, which is the only item ScheduleTimer_Tick examines.
        var onAirItem = _currentPlayingItem;
        if (onAirItem != null) _playlistItems.Remove(onAirItem);

        // All timing fields are reset so the tick's "nothing on air" test passes. _scheduleGapFor
        // is what lets the tick start a head item that has no fixed time.
        _currentPlayingItem = null;
        _currentPlayStartTime = null;
        _currentActualStartTime = null;
        _elapsedBeforePause = TimeSpan.Zero;
        _isPaused = false;
        _scheduleGapFor = next;

        // Called after the removal, because the item that would follow the on-air one has changed.
        InvalidatePreparedNext();

        var sebep = $"Sabit saat bekleniyor ({next.FixedStart:HH:mm:ss})";
        AppLog.Info(sebep + ": " + GetPlaylistItemFullDisplayName(next));

        // If filler cannot start, the program goes to opaque black on layer 10 (ARGB #FF000000),
        // item KJ layers are cleared, and the playback timer is stopped because nothing is being
        // timed.
        if (!await PlayFillerAsync(sebep))
        {
            // Engine errors are swallowed here so the KJ clearing and timer stop still run.
            try { await _engine.SendAsync("PLAY 1-10 #FF000000"); } catch { }
            await ClearItemKjLayersSafeAsync();
            _playbackTimer.Stop();
        }

        // Saved after recalculation, so the session file no longer contains the removed item.
        RecalculatePlaylist();
        SavePlayoutSessionState();
    }

    private async void ScheduleTimer_Tick(object sender, EventArgs e)
    {
        // Şu anda yayın yoksa (dolgu ya da sabit saat beklemesi) ve listenin başındaki
        // sabit saatli öğenin vakti geldiyse öğe otomatik olarak yayına alınır.
        if (_scheduleTickBusy || _transportBusy || _isAutoAdvancing || _isClosingApp || !_engine.IsConnected) return;
        // Runs only when nothing is on air, filler is running or a gap is pending, and the list is
        // not empty.
        if (_currentPlayingItem != null || (!_fillerActive && _scheduleGapFor == null) || _playlistItems.Count == 0) return;

        // For a fixed item, the start comes SabitBaslangicOncuSn seconds early. For a head item
        // without a fixed time, it starts at once, but only while a gap is pending.
        var next = _playlistItems[0];
        if (!(next.IsFixedStart
            ? next.FixedStart!.Value <= DateTime.Now.AddSeconds(SabitBaslangicOncuSn)
            : _scheduleGapFor != null))
            return;

        // Set before the first await. Timer ticks that arrive while this async void handler is
        // still running then return at the first guard instead of starting a second time.
        _scheduleTickBusy = true;
        try
        {
            // Lateness is measured before the start call. For FixedStart 20:00:00 and a tick at
            // 20:00:03, the gap is more than 2 s, so a warning is logged once the item is started.
            var gec = next.IsFixedStart && DateTime.Now - next.FixedStart!.Value > TimeSpan.FromSeconds(2);
            // Cleared before the transport call, so later ticks do not retry a non-fixed head item
            // even if this start throws.
            _scheduleGapFor = null;

            await RunTransportAsync("Sabit saatli öğe", () => PlayNextItemCoreAsync(true));
            if (gec)
                AppLog.Warn($"Sabit saatli öğe geç başladı ({next.FixedStart:HH:mm:ss}): {GetPlaylistItemFullDisplayName(next)}");
            // The timer is started only if the core call actually left an item on air.
            if (_currentPlayingItem != null) _playbackTimer.Start();
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Sabit saatli öğe başlatılamadı.");
            ShowAlarm("Sabit saatli öğe başlatılamadı: " + ex.Message, AlarmLevel.Error);
        }
        finally
        {
            // Released in finally so that a failed start does not block every later tick.
            _scheduleTickBusy = false;
        }
    }
    // Canlı oynatma oturumu (son yayın) dosyasını çözümle
    private string GetPlayoutSessionFilePath()
    {
        return AppPaths.LastPlayoutSessionFile;
    }

    private string GetPlayoutSessionBackupFilePath()
    {
        // The backup path is the session file path with ".bak" appended.
        return GetPlayoutSessionFilePath() + ".bak";
    }

    private void SavePlayoutSessionState()
    {
        try
        {
            // Sadece oturum başarılı yüklenmişse kaydet
            if (!_allowSessionSave || !_sessionLoadedSuccessfully || _startupFailed)
                return;

            // Liste boşsa ve çalan öğe yoksa son yayın oturumu ezilmesin diye kaydetme
            if (_playlistItems.Count == 0 && _currentPlayingItem == null)
                return;
            // Saving is also skipped while the list is empty and nothing is on air, so the last
            // real session survives an empty state.
            var path = GetPlayoutSessionFilePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Elapsed time comes from GetCurrentElapsed in seconds, and WasPlaying is true exactly
            // when an item is on air.
            var json = JsonSerializer.Serialize(new PlayoutSessionState
            {
                PlaylistItems = _playlistItems.Select(ClonePlaylistItem).ToList(),
                CurrentPlayingItemId = _currentPlayingItem?.Id,
                CurrentElapsedSeconds = GetCurrentElapsed().TotalSeconds,
                WasPlaying = _currentPlayingItem != null,
                WasPaused = _isPaused,

                ExternalEnabled = _externalEnabled,
                NdiOutputEnabled = _ndiOutputEnabled,
                OmtOutputEnabled = _omtOutputEnabled,
                VirtualCameraEnabled = _virtualCameraEnabled,
                FullscreenEnabled = _fullscreenEnabled,
                RtukRecordEnabled = _rtukRecordEnabled,
                StreamEnabled = _streamEnabled,
                TerminalVisible = _isTerminalVisible,

                DetachedProgramScreenEnabled = _detachedProgramScreenEnabled,

                SavedAt = DateTime.Now
            }, new JsonSerializerOptions { WriteIndented = true });
            // The writer is bound to the path on the first save and reused afterwards.
            // FlushPlayoutSessionState calls its Flush to push pending data to disk.
            if (_sessionWriter == null) _sessionWriter = new LatestValueFileWriter(path);
            _sessionWriter.Enqueue(json);
            // Every save that reaches the writer also triggers RequestRemoteScheduleSync(false).
            RequestRemoteScheduleSync(false);
        }
        catch (Exception ex)
        {
            // A failed save is only logged, and the session flags stay as they were.
            AppLog.Warn(ex, "Yayın oturumu kaydedilemedi.");
        }
    }

    private void FlushPlayoutSessionState()
    {
        // A flush failure is logged and never rethrown, so callers can flush unconditionally.
        try { _sessionWriter?.Flush(); }
        catch (Exception ex) { AppLog.Warn(ex, "Oturum kaydı diske aktarılamadı."); }
    }

    // Açılışta önceki oturumdaki çıkış ve üst kontrol durumlarını geri açar.
    private async Task RestoreTopControlStatesAsync(PlayoutSessionState state)
    {
        // Without an engine connection nothing is reopened, and every output flag keeps its
        // current value.
        if (!_engine.IsConnected) return;
        
        if (state.ExternalEnabled)
        {
            try
            {
                // The device comes from the current settings, not from the session file. If the
                // engine does not report success, the code throws so the catch can turn the button
                // off.
                var device = _appSettings.External.DecklinkDevice;
                var addResult = await _engine.SendAsync(ExternalAddCommand(device));
                if (!IsEngineSuccess(addResult))
                    throw new InvalidOperationException($"DeckLink {device} açılamadı: {addResult.Trim()}");
                // The opened device is recorded before the extra ports are opened.
                _openedExternalDevice = device;
                await OpenExternalExtraPortsAsync();
                _externalEnabled = true;
                SetTopButtonState(ExternalButton, true);
            }
            catch (Exception ex)
            {
                _externalEnabled = false;
                SetTopButtonState(ExternalButton, false);
                AppLog.Warn(ex, "External çıkışı geri açılamadı.");
                ShowAlarm("External çıkışı geri açılamadı: " + ex.Message, AlarmLevel.Error);
            }
        }

        await RestoreOmtOutputAsync(state.OmtOutputEnabled);
        var virtualCamera = state.VirtualCameraEnabled;

        // A virtual-camera request left in the settings forces the camera on once. The setting is
        // then cleared and saved so it does not force it again on the next start; a failed save is
        // ignored.
        if (_appSettings?.NdiOutput?.VirtualCameraEnabled ?? false)
        {
            virtualCamera = true;
            _appSettings.NdiOutput.VirtualCameraEnabled = false;
            try { await _settingsService.SaveAsync(_appSettings); } catch { }
        }

        await RestoreVirtualCameraAsync(virtualCamera);

        // Each output is restored independently. A failure sets its flag to false and its button
        // to off, and the remaining outputs are still tried.
        if (state.NdiOutputEnabled)
        {
            try
            {
                await StartNdiOutputAsync();
                _ndiOutputEnabled = true;
                SetTopButtonState(NdiOutputButton, true);
            }
            catch
            {
                _ndiOutputEnabled = false;
                SetTopButtonState(NdiOutputButton, false);
            }
        }
        if (state.FullscreenEnabled)
        {
            try
            {
                // The monitor index is read from the settings, and it is recorded only after the
                // output has opened.
                var monitor = _appSettings.Fullscreen.MonitorIndex;
                await OpenFullscreenOutputAsync(monitor);
                _openedFullscreenMonitor = monitor;
                _fullscreenEnabled = true;
                SetTopButtonState(FullscreenButton, true);
            }
            catch
            {
                _fullscreenEnabled = false;
                SetTopButtonState(FullscreenButton, false);
            }
        }

        if (state.RtukRecordEnabled)
        {
            try { await StartRtukRecordingAsync(); _rtukRecordEnabled = true; SetTopButtonState(RtukRecordButton, true); }
            catch { _rtukRecordEnabled = false; SetTopButtonState(RtukRecordButton, false); }
        }
        if (state.StreamEnabled)
        {
            try { await StartStreamOutputAsync(); _streamEnabled = true; SetTopButtonState(StreamButton, true); StartStreamWatch(); }
            catch (Exception ex)
            {
                // Bekçi açıksa stream açık kabul edilir; bekçi yeniden dener.
                if (_appSettings.Stream?.WatchdogEnabled ?? false)
                {
                    AppLog.Warn(ex, "Açılışta stream başlatılamadı; bekçi yeniden deneyecek.");
                    _streamEnabled = true;
                    SetTopButtonState(StreamButton, true);
                    StartStreamWatch();
                }
                else
                {
                    _streamEnabled = false;
                    SetTopButtonState(StreamButton, false);
                }
            }
        }
        if (state.TerminalVisible)
        {
            try
            {
                // The button label follows the result: "Terminali Gizle" when the console is
                // shown, "Terminali Göster" when it failed.
                _engineServer.ShowConsoleWindow();
                _isTerminalVisible = true;
                TerminalToggleButton.Content = "Terminali Gizle";
                SetTopButtonState(TerminalToggleButton, true);
            }
            catch
            {
                _isTerminalVisible = false;
                TerminalToggleButton.Content = "Terminali Göster";
                SetTopButtonState(TerminalToggleButton, false);
            }
        }
        if (state.DetachedProgramScreenEnabled)
        {
            try
            {
                await OpenDetachedProgramScreenAsync();
                _detachedProgramScreenEnabled = true;
            // The button may be null, so it is checked before its state is set in both the success
            // and failure paths.
            if (DetachProgramScreenButton != null) SetTopButtonState(DetachProgramScreenButton, true);
            }
            catch
            {
                _detachedProgramScreenEnabled = false;
            if (DetachProgramScreenButton != null) SetTopButtonState(DetachProgramScreenButton, false);
            }
        }
    }

    // Playout oturum dosyasını yükle
    private async Task LoadPlayoutSessionStateAsync()
    {
        try
        {
            var filePath = GetPlayoutSessionFilePath();
            // The directory is created before the existence check, so writing the empty session
            // file below cannot fail for lack of a folder.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);

            // Önceki oturum yoksa temiz bir oturum dosyası yaz
            if (!File.Exists(filePath))
            {
                // On a first run, an empty session is written and no outputs are restored. Both
                // flags are set so later saves are allowed.
                var emptySessionState = new PlayoutSessionState
                {
                    PlaylistItems = new List<PlaylistItem>(),
                    CurrentPlayingItemId = null,
                    CurrentElapsedSeconds = 0,
                    WasPlaying = false,
                    WasPaused = false,
                    ExternalEnabled = false,
                    FullscreenEnabled = false,
                    RtukRecordEnabled = false,
                    StreamEnabled = false,
                    TerminalVisible = false,
                    DetachedProgramScreenEnabled = false,
                    SavedAt = DateTime.Now
                };

                var emptyJson = JsonSerializer.Serialize(emptySessionState, new JsonSerializerOptions
                {
                    WriteIndented = true
                });

                await File.WriteAllTextAsync(filePath, emptyJson);

                _playlistItems.Clear();
                NormalizeVirtualSourceIdCounter();
                RecalculatePlaylist();
                PlaylistDataGrid.Items.Refresh();

                _sessionLoadedSuccessfully = true;
                _allowSessionSave = true;
                return;
            }

            string json;

            // Read on the thread pool. The lambda is the validity check given to the reader, and
            // text passes only if it deserializes to a non-null state.
            json = await Task.Run(
                () => AtomicFile.ReadAllTextWithBackup(
                    filePath,
                    text =>
                    {
                        return JsonSerializer.Deserialize<PlayoutSessionState>(text) != null;
                    }));

            // Blank text, or JSON that yields null, leaves the playlist untouched but still
            // enables saving.
            var state = string.IsNullOrWhiteSpace(json)
                ? null
                : JsonSerializer.Deserialize<PlayoutSessionState>(json);

            if (state == null)
            {
                _sessionLoadedSuccessfully = true;
                _allowSessionSave = true;
                return;
            }

            // Outputs are reopened before the playlist is rebuilt and before playback resumes.
            await RestoreTopControlStatesAsync(state);

            _playlistItems.Clear();

            foreach (var item in state.PlaylistItems)
            {
                _playlistItems.Add(ClonePlaylistItem(item));
            }

            NormalizeVirtualSourceIdCounter();

            RecalculatePlaylist();

            // Saving is enabled before playback resumes. If any later step throws, the catch turns
            // both flags off again.
            _sessionLoadedSuccessfully = true;
            _allowSessionSave = true;

            if (!state.WasPlaying || !state.CurrentPlayingItemId.HasValue)
            {
                PlaylistDataGrid.Items.Refresh();
                return;
            }

            // If the saved id is no longer present, the first item is used instead. With an empty
            // list the method returns without resuming.
            var itemToPlay = _playlistItems.FirstOrDefault(x => x.Id == state.CurrentPlayingItemId.Value);

            if (itemToPlay == null && _playlistItems.Count > 0)
                itemToPlay = _playlistItems[0];

            if (itemToPlay == null)
                return;

            var restoredElapsedSeconds = state.CurrentElapsedSeconds;

            // When TryReadPlayoutPosition succeeds for this item and SavedAt, its value replaces
            // the elapsed time stored in the session.
            if (TryReadPlayoutPosition(itemToPlay.Id, state.SavedAt, out var actualElapsedSeconds))
                restoredElapsedSeconds = actualElapsedSeconds;

            AppLog.Info(
                $"Oturum geri yükleniyor: {itemToPlay.DisplayTitle} " +
                $"{TimeSpan.FromSeconds(restoredElapsedSeconds):hh\\:mm\\:ss} konumundan.");

            // automatic is false here, so resume failures are shown in message boxes as well as
            // logged.
            await RestoreProgramPlaybackAsync(
                itemToPlay,
                restoredElapsedSeconds,
                state.WasPaused,
                false);
        }
        catch (Exception ex)
        {
            _sessionLoadedSuccessfully = false;
            _allowSessionSave = false;

            AppMessageBox.Show(
                "Önceki yayın oturumu yüklenemedi:\n" + ex.Message,
                "Oturum Yükleme Hatası",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    // Saniyeyi program kanalının kare hızına göre kare numarasına çevir
    private int PlaylistSecondsToFrame(PlaylistItem item, double seconds)
    {
        // Falls back to KjVideoPreviewFps when the channel rate is unknown. For example, 10.5 s at
        // 25 fps gives 262.5, which Math.Round takes to the even value 262; a negative result is
        // clamped to 0.
        var fps = _programChannelFps > 0 ? _programChannelFps : KjVideoPreviewFps;
        return Math.Max(0, (int)Math.Round(seconds * fps));
    }

    // Kaldığı yerden devam: canlı kaynak yeniden başlatılır, video ise ilgili kareden (SEEK) oynatılır
    private async Task<bool> RestoreProgramPlaybackAsync(
        PlaylistItem? itemToPlay,
        double elapsedSeconds,
        bool paused,
        bool automatic = false)
    {
        if (!_engine.IsConnected)
            return false;

        if (itemToPlay == null)
            return false;

        // The position is clamped to the range 0 to the item's end. A saved 3700 s on a 3600 s
        // item resumes at 3600; an end of 0 disables the upper clamp.
        if (elapsedSeconds < 0)
            elapsedSeconds = 0;

        var playlistDurationSeconds = GetPlaylistItemEndSeconds(itemToPlay);

        if (playlistDurationSeconds > 0 && elapsedSeconds > playlistDurationSeconds)
            elapsedSeconds = playlistDurationSeconds;

        // The list is reordered before any engine command is sent, so the grid shows the resumed
        // item at the top even if the engine then fails.
        MoveItemToTopAndRemovePrevious(itemToPlay);

        string result;

        // Live sources are restarted rather than seeked. When paused, both the program layer and
        // the routed VOD are paused.
        if (IsLiveSourceItem(itemToPlay))
        {
            await EnsureWebSourceLoadedAsync(itemToPlay, elapsedSeconds);

            result = await _engine.SendAsync(BuildProgramPlayCommand(itemToPlay));

            if (!IsEngineSuccess(result))
            {
                AppLog.Warn("Canlı kaynak tekrar başlatılamadı: " + result.Trim());

                if (!automatic)
                    AppMessageBox.Show(
                        "Canlı kaynak tekrar başlatılamadı:\n" + result,
                        "Ağdan Devam Hatası",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

                return false;
            }

            if (paused)
            {
                await _engine.SendAsync("PAUSE 1-10");
                await PauseRoutedVodAsync(itemToPlay, true);
            }
        }
        else
        {
            // EngineName takes precedence over FilePath. Backslashes become forward slashes before
            // quoting.
            var playPath = !string.IsNullOrWhiteSpace(itemToPlay.EngineName)
                ? itemToPlay.EngineName
                : itemToPlay.FilePath ?? "";

            playPath = Amcp.Quote(playPath.Replace("\\", "/"));

            var targetFrame = PlaylistSecondsToFrame(itemToPlay, elapsedSeconds);

            // First attempt: load into the background at the target frame, wait 120 ms, then PLAY.
            result = await _engine.SendAsync(
                $"LOADBG 1-10 {playPath} SEEK {targetFrame}{AudioRouting.CommandArgs(itemToPlay)}");

            if (IsEngineSuccess(result))
            {
                await Task.Delay(120);
                result = await _engine.SendAsync("PLAY 1-10");

                if (!IsEngineSuccess(result))
                {
                    AppLog.Warn("Video tekrar oynatılamadı: " + result.Trim());

                    if (!automatic)
                        AppMessageBox.Show(
                            "Video tekrar oynatılamadı:\n" + result,
                            "Ağdan Devam Hatası",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);

                    return false;
                }

                if (paused)
                    await _engine.SendAsync("PAUSE 1-10");
            }
            else
            {
                // Fallback when LOADBG is rejected: load in the foreground, wait 120 ms, seek to
                // the frame, then pause or resume. Only the LOAD reply decides failure.
                result = await _engine.SendAsync($"LOAD 1-10 {playPath}{AudioRouting.CommandArgs(itemToPlay)}");

                if (!IsEngineSuccess(result))
                {
                    AppLog.Warn("Video tekrar yüklenemedi: " + result.Trim());

                    if (!automatic)
                        AppMessageBox.Show(
                            "Video tekrar yüklenemedi:\n" + result,
                            "Ağdan Devam Hatası",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);

                    return false;
                }

                await Task.Delay(120);

                await _engine.SendAsync($"CALL 1-10 SEEK {targetFrame}");

                if (paused)
                    await _engine.SendAsync("PAUSE 1-10");
                else
                    await _engine.SendAsync("RESUME 1-10");
            }
        }

        // Local state changes only after the engine accepted the play. While paused, the position
        // is kept in _elapsedBeforePause and the start time is null.
        _currentPlayingItem = itemToPlay;
        _elapsedBeforePause = TimeSpan.FromSeconds(elapsedSeconds);

        if (paused)
        {
            _currentPlayStartTime = null;
            _isPaused = true;
            SetPauseResumeButton(true);
        }
        else
        {
            _currentPlayStartTime = DateTime.Now;
            _isPaused = false;
            SetPauseResumeButton(false);
        }

        // The actual start time is back-dated by the elapsed time. Resuming at 90 s at 20:01:30
        // gives 20:01:30 minus 90 s, which is 20:00:00.
        _currentActualStartTime = DateTime.Now - TimeSpan.FromSeconds(elapsedSeconds);
        _isAutoAdvancing = false;

        UpdateProgramInfo(itemToPlay);

        // Remaining time is clamped at zero, and progress is a capped percentage. For example, 90
        // s of 360 s gives 25.
        var total = TimeSpan.FromSeconds(playlistDurationSeconds);
        var elapsed = TimeSpan.FromSeconds(elapsedSeconds);
        var remaining = total - elapsed;

        if (remaining < TimeSpan.Zero)
            remaining = TimeSpan.Zero;

        VideoTotalTimeText.Text = ToClockText(total);
        VideoElapsedTimeText.Text = ToClockText(elapsed);
        VideoRemainingTimeText.Text = ToClockText(remaining);

        if (total.TotalSeconds > 0)
        {
            VideoProgressBar.Value = Math.Min(
                100,
                (elapsed.TotalSeconds / total.TotalSeconds) * 100);
        }
        else
        {
            VideoProgressBar.Value = 0;
        }

        PlaylistDataGrid.ScrollIntoView(itemToPlay);
        RecalculatePlaylist();

        // Failures in KJ/logo settings and in logo reloads only raise an alarm or log, so the
        // method still returns true.
        try
        {
            await ApplyVideoSpecialSettingsAsync(itemToPlay);
        }
        catch (Exception ex)
        {
            AppLog.Warn(ex, "Kaldığı yerden devamda video özel ayarları uygulanamadı.");
            ShowAlarm("Video devam ediyor ancak KJ / logo ayarları uygulanamadı: " + ex.Message, AlarmLevel.Warning);
        }

        try
        {
            await ForceReloadActiveFixedVideoLogoLoopsAsync();
        }
        catch (Exception ex)
        {
            AppLog.Warn(ex, "Kaldığı yerden devamda sabit logolar yeniden yüklenemedi.");
        }

        MarkRegularItemOnAir();

        // The timer runs only when playback is not paused.
        if (!paused)
            _playbackTimer.Start();

        PlaylistDataGrid.Items.Refresh();

        WriteAsRun(
            "YAYINA ÇIKTI",
            itemToPlay,
            $"Kaldığı yerden devam ({TimeSpan.FromSeconds(elapsedSeconds):hh\\:mm\\:ss})");

        return true;
    }
}
