/*
 * Drives the main window from startup to shutdown. MainWindow_Loaded loads settings and starts the
 * OSC meter, MariaDB, the media list and the playout engine through StartEngineAndConnectAsync. It
 * then restores KJ items and the playlist session before starting background services. Closing
 * takes two passes: MainWindow_Closing cancels the first close, runs the async save and shutdown
 * steps, then sets _allowCloseWithoutQuestion and calls Close again, and that second pass returns
 * at once. OnClosed falls back to a minimal engine stop if ShutdownEngineOnExitAsync never ran,
 * and shared flags such as _isAppInitializing, _startupFailed, _allowSessionSave and
 * _shutdownEngineCompleted decide what each path may do.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using LanviTec.App.Core.Logging;
using LanviTec.App.Core.Media;
using LanviTec.App.Helpers;
using LanviTec.App.Models;
using LanviTec.App.Services;
using LanviTec.App.Views.Common;
namespace LanviTec.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Picks a built-in thumbnail key by testing, in this order, web source, YouTube live, VOD,
        /// and then any item with a watch URL. The first match wins when several apply, and the
        /// method returns null when none do.
        /// </summary>
        private static string DesignedThumbnailFor(PlaylistItem item)
        {
            if (IsWebSourceItem(item)) return DesignedThumbnail("web");
            if (YouTubeLive.IsYouTubeItem(item.EngineName)) return DesignedThumbnail("youtube-canli");
            if (YouTubeLive.IsVodItem(item.EngineName)) return DesignedThumbnail("web-video");
            if (YouTubeLive.WatchUrlOf(item.EngineName) != null) return DesignedThumbnail("canli-yayin");
            return null;
        }

        /// <summary>
        /// Builds a unique name from the first 12 hex characters of a dash-free GUID, for example
        /// web-3f2a9c0d1b7e.jpg, so a new capture doesn't replace an earlier file.
        /// </summary>
        private static string NewThumbnailPath() =>
            Path.Combine(AppPaths.ThumbnailsDirectory, "web-" + Guid.NewGuid().ToString("N")[..12] + ".jpg");

        private static string FfmpegExe
        {
            get
            {
                // Uses the ffmpeg.exe bundled under the app's runtime\ffmpeg folder when present.
                // Otherwise it falls back to the bare name, which Process.Start resolves through
                // PATH.
                string p = Path.Combine(AppContext.BaseDirectory, "runtime", "ffmpeg", "ffmpeg.exe");
                return File.Exists(p) ? p : "ffmpeg";
            }
        }

        /// <summary>
        /// Grabs one frame, scaled to 480 pixels wide (-2 keeps the aspect ratio with an even
        /// height), as a JPEG at quality 4. It returns true only when ffmpeg exits with 0 inside
        /// the timeout and leaves a non-empty output file. Any start failure or exception yields
        /// false instead of throwing.
        /// </summary>
        private static async System.Threading.Tasks.Task<bool> RunFfmpegFrameAsync(string input, string output, double seekSeconds, int timeoutSeconds)
        {
            var psi = new System.Diagnostics.ProcessStartInfo(FfmpegExe)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // -y lets ffmpeg overwrite the output path, and -v error limits what ffmpeg writes to
            // stderr.
            psi.ArgumentList.Add("-y");
            psi.ArgumentList.Add("-v");
            psi.ArgumentList.Add("error");
            // For http inputs, -rw_timeout is given in microseconds, so 15000000 means 15 seconds;
            // a stalled network read fails within 15 seconds.
            if (input.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                psi.ArgumentList.Add("-rw_timeout");
                psi.ArgumentList.Add("15000000");
            }
            // Putting -ss before -i makes ffmpeg seek in the input. A zero or negative value skips
            // the seek and takes the first frame.
            if (seekSeconds > 0)
            {
                psi.ArgumentList.Add("-ss");
                psi.ArgumentList.Add(seekSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            // ArgumentList passes each token separately, so a path or URL containing spaces needs
            // no manual quoting.
            foreach (string arg in new[] { "-i", input, "-frames:v", "1", "-vf", "scale=480:-2", "-q:v", "4", output })
                psi.ArgumentList.Add(arg);

            try
            {
                using var p = System.Diagnostics.Process.Start(psi);
                if (p == null) return false;
                // Both pipes are redirected, so they are drained in the background to keep ffmpeg
                // from stalling on a full pipe buffer; the text itself is discarded.
                _ = p.StandardOutput.ReadToEndAsync();
                _ = p.StandardError.ReadToEndAsync();
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
                // When the timeout fires, the whole process tree is killed and the result is
                // false. Kill errors are ignored because the process may already have exited.
                try { await p.WaitForExitAsync(cts.Token); }
                catch (OperationCanceledException) { try { p.Kill(true); } catch { } return false; }
                return p.ExitCode == 0 && File.Exists(output) && new FileInfo(output).Length > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Stores the new path on the item, refreshes the grid so the image shows, and saves the
        /// session state. Errors from the refresh or the save are swallowed, and the path stays set
        /// either way.
        /// </summary>
        private void ApplyThumbnail(PlaylistItem item, string path)
        {
            item.ThumbnailPath = path;
            try
            {
                PlaylistDataGrid.Items.Refresh();
                SavePlayoutSessionState();
            }
            catch { }
        }

        /// <summary>
        /// Fire-and-forget capture of one frame from a stream or file source. VOD items take the
        /// frame 5 seconds in, and all other items take the first frame. Failures are only logged
        /// at debug level, so the item keeps whatever thumbnail it had.
        /// </summary>
        private async void CaptureStreamThumbnailAsync(PlaylistItem item, string source)
        {
            try
            {
                string output = NewThumbnailPath();
                double seek = YouTubeLive.IsVodItem(item.EngineName) ? 5 : 0;
                // Task.Run unwraps the inner Task<bool>, so ok is the capture result and the
                // process work starts off the calling thread.
                var ok = await System.Threading.Tasks.Task.Run(() => RunFfmpegFrameAsync(source, output, seek, timeoutSeconds: 30));
                if (ok) ApplyThumbnail(item, output);
            }
            catch (Exception ex) { AppLog.Debug("Video kart resmi alınamadı: " + ex.Message); }
        }

        /// <summary>
        /// Asks the engine to snapshot channel 7 into a PNG in the engine media folder, waits for
        /// that file, converts it into a scaled JPEG thumbnail, and then deletes the PNG. It does
        /// nothing when the engine is disconnected or no web page URL is loaded.
        /// </summary>
        private async void CaptureWebPageThumbnailAsync(PlaylistItem item)
        {
            if (!_engine.IsConnected) return;
            string target = _webLoadedUrl;
            if (target == null) return;

            // The random id keeps concurrent captures apart. The PNG path is built from the same
            // id because that is the name the code waits for after the ADD command.
            string id = "selvabex-kart-" + Guid.NewGuid().ToString("N")[..10];
            string png = Path.Combine(AppPaths.EngineMediaDirectory, id + ".png");
            try
            {
                string reply = await _engine.SendAsync($"ADD 7 IMAGE {id}");
                if (!IsEngineSuccess(reply)) return;

                // Polls every 100 ms, up to 30 times, so it waits about 3 seconds for the file to
                // appear.
                for (int i = 0; i < 30 && !File.Exists(png); i++) await System.Threading.Tasks.Task.Delay(100);
                if (!File.Exists(png)) return;

                // The file can exist before it is fully written, so there is a short extra wait
                // before ffmpeg reads it.
                await System.Threading.Tasks.Task.Delay(200);
                string output = NewThumbnailPath();
                var ok = await System.Threading.Tasks.Task.Run(() => RunFfmpegFrameAsync(png, output, 0, timeoutSeconds: 15));
                if (ok) ApplyThumbnail(item, output);
            }
            catch (Exception ex) { AppLog.Debug("WEB kart resmi alınamadı: " + ex.Message); }
            finally
            {
                // Runs whether or not the conversion succeeded, so snapshots don't pile up in the
                // engine media folder; delete errors are ignored.
                try { if (File.Exists(png)) File.Delete(png); } catch { }
            }
        }

        /// <summary>
        /// Counts the runtime as installed when the library DLL exists in any of four places: two
        /// system install folders or two folders under the app's runtime directory.
        /// </summary>
        private bool IsNdiRuntimeInstalled()
        {
            string[] possiblePaths =
            {
                @"C:\Program Files\NDI\NDI 6 Tools\Runtime\Processing.NDI.Lib.x64.dll",
                @"C:\Program Files\NDI\NDI Runtime\Processing.NDI.Lib.x64.dll",
                Path.Combine(
                    AppContext.BaseDirectory,
                    "runtime",
                    "ndi",
                    "Processing.NDI.Lib.x64.dll"),
                Path.Combine(
                    AppContext.BaseDirectory,
                    "runtime",
                    "SelvabexEngine",
                    "Processing.NDI.Lib.x64.dll")
            };
            return possiblePaths.Any(File.Exists);
        }

        /// <summary>
        /// Only builds the path to the bundled installer; InstallNdiRuntimeLegacyAsync checks
        /// whether the file exists.
        /// </summary>
        private string GetNdiRuntimeInstallerPath()
        {
            return Path.Combine(
                AppContext.BaseDirectory,
                "runtime",
                "redist",
                "NDI_Runtime_6.exe");
        }

        /// <summary>
        /// Only logs a warning when the runtime is missing; it neither installs nor throws, so
        /// startup continues without NDI. The completed task lets StartEngineAndConnectAsync await
        /// it.
        /// </summary>
        private Task EnsureNdiRuntimeInstalledAsync()
        {
            if (!IsNdiRuntimeInstalled())
            {
                AppLog.Warn("NDI kütüphanesi bulunamadı (runtime\\SelvabexEngine\\Processing.NDI.Lib.x64.dll); NDI kaynakları ve çıkışı çalışmaz.");
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Interactive install path. It returns if the runtime is already present, warns if the
        /// installer file is missing, and asks the user. It then runs the installer elevated
        /// through the "runas" verb, which needs UseShellExecute, waits for it to exit, and checks
        /// for the DLL again.
        /// </summary>
        private async Task InstallNdiRuntimeLegacyAsync()
        {
            if (IsNdiRuntimeInstalled())
            {
                return;
            }

            string installerPath = GetNdiRuntimeInstallerPath();

            if (!File.Exists(installerPath))
            {
                AppMessageBox.Show(
                    "NDI Runtime kurulum dosyası bulunamadı.\n\n"
                    + "Beklenen dosya:\n"
                    + installerPath
                    + "\n\nNDI kaynaklarını görebilmek için NDI Runtime 6 kurulmalıdır.",
                    "NDI Runtime Eksik",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            MessageBoxResult result = AppMessageBox.Show(
                "Bu bilgisayarda NDI Runtime bulunamadı.\n\n"
                + "NDI kaynaklarını görebilmek için NDI Runtime kurulmalı.\n\n"
                + "Şimdi kurulsun mu?",
                "NDI Runtime Kurulumu",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                UpdateGlobalBusy("NDI Runtime kuruluyor...", 35);

                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = installerPath,
                    UseShellExecute = true,
                    Verb = "runas"
                };

                using Process? process = Process.Start(psi);

                // Process.Start can return null when no new process is started, and in that case
                // there is nothing to wait for.
                if (process != null)
                {
                    await process.WaitForExitAsync();
                }

                // Pauses briefly before the recheck, giving the installed files time to appear on
                // disk.
                await Task.Delay(1000);

                if (!IsNdiRuntimeInstalled())
                {
                    AppMessageBox.Show(
                        "NDI Runtime kurulumu tamamlandı gibi görünüyor ancak DLL bulunamadı.\n\n"
                        + "Programı kapatıp tekrar açmayı deneyin.\n\n"
                        + "Aranan DLL:\n"
                        + "Processing.NDI.Lib.x64.dll",
                        "NDI Kontrol",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                // Declining the elevation prompt makes Process.Start throw, so that case also ends
                // up here as an error dialog.
                AppMessageBox.Show(
                    "NDI Runtime kurulumu başlatılamadı:\n\n"
                    + ex.Message,
                    "NDI Kurulum Hatası",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The checks run in a fixed order. The bypass flag lets the close through. A shutdown
        /// already in progress cancels repeat close attempts. Startup still running (and not
        /// failed) cancels with a notice. An open confirmation dialog cancels duplicate prompts.
        /// </summary>
        private async void MainWindow_Closing(object? sender, CancelEventArgs e)
        {
            if (_allowCloseWithoutQuestion)
            {
                return;
            }

            if (_isClosingApp)
            {
                e.Cancel = true;
                return;
            }

            if (_isAppInitializing && !_startupFailed)
            {
                e.Cancel = true;
                AppMessageBox.Show(
                    "Program hâlâ hazırlanıyor. Lütfen açılış işlemi tamamlanana kadar bekleyin.",
                    "Program Hazırlanıyor",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            if (_isCloseConfirmationOpen)
            {
                e.Cancel = true;
                return;
            }

            // Blocks re-entry while the modal dialog is up. The finally block resets the flag, so
            // an exception in Show doesn't block closing for good.
            _isCloseConfirmationOpen = true;

            MessageBoxResult result;

            try
            {
                result = AppMessageBox.Show(
                    _startupFailed
                        ? "Program açılışı tamamlanamadı. Programı kapatmak istiyor musunuz?\n\nEski kayıtlı playlist korunacak."
                        : "Programdan çıkmak istediğinizden emin misiniz?",
                    "Çıkış Onayı",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
            }
            finally
            {
                _isCloseConfirmationOpen = false;
            }

            // Any answer other than Yes, including the dialog being dismissed, keeps the window
            // open.
            if (result != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }

            // The close is cancelled even after Yes because the async shutdown can't finish inside
            // this event; the window is closed later by a second Close call.
            e.Cancel = true;
            _isClosingApp = true;
            App.DisableCrashRestart(); // kullanıcı çıkışı: artık çökme-yeniden-başlat yok
            StopPlayoutSafetyMonitoring();
            SaveDockLayout();
            SaveWindowPlacement();
            await FlushPendingKjItemsSaveAsync();
            _timelineTimer.Stop();
            StopSystemPanel();
            StopSourceRefresh();

            AppLog.Info("Program kullanıcı tarafından kapatılıyor.");
            _globalBusyFixedMessage = "lanviTec kapanıyor...";
            ShowGlobalBusy("lanviTec", _globalBusyFixedMessage, 10);

            try
            {
                // The session and KJ items are saved only after a fully successful startup with a
                // loaded session. After a failed startup the previously stored data on disk is
                // left untouched, matching what the dialog told the user.
                if (_allowSessionSave && _sessionLoadedSuccessfully && !_startupFailed)
                {
                    UpdateGlobalBusy("Playlist oturumu kaydediliyor...", 25);
                    SavePlayoutSessionState();
                    FlushPlayoutSessionState();

                    UpdateGlobalBusy("KJ ayarları kaydediliyor...", 45);
                    await SaveKjItemsAsync();
                }
                else
                {
                    UpdateGlobalBusy("Açılış tamamlanmadığı için eski kayıtlar korunuyor...", 25);
                }

                // The web server, control pipe and banner overlay stop before the engine is
                // cleared.
                StopWebServer();
                StopControlPipe();
                await StopAutoBannerOverlayAsync();

                UpdateGlobalBusy("Yayın motoru çıkışları temizleniyor...", 65);
                await ShutdownEngineOnExitAsync();

                UpdateGlobalBusy("MariaDB kapatılıyor...", 85);
                await _mariaDbServer.StopAsync();

                UpdateGlobalBusy("Program kapatılıyor...", 100);
                await Task.Delay(350);
                _remoteScheduleSyncTimer.Stop();
            }
            catch (Exception ex)
            {
                AppLog.Error(ex, "Kapanış adımlarından biri hata verdi.");
            }

            // Set before requesting Close, so the next Closing pass returns at its first check.
            _allowCloseWithoutQuestion = true;

            // BeginInvoke queues Close to run after this handler has returned instead of closing
            // from inside it.
            Dispatcher.BeginInvoke(new Action(() => Close()));
        }

        /// <summary>
        /// Runs at most once: the flag is set before any work, so a later call, such as the one
        /// from OnClosed, skips. Every engine step sits in its own try, so one failure doesn't stop
        /// the later cleanup.
        /// </summary>
        private async Task ShutdownEngineOnExitAsync()
        {
            if (_shutdownEngineCompleted)
            {
                return;
            }

            _shutdownEngineCompleted = true;

            try
            {
                UpdateGlobalBusy("Zamanlayıcılar durduruluyor...", 55);
                _playbackTimer.Stop();
                _clockTimer.Stop();
                _vuDecayTimer.Stop();
                _rtukSegmentTimer.Stop();
                _streamWatchTimer.Stop();
                _updateCheckTimer.Stop();
                _mediaAutoScanTimer.Stop();
                _kjPreviewDebounceTimer.Stop();
                _kjVideoTimelineTimer.Stop();
                _oscVuMeterService.Dispose();
            }
            catch { }

            // Engine commands are sent only over a live connection. They stop outputs, clear
            // channels, remove previews and screen 2 on channel 1, and finally send KILL.
            if (_engine.IsConnected)
            {
                try
                {
                    try { await StopNdiOutputAsync(); } catch { }

                    if (_virtualCameraEnabled)
                    {
                        try { await StopVirtualCameraAsync(); } catch { }
                    }

                    if (_multicorderActive)
                    {
                        try { await StopMulticorderAsync(); } catch { }
                    }

                    UpdateGlobalBusy("Yayın kanalları temizleniyor...", 65);
                    WindowEmbedder.HideAllEngineScreenWindows();

                    // Channels 1 through 5 are cleared one by one, and a failure on one channel
                    // doesn't skip the rest.
                    for (int channel = 1; channel <= 5; channel++)
                    {
                        try { await _engine.SendQuietAsync($"CLEAR {channel}"); } catch { }
                    }

                    // The pauses between phases give the engine time to act on the previous
                    // commands before the next group is sent.
                    await Task.Delay(150);

                    UpdateGlobalBusy("Önizleme ekranları kapatılıyor...", 78);
                    WindowEmbedder.HideAllEngineScreenWindows();

                    for (int channel = 1; channel <= 5; channel++)
                    {
                        try
                        {
                            await _engine.SendQuietAsync(PreviewRemoveCommand(channel));
                            await Task.Delay(120);
                        }
                        catch { }
                    }

                    try
                    {
                        await _engine.SendQuietAsync("REMOVE 1 SCREEN 2");
                        await Task.Delay(120);
                    }
                    catch { }

                    await Task.Delay(600);

                    UpdateGlobalBusy("Yayın motoru kapatılıyor...", 88);
                    WindowEmbedder.HideAllEngineScreenWindows();

                    try { await _engine.SendQuietAsync("KILL"); } catch { }
                }
                catch { }
            }

            // Runs even when disconnected, so the connection is disposed, the server stopped and
            // leftover engine processes killed in every case.
            try { _engine.Dispose(); } catch { }
            try { await _engineServer.StopAsync(); } catch { }
            try { _engineServer.ForceKillRuntimeEngineProcesses(); } catch { }
        }

        /// <summary>
        /// Fallback for a close that skipped the async shutdown. It does a synchronous minimal stop
        /// and kills engine processes, then drops references to the embedded preview windows.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            try
            {
                StopPlayoutSafetyMonitoring();
                FlushPlayoutSessionState();

                // The flag is also set here so ShutdownEngineOnExitAsync won't repeat the work.
                if (!_shutdownEngineCompleted)
                {
                    _shutdownEngineCompleted = true;
                    try { _playbackTimer.Stop(); } catch { }
                    try { _oscVuMeterService.Dispose(); } catch { }
                    try { _engine.Dispose(); } catch { }
                    try { _engineServer.ForceKillRuntimeEngineProcesses(); } catch { }
                }

                _embeddedProgramWindowInfo = null;
                _embeddedNdiPreviewWindowInfo = null;
                _embeddedDecklinkPreviewWindowInfo = null;
                _embeddedKjPreviewWindowInfo = null;
                _embeddedMediaSettingsPreviewWindowInfo = null;
            }
            catch { }

            base.OnClosed(e);
        }

        private void SetApplicationVersionTitle()
        {
            try
            {
                string version = typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
                ApplicationTitleText.Text = "lanviTec v" + version;
                Title = "lanviTec";
            }
            catch
            {
                ApplicationTitleText.Text = "lanviTec";
                Title = "lanviTec";
            }
        }

        /// <summary>
        /// The guard stops a second Loaded event from running startup again. The steps run in
        /// order, and each updates the busy overlay with a message and a progress value.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (_isAppInitializing)
            {
                return;
            }

            _isAppInitializing = true;
            InitializeDockLayout();
            _globalBusyFixedMessage = "lanviTec açılıyor...";
            ShowGlobalBusy("lanviTec", _globalBusyFixedMessage, 3);

            try
            {
                UpdateGlobalBusy("Ayarlar yükleniyor...", 8);
                _appSettings = await _settingsService.LoadAsync();

                // ??= ensures each settings section exists. The fields then share the same objects
                // as _appSettings, so edits through those fields change _appSettings directly.
                _appSettings.AutoBannerOverlay ??= new AutoBannerOverlaySettings();
                _autoBannerSettings = _appSettings.AutoBannerOverlay;

                _appSettings.PromoOverlay ??= new PromoOverlaySettings();
                _promoOverlaySettings = _appSettings.PromoOverlay;

                _appSettings.RemoteScheduleSync ??= new RemoteScheduleSyncSettings();
                _remoteScheduleSyncService = new RemoteScheduleSyncService();

                NormalizeUiCustomizationSettings();
                ApplyUiCustomizationSettings();

                _mediaRootFolders = GetMediaRootFoldersFromSettings();
                // No media root or current folder is selected at first, even though the root list
                // is loaded.
                _mediaRootFolder = null;
                _currentMediaFolder = null;

                TerminalToggleButton.Content = "Terminali Göster";
                _isTerminalVisible = false;

                UpdateGlobalBusy("OSC VU Meter başlatılıyor...", 15);
                // An OSC start failure is shown to the user, but startup continues.
                try
                {
                    _oscVuMeterService.Start(Core.Runtime.RuntimeEnvironment.OscPort);
                }
                catch (Exception ex)
                {
                    AppMessageBox.Show("OSC VU Meter başlatılamadı:\n" + ex.Message, "OSC Hatası");
                }

                UpdateGlobalBusy("Ses ayarları hazırlanıyor...", 22);
                // Resets program audio to 100 on the slider, a gain of 1, and unmuted, with the
                // flag raised for the whole reset.
                _isProgramVolumeInitializing = true;
                ProgramVolumeSlider.Value = 100;
                ProgramVolumeText.Text = "100";
                ProgramMuteButton.Content = "\uE767";
                _programVolume = 1;
                _programVolumeBeforeMute = 1;
                _programMuted = false;
                _isProgramVolumeInitializing = false;

                UpdateGlobalBusy("MariaDB veritabanı başlatılıyor...", 20);
                await _mariaDbServer.StartAsync();

                UpdateGlobalBusy("Veritabanı bağlantısı hazırlanıyor...", 28);

                UpdateGlobalBusy("Medya arşivi yükleniyor...", 35);
                await LoadMediaListAsync();

                UpdateGlobalBusy("Yayın motoru başlatılıyor...", 48);
                await StartEngineAndConnectAsync();

                UpdateGlobalBusy("KJ ve overlay ayarları yükleniyor...", 74);
                await LoadKjItemsAsync();

                // The same flag pattern applies here: the saved mode is selected in the combo box
                // while the flag is set, and then the overlay is applied once.
                _isLoadingKjActionSafeMode = true;
                string actionSafeMode = LoadSavedKjActionSafeMode();
                _selectedKjActionSafeMode = actionSafeMode;
                SelectKjActionSafeComboBoxValue(actionSafeMode);
                _isLoadingKjActionSafeMode = false;
                await ApplyKjActionSafeOverlayAsync();

                UpdateGlobalBusy("Son playlist oturumu yükleniyor...", 88);
                await LoadPlayoutSessionStateAsync();
                // Not awaited, so the media availability check runs alongside the remaining
                // startup steps.
                CheckPlaylistMediaAvailabilityAsync(false);

                UpdateGlobalBusy("Arayüz hazırlanıyor...", 96);
                UpdateMediaSearchVisualState();

                UpdateGlobalBusy("Program hazır.", 100);
                await Task.Delay(350);

                // These flags change only after every awaited step has succeeded;
                // _allowSessionSave is what later lets closing save the session.
                LockProgramVolumePanel();
                _startupFailed = false;
                _allowSessionSave = true;
                _isAppInitializing = false;
                HideGlobalBusy();

                // Background services start after the overlay is hidden, and none of them is
                // awaited here.
                StartPlayoutSafetyMonitoring();
                Selvabex.Arayuz.AcilisEkrani.HazirAsync();
                StartAutoUpdateCheck();
                StartMediaAutoScanScheduler();
                StartThumbnailRepair(TimeSpan.FromMinutes(2));
                StartControlPipe();
                StartWebServer();
                StartRedundancy();
                StartKjPreviewDedup();
                StartBroadcastHealthMonitor();
                StartLoudnessMonitor();
                StartTopBar();
                StartLiveWarmup();
                EnsureAudioProcessingAsync(true);

                // Removing each handler before adding it keeps each event from holding the same
                // handler twice.
                EnginePreviewWindow.CloseRequested -= OnEnginePreviewCloseRequested;
                EnginePreviewWindow.CloseRequested += OnEnginePreviewCloseRequested;
                EnginePreviewWindow.GpuUnavailable -= OnEnginePreviewGpuUnavailable;
                EnginePreviewWindow.GpuUnavailable += OnEnginePreviewGpuUnavailable;

                // Logos are prepared in the background, and a missing logo path is passed as an
                // empty string.
                _ = AlphaClipOptimizer.EnsureAsync(_appSettings?.Logos?.NormalLogoPath ?? "");
                _ = AlphaClipOptimizer.EnsureAsync(_appSettings?.Logos?.ReklamLogoPath ?? "");

                // Collects the video and logo KJ sources, drops blanks and case-insensitive
                // duplicates, and processes each file once on the thread pool. Errors for
                // individual sources are ignored.
                List<string> kjVideoSources = _kjItems
                    .Where(k => k.Type is "video" or "live_logo" or "normal_logo" or "ad_logo")
                    .Select(k => k.Source)
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                _ = Task.Run(async () =>
                {
                    foreach (string source in kjVideoSources)
                    {
                        try { await AlphaClipOptimizer.EnsureAsync(source); } catch { }
                    }
                });

                AppLog.Info("Açılış tamamlandı.");
            }
            catch (Exception ex)
            {
                AppLog.Error(ex, "Açılış tamamlanamadı.");
                Selvabex.Arayuz.AcilisEkrani.Bitir();
                _startupFailed = true;
                _allowSessionSave = false;
                _sessionLoadedSuccessfully = false;
                _isAppInitializing = false;
                UpdateGlobalBusy("Program hazır değil. Açılış tamamlanamadı.", 100);
                AppMessageBox.Show(
                    "Program açılırken hata oluştu:\n\n" + ex.Message,
                    "Başlangıç Hatası",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The engine start sequence, also used for manual reconnects. It checks for NDI, cleans up
        /// old engine processes and sets the server options before StartAsync. It then connects on
        /// loopback to the server's AMCP port, refreshes the channel FPS, embeds the screen
        /// consumers and program preview, and hides the console.
        /// </summary>
        private async Task StartEngineAndConnectAsync()
        {
            UpdateGlobalBusy("NDI Runtime kontrol ediliyor...", 32);
            await EnsureNdiRuntimeInstalledAsync();

            UpdateGlobalBusy("Eski yayın motoru kalıntıları temizleniyor...", 42);
            await _engineServer.CleanupBeforeStartAsync();

            UpdateGlobalBusy("Yayın motoru başlatılıyor...", 48);
            // Without settings, the monitor delay becomes 0 and the video mode becomes null.
            _engineServer.MonitorAudioDelayMs = _appSettings?.UiCustomization?.MonitorAudioDelayMs ?? 0;
            _engineServer.ChannelVideoMode = _appSettings?.External?.ChannelVideoMode;
            InvalidateColorCommandCache(null, null);
            await _engineServer.StartAsync();

            UpdateGlobalBusy("Yayın motoru bağlantısı kuruluyor...", 56);
            await _engine.ConnectAsync("127.0.0.1", _engineServer.AmcpPort);
            await RefreshProgramChannelFpsAsync();

            UpdateGlobalBusy("Screen consumer ekranları programa gömülüyor...", 64);
            await PrepareAllScreenConsumersAsync();

            UpdateGlobalBusy("Ana program preview ekranı kontrol ediliyor...", 78);
            await EnsureProgramPreviewEmbeddedAsync();

            _engineServer.HideConsoleWindow();
            _isTerminalVisible = false;
            TerminalToggleButton.Content = "Terminali Göster";
        }

        /// <summary>
        /// When something is playing or filler is active, the user is warned first, with No as the
        /// default answer. The recovery flag is raised for the restart and reset in finally even if
        /// the restart fails. The frosted-glass layer cache is cleared beforehand.
        /// </summary>
        private async void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_currentPlayingItem != null || _fillerActive)
                {
                    MessageBoxResult answer = AppMessageBox.Show(
                        "Şu an YAYIN VAR.\n\nYayın motoru yeniden başlatılırsa yayın birkaç saniye kesilir.\n\nDevam etmek istiyor musunuz?",
                        "Yayın Kesilecek",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning,
                        MessageBoxResult.No);

                    if (answer != MessageBoxResult.Yes)
                    {
                        return;
                    }
                }

                _engineRecoveryInProgress = true;
                _frostedGlassByTemplateLayer.Clear();
                try
                {
                    await StartEngineAndConnectAsync();
                }
                finally
                {
                    _engineRecoveryInProgress = false;
                }

                AppMessageBox.Show("Yayın motoru bağlantısı hazır.", "lanviTec");
            }
            catch (Exception ex)
            {
                AppLog.Error(ex, "Yayın motoru elle yeniden bağlanamadı.");
                AppMessageBox.Show("Yayın motoru başlatılamadı:\n" + ex.Message, "Yayın motoru");
            }
        }

        /// <summary>
        /// Debounces sync requests into one timer run after a delay of at least 3 seconds. With
        /// SyncDelaySeconds at 1 the wait is 3 seconds; at 10 it is 10. While a sync is pending,
        /// further requests are ignored unless resetDelay restarts the countdown.
        /// </summary>
        private void RequestRemoteScheduleSync(bool resetDelay = false)
        {
            try
            {
                if (_appSettings == null) return;
                if (_appSettings.RemoteScheduleSync == null) return;
                if (!_appSettings.RemoteScheduleSync.Enabled) return;
                if (_remoteScheduleSyncPending && !resetDelay) return;

                _remoteScheduleSyncPending = true;
                _remoteScheduleSyncTimer.Stop();
                int delaySeconds = Math.Max(3, _appSettings.RemoteScheduleSync.SyncDelaySeconds);
                _remoteScheduleSyncTimer.Interval = TimeSpan.FromSeconds(delaySeconds);
                _remoteScheduleSyncTimer.Start();
            }
            catch (Exception ex)
            {
                WriteRemoteScheduleDebugLog("RequestRemoteScheduleSync hata: " + ex.Message);
            }
        }

        /// <summary>
        /// One-shot tick. If a send is still running, the timer is re-armed for 3 seconds and the
        /// request stays pending. Pending is cleared before sending, so requests that arrive during
        /// a send schedule another run.
        /// </summary>
        private async void RemoteScheduleSyncTimer_Tick(object sender, EventArgs e)
        {
            _remoteScheduleSyncTimer.Stop();

            if (!_remoteScheduleSyncPending)
            {
                return;
            }

            if (_remoteScheduleSyncRunning)
            {
                _remoteScheduleSyncTimer.Interval = TimeSpan.FromSeconds(3);
                _remoteScheduleSyncTimer.Start();
                return;
            }

            _remoteScheduleSyncPending = false;
            _remoteScheduleSyncRunning = true;

            try
            {
                await SendRemoteScheduleNowAsync(false);
            }
            catch (Exception ex)
            {
                WriteRemoteScheduleDebugLog("RemoteScheduleSyncTimer_Tick hata: " + ex.Message);
            }
            finally
            {
                _remoteScheduleSyncRunning = false;
            }
        }
    }
}
