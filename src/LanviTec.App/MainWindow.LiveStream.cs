/*
 * Drives the main window's live outputs on engine channel 1: it embeds or detaches the program
 * screen, shows or hides the engine console, streams the program to a URL, runs a virtual camera
 * output and inserts automatic banner overlays. Each feature pairs a click handler with async
 * start and stop helpers. These send text commands through _engine.SendAsync, check replies with
 * IsEngineSuccess, update the top-bar button through SetTopButtonState and persist the choice with
 * SavePlayoutSessionState. The stream watchdog and the detached-screen watcher are DispatcherTimer
 * ticks on the UI thread. They use busy or closing flags so that a tick still awaiting work is not
 * re-entered by the next one, and they share counters such as _streamRestartAttempt and
 * _streamRemoteFailures with the restart path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Threading;
using LanviTec.App.Core.Engine;
using LanviTec.App.Core.Logging;
using LanviTec.App.Core.Media;
using LanviTec.App.Core.Streaming;
using LanviTec.App.Models;
using LanviTec.App.Services;
using LanviTec.App.Views.Common;
using Microsoft.Win32;

using System.Threading.Tasks;
using WinFormsHost = System.Windows.Forms.Integration.WindowsFormsHost;
using SerilogAppLog = Serilog.Log;

namespace LanviTec.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns true when a program window is already embedded or has just been reparented into
        /// ProgramHostPanel. Every exception is turned into false, so a caller can retry quietly by
        /// passing showMessage false. The message boxes for the found, not-found and failure cases
        /// appear only when showMessage is true.
        /// </summary>
        private bool TryEmbedProgramScreen(bool showMessage)
        {
            try
            {
                if (IsProgramScreenReady()) return true;

                // Cleared before the search, so a failed search or an exception does not leave
                // window info from an earlier embed in place.
                _embeddedProgramWindowInfo = null;

                // Lookups go from the most specific to the least specific: the channel-1 preview
                // window, then a title prefix in two capitalisations, then a shorter title
                // fragment. The first non-zero handle wins and the later lookups are skipped.
                IntPtr windowHandle = WindowEmbedder.FindPreviewWindowByChannel(1);

                if (windowHandle == IntPtr.Zero)
                    windowHandle = WindowEmbedder.FindEngineScreenWindowByTitle("Screen consumer [1");

                if (windowHandle == IntPtr.Zero)
                    windowHandle = WindowEmbedder.FindEngineScreenWindowByTitle("Screen Consumer [1");

                if (windowHandle == IntPtr.Zero)
                    windowHandle = WindowEmbedder.FindEngineScreenWindowByTitle("consumer [1");

                // All four lookups returned a zero handle, so nothing is embedded and
                // _embeddedProgramWindowInfo stays null.
                if (windowHandle == IntPtr.Zero)
                {
                    if (showMessage) AppMessageBox.Show("Önizleme penceresi bulunamadı.", "Program Ekranı Bulunamadı");
                    return false;
                }

                // The stored info is what IsProgramScreenReady is consulted against on later
                // calls, which then return early without searching again.
                _embeddedProgramWindowInfo = WindowEmbedder.EmbedWindow(windowHandle, ProgramHostPanel);
                if (showMessage) AppMessageBox.Show("Program ekranı uygulama içine alındı.", "Başarılı");

                return true;
            }
            catch (Exception ex)
            {
                if (showMessage) AppMessageBox.Show("Program ekranı uygulama içine alınamadı:\n" + ex.Message, "Hata");
                return false;
            }
        }

        /// <summary>
        /// _isTerminalVisible is flipped only after the show or hide call returns. If that call
        /// throws, the flag, the button label and the button state all stay as they were, and the
        /// catch reports the error.
        /// </summary>
        private void ShowTerminalButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_isTerminalVisible)
                {
                    _engineServer.HideConsoleWindow();
                    _isTerminalVisible = false;
                    TerminalToggleButton.Content = "Terminali Göster";
                    SetTopButtonState(TerminalToggleButton, false);
                }
                else
                {
                    _engineServer.ShowConsoleWindow();
                    _isTerminalVisible = true;
                    TerminalToggleButton.Content = "Terminali Gizle";
                    SetTopButtonState(TerminalToggleButton, true);
                }
                // The visibility choice is saved with the rest of the session state, but only on
                // the success path.
                SavePlayoutSessionState();
            }
            catch (Exception ex)
            {
                AppMessageBox.Show("Terminal görünürlüğü değiştirilemedi:\n" + ex.Message, "Hata");
            }
        }

        // ------------------------------------------------------------------
        // Harici program ekranı: yayının kendisi (PGM) ayrı bir pencerede
        // ------------------------------------------------------------------
        private async void DetachProgramScreenButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Both the open and the close path send commands to the engine, so the toggle is
                // refused entirely while it is disconnected.
                if (!_engine.IsConnected)
                {
                    AppMessageBox.Show("Önce yayın motoru bağlantısı kurmalısınız.", "Uyarı");
                    return;
                }

                // _detachedProgramScreenEnabled is set only after the async open completes. If the
                // open throws, the flag and the button stay off and the catch shows the error.
                if (!_detachedProgramScreenEnabled)
                {
                    await OpenDetachedProgramScreenAsync();
                    _detachedProgramScreenEnabled = true;
                    if (DetachProgramScreenButton != null)
                        SetTopButtonState(DetachProgramScreenButton, true);
                }
                else
                {
                    // The close path clears the flag after the engine REMOVE and local cleanup
                    // have run.
                    await CloseDetachedProgramScreenAsync();
                    _detachedProgramScreenEnabled = false;
                    if (DetachProgramScreenButton != null)
                        SetTopButtonState(DetachProgramScreenButton, false);
                }

                SavePlayoutSessionState();
            }
            catch (Exception ex)
            {
                AppMessageBox.Show("Harici program ekranı açılamadı:\n" + ex.Message, "Hata");
            }
        }

        /// <summary>
        /// Adds a second screen consumer on channel 1 at DetachedScreenPort, then finds its new
        /// top-level window by comparing against the windows that existed beforehand, and starts
        /// watching that window.
        /// </summary>
        private async Task OpenDetachedProgramScreenAsync()
        {
            if (!_engine.IsConnected) return;

            // Closing first removes any previous detached consumer and unprotects its window, so
            // repeated opens do not stack consumers.
            await CloseDetachedProgramScreenAsync();

            // Snapshot of the current channel-1 screen windows. After the ADD, any handle that is
            // not in this set is taken as the new detached window.
            var before = new HashSet<IntPtr>(WindowEmbedder.FindEngineScreenWindowsByChannel(1));

            string response = await _engine.SendAsync($"ADD 1-{DetachedScreenPort} SCREEN 2");
            // A rejected ADD throws, and the click handler turns that into an error message with
            // the enabled flag left off.
            if (!IsEngineSuccess(response))
                throw new InvalidOperationException("Yayın motoru harici ekranı açmadı: " + response.Trim());

            // SCREEN 2 ayrı bir üst-seviye pencere olarak açılır;
            // o yüzden bir sonraki kanal-1 üst-seviye penceresini alıyoruz.
            IntPtr detached = IntPtr.Zero;
            // Polls at most 40 times at 75 ms, roughly 3 seconds in total. The fullscreen window
            // is excluded so that it is never picked as the detached one.
            for (int i = 0; i < 40 && detached == IntPtr.Zero; i++)
            {
                await Task.Delay(75);
                detached = WindowEmbedder.FindEngineScreenWindowsByChannel(1)
                    .FirstOrDefault(h => !before.Contains(h) && h != _fullscreenWindow);
            }

            // On timeout the consumer stays open but _detachedProgramWindow stays zero. The watch
            // timer's guard then ignores it, so a close from the window's own close button is not
            // detected.
            if (detached == IntPtr.Zero)
            {
                // Pencere bulunamadıysa bile açık, ama çarpı takibi yapılamaz
                AppLog.Warn("Harici ekran penceresi bulunamadı; çarpıyla kapatılması izlenemeyecek.");
                return;
            }

            _detachedProgramWindow = detached;
            // The handle is protected here and unprotected again in
            // CloseDetachedProgramScreenAsync before it is cleared.
            WindowEmbedder.ProtectWindow(detached);

            // The timer is created once, on first use, and reused for every later open.
            if (_detachedScreenWatch == null)
                _detachedScreenWatch = CreateDetachedScreenWatch();
            _detachedScreenWatch.Start();
        }

        private async Task CloseDetachedProgramScreenAsync()
        {
            // The watcher is stopped before the REMOVE, so it does not see the window disappear
            // and run its own close path in parallel.
            _detachedScreenWatch?.Stop();

            // Errors from the REMOVE are swallowed, so the local unprotect and handle reset below
            // still run when the engine call fails.
            try
            {
                if (_engine.IsConnected)
                    await _engine.SendAsync($"REMOVE 1-{DetachedScreenPort}");
            }
            catch { }

            // Resetting the handle to zero is what makes the watch timer's guard skip later ticks.
            if (_detachedProgramWindow != IntPtr.Zero)
            {
                WindowEmbedder.UnprotectWindow(_detachedProgramWindow);
                _detachedProgramWindow = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Every 700 ms, checks whether the detached window still exists. When it has vanished, the
        /// tick waits 1.5 s and checks everything again before treating the window as closed by the
        /// user. A window that reappears in that time, an engine disconnect or a recovery that
        /// starts during the wait leaves the feature on.
        /// </summary>
        private DispatcherTimer CreateDetachedScreenWatch()
        {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
            timer.Tick += async (_, _) =>
            {
                // _detachedScreenClosing blocks re-entry. Ticks keep firing while this handler
                // awaits, and without the flag several ticks could run the close path at once.
                if (_detachedScreenClosing || !_detachedProgramScreenEnabled || _detachedProgramWindow == IntPtr.Zero)
                    return;

                if (WindowEmbedder.WindowExists(_detachedProgramWindow))
                    return;

                _detachedScreenClosing = true;
                try
                {
                    await Task.Delay(1500);

                    // Conditions are checked again after the delay, because the user or engine
                    // recovery may have changed them during the wait.
                    if (!_engine.IsConnected || _engineRecoveryInProgress || !_detachedProgramScreenEnabled)
                        return;

                    if (WindowEmbedder.WindowExists(_detachedProgramWindow))
                        return;

                    AppLog.Info("Harici ekran penceresi kapatıldı (çarpı); düğme kapatılıyor.");
                    // Same teardown as the button, followed by the flag, the button and the saved
                    // state, so the UI matches the closed window.
                    await CloseDetachedProgramScreenAsync();
                    _detachedProgramScreenEnabled = false;

                    if (DetachProgramScreenButton != null)
                        SetTopButtonState(DetachProgramScreenButton, false);
                    SavePlayoutSessionState();
                }
                catch (Exception ex)
                {
                    AppLog.Warn(ex, "Harici ekran kapanışı işlenemedi.");
                }
                finally
                {
                    // Released in every outcome, so a failed close does not block every later
                    // tick.
                    _detachedScreenClosing = false;
                }
            };
            return timer;
        }

        /// <summary>
        /// Uses Hidden rather than Collapsed, so the hosts keep their layout space. Each of the
        /// four hosts is set in its own try, so a failure on one does not skip the others.
        /// </summary>
        private void SetPreviewHostsVisible(bool visible)
        {
            var vis = visible ? Visibility.Visible : Visibility.Hidden;
            try { if (ProgramWindowsFormsHost != null) ProgramWindowsFormsHost.Visibility = vis; } catch { }
            try { if (DecklinkPreviewWindowsFormsHost != null) DecklinkPreviewWindowsFormsHost.Visibility = vis; } catch { }
            try { if (NdiPreviewWindowsFormsHost != null) NdiPreviewWindowsFormsHost.Visibility = vis; } catch { }
            try { if (KjPreviewWindowsFormsHost != null) KjPreviewWindowsFormsHost.Visibility = vis; } catch { }
        }

        /// <summary>
        /// For the given period (2500 ms by default), hides every engine screen window about every
        /// 75 ms. A screen window that appears during the period is therefore hidden again quickly,
        /// and the default period gives roughly 33 passes. Errors from a pass are ignored, so the
        /// loop always runs until the end time.
        /// </summary>
        private async Task RunEngineScreenFlashGuardAsync(
            int milliseconds = 2500)
        {
            var endTime = DateTime.Now.AddMilliseconds(milliseconds);

            while (DateTime.Now < endTime)
            {
                try
                {
                    // Sadece yayın motoru ekranını gizle.
                    WindowEmbedder.HideAllEngineScreenWindows();
                }
                catch
                {
                }

                await Task.Delay(75);
            }
        }

        private async void StreamButton_Click(object sender, RoutedEventArgs e)
        {
            // The target state is captured before any await, so the action matches the state at
            // the moment of the click.
            var desiredState = !_streamEnabled;

            try
            {
                // On start, _streamEnabled becomes true only after the engine accepted the
                // command. The watchdog is started afterwards, so its first tick sees the stream
                // as enabled.
                if (desiredState)
                {
                    await StartStreamOutputAsync();
                    _streamEnabled = true;
                    StartStreamWatch();

                    AppMessageBox.Show(
                        "Stream komutu yayın motoru tarafından kabul edildi.\n\n" +
                        "Yayın platformunda görüntünün başlaması birkaç saniye sürebilir.",
                        "Stream Başlatıldı",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    // On stop, the watchdog is stopped and the flag cleared before the REMOVE. A
                    // watchdog tick that is still awaiting sees _streamEnabled false and stops
                    // acting on the stream.
                    StopStreamWatch();
                    _streamEnabled = false;
                    await StopStreamOutputAsync();
                }

                SetTopButtonState(StreamButton, _streamEnabled);
                SavePlayoutSessionState();
            }
            catch (Exception ex)
            {
                // Any failure, in either direction, leaves the flag false, the watchdog stopped
                // and the button off.
                _streamEnabled = false;
                StopStreamWatch();
                SetTopButtonState(StreamButton, false);

                AppMessageBox.Show(
                    "Stream aç/kapat hatası:\n\n" + ex.Message,
                    "Stream Hatası",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Joins the URL and the key with exactly one slash. For example, a URL ending in "/live/"
        /// and a key " abc " give ".../live/abc". With a blank key the trimmed URL is returned
        /// unchanged, and a null URL becomes an empty string.
        /// </summary>
        private string GetStreamRtmpUrl()
        {
            var address = _appSettings.Stream.RtmpUrl ?? "";
            address = address.Trim();

            if (!string.IsNullOrWhiteSpace(_appSettings.Stream.StreamKey))
            {
                address = address.TrimEnd('/') + "/" + _appSettings.Stream.StreamKey.Trim();
            }

            return address;
        }

        /// <summary>
        /// Builds a scale filter string from a "WxH" setting, ignoring case and spaces. For
        /// example, " 1280 X 720 " becomes "1280x720", splits into 1280 and 720, and gives
        /// "scale=1280:720". A string that does not split into exactly two parts falls back to
        /// 1920:1080 as a whole. An unparsable or non-positive side falls back only on that side,
        /// so "abcx720" gives "scale=1920:720".
        /// </summary>
        private string GetStreamResolutionFilter()
        {
            var resolution = string.IsNullOrWhiteSpace(_appSettings.Stream.Resolution)
                ? "1920x1080"
                : _appSettings.Stream.Resolution.Trim();

            var parts = resolution
                .ToLowerInvariant()
                .Replace(" ", "")
                .Split('x');

            if (parts.Length != 2)
            {
                return "scale=1920:1080";
            }

            if (!int.TryParse(parts[0], out int width))
            {
                width = 1920;
            }

            if (!int.TryParse(parts[1], out int height))
            {
                height = 1080;
            }

            if (width <= 0)
            {
                width = 1920;
            }

            if (height <= 0)
            {
                height = 1080;
            }

            return $"scale={width}:{height}";
        }

        /// <summary>
        /// Validates the connection and the URL, then adds the main stream consumer at index 9001
        /// on channel 1. The same index is removed by StopStreamOutputAsync and by the restart
        /// path, and it is looked for in INFO replies. Every failure is thrown as an exception for
        /// the caller to report.
        /// </summary>
        private async Task StartStreamOutputAsync()
        {
            if (!_engine.IsConnected)
                throw new Exception("Yayın motoru bağlı değil.");

            var rtmpUrl = GetStreamRtmpUrl();
            if (string.IsNullOrWhiteSpace(rtmpUrl))
                throw new Exception("RTMP adresi girilmemiş.");

            // Only the URL schemes named in the error text are accepted, as decided by
            // IsSupportedStreamUrl.
            if (!IsSupportedStreamUrl(rtmpUrl))
                throw new Exception(
                    "Yayın adresi geçersiz.\n\n" +
                    "Adres şu şekilde başlamalı:\n" +
                    "rtmp://, rtmps:// ya da srt://");

            // The three nulls leave the builder's optional arguments unset.
            var command = BuildStreamCommand(9001, rtmpUrl, null, null, null);

            var response = await _engine.SendAsync(command);
            if (!IsEngineSuccess(response))
            {
                // The command is logged and shown only in its Amcp.MaskSecrets form.
                var masked = LanviTec.App.Core.Engine.Amcp.MaskSecrets(command);
                LanviTec.App.Core.Logging.AppLog.Warn("Stream başlatılamadı: " + response.Trim() + " | " + masked);

                throw new Exception(
                    "Stream başlatılamadı.\n\n" +
                    "Gönderilen komut:\n" + masked + "\n\n" +
                    "Yayın motoru cevabı:\n" + response);
            }

            // A fixed 2 s wait after the main consumer was accepted, before the extra targets are
            // considered.
            await Task.Delay(2000);

            // Ayarlar → Stream'deki ek yayın hedefleri (isteğe bağlı).
            if (_extraStreams.Count == 0)
            {
                await StartExtraStreamTargetsAsync();
            }
        }

        /// <summary>
        /// Does nothing when disconnected. The REMOVE reply is not checked before the extra targets
        /// are stopped.
        /// </summary>
        private async Task StopStreamOutputAsync()
        {
            if (!_engine.IsConnected)
                return;

            await _engine.SendAsync("REMOVE 1-9001");
            await StopExtraStreamTargetsAsync();
        }

        // ------------------------------------------------------------------
        // Canlı yayın koruyucusu: çalışanı 7/24 denetle, kesilirse geri aç.
        // ------------------------------------------------------------------
        private LanviTec.App.Models.StreamSettings StreamCfg =>
            _appSettings.Stream ?? (_appSettings.Stream = new LanviTec.App.Models.StreamSettings());

        /// <summary>
        /// The tick handler is attached only once, guarded by _streamWatchInitialized. Adding it on
        /// every start would run the check several times per tick. The method then resets the
        /// timing, the restart count and the verification flag, and clears any fault (which
        /// notifies if a fault was set).
        /// </summary>
        private void StartStreamWatch()
        {
            if (!_streamWatchInitialized)
            {
                _streamWatchTimer.Tick += StreamWatchTimer_Tick;
                _streamWatchInitialized = true;
            }

            ResetStreamWatchState(false);
            _streamRestartAttempt = 0;
            _streamAwaitingVerify = false;
            SetStreamFault(false);
            _streamWatchTimer.Start();
        }

        /// <summary>
        /// Clears _streamFault directly instead of through SetStreamFault, so stopping sends no
        /// "stream back" notification and does not redraw the button.
        /// </summary>
        private void StopStreamWatch()
        {
            _streamWatchTimer.Stop();
            _streamAwaitingVerify = false;
            _streamFault = false;
        }

        /// <summary>
        /// Acts only on a change, so the health check can call it on every tick without repeating
        /// notifications. Each transition refreshes the button and sends exactly one notification.
        /// </summary>
        private void SetStreamFault(bool fault)
        {
            if (_streamFault == fault) return;

            _streamFault = fault;
            SetTopButtonState(StreamButton, _streamEnabled);
            LanviTec.App.Core.Notifications.Notifier.Send(
                "yayin",
                fault ? "Stream kesildi" : "Stream geri geldi",
                fault
                    ? "İnternet yayını (stream) gitmiyor; program yeniden bağlanmayı deniyor."
                    : "İnternet yayını (stream) yeniden gidiyor.",
                fault ? "stream-kesildi" : "stream-geldi");
        }

        /// <summary>
        /// Called on each start and restart. A last frame of -1 marks that no frame has been seen
        /// yet, and remote probes are deferred by 30 s. Restarts pass true, which keeps
        /// _streamRemoteEverOk so that a server check that worked before still decides recovery and
        /// outage detection.
        /// </summary>
        private void ResetStreamWatchState(bool keepRemoteHistory)
        {
            var now = DateTime.Now;

            _streamStartedAt = now;
            _streamLastFrame = -1;
            _streamLastProgress = now;
            _streamRemoteFailures = 0;
            _streamNextRemoteCheck = now.AddSeconds(30);
            _streamHls.Reset();

            if (!keepRemoteHistory)
            {
                _streamRemoteEverOk = false;
                _streamRemoteWarned = false;
            }
        }

        /// <summary>
        /// Falls back to the publishing URL, key included, when no separate check URL is
        /// configured.
        /// </summary>
        private string GetStreamCheckUrl()
        {
            var url = (StreamCfg.CheckUrl ?? "").Trim();
            return url.Length > 0 ? url : GetStreamRtmpUrl();
        }

        /// <summary>
        /// Prefers the ffmpeg.exe under runtime/ffmpeg beside the application. Otherwise it returns
        /// the bare name, leaving the lookup to the system search path.
        /// </summary>
        private string GetFfmpegPath()
        {
            var bundled = Path.Combine(AppContext.BaseDirectory, "runtime", "ffmpeg", "ffmpeg.exe");
            return File.Exists(bundled) ? bundled : "ffmpeg";
        }

        private async void StreamWatchTimer_Tick(object? sender, EventArgs e)
        {
            // _streamWatchBusy keeps ticks from overlapping while a check runs. A check can await
            // remote probes and a whole restart delay.
            if (!_streamEnabled || _streamWatchBusy || _isClosingApp)
                return;

            if (!StreamCfg.WatchdogEnabled)
                return;

            // Program motoru zaten sorun içindeyken stream'i ayrıca kurtarmaya çalışma:
            // asıl iş kanal kurtarmanındır; oraya dokunma.
            if (!_engine.IsConnected || _engineRecoveryInProgress)
            {
                // While the engine is down, the progress time keeps being refreshed. When the
                // engine returns, the stall timer therefore starts fresh instead of firing at
                // once, and the indicator shows a fault in the meantime.
                _streamLastProgress = DateTime.Now;
                SetStreamFault(true);
                return;
            }

            _streamWatchBusy = true;
            try
            {
                await CheckStreamHealthAsync();
            }
            catch (Exception ex)
            {
                AppLog.Warn(ex, "Stream denetiminde hata.");
            }
            finally
            {
                _streamWatchBusy = false;
            }
        }

        /// <summary>
        /// Runs two stages: the engine-side frame counter of consumer 9001, then a remote probe at
        /// most once per CheckIntervalSeconds. Any problem found leads to a restart. Otherwise the
        /// fault indicator and the post-restart verification are updated.
        /// </summary>
        private async Task CheckStreamHealthAsync()
        {
            var now = DateTime.Now;
            string? problem = null;

            // 1) Yayın motoru tarafı: stream çıkışı görüntü gönderiyor mu?
            var info = await _engine.SendAsync("INFO 1", TimeSpan.FromSeconds(4));
            // A null result means consumer 9001 was not found in the INFO reply.
            var frame = StreamHealth.ParseConsumerFrame(info, 9001);

            bool localOk = false;
            if (frame == null)
            {
                // A missing consumer counts as a problem only after 8 s have passed since the last
                // start or restart.
                if ((now - _streamStartedAt).TotalSeconds > 8)
                    problem = "Yayın motorundaki stream çıkışı kapanmış (bağlantı kopmuş olabilir)";
            }
            else if (frame.Value != _streamLastFrame)
            {
                _streamLastFrame = frame.Value;
                _streamLastProgress = now;
                localOk = true;
            }
            else if ((now - _streamLastProgress).TotalSeconds > StreamStallSeconds)
            {
                problem = $"Stream çıkışı {StreamStallSeconds} sn'dir görüntü göndermiyor";
            }
            else
            {
                localOk = true;
            }

            // 2) Sunucu tarafı: yayın platformundaki HLS önizlemesinde son segment taze mi?
            bool remoteCheckedOk = false;
            // The remote probe is skipped once a local problem has been found.
            if (problem == null && now >= _streamNextRemoteCheck)
            {
                // The interval is clamped to 10 to 600 s, so a setting of 5 acts as 10 and a
                // setting of 900 acts as 600. The next check time is moved forward before probing,
                // so a failed probe is retried one interval later and not on the next tick.
                var interval = Math.Clamp(StreamCfg.CheckIntervalSeconds, 10, 600);
                _streamNextRemoteCheck = now.AddSeconds(interval);

                var url = GetStreamCheckUrl();
                if (!string.IsNullOrWhiteSpace(url))
                {
                    var (ok, reason) = await StreamHealth.ProbeAsync(
                        GetFfmpegPath(), url, _streamHls, 3, 25);

                    // Returns before the fault update, so a stream switched off during the probe
                    // is not marked faulty or restarted.
                    if (!_streamEnabled)
                        return; // kontroller beklerken kullanıcı kapattı

                    if (ok)
                    {
                        if (!_streamRemoteEverOk)
                            AppLog.Info("Stream sunucu kontrolü başarılı: " + StreamHealth.MaskUrl(url));

                        _streamRemoteEverOk = true;
                        _streamRemoteFailures = 0;
                        remoteCheckedOk = true;
                    }
                    else
                    {
                        _streamRemoteFailures += 1;
                        AppLog.Warn($"Stream sunucu kontrolü başarısız ({_streamRemoteFailures}): {reason}");

                        // Three consecutive failures count as an outage only if the server check
                        // has succeeded before. For example, failures 1 and 2 are only logged, and
                        // failure 3 triggers a restart. If the check has never succeeded, the
                        // third failure raises a single warning, guarded by _streamRemoteWarned,
                        // and the stream keeps running.
                        if (_streamRemoteEverOk && _streamRemoteFailures >= 3)
                        {
                            problem = "Sunucuda yayın görünmüyor: " + reason;
                        }
                        else if (!_streamRemoteEverOk && _streamRemoteFailures == 3 && !_streamRemoteWarned)
                        {
                            _streamRemoteWarned = true;
                            ShowAlarm(
                                "Stream sunucudan okunamıyor (" + reason +
                                "). Ayarlar → Stream'deki kontrol adresini kontrol edin." +
                                " Yayın motoru çıkışı denetlenmeye devam ediyor.",
                                AlarmLevel.Warning);
                        }
                    }
                }
            }

            // A restart runs inside this tick while _streamWatchBusy is still set.
            if (problem != null)
            {
                await RestartStreamAfterFaultAsync(problem);
                return;
            }

            // The indicator is on while a restart awaits verification, when the counter has not
            // advanced for over 6 s, when a server check that used to work has any current
            // failures, or when the consumer is missing after the grace period.
            var inGrace = (now - _streamStartedAt).TotalSeconds <= 8;
            var noFrames = frame != null && (now - _streamLastProgress).TotalSeconds > 6;
            var serverIssue = _streamRemoteEverOk && _streamRemoteFailures > 0;
            SetStreamFault(_streamAwaitingVerify || noFrames || serverIssue || (frame == null && !inGrace));

            // Yeniden başlatma sonrası hem yerel çıkış hem sunucu görünürse "toparlandı".
            if (_streamAwaitingVerify && localOk && (now - _streamStartedAt).TotalSeconds >= 10)
            {
                if (remoteCheckedOk || !_streamRemoteEverOk)
                {
                    _streamAwaitingVerify = false;
                    // Resetting the attempt count lets the next outage start again from the base
                    // delay and write a new as-run fault entry.
                    _streamRestartAttempt = 0;
                    SetStreamFault(false);

                    var verifiedBy = remoteCheckedOk
                        ? "sunucuda da görüldü"
                        : "Yayın motoru çıkışı görüntü gönderiyor";

                    AppLog.Info("Stream yeniden başladı ve doğrulandı (" + verifiedBy + ").");

                    LogAsRun("TOPARLANDI", "Stream", null, null, null, "Yeniden başlatıldı, " + verifiedBy);

                    ShowAlarm(
                        "Canlı yayın (stream) yeniden başladı ve doğrulandı (" + verifiedBy + ").",
                        AlarmLevel.Info);
                }
            }
        }

        // Kesilen yayını geri açar; art arda denemelerde bekleme süresi uzar.
        private async Task RestartStreamAfterFaultAsync(string reason)
        {
            _streamRestartAttempt += 1;
            var baseDelay = Math.Clamp(StreamCfg.RestartDelaySeconds, 3, 120);

            var delay = _streamRestartAttempt <= 3
                ? baseDelay
                : Math.Min(60, baseDelay * (_streamRestartAttempt - 2));

            AppLog.Warn($"Stream kesildi: {reason}. {delay} sn sonra yeniden başlatılacak (deneme {_streamRestartAttempt}).");

            // Only the first attempt of a series writes the as-run fault entry. The count goes
            // back to zero only after a verified recovery or a new StartStreamWatch.
            if (_streamRestartAttempt == 1)
            {
                LogAsRun("ARIZA", "Stream", null, null, null, reason);
            }

            SetStreamFault(true);
            ShowAlarm(
                $"Canlı yayın (stream) kesildi: {reason}. {delay} sn sonra yeniden başlatılıyor.",
                AlarmLevel.Error);

            try
            {
                // Removal errors are ignored, because the consumer may already be gone.
                await _engine.SendAsync("REMOVE 1-9001", TimeSpan.FromSeconds(5));
            }
            catch
            {
            }

            // This wait runs inside the watchdog tick with the busy flag set, so no health check
            // runs during it.
            await Task.Delay(TimeSpan.FromSeconds(delay));

            // The user may have stopped the stream, the app may be closing or the engine may be
            // gone during the delay; each of these cancels the restart.
            if (!_streamEnabled || _isClosingApp || !_engine.IsConnected)
                return;

            try
            {
                await StartStreamOutputAsync();

                // Timers are reset with the remote history kept. _streamAwaitingVerify keeps the
                // indicator on until CheckStreamHealthAsync confirms recovery.
                ResetStreamWatchState(true);
                _streamAwaitingVerify = true;

                AppLog.Info("Stream yeniden açıldı, doğrulanıyor.");
            }
            catch (Exception ex)
            {
                // Timers are reset here too, so the next restart comes only after the 8 s grace
                // period or the stall window instead of on the next tick. _streamAwaitingVerify is
                // not set on this path.
                ResetStreamWatchState(true);
                AppLog.Warn(ex, "Stream yeniden açılamadı.");

                ShowAlarm(
                    "Stream yeniden açılamadı: " + ex.Message.Split('\n')[0] + " Tekrar denenecek.",
                    AlarmLevel.Error);
            }
        }

        // ------------------------------------------------------------------
        // Sanal kamera: program çıkışını Windows sanal kamerası olarak ver.
        // ------------------------------------------------------------------
        private async void VirtualCameraButton_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the camera from its current flag. The session is saved afterwards whether
            // the start succeeded or not.
            if (_virtualCameraEnabled)
            {
                await StopVirtualCameraAsync();
            }
            else
            {
                await StartVirtualCameraAsync(interactive: true);
            }

            SavePlayoutSessionState();
        }

        /// <summary>
        /// Returns whether the camera ended up enabled, and the finally block syncs the button in
        /// every outcome. Non-interactive calls never prompt and show no alarm: an unsupported or
        /// unregistered camera simply returns false.
        /// </summary>
        private async Task<bool> StartVirtualCameraAsync(bool interactive)
        {
            try
            {
                if (!SelvabexVirtualCamera.IsSupported)
                {
                    if (interactive)
                        ShowAlarm("selvabex Sanal Kamera için Windows 11 gerekli (ya da SelvabexVCam.dll bulunamadı).",
                            AlarmLevel.Warning);
                    return false;
                }

                // Registration happens at most once per machine and only after the user agrees; a
                // refusal or a failed registration returns false.
                if (!SelvabexVirtualCamera.IsRegistered())
                {
                    if (!interactive)
                        return false;

                    var consent = AppMessageBox.Show(
                        "selvabex Sanal Kamera bu bilgisayarda bir kez Windows'a tanıtılmalı.\n\n" +
                        "Devam ederseniz Windows yönetici onayı isteyecek (yalnızca ilk sefer).",
                        "Sanal Kamera",
                        MessageBoxButton.OKCancel,
                        MessageBoxImage.Information);

                    if (consent != MessageBoxResult.OK)
                        return false;

                    if (!await SelvabexVirtualCamera.RegisterAsync())
                    {
                        ShowAlarm("Sanal kamera Windows'a tanıtılamadı (yönetici onayı verilmedi).",
                            AlarmLevel.Warning);
                        return false;
                    }

                    AppLog.Info("selvabex Sanal Kamera Windows'a kaydedildi.");
                }

                // A negative result is treated as a failure code and shown as eight hex digits in
                // the exception text.
                var hr = await SelvabexVirtualCamera.StartAsync();
                if (hr < 0)
                    throw new Exception($"Sanal kamera oluşturulamadı (0x{hr:X8}).");

                // The engine consumer is optional. When the engine is disconnected or rejects the
                // ADD, the camera still counts as enabled and the rejection is only logged.
                if (_engine.IsConnected)
                {
                    var response = await _engine.SendAsync($"ADD 1-{VirtualCameraPort} SELVABEX_VCAM");
                    if (!IsEngineSuccess(response))
                        AppLog.Warn("Sanal kamera çıkışı eklenemedi: " + response.Trim());
                }

                _virtualCameraEnabled = true;
                AppLog.Info("selvabex Sanal Kamera açıldı.");

                if (interactive)
                    ShowAlarm("selvabex Sanal Kamera açık: Zoom, Teams, OBS gibi uygulamalarda \"selvabex Sanal Kamera\"yı seçin.",
                        AlarmLevel.Info);
            }
            catch (Exception ex)
            {
                _virtualCameraEnabled = false;
                AppLog.Warn(ex, "Sanal kamera açılamadı.");

                if (interactive)
                    ShowAlarm("Sanal kamera açılamadı: " + ex.Message, AlarmLevel.Error);
            }
            finally
            {
                SetTopButtonState(VirtualCameraButton, _virtualCameraEnabled);
            }

            return _virtualCameraEnabled;
        }

        /// <summary>
        /// Removes the engine consumer first, then stops the camera, with each failure contained.
        /// The flag and the button end up off regardless.
        /// </summary>
        private async Task StopVirtualCameraAsync()
        {
            try
            {
                if (_engine.IsConnected)
                    await _engine.SendAsync($"REMOVE 1-{VirtualCameraPort}");
            }
            catch
            {
            }

            try
            {
                await SelvabexVirtualCamera.StopAsync();
            }
            catch (Exception ex)
            {
                AppLog.Warn(ex, "Sanal kamera kapatılamadı.");
            }

            _virtualCameraEnabled = false;
            SetTopButtonState(VirtualCameraButton, false);
            AppLog.Info("selvabex Sanal Kamera kapatıldı.");
        }

        /// <summary>
        /// Takes the saved enabled state. If the camera is already running and the engine is
        /// connected, only the engine consumer is added again. Otherwise a quiet, non-interactive
        /// start is tried.
        /// </summary>
        private async Task RestoreVirtualCameraAsync(bool enabled)
        {
            if (!enabled)
                return;

            if (_virtualCameraEnabled && _engine.IsConnected)
            {
                // Kamera zaten açık; motordaki çıkışı yeniden ekle.
                await _engine.SendAsync($"ADD 1-{VirtualCameraPort} SELVABEX_VCAM");
                return;
            }

            await StartVirtualCameraAsync(interactive: false);
        }

        // --- Otomatik bant reklamları --------------------------------------------
        private async void AutoBannerOverlayTimer_Tick(object sender, EventArgs e)
        {
            // _isAutoBannerOverlayChecking stops ticks from overlapping while a check or its
            // playback is still awaited.
            if (_isAutoBannerOverlayChecking)
                return;

            // No banners are shown while the engine is disconnected or recovering, or while filler
            // is active.
            if (!_engine.IsConnected || _engineRecoveryInProgress || _fillerActive)
                return;

            _isAutoBannerOverlayChecking = true;

            try
            {
                await CheckAndPlayAutoBannerOverlayAsync();
            }
            catch (Exception ex)
            {
                AppLog.Warn(ex, "Bant reklam kontrolü hata verdi.");
            }
            finally
            {
                _isAutoBannerOverlayChecking = false;
            }
        }

        /// <summary>
        /// Plays one banner only when every gate passes: banners are enabled, no banner or promo is
        /// playing or being checked, the current item is neither paused nor live, and its trimmed
        /// category matches EnabledCategories ignoring case. The folder must also exist, enough
        /// time must have elapsed and remain in the item, and the interval since the last banner
        /// must have passed.
        /// </summary>
        private async Task CheckAndPlayAutoBannerOverlayAsync()
        {
            var settings = _autoBannerSettings;
            if (settings == null)
                return;

            if (!settings.Enabled)
                return;

            if (!_engine.IsConnected)
                return;

            if (_isAutoBannerOverlayPlaying)
                return;

            if (_isPromoOverlayPlaying || _isPromoOverlayChecking)
                return;

            if (_currentPlayingItem == null)
                return;

            if (_isPaused)
                return;

            if (IsLiveSourceItem(_currentPlayingItem))
                return;

            var currentCategory = _currentPlayingItem.CategoryName?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(currentCategory))
                return;

            if (settings.EnabledCategories == null)
                return;

            if (settings.EnabledCategories.Count == 0)
                return;

            // Entries are trimmed before comparing, and null entries never match.
            var categoryMatched = settings.EnabledCategories
                .Any(x => string.Equals(
                    x?.Trim(),
                    currentCategory,
                    StringComparison.OrdinalIgnoreCase));

            if (!categoryMatched)
                return;

            var bannerFolder = settings.BannerFolder?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(bannerFolder))
                return;

            if (!Directory.Exists(bannerFolder))
                return;

            var elapsed = GetCurrentElapsed();

            // A negative FirstDelaySeconds acts as zero.
            if (elapsed.TotalSeconds < Math.Max(0, settings.FirstDelaySeconds))
                return;

            // Uses the item's duration when no end position is available. If neither is positive,
            // the remaining-time gate is skipped entirely.
            var itemEndSeconds = GetPlaylistItemEndSeconds(_currentPlayingItem);
            if (itemEndSeconds <= 0)
                itemEndSeconds = _currentPlayingItem.DurationSeconds;

            if (itemEndSeconds > 0)
            {
                // For example, with an end of 600 s, 570 s elapsed and MinRemainingSeconds of 45,
                // the remaining time is 30, which is below 45, so no banner is played.
                var remainingSeconds = itemEndSeconds - elapsed.TotalSeconds;

                if (remainingSeconds < Math.Max(0, settings.MinRemainingSeconds))
                    return;
            }

            // The interval has a floor of 30 s, so a setting of 10 acts as 30.
            var interval = Math.Max(30, settings.IntervalSeconds);

            // DateTime.MinValue means no banner time has been recorded yet, so only
            // FirstDelaySeconds governs the first banner.
            if (_lastAutoBannerOverlayTime != DateTime.MinValue)
            {
                var sinceLast = DateTime.Now - _lastAutoBannerOverlayTime;

                if (sinceLast.TotalSeconds < interval)
                    return;
            }

            var files = GetAutoBannerOverlayFiles(bannerFolder);

            if (files.Count == 0)
                return;

            // Picking the file is left to SelectAutoBannerOverlayFile; a blank result means
            // nothing is played on this tick.
            var selectedFile = SelectAutoBannerOverlayFile(files);

            if (string.IsNullOrWhiteSpace(selectedFile))
                return;

            await PlayAutoBannerOverlayAsync(selectedFile);
        }
    }
}
