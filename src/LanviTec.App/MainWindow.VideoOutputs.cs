/*
 * Manages the playout engine's outputs from the main window. A timer health-checks extra stream
 * targets and restarts stalled ones with a growing backoff. Top-bar buttons switch the NDI, OMT,
 * DeckLink external and fullscreen outputs, and preview consumers are added, suspended or moved
 * from the GPU path to the CPU path. Each switch sends text commands through _engine.SendAsync,
 * checks the reply (IsEngineSuccess or a status-code prefix), then updates the button with
 * SetTopButtonState and saves with SavePlayoutSessionState. Preview changes share
 * _previewScreenGate, _suspendedPreviewScreens and _previewConsumerAddedAt, and a
 * recording-schedule timer runs always-on recording, plan checks and an hourly retention pass.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using AvalonDock;
using AvalonDock.Controls;
using AvalonDock.Themes;
using AvalonDock.Layout;
using AvalonDock.Layout.Serialization;

namespace LanviTec.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Timer handler declared async void, so every exception must be caught inside it; the
        /// catch below logs failures instead of letting them reach the dispatcher.
        /// </summary>
        private async void ExtraStreamTimer_Tick(object? sender, EventArgs e)
        {
            // The busy flag stops overlapping ticks: each await hands control back to the
            // dispatcher, so the timer could fire again before this check finishes.
            if (_extraStreamCheckBusy || !_streamEnabled || !_engine.IsConnected || _extraStreams.Count == 0) return;
            _extraStreamCheckBusy = true;
            // Snapshot of the generation counter. If _extraStreamGeneration changes during any
            // await (the target set was rebuilt), the tick stops instead of acting on stale
            // entries.
            var gen = _extraStreamGeneration;
            try
            {
                // A single INFO query for channel 1 serves all targets; each target's frame
                // counter is read from it by port.
                string info = await _engine.SendAsync("INFO 1");
                if (gen != _extraStreamGeneration) return;

                // Iterates over a copy, so changes to _extraStreams during the awaits below do not
                // break the enumeration.
                foreach (var s in _extraStreams.ToList())
                {
                    long? frame = Core.Streaming.StreamHealth.ParseConsumerFrame(info, s.Port);
                    // A target is healthy only if its frame counter moved past the last value
                    // seen. Example: LastFrame 1200 and now 1250 counts as healthy; 1200 again, or
                    // no entry for the port (null), counts as a stall.
                    if (frame != null && (s.LastFrame == null || frame.Value > s.LastFrame.Value))
                    {
                        if (s.Faulted)
                        {
                            s.Faulted = false;
                            // Recovery resets the backoff to 5 seconds, so a later fault starts
                            // retrying quickly again.
                            s.BackoffSeconds = 5;
                            ShowAlarm($"Yayın hedefi yeniden bağlandı: {s.Target.DisplayName}.", AlarmLevel.Info);
                            LogAsRun("TOPARLANDI", $"Stream: {s.Target.DisplayName}", note: "Yeniden bağlandı");
                        }
                        s.Stalls = 0;
                        s.LastFrame = frame;
                    }
                    else
                    {
                        s.Stalls++;
                        // A restart needs at least two stalled ticks in a row and the retry time
                        // to have passed. While the code waits for NextRetryUtc, Stalls keeps
                        // counting up.
                        if (s.Stalls >= 2 && DateTime.UtcNow >= s.NextRetryUtc)
                        {
                            // The warning alarm and log entry fire only on the change into the
                            // faulted state; later retries of the same fault run silently.
                            if (!s.Faulted)
                            {
                                s.Faulted = true;
                                ShowAlarm($"Yayın hedefi koptu: {s.Target.DisplayName}. Yeniden bağlanılıyor...", AlarmLevel.Warning);
                                LogAsRun("ARIZA", $"Stream: {s.Target.DisplayName}", note: "Bağlantı koptu");
                            }
                            // The old consumer on this port is removed first; errors are ignored
                            // because it may already be gone.
                            try { await _engine.SendAsync($"REMOVE 1-{s.Port}"); } catch { }
                            if (gen != _extraStreamGeneration) return;
                            await StartExtraStreamAsync(s);
                            // If the set was rebuilt while the restart ran and this port is no
                            // longer listed, the consumer just started has no owner, so it is
                            // removed again before the tick stops.
                            if (gen != _extraStreamGeneration)
                            {
                                if (!_extraStreams.Any(x => x.Port == s.Port))
                                {
                                    try { await _engine.SendAsync($"REMOVE 1-{s.Port}"); } catch { }
                                }
                                return;
                            }
                            // The next retry waits the current backoff, then the backoff doubles
                            // up to 60 seconds. Starting from 5: waits of 5, 10, 20, 40, 60, 60
                            // seconds.
                            s.NextRetryUtc = DateTime.UtcNow.AddSeconds(s.BackoffSeconds);
                            s.BackoffSeconds = Math.Min(60, s.BackoffSeconds * 2);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Core.Logging.AppLog.Warn(ex, "Ek yayın hedefleri denetlenemedi.");
            }
            finally
            {
                // Runs on every exit, including the early returns after a generation change, so
                // the next tick is never blocked.
                _extraStreamCheckBusy = false;
            }
        }
        /// <summary>
        /// The flag changes only after the engine call succeeds. On an exception it is reset to its
        /// value before the click (!targetState), and the button and an error dialog reflect that.
        /// </summary>
        private async void NdiOutputButton_Click(object sender, RoutedEventArgs e)
        {
            bool targetState = !_ndiOutputEnabled;
            try
            {
                if (targetState) { await StartNdiOutputAsync(); _ndiOutputEnabled = true; }
                else { await StopNdiOutputAsync(); _ndiOutputEnabled = false; }
                // Button look and saved session are updated only on success.
                SetTopButtonState(NdiOutputButton, _ndiOutputEnabled);
                SavePlayoutSessionState();
            }
            catch (Exception ex) { _ndiOutputEnabled = !targetState; SetTopButtonState(NdiOutputButton, _ndiOutputEnabled); Views.Common.AppMessageBox.Show("NDI aç/kapat hatası:\n\n" + ex.Message, "NDI Output", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Adds an NDI consumer to channel 1. It throws when not connected or when the engine
        /// rejects the command; the message includes the command sent and the reply.
        /// </summary>
        private async Task StartNdiOutputAsync()
        {
            if (!_engine.IsConnected) throw new Exception("Yayın motoru bağlantısı yok.");

            // Falls back to the built-in default name when the NDI settings are missing or the
            // name is blank.
            string ndiName = _appSettings.NdiOutput?.Name ?? "selvabexTV Onair";
            if (string.IsNullOrWhiteSpace(ndiName)) ndiName = "selvabexTV Onair";

            // Line breaks become spaces and runs of spaces collapse to one, so the name fits the
            // single-line command. Example: "Studio\r\nA" becomes "Studio  A" and then "Studio A".
            ndiName = ndiName.Replace("\r", " ").Replace("\n", " ").Trim();
            while (ndiName.Contains("  ")) ndiName = ndiName.Replace("  ", " ");

            string safeName = Core.Engine.Amcp.Quote(ndiName);
            // ALLOW_FIELDS is added unless the setting is explicitly false; it is also added when
            // NdiOutput settings are missing.
            string ndiArgs = (_appSettings.NdiOutput?.AllowFields ?? true) ? " ALLOW_FIELDS" : "";

            string command = $"ADD 1 NDI NAME {safeName}{ndiArgs}";
            string response = await _engine.SendAsync(command);
            if (!IsEngineSuccess(response))
                throw new Exception($"NDI output başlatılamadı.\n\nGönderilen komut:\n{command}\n\nYayın motoru cevabı:\n{response}");

            // The NDI webcam input service is stopped after the output starts. Errors are ignored
            // so a failed stop does not undo an output that is already running.
            try { await _ndiWebcamInputService.StopAsync(); } catch { }
        }

        /// <summary>
        /// The webcam service is stopped first in every case. When the engine is not connected the
        /// method returns quietly, so switching off still succeeds.
        /// </summary>
        private async Task StopNdiOutputAsync()
        {
            try { await _ndiWebcamInputService.StopAsync(); } catch { }
            if (!_engine.IsConnected) return;

            string plain = "";
            try
            {
                plain = await _engine.SendAsync("REMOVE 1 NDI");
                // A successful plain removal ends here. Exceptions are swallowed so the removal by
                // name below still runs.
                if (IsEngineSuccess(plain)) return;
            }
            catch { }

            // Same name normalisation as StartNdiOutputAsync, so the removal by name matches the
            // name used when the output was added.
            string ndiName = _appSettings.NdiOutput?.Name ?? "selvabexTV Onair";
            if (string.IsNullOrWhiteSpace(ndiName)) ndiName = "selvabexTV Onair";
            ndiName = ndiName.Replace("\r", " ").Replace("\n", " ").Trim();
            while (ndiName.Contains("  ")) ndiName = ndiName.Replace("  ", " ");

            string safeName = Core.Engine.Amcp.Quote(ndiName);
            string named = await _engine.SendAsync($"REMOVE 1 NDI NAME {safeName}");
            // The exception carries both replies: the plain attempt (empty if it threw) and the
            // attempt by name.
            if (!IsEngineSuccess(named))
                throw new Exception($"NDI output kapatılamadı.\n\nİlk yayın motoru cevabı:\n{plain}\n\nİsimli kaldırma cevabı:\n{named}");
        }

        /// <summary>
        /// Only stops the webcam service. Unlike the calls above, exceptions here reach the caller.
        /// </summary>
        private async Task ApplyVirtualCameraSettingAsync()
        {
            await _ndiWebcamInputService.StopAsync();
        }

        // ========================================================
        // 03 OMT OUTPUT
        // ========================================================
        private string OmtOutputName
        {
            // Reuses the NDI name setting, trimmed, and falls back to the same default name when
            // it is blank or missing.
            get
            {
                string name = _appSettings?.NdiOutput?.Name?.Trim() ?? "";
                return string.IsNullOrWhiteSpace(name) ? "selvabexTV Onair" : name;
            }
        }

        private async Task StartOmtOutputAsync()
        {
            if (!_engine.IsConnected) throw new Exception("Yayın motoru bağlı değil.");
            // The OMT consumer sits on a fixed port of channel 1, so StopOmtOutputAsync can remove
            // it by port without the name.
            string resp = await _engine.SendAsync($"ADD 1-{OmtOutputPort} OMT NAME {Core.Engine.Amcp.Quote(OmtOutputName)} QUALITY HIGH");
            if (!IsEngineSuccess(resp))
                throw new Exception($"OMT çıkışı başlatılamadı: {resp.Trim()}");
            Core.Logging.AppLog.Info($"OMT çıkışı açıldı: {Environment.MachineName} ({OmtOutputName}).");
        }

        private async Task StopOmtOutputAsync()
        {
            // The removal reply is not checked, and the closed message is logged even when the
            // engine is not connected.
            if (_engine.IsConnected)
                await _engine.SendAsync($"REMOVE 1-{OmtOutputPort}");
            Core.Logging.AppLog.Info("OMT çıkışı kapatıldı.");
        }

        /// <summary>
        /// On failure the flag keeps its old value and an alarm is raised instead of a dialog. The
        /// button is set after the try/catch, so it always matches the flag.
        /// </summary>
        private async void OmtOutputButton_Click(object sender, RoutedEventArgs e)
        {
            bool target = !_omtOutputEnabled;
            try
            {
                if (target) await StartOmtOutputAsync(); else await StopOmtOutputAsync();
                _omtOutputEnabled = target;
                SavePlayoutSessionState();
            }
            catch (Exception ex)
            {
                ShowAlarm(ex.Message, AlarmLevel.Error);
            }
            SetTopButtonState(OmtOutputButton, _omtOutputEnabled);
        }

        /// <summary>
        /// Reopens OMT when the saved state says it was on. Failure is only logged, and the flag
        /// and button are left off.
        /// </summary>
        private async Task RestoreOmtOutputAsync(bool enabled)
        {
            if (!enabled) return;
            try { await StartOmtOutputAsync(); _omtOutputEnabled = true; }
            catch (Exception ex)
            {
                _omtOutputEnabled = false;
                Core.Logging.AppLog.Warn(ex, "OMT çıkışı geri açılamadı.");
            }
            SetTopButtonState(OmtOutputButton, _omtOutputEnabled);
        }

        /// <summary>
        /// Builds the play arguments for a live source URI; null is treated as empty and becomes a
        /// quoted empty string.
        /// </summary>
        internal static string LiveSourcePlayArgs(string? uri)
        {
            if (uri == null) uri = "";
            // Example: OmtPrefix followed by "HOST (Cam 1)" gives "OMT " plus the quoted "HOST
            // (Cam 1)".
            if (uri.StartsWith(OmtPrefix, StringComparison.OrdinalIgnoreCase))
                return "OMT " + Core.Engine.Amcp.Quote(uri.Substring(OmtPrefix.Length));
            var watchUrl = Core.Media.YouTubeLive.WatchUrlOf(uri);
            // A recognised YouTube live URL plays as a route from the channel 8 layer that
            // YouTubeLayerFor picks for that watch URL. Any other URI is only quoted.
            if (watchUrl != null)
                return "route://8-" + YouTubeLayerFor(watchUrl);
            return Core.Engine.Amcp.Quote(uri);
        }

        private async Task<List<Models.NdiSourceItem>> GetOmtSourcesFromEngineAsync()
        {
            var list = new List<Models.NdiSourceItem>();
            try
            {
                string resp = await _engine.SendAsync("OMT LIST");
                // A reply not starting with 200 gives an empty list; exceptions also give an empty
                // list, logged at debug level.
                if (!resp.TrimStart().StartsWith("200", StringComparison.Ordinal)) return list;
                // Matches lines made of an index and a quoted name, such as 1 "HOST (Cam 1)", and
                // takes the text between the quotes.
                foreach (Match m in Regex.Matches(resp, "^\\s*\\d+\\s+\"([^\"]+)\"", RegexOptions.Multiline))
                {
                    string raw = m.Groups[1].Value.Trim();
                    // The lazy first group splits at the first '(' whose remainder runs to a
                    // closing ')' at the end. "A (B (C))" gives computer "A" and source "B (C)".
                    // Without that shape both fields take the whole name.
                    var p = Regex.Match(raw, "^(.*?)\\s*\\((.*)\\)\\s*$");
                    list.Add(new Models.NdiSourceItem
                    {
                        RawLine = "OMT " + raw,
                        ComputerName = p.Success ? p.Groups[1].Value : raw,
                        SourceName = p.Success ? p.Groups[2].Value : raw,
                        IsOmt = true, OmtName = raw
                    });
                }
            }
            catch (Exception ex) { Core.Logging.AppLog.Debug("OMT kaynakları alınamadı: " + ex.Message); }
            return list;
        }

        /// <summary>
        /// Three looks: StreamButton on while _streamFault is set shows amber with black text, any
        /// other button that is on shows red with white text, and off clears the local brushes so
        /// the style's values apply again.
        /// </summary>
        private void SetTopButtonState(Button button, bool enabled)
        {
            if (enabled && button == StreamButton && _streamFault)
            {
                button.Background = new SolidColorBrush(Color.FromRgb(214, 158, 0));
                button.Foreground = Brushes.Black;
                return;
            }
            if (enabled)
            {
                button.Background = new SolidColorBrush(Color.FromRgb(178, 29, 29));
                button.Foreground = Brushes.White;
            }
            else
            {
                button.ClearValue(Button.BackgroundProperty);
                button.ClearValue(Button.ForegroundProperty);
            }
        }

        // ========================================================
        // 04 EXTERNAL OUTPUT
        // ========================================================
        private string ExternalAddCommand(int device)
        {
            // Builds the DeckLink add command; missing External settings act as defaults. Example:
            // embedded audio on, keyer "External", Vanc on, mode "1080i5000" gives "ADD 1 DECKLINK
            // 1 EMBEDDED_AUDIO EXTERNAL_KEY VANC CC_LINE 9 OP47_LINE 12 OP47_LINE2 575 YUV" for
            // device 1.
            var ext = _appSettings.External ?? new Models.ExternalSettings();

            var parts = new List<string> { $"ADD 1 DECKLINK {device}" };
            if (ext.EmbeddedAudio) parts.Add("EMBEDDED_AUDIO");

            // Keyer matching ignores case; a null keyer is treated as "default".
            switch ((ext.Keyer ?? "default").ToLowerInvariant())
            {
                case "internal": parts.Add("INTERNAL_KEY"); break;
                case "external": parts.Add("EXTERNAL_KEY"); break;
                case "disabled": parts.Add("DISABLED_KEY"); break;
                // "default" ve tanınmayan değer: bayrak yok, kanal varsayılanı geçerli.
            }

            if (ext.LowLatency) parts.Add("LOW_LATENCY");

            if (ext.Vanc)
            {
                parts.Add("VANC CC_LINE 9 OP47_LINE 12");
                // Any 'i' in the channel video mode counts as interlaced, which adds the
                // second-field OP47 line.
                if ((ext.ChannelVideoMode ?? "").Contains('i'))
                    parts.Add("OP47_LINE2 575");
                parts.Add("YUV");
            }

            return string.Join(" ", parts);
        }

        /// <summary>
        /// The flag flips before the work. A rejected reply resets it to off, logs, raises an
        /// alarm, shows a dialog and returns without saving. An exception flips it back.
        /// </summary>
        private async void ExternalButton_Click(object sender, RoutedEventArgs e)
        {
            _externalEnabled = !_externalEnabled;

            try
            {
                if (_externalEnabled)
                {
                    int device = _appSettings.External.DecklinkDevice;
                    string response = await _engine.SendAsync(ExternalAddCommand(device));
                    if (!IsEngineSuccess(response))
                    {
                        _externalEnabled = false;
                        SetTopButtonState(ExternalButton, false);
                        Core.Logging.AppLog.Warn($"External (DeckLink {device}) açılamadı: {response.Trim()}");
                        ShowAlarm($"External çıkışı açılamadı (DeckLink {device}). Kart takılı ve başka programca kullanılmıyor olmalı.", AlarmLevel.Error);
                        Views.Common.AppMessageBox.Show(
                            $"External çıkışı açılamadı (DeckLink kart {device}).\n\n" +
                            "Kartın takılı olduğunu, sürücüsünün yüklü olduğunu ve başka bir programın kullanmadığını kontrol edin.\n\n" +
                            $"Yayın motoru cevabı: {response.Trim()}",
                            "External");
                        return;
                    }
                    // Remembers the device actually opened, so switching off targets it even if
                    // the setting changes meanwhile.
                    _openedExternalDevice = device;
                    await OpenExternalExtraPortsAsync();
                }
                else
                {
                    // Falls back to the current setting when no opened device was recorded. The
                    // removal reply is not checked before the state is cleared.
                    int device = _openedExternalDevice ?? _appSettings.External.DecklinkDevice;
                    await _engine.SendAsync($"REMOVE 1 DECKLINK {device} EMBEDDED_AUDIO");
                    _openedExternalDevice = null;
                    await CloseExternalExtraPortsAsync();
                }

                SetTopButtonState(ExternalButton, _externalEnabled);
                SavePlayoutSessionState();
            }
            catch (Exception ex)
            {
                _externalEnabled = !_externalEnabled;
                SetTopButtonState(ExternalButton, _externalEnabled);
                Views.Common.AppMessageBox.Show("External aç/kapat hatası:\n" + ex.Message);
            }
        }

        /// <summary>
        /// Expands shorthand formats to full mode names. Blank input gives "1080p5000", and unknown
        /// values come back trimmed with their case kept. Example: " 720P50 " is trimmed,
        /// lowercased to "720p50", and gives "720p5000".
        /// </summary>
        private string NormalizeDecklinkFormat(string format)
        {
            if (string.IsNullOrWhiteSpace(format)) return "1080p5000";
            string f = format.Trim();
            return f.ToLowerInvariant() switch
            {
                "1080p" => "1080p5000",
                "1080p25" => "1080p2500",
                "1080p50" => "1080p5000",
                "1080i" => "1080i5000",
                "1080i50" => "1080i5000",
                "720p" => "720p5000",
                "720p50" => "720p5000",
                _ => f
            };
        }

        // ========================================================
        // 05 FULLSCREEN OUTPUT
        // ========================================================
        private async void FullscreenButton_Click(object sender, RoutedEventArgs e)
        {
            // Same flip-first pattern as the external button. The monitor is recorded only after
            // the open succeeds.
            _fullscreenEnabled = !_fullscreenEnabled;

            try
            {
                if (_fullscreenEnabled)
                {
                    int monitor = _appSettings.Fullscreen.MonitorIndex;
                    await OpenFullscreenOutputAsync(monitor);
                    _openedFullscreenMonitor = monitor;
                }
                else
                {
                    await CloseFullscreenOutputAsync();
                    _openedFullscreenMonitor = null;
                }

                SetTopButtonState(FullscreenButton, _fullscreenEnabled);
                SavePlayoutSessionState();
            }
            catch (Exception ex)
            {
                _fullscreenEnabled = !_fullscreenEnabled;
                SetTopButtonState(FullscreenButton, _fullscreenEnabled);
                Views.Common.AppMessageBox.Show("Tam ekran açılamadı / kapatılamadı:\n" + ex.Message, "Tam Ekran");
            }
        }
        private bool IsPreviewScreenSuspended(int channel)
        {
            return _suspendedPreviewScreens.Contains(channel);
        }

        /// <summary>
        /// Channels 2, 3 and 5 are the previews that SuspendHiddenPreviewScreensAsync can close:
        /// the ndi panel, the kamera panel and the media settings window.
        /// </summary>
        private static bool IsSuspendablePreviewChannel(int channel)
        {
            return channel == 2 || channel == 3 || channel == 5;
        }

        /// <summary>
        /// Suspendable channels get their screen consumer on PreviewScreenPort, so it can be
        /// removed by port. Others get a plain SCREEN consumer.
        /// </summary>
        private static string ScreenAddCommand(int channel)
        {
            return IsSuspendablePreviewChannel(channel)
                ? $"ADD {channel}-{PreviewScreenPort} SCREEN"
                : $"ADD {channel} SCREEN";
        }

        /// <summary>
        /// The GPU variant has no size. The CPU variant is 960x540, except 1920x1080 for channel 4
        /// while the KJ preview is detached.
        /// </summary>
        private string PreviewAddCommand(int channel, bool gpu)
        {
            if (gpu)
                return $"ADD {channel}-{PreviewScreenPort} SELVABEX_PREVIEW {Services.EnginePreviewWindow.PreviewName(channel)} GPU 1";
            bool kjDetached = channel == 4 && _isKjPreviewDetached;
            int width = kjDetached ? 1920 : 960;
            int height = kjDetached ? 1080 : 540;

            return $"ADD {channel}-{PreviewScreenPort} SELVABEX_PREVIEW {Services.EnginePreviewWindow.PreviewName(channel)} WIDTH {width} HEIGHT {height}";
        }

        /// <summary>
        /// Tries the GPU preview, then the CPU preview, then turns off engine previews for all
        /// channels and falls back to SCREEN. A reply starting with 202 counts as success and
        /// records the add time, which the fallback's 5-second check uses.
        /// </summary>
        private async Task<string> AddPreviewConsumerAsync(int channel)
        {
            if (Services.EnginePreviewWindow.Enabled)
            {
                Services.EnginePreviewWindow.ForChannel(channel);
                bool gpu = !Services.EnginePreviewWindow.GpuFailed;
                string response = await _engine.SendAsync(PreviewAddCommand(channel, gpu));
                if (response.TrimStart().StartsWith("202", StringComparison.Ordinal))
                {
                    _previewConsumerAddedAt[channel] = DateTime.UtcNow;
                    return response;
                }

                if (gpu)
                {
                    Core.Logging.AppLog.Warn($"GPU önizlemesi açılamadı (kanal {channel}): {response.Trim()}. CPU önizlemesi deneniyor.");
                    response = await _engine.SendAsync(PreviewAddCommand(channel, false));
                    if (response.TrimStart().StartsWith("202", StringComparison.Ordinal))
                    {
                        _previewConsumerAddedAt[channel] = DateTime.UtcNow;
                        return response;
                    }
                }

                Core.Logging.AppLog.Warn($"Yayın motoru SELVABEX_PREVIEW çıkışını tanımadı (kanal {channel}): {response.Trim()}. Eski ekran penceresine dönülüyor.");
                // With Enabled now false, later calls skip straight to the SCREEN command.
                Services.EnginePreviewWindow.Enabled = false;
            }

            // The SCREEN reply is returned unchecked; callers inspect it.
            return await _engine.SendAsync(ScreenAddCommand(channel));
        }

        /// <summary>
        /// Mirrors the add commands: only non-suspendable channels in SCREEN mode were added
        /// without a port, so only they are removed by SCREEN.
        /// </summary>
        private string PreviewRemoveCommand(int channel)
        {
            if (!Services.EnginePreviewWindow.Enabled && !IsSuspendablePreviewChannel(channel))
                return $"REMOVE {channel} SCREEN";

            return $"REMOVE {channel}-{PreviewScreenPort}";
        }

        /// <summary>
        /// Clears both tracking collections together, so a channel is left neither suspended nor
        /// timed.
        /// </summary>
        private void ResetSuspendedPreviewScreens()
        {
            _suspendedPreviewScreens.Clear();
            _previewConsumerAddedAt.Clear();
        }
        /// <summary>
        /// Posts the fallback to the Dispatcher, so it runs on the UI thread that owns the shared
        /// preview fields. Errors from posting are ignored.
        /// </summary>
        private void OnEnginePreviewGpuUnavailable(int channel, string reason, bool certain)
        {
            try
            {
                Dispatcher.BeginInvoke(new Action(() => FallBackToCpuPreviewAsync(channel, reason, certain)));
            }
            catch { }
        }
        private async Task FallBackToCpuPreviewAsync(int channel, string reason, bool certain)
        {
            // Does nothing if the GPU already failed, engine previews are off, another fallback is
            // running, or the engine is disconnected.
            if (Services.EnginePreviewWindow.GpuFailed || !Services.EnginePreviewWindow.Enabled
                || _gpuPreviewFallbackRunning || !_engine.IsConnected) return;

            _gpuPreviewFallbackRunning = true;
            try
            {
                // An uncertain report is checked first: it is skipped for suspended channels,
                // consumers younger than 5 seconds, or when INFO does not return 201 with
                // <gpu>true</gpu>.
                if (!certain)
                {
                    if (IsPreviewScreenSuspended(channel)) return;

                    if (!_previewConsumerAddedAt.TryGetValue(channel, out var addedAt) || (DateTime.UtcNow - addedAt).TotalSeconds < 5) return;

                    string check = await _engine.SendAsync($"INFO {channel}");
                    if (!check.TrimStart().StartsWith("201", StringComparison.Ordinal) || check.IndexOf("<gpu>true</gpu>", StringComparison.OrdinalIgnoreCase) < 0)
                        return;
                    // GpuFailed is checked again because it may have been set during the INFO
                    // await.
                    if (Services.EnginePreviewWindow.GpuFailed) return;
                }

                Core.Logging.AppLog.Warn($"GPU önizlemesi kullanılamıyor (kanal {channel}: {reason}). Bütün önizlemeler CPU yoluna alınıyor.");
                // GPU use is switched off for every preview, and each active channel is then
                // rebuilt in one pass.
                Services.EnginePreviewWindow.DisableGpu();

                // The gate serialises this rebuild with SuspendPreviewScreenAsync, so a channel is
                // not suspended and re-added at the same time.
                await _previewScreenGate.WaitAsync();
                try
                {
                    // Loops over a snapshot of the keys because AddPreviewConsumerAsync writes to
                    // _previewConsumerAddedAt during the loop.
                    foreach (int ch in new List<int>(_previewConsumerAddedAt.Keys))
                    {
                        if (_suspendedPreviewScreens.Contains(ch)) continue;
                        if (!_engine.IsConnected) continue;

                        // The removal by port is not checked; the add that follows reports its own
                        // result.
                        await _engine.SendAsync($"REMOVE {ch}-{PreviewScreenPort}");
                        string response = await AddPreviewConsumerAsync(ch);
                        if (!response.TrimStart().StartsWith("202", StringComparison.Ordinal))
                            Core.Logging.AppLog.Warn($"CPU önizlemesi eklenemedi (kanal {ch}): {response.Trim()}");
                    }
                }
                finally
                {
                    _previewScreenGate.Release();
                }
                Core.Logging.AppLog.Info("Önizlemeler CPU yoluyla çalışıyor.");
            }
            catch (Exception ex)
            {
                Core.Logging.AppLog.Warn(ex, "CPU önizlemesine dönülemedi.");
            }
            finally
            {
                _gpuPreviewFallbackRunning = false;
            }
        }

        /// <summary>
        /// Only channels 2, 3 and 5 are handled. Inside the gate a channel already suspended
        /// returns at once, and a removal not answered with 202 leaves the channel unsuspended.
        /// </summary>
        private async Task SuspendPreviewScreenAsync(int channel)
        {
            if (!IsSuspendablePreviewChannel(channel)) return;
            if (!_engine.IsConnected) return;

            await _previewScreenGate.WaitAsync();
            try
            {
                if (_suspendedPreviewScreens.Contains(channel)) return;

                string response = await _engine.SendAsync($"REMOVE {channel}-{PreviewScreenPort}");
                if (!response.TrimStart().StartsWith("202", StringComparison.Ordinal))
                {
                    Core.Logging.AppLog.Warn($"Önizleme ekranı kapatılamadı (kanal {channel}): {response.Trim()}");
                    return;
                }

                // In SCREEN mode the cached embedded window info for that channel is cleared
                // because its window is gone.
                if (!Services.EnginePreviewWindow.Enabled)
                {
                    switch (channel)
                    {
                        case 2: _embeddedNdiPreviewWindowInfo = null; break;
                        case 3: _embeddedDecklinkPreviewWindowInfo = null; break;
                        case 5: _embeddedMediaSettingsPreviewWindowInfo = null; break;
                    }
                }
                // Marking the channel suspended and dropping its add time keeps the GPU fallback
                // from re-adding or checking it.
                _suspendedPreviewScreens.Add(channel);
                _previewConsumerAddedAt.Remove(channel);
                Core.Logging.AppLog.Info($"Görünmeyen önizleme ekranı kapatıldı (kanal {channel}).");
            }
            catch (Exception ex)
            {
                Core.Logging.AppLog.Warn(ex, $"Önizleme ekranı kapatılamadı (kanal {channel}).");
            }
            finally
            {
                _previewScreenGate.Release();
            }
        }

        /// <summary>
        /// Closes previews whose views are hidden, one after another: 2 when the ndi panel is
        /// hidden, 3 for the kamera panel, 5 when no media settings window is open.
        /// </summary>
        private async Task SuspendHiddenPreviewScreensAsync()
        {
            if (!IsPanelShown("ndi")) await SuspendPreviewScreenAsync(2);
            if (!IsPanelShown("kamera")) await SuspendPreviewScreenAsync(3);
            if (_openMediaSettingsWindow == null) await SuspendPreviewScreenAsync(5);
        }

        // ========================================================
        // KAYIT PLANI
        // ========================================================
        private static string RecordingPlanPath =>
            System.IO.Path.Combine(Helpers.AppPaths.DataRoot, "kayit-plani.json");
        private void StartRecordSchedule()
        {
            // The async lambda relies on RecordScheduleTickAsync catching its own exceptions.
            _recordScheduleTimer.Tick += async (_, _) => await RecordScheduleTickAsync();
            _recordScheduleTimer.Start();
        }

        private async Task RecordScheduleTickAsync()
        {
            // Skips the tick while a previous one runs, while the app starts up or closes, after a
            // startup failure, or without an engine connection.
            if (_recordScheduleBusy || _isClosingApp || _isAppInitializing || _startupFailed || !_engine.IsConnected)
                return;

            _recordScheduleBusy = true;
            try
            {
                // Order per tick: always-on recording, then recording plans, then retention at
                // most once every 60 minutes.
                await RtukAlwaysOnAsync();
                await RecordingPlansAsync();

                if ((DateTime.Now - _lastRetentionRun).TotalMinutes >= 60)
                {
                    // The timestamp is set before the run, so a failing retention pass still waits
                    // 60 minutes before trying again.
                    _lastRetentionRun = DateTime.Now;
                    await RtukRetentionAndDiskAsync();
                }
            }
            catch (Exception ex)
            {
                Core.Logging.AppLog.Warn(ex, "Kayıt takvimi denetimi hatası.");
            }
            finally
            {
                _recordScheduleBusy = false;
            }
        }

        /// <summary>
        /// Starts always-on recording only if it is configured, not already running, and has an
        /// output folder.
        /// </summary>
        private async Task RtukAlwaysOnAsync()
        {
            var rtuk = _appSettings.RtukRecord;
            if (rtuk == null) return;
            if (!rtuk.AlwaysOn) return;
            if (_rtukRecordEnabled) return;
            if (string.IsNullOrWhiteSpace(rtuk.OutputFolder)) return;
            // The attempt time is stored before trying, so failed starts, and their alarms, repeat
            // at most once per minute.
            if ((DateTime.Now - _lastAlwaysOnTry).TotalSeconds < 60) return;
            _lastAlwaysOnTry = DateTime.Now;

            try
            {
                await StartRtukRecordingAsync();
                _rtukRecordEnabled = true;
                SetTopButtonState(RtukRecordButton, true);
                SavePlayoutSessionState();
                Core.Logging.AppLog.Info("RTÜK kaydı (her zaman açık) kendiliğinden başlatıldı.");
            }
            catch (Exception ex)
            {
                ShowAlarm("RTÜK kaydı (her zaman açık) başlatılamadı: " + ex.Message, AlarmLevel.Error);
            }
        }
    }
}
