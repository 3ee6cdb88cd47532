/*
 * Watches the playout engine and keeps something on air when the engine fails.
 * InitializePlayoutSafety wires a 3-second watchdog timer plus handlers for lost engine
 * connections and database exits, and StartPlayoutSafetyMonitoring sets the started flag those
 * handlers check. Watchdog ticks count unanswered checks and call RecoverEngineAsync. That method
 * first tries a plain reconnect; otherwise it restarts the engine server, restores outputs and
 * overlays, and resumes the interrupted item near its last frame, backing off between failed
 * attempts. Transitions share the _transportBusy flag through RunTransportAsync, and problems
 * surface through ShowAlarm, PlayFillerAsync and AS-RUN entries.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using LanviTec.App.Core.Engine;
using LanviTec.App.Core.Logging;
using LanviTec.App.Core.Notifications;
using LanviTec.App.Core.Playout;
using LanviTec.App.Helpers;
using LanviTec.App.Models;
using LanviTec.App.Views.Common;

namespace LanviTec.App;

/// <summary>
/// Yayın güvenliği izlemesi: yayın motoru bekçisi, toparlama, dolgu yayını ve AS-RUN kaydı.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// A missing settings object or section gives a new default instance on every read, so nothing
    /// set on it is kept.
    /// </summary>
    private PlayoutSafetySettings SafetySettings => _appSettings?.PlayoutSafety ?? new PlayoutSafetySettings();

    private void InitializePlayoutSafety()
    {
        AsRunLog.Directory = Path.Combine(AppPaths.LogsDirectory, "yayin-kaydi");

        _engineWatchdogTimer.Interval = TimeSpan.FromSeconds(3);
        _engineWatchdogTimer.Tick += async (_, _) => await EngineWatchdogTickAsync();

        // Connection-loss events are moved to the dispatcher. They are ignored while closing or
        // before monitoring starts, and otherwise run a watchdog tick at once instead of waiting
        // up to 3 s.
        _engine.ConnectionLost += reason =>
        {
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                if (_isClosingApp || !_playoutSafetyStarted)
                {
                    return;
                }

                SetSystemStatus(SystemHealth.Error, "Yayın motoru bağlantısı koptu");
                await EngineWatchdogTickAsync();
            }));
        };

        // Each unexpected database exit gets one restart attempt; a failed restart is reported but
        // not retried here.
        _mariaDbServer.UnexpectedExit += code =>
        {
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                if (_isClosingApp)
                {
                    return;
                }

                ShowAlarm($"Veritabanı (MariaDB) beklenmedik şekilde kapandı (kod {code}). Yeniden başlatılıyor...", AlarmLevel.Warning);

                try
                {
                    await _mariaDbServer.StartAsync();
                    ShowAlarm("Veritabanı yeniden başlatıldı.", AlarmLevel.Info);
                }
                catch (Exception ex)
                {
                    AppLog.Error(ex, "MariaDB yeniden başlatılamadı.");
                    ShowAlarm("Veritabanı yeniden başlatılamadı: " + ex.Message, AlarmLevel.Error);
                }
            }));
        };
    }

    private void StartPlayoutSafetyMonitoring()
    {
        _playoutSafetyStarted = true;
        // Failures counted before a stop do not count toward the next recovery.
        _engineHealthFailures = 0;
        _engineWatchdogTimer.Start();

        SetSystemStatus(_engine.IsConnected ? SystemHealth.Ok : SystemHealth.Error,
            _engine.IsConnected ? "Yayın motoru bağlı" : "Yayın motoru bağlı değil");

        // Startup warnings are raised only now, at the default Warning level.
        foreach (var warning in _startupWarnings)
        {
            ShowAlarm(warning);
        }

        AppLog.Info("Yayın güvenliği izlemesi başladı.");
    }

    private void StopPlayoutSafetyMonitoring()
    {
        // Clearing the flag makes later connection-loss handlers and watchdog ticks return without
        // acting.
        _playoutSafetyStarted = false;
        _engineWatchdogTimer.Stop();
    }

    // ---------------- Uyarı listesi ----------------

    public void ReportBackgroundError(string message)
    {
        // Other classes call this entry point, and any exception from raising the alarm is
        // swallowed.
        try
        {
            ShowAlarm(message, AlarmLevel.Error);
        }
        catch
        {
            // Hata raporlamanın kendisi hata tetiklemesin.
        }
    }

    /// <summary>
    /// Blank messages are dropped. Error and Warning alarms go to the notifier on different
    /// channels, while Info sends none. Each alarm is logged at its matching level and then shown
    /// on the UI thread. The timestamp comes from the moment of the call, not from when the UI
    /// shows it.
    /// </summary>
    private void ShowAlarm(string message, AlarmLevel level = AlarmLevel.Warning)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        var stamped = $"[{DateTime.Now:HH:mm:ss}] {message}";
        switch (level)
        {
            case AlarmLevel.Error:
                Notifier.Send("hata", "Hata", message, message);
                break;
            case AlarmLevel.Warning:
                Notifier.Send("yayin", "Uyarı", message, message);
                break;
        }

        switch (level)
        {
            case AlarmLevel.Error:
                AppLog.Error(message);
                break;
            case AlarmLevel.Warning:
                AppLog.Warn(message);
                break;
            default:
                AppLog.Info(message);
                break;
        }

        // On the UI thread the alarm is shown at once; from any other thread it is queued to the
        // dispatcher.
        if (Dispatcher.CheckAccess())
        {
            ShowAlarmOnUi(stamped, level);
        }
        else
        {
            Dispatcher.BeginInvoke(new Action(() => ShowAlarmOnUi(stamped, level)));
        }
    }

    private void SystemAlarmText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        OpenAlarmList();
    }

    // ---------------- Sistem durumu ----------------

    private void SetSystemStatus(SystemHealth health, string text)
    {
        void Apply()
        {
            _systemHealth = health;
            _systemHealthText = text ?? "";
            SystemStatusText.Text = "SİSTEM DURUMU:  " + _systemHealthText + "    ·";
            ApplySystemHealth(health, SystemStatusText.Text);
        }

        if (Dispatcher.CheckAccess())
        {
            Apply();
        }
        else
        {
            Dispatcher.BeginInvoke(new Action(Apply));
        }
    }

    // ---------------- Bekçi ----------------

    private async Task EngineWatchdogTickAsync()
    {
        // A tick returns at once while monitoring is off or the app is closing or initializing. It
        // also returns while a tick or recovery is already running, or when the watchdog is
        // disabled in settings.
        if (!_playoutSafetyStarted || _isClosingApp || _isAppInitializing)
        {
            return;
        }

        if (_watchdogTickRunning || _engineRecoveryInProgress)
        {
            return;
        }

        if (!SafetySettings.EngineWatchdogEnabled)
        {
            return;
        }

        // The flag blocks overlapping ticks, since the timer's async handler can fire again while
        // a 4 s ping is still pending.
        _watchdogTickRunning = true;
        try
        {
            // Yakın zamanda başarılı bir yanıt alındıysa ayrıca ping atılmaz.
            bool responded;
            // A connected engine that replied within the last 5 s counts as healthy without a
            // ping.
            if (_engine.IsConnected && (DateTime.UtcNow - _engine.LastSuccessfulReplyUtc).TotalSeconds < 5)
            {
                responded = true;
            }
            else
            {
                responded = await _engine.PingAsync(TimeSpan.FromSeconds(4));
            }

            if (responded)
            {
                if (_engineHealthFailures > 0)
                {
                    AppLog.Info("Yayın motoru yeniden cevap veriyor.");
                }

                // Any response resets the failure count and the recovery backoff to 5 s; the
                // status stays a warning while filler is on air.
                _engineHealthFailures = 0;
                _recoveryBackoffSeconds = 5;
                SetSystemStatus(_fillerActive ? SystemHealth.Warning : SystemHealth.Ok,
                    _fillerActive ? "Yayın motoru bağlı — DOLGU yayını oynuyor" : "Yayın motoru bağlı");
                return;
            }

            _engineHealthFailures++;
            SetSystemStatus(SystemHealth.Error, "Yayın motoru yanıt vermiyor");

            // A connected engine must miss two checks in a row, about one tick apart, before
            // recovery starts; a disconnected engine is recovered after its first miss.
            if (_engine.IsConnected && _engineHealthFailures < 2)
            {
                return;
            }

            // After a failed recovery, new attempts wait until the backoff time set in
            // RecoverEngineAsync.
            if (DateTime.UtcNow < _nextRecoveryAttemptUtc)
            {
                return;
            }

            await RecoverEngineAsync();
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Yayın motoru bekçisi hata verdi.");
        }
        finally
        {
            _watchdogTickRunning = false;
        }
    }

    /// <summary>
    /// One recovery runs with _transportBusy held, so RunTransportAsync refuses other transitions
    /// meanwhile. It returns early if a recovery is already running or the app is closing. Both
    /// flags are cleared in finally on every exit, including the early reconnect return.
    /// </summary>
    private async Task RecoverEngineAsync()
    {
        if (_engineRecoveryInProgress || _isClosingApp)
        {
            return;
        }

        _engineRecoveryInProgress = true;

        // Cached per-layer and colour-command state is dropped so it is built again against the
        // reconnected or restarted engine.
        _frostedGlassByTemplateLayer.Clear();
        InvalidateColorCommandCache();

        // This waits up to 40 × 500 ms = 20 s for a running transition to finish, then takes over
        // regardless.
        for (var wait = 0; wait < 40 && _transportBusy; wait++)
        {
            await Task.Delay(500);
        }

        if (_transportBusy)
        {
            AppLog.Warn("Toparlama: önceki geçiş 20 sn içinde bitmedi; yine de devam ediliyor.");
        }

        _transportBusy = true;

        // Filler is not treated as an item to resume; only a regular playlist item is captured.
        var item = _fillerActive ? null : _currentPlayingItem;
        var wasPaused = _isPaused;
        var fillerWasActive = _fillerActive;

        // The resume point moves back by the time since the last health update; with 200 s elapsed
        // and 7 s of silence, playback resumes at 193 s. Paused playback, or silence outside 0 to
        // 300 s, keeps the current elapsed time.
        var lastFrameElapsed = GetCurrentElapsed().TotalSeconds;
        var silenceSeconds = (DateTime.UtcNow - _healthLastUpdateUtc).TotalSeconds;
        if (!wasPaused && silenceSeconds >= 0 && silenceSeconds < 300)
        {
            lastFrameElapsed = Math.Max(0, lastFrameElapsed - silenceSeconds);
        }

        try
        {
            AppLog.Warn("Yayın motoru toparlama başladı.");

            // While the server still listens, a reconnect plus a successful ping counts as
            // recovery without touching output, and only the pending list is resumed. Any
            // exception here falls through to a full restart.
            if (_engineServer.IsServerListening())
            {
                try
                {
                    await _engine.ConnectAsync("127.0.0.1", _engineServer.AmcpPort);

                    if (await _engine.PingAsync(TimeSpan.FromSeconds(4)))
                    {
                        _engineHealthFailures = 0;
                        _recoveryBackoffSeconds = 5;
                        ShowAlarm("Yayın motoru bağlantısı yeniden kuruldu (yayın etkilenmedi).", AlarmLevel.Info);
                        SetSystemStatus(SystemHealth.Ok, "Yayın motoru bağlı");
                        LogAsRun("TOPARLANDI", "Yayın motoru bağlantısı", note: "Yeniden bağlanıldı");

                        await RunRecoveryStepAsync("bekleyen liste", () => ResumePlaylistAfterRecoveryAsync());
                        return;
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Warn(ex, "Yayın motoruna yeniden bağlanılamadı; sunucu yeniden başlatılacak.");
                }
            }

            ShowAlarm("Yayın motoru çöktü veya yanıt vermiyor. Yeniden başlatılıyor...", AlarmLevel.Error);
            SetSystemStatus(SystemHealth.Error, "Yayın motoru yeniden başlatılıyor...");
            LogAsRun("ARIZA", "Yayın motoru", note: "Sunucu yanıt vermiyor; yeniden başlatılıyor");

            // The tick stops so it cannot auto-advance while the engine restarts.
            _playbackTimer.Stop();

            await RestartEngineServerForRecoveryAsync();

            // Output toggles are captured from the current fields to apply again after the
            // restart; the terminal is recorded as hidden because the restart hides the console.
            var outputs = new PlayoutSessionState
            {
                ExternalEnabled = _externalEnabled,
                NdiOutputEnabled = _ndiOutputEnabled,
                OmtOutputEnabled = _omtOutputEnabled,
                VirtualCameraEnabled = _virtualCameraEnabled,
                FullscreenEnabled = _fullscreenEnabled,
                RtukRecordEnabled = _rtukRecordEnabled,
                StreamEnabled = _streamEnabled,
                TerminalVisible = false,
                DetachedProgramScreenEnabled = _detachedProgramScreenEnabled
            };

            // Each restore step is isolated, so a failure in one is reported and the remaining
            // steps still run.
            await RunRecoveryStepAsync("çıkışlar", () => RestoreTopControlStatesAsync(outputs));
            await RunRecoveryStepAsync("çoklu kayıt", RestartMulticorderAfterRecoveryAsync);
            await RunRecoveryStepAsync("güvenli alan", ApplyKjActionSafeOverlayAsync);
            await RunRecoveryStepAsync("KJ / logolar", RestoreOnAirKjItemsAsync);
            await RunRecoveryStepAsync("web girişi", RestoreWebInputAfterRecoveryAsync);

            if (item != null && _playlistItems.Contains(item))
            {
                // Resuming from the last frame is the default when the setting is missing;
                // otherwise the current elapsed time is used.
                var resumeFromNow = _appSettings?.PlayoutSafety?.RecoveryResumeFromLastFrame ?? true;
                var resumeElapsed = resumeFromNow ? lastFrameElapsed : GetCurrentElapsed().TotalSeconds;

                AppLog.Info(
                    $"Toparlama: {item.DisplayTitle} " +
                    $"{TimeSpan.FromSeconds(resumeElapsed):hh\\:mm\\:ss} konumundan devam ediyor " +
                    $"({(resumeFromNow ? "kaldığı kare" : "yayın akışı")}).");

                var itemEnd = GetPlaylistItemEndSeconds(item);
                var restored = false;

                // The item is restored only when its end is unknown (zero or less) or more than 1
                // s remains. With an end of 300 s and a resume point of 299.5 s, playout moves to
                // the next item instead, as it also does when restoring fails.
                if (itemEnd <= 0 || resumeElapsed < itemEnd - 1.0)
                {
                    restored = await RestoreProgramPlaybackAsync(item, resumeElapsed, wasPaused, true);
                }

                if (!restored)
                {
                    await PlayNextItemCoreAsync(automatic: true);
                }
            }
            else if (!await ResumePlaylistAfterRecoveryAsync())
            {
                if (fillerWasActive)
                {
                    await PlayFillerAsync("Yayın motoru yeniden başlatıldı");
                }
            }

            _engineHealthFailures = 0;
            _recoveryBackoffSeconds = 5;
            // MinValue lets the next watchdog failure start recovery without waiting.
            _nextRecoveryAttemptUtc = DateTime.MinValue;

            ShowAlarm("Yayın motoru yeniden başlatıldı ve yayın geri getirildi.", AlarmLevel.Info);
            SetSystemStatus(SystemHealth.Ok, "Yayın motoru bağlı");
            LogAsRun("TOPARLANDI", item?.DisplayTitle ?? "Yayın motoru", note: "Sunucu yeniden başlatıldı");
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Yayın motoru toparlanamadı.");
            // On failure the next attempt waits the current backoff, which then doubles up to 60
            // s: 5, 10, 20, 40, 60, 60 s.
            _nextRecoveryAttemptUtc = DateTime.UtcNow.AddSeconds(_recoveryBackoffSeconds);
            ShowAlarm($"Yayın motoru yeniden başlatılamadı: {ex.Message}. {_recoveryBackoffSeconds} sn sonra tekrar denenecek.", AlarmLevel.Error);
            _recoveryBackoffSeconds = Math.Min(60, _recoveryBackoffSeconds * 2);
        }
        finally
        {
            _transportBusy = false;
            _engineRecoveryInProgress = false;
        }
    }

    /// <summary>
    /// The engine server is restarted from scratch: disconnect, kill leftover engine processes on a
    /// worker thread, clean up, apply monitor audio delay and channel video mode from settings,
    /// start, and reconnect over loopback. Failures from the start or connect reach
    /// RecoverEngineAsync and set off its backoff, while the preview and console steps are
    /// tolerated.
    /// </summary>
    private async Task RestartEngineServerForRecoveryAsync()
    {
        try
        {
            _engine.Disconnect();
        }
        catch
        {
        }

        InvalidateColorCommandCache();

        await Task.Run(() => _engineServer.ForceKillRuntimeEngineProcesses());

        await _engineServer.CleanupBeforeStartAsync();
        _engineServer.MonitorAudioDelayMs = _appSettings?.UiCustomization?.MonitorAudioDelayMs ?? 0;
        _engineServer.ChannelVideoMode = _appSettings?.External?.ChannelVideoMode;

        await _engineServer.StartAsync();
        await _engine.ConnectAsync("127.0.0.1", _engineServer.AmcpPort);

        await RefreshProgramChannelFpsAsync();
        await RunRecoveryStepAsync("önizleme ekranları", PrepareAllScreenConsumersAsync);
        await RunRecoveryStepAsync("program önizlemesi", EnsureProgramPreviewEmbeddedAsync);

        try
        {
            _engineServer.HideConsoleWindow();
            _isTerminalVisible = false;
            TerminalToggleButton.Content = "Terminali Göster";
        }
        catch
        {
        }
    }

    /// <summary>
    /// One optional step runs here; a failure is logged and raised as a Warning alarm instead of
    /// being rethrown.
    /// </summary>
    private async Task RunRecoveryStepAsync(string name, Func<Task> step)
    {
        try
        {
            await step();
        }
        catch (Exception ex)
        {
            AppLog.Warn(ex, $"Toparlanma adımı başarısız: {name}");
            ShowAlarm($"Toparlanma adımı tamamlanamadı ({name}): {ex.Message}", AlarmLevel.Warning);
        }
    }

    /// <returns>Dolgu yayını oynatıldı mı.</returns>
    private async Task<bool> PlayFillerAsync(string reason)
    {
        // Any prepared next item is cleared first, on every path including the failing ones.
        InvalidatePreparedNext();

        // The filler is picked on a worker thread; for a folder, picking also advances the
        // sequence.
        var fillerFile = await Task.Run(ResolveFillerFile);

        // Without a filler nothing can be played, and this case writes an ARIZA entry, unlike the
        // disconnected case below.
        if (fillerFile == null)
        {
            ShowAlarm(
                $"{reason}. Dolgu videosu tanımlı olmadığı için yayına bir şey verilemedi " +
                "(Ayarlar > Yayın Güvenliği).",
                AlarmLevel.Error);

            LogAsRun("ARIZA", reason, note: "Dolgu tanımlı değil");
            return false;
        }

        if (!_engine.IsConnected)
        {
            ShowAlarm($"{reason}. Yayın motoru bağlı olmadığı için dolgu oynatılamadı.", AlarmLevel.Error);
            return false;
        }

        try
        {
            var playPath = fillerFile.Replace("\\", "/");

            // Tek dolgu dosyası varsa döngüde oynatılır.
            var nextFiller = await Task.Run(() => PeekNextFillerFile(fillerFile));
            // When PeekNextFillerFile returns null, the single file plays with LOOP; otherwise it
            // plays once without LOOP.
            var play = await _engine.SendAsync(nextFiller == null
                ? $"PLAY 1-10 {Amcp.Quote(playPath)} LOOP"
                : $"PLAY 1-10 {Amcp.Quote(playPath)}");
            if (!Amcp.IsSuccess(play))
            {
                ShowAlarm($"{reason}. Dolgu oynatılamadı: {play.Trim()}", AlarmLevel.Error);
                LogAsRun("ARIZA", Path.GetFileName(fillerFile), filePath: fillerFile, note: "Dolgu PLAY hatası");
                return false;
            }

            // The flag is set before the timer stops and overlays are cleared, so from here other
            // checks see filler as on air.
            _fillerActive = true;

            _playbackTimer.Stop();
            await StartFillerSequenceAsync(fillerFile, nextFiller);

            await ClearItemKjLayersSafeAsync();

            ProgramFolderNameText.Text = "DOLGU YAYINI";
            ProgramTitleText.Text = Path.GetFileNameWithoutExtension(fillerFile);

            ShowAlarm($"{reason}. Dolgu yayını oynatılıyor: {Path.GetFileName(fillerFile)}");
            SetSystemStatus(SystemHealth.Warning, "Yayın motoru bağlı — DOLGU yayını oynuyor");
            LogAsRun("DOLGU", Path.GetFileNameWithoutExtension(fillerFile), filePath: fillerFile, note: reason);

            return true;
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Dolgu yayını oynatılamadı.");
            ShowAlarm($"{reason}. Dolgu oynatılamadı: {ex.Message}", AlarmLevel.Error);
            return false;
        }
    }

    /// <summary>
    /// Klasör: sırayla art arda oynatır, en sona gelince tekrar en üstten.
    /// Tek dosya: o dosya döner.
    /// </summary>
    private string? ResolveFillerFile()
    {
        // An existing file path is returned unchanged. For a folder, its supported video files
        // come in case-insensitive name order, one per call, wrapping to the first after the last.
        // An empty or missing path, an empty folder or a read error gives null.
        var path = (SafetySettings.FillerPath ?? "").Trim();
        if (path.Length == 0)
        {
            return null;
        }

        try
        {
            if (File.Exists(path))
            {
                return path;
            }

            if (!Directory.Exists(path))
            {
                return null;
            }

            var files = Directory.EnumerateFiles(path, "*.*", SearchOption.TopDirectoryOnly)
                .Where(IsSupportedVideoFile)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (files.Count == 0)
            {
                return null;
            }

            // The shared index advances on each folder pick; with three files and an index of 4,
            // the call returns the second file and leaves the index at 5.
            var file = files[_fillerSequenceIndex % files.Count];
            _fillerSequenceIndex++;
            return file;
        }
        catch (Exception ex)
        {
            AppLog.Warn(ex, $"Dolgu klasörü okunamadı: {path}");
            return null;
        }
    }

    /// <summary>
    /// This runs when a regular item goes on air. It logs the return from filler only if filler was
    /// active, then always clears the flag and stops the filler sequence.
    /// </summary>
    private void MarkRegularItemOnAir()
    {
        if (_fillerActive)
        {
            AppLog.Info("Dolgu yayını sona erdi; yayın listesine dönüldü.");
        }

        _fillerActive = false;
        StopFillerSequence();
    }

    /// <summary>
    /// The error is always logged. During a transition, recovery or auto-advance it becomes an
    /// Error alarm; otherwise a modal message box opens.
    /// </summary>
    private void ShowPlayoutError(string message, string title, Exception? ex = null)
    {
        if (ex != null)
        {
            AppLog.Warn(ex, title);
        }
        else
        {
            AppLog.Warn($"{title}: {message.Replace("\n", " ")}");
        }

        // Arka plan geçişlerinde (toparlama, otomatik geçiş) pencere açılmaz; uyarı listesine düşer.
        if (_transportBusy || _engineRecoveryInProgress || _isAutoAdvancing)
        {
            // Double line breaks are replaced before single ones, so a paragraph break becomes " —
            // " instead of two spaces.
            ShowAlarm($"{title}: {message.Replace("\n\n", " — ").Replace("\n", " ")}", AlarmLevel.Error);
            return;
        }

        AppMessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// One transition runs while holding _transportBusy, and a request made during another is
    /// logged and returns false. Exceptions from the action are not caught here; the flag is
    /// cleared and they reach the caller.
    /// </summary>
    private async Task<bool> RunTransportAsync(string name, Func<Task> action)
    {
        if (_transportBusy)
        {
            AppLog.Info($"Geçiş isteği yok sayıldı (başka bir geçiş sürüyor): {name}");
            return false;
        }

        _transportBusy = true;

        try
        {
            await action();
            return true;
        }
        finally
        {
            _transportBusy = false;
        }
    }

    // ---------------- AS-RUN kaydı ----------------

    private void WriteAsRun(string evt, PlaylistItem? item, string? note = null)
    {
        // "YAYINA ÇIKTI", "DURDURULDU" and "DOLGU" first close the open AS-RUN item, and only
        // "YAYINA ÇIKTI" passes the item along.
        if (evt == "YAYINA ÇIKTI" || evt == "DURDURULDU" || evt == "DOLGU")
        {
            CloseAsRunItem(evt == "YAYINA ÇIKTI" ? item : null);
        }

        // With no item, only the event and the note are logged.
        if (item == null)
        {
            LogAsRun(evt, null, note: note);
            return;
        }

        // Live sources record their engine or source name where file items record the file path.
        LogAsRun(evt, GetPlaylistItemFullDisplayName(item), item.CategoryName,
            GetPlaylistItemPlayableSeconds(item),
            IsLiveSourceItem(item) ? (item.EngineName ?? item.SourceName) : item.FilePath,
            note);
    }

    private void LogAsRun(string evt, string? title, string? category = null,
        double? durationSeconds = null, string? filePath = null, string? note = null)
    {
        // Every event goes to the AS-RUN log, while the events listed below get no timeline marker
        // and marker failures are ignored.
        AsRunLog.Write(evt, title, category, durationSeconds, filePath, note);

        // Bu olaylar için zaman çizelgesi işaretçisi eklenmez.
        if (evt is "BİTTİ" or "PROMO" or "GRAFİK YAYINDA" or "GRAFİK KALDIRILDI" or "REKLAM BANDI"
            or "KAYIT BAŞLADI" or "KAYIT BİTTİ")
        {
            return;
        }

        try
        {
            AddTimelineMarker(evt, title);
        }
        catch
        {
        }
    }

    // ---------------- Hazırlık ----------------

    private void InvalidatePreparedNext()
    {
        // All four prepared fields are cleared together so no partial prepared state is left.
        _preparedNextItem = null;
        _preparedAfterItem = null;
        _preparedPlayPath = null;
        _preparedStartFrame = 0;
    }

    private string GetPlayPath(PlaylistItem item)
    {
        // EngineName is preferred; without one FilePath is used, with null treated as empty, and
        // backslashes become forward slashes either way.
        if (string.IsNullOrWhiteSpace(item.EngineName))
        {
            return (item.FilePath ?? "").Replace("\\", "/");
        }

        return item.EngineName.Replace("\\", "/");
    }

    // ---------------- Oynatma ----------------

    private int GetPlayStartFrame(PlaylistItem item)
    {
        var trimStart = item.TrimStartSeconds;

        // A negative trim is treated as zero before it becomes a frame number.
        if (trimStart < 0)
        {
            trimStart = 0;
        }

        return PlaylistSecondsToFrame(item, trimStart);
    }
}
