/*
 * Manages the engine layers on channel 8 that hold warmed direct videos, live streams and web
 * pages, plus the panels that feed new live sources. YouTubeWarm maps each key to its layer and is
 * read and changed only under its own lock. LiveWarmTimer_Tick works out which keys are still
 * needed, stops the rest through StopYouTubeWarmAsync, mutes idle web layers once and pre-warms
 * the next item. StartVodOnAirAsync and PauseRoutedVodAsync share _vodPauseGeneration, so a later
 * pause cancels a resume that is still waiting. The rest covers network-source items and their
 * preview, depth-counted loading indicators, background refresh of the NDI and capture lists,
 * playlist-folder watching and mapping a DeckLink scan into the combo boxes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LanviTec.App.Core.Devices;
using LanviTec.App.Core.Engine;
using LanviTec.App.Core.Logging;
using LanviTec.App.Core.Media;
using LanviTec.App.Core.Streaming;
using LanviTec.App.Models;

namespace LanviTec.App
{
    public partial class MainWindow
    {
        /// <summary>Katmanın ön plandaki üreticisinin geçen süresini (saniye) döndürür; katman boşsa null.</summary>
        private async System.Threading.Tasks.Task<double?> LayerTimeAsync(int channel, int layer)
        {
            try
            {
                // The reply is searched as plain text for tags rather than parsed as XML, so only
                // tag positions matter here.
                string reply = await _engine.SendAsync($"INFO {channel}-{layer}");
                // A reply with no block for this layer is treated like an empty layer and gives
                // null.
                int layerStart = reply.IndexOf($"<layer_{layer}>", StringComparison.Ordinal);
                if (layerStart < 0) return null;
                string rest = reply.Substring(layerStart);
                int layerEnd = rest.IndexOf($"</layer_{layer}>", StringComparison.Ordinal);
                // The layer block is cut at its closing tag so the foreground search cannot run
                // into the next layer's XML; layerEnd of 0 or less keeps the rest as is.
                if (layerEnd > 0) rest = rest.Substring(0, layerEnd);
                int foregroundStart = rest.IndexOf("<foreground>", StringComparison.Ordinal);
                if (foregroundStart < 0) return null;                 // foreground yoksa layer boş kabul edilir
                string fg = rest.Substring(foregroundStart);
                if (fg.Contains("<producer>empty</producer>", StringComparison.Ordinal)) return null;  // layer tamamen boş
                // Only the first time tag after the foreground tag is read, so a later background
                // producer's time is ignored. The pattern takes digits and dots only, so
                // "<time>12.5</time>" gives 12.5. A missing or unparsable time gives 0, which
                // separates "has content, time unknown" from an empty layer (null).
                var m = Regex.Match(fg, @"<time>([\d.]+)</time>");
                return m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;
            }
            catch { return null; }
        }

        /// <summary>Bir canlı kaynak (doğrudan video / YouTube) Play Out kanalına getirilir: ısınma
        /// katmanı hazırlanır, istenen konuma alınır ve kısa bir gecikmeyle oynatılır.</summary>
        private async System.Threading.Tasks.Task StartVodOnAirAsync(string watchUrl, double startSeconds = 0)
        {
            // Warming comes first so the layer exists before any seek is sent to it.
            await EnsureYouTubeWarmAsync(watchUrl, vod: true);
            int layer = YouTubeLayerFor(watchUrl);
            try
            {
                // A start of one second or less is treated as starting from the beginning.
                if (startSeconds > 1)
                {
                    // SEEK takes a frame count, so seconds are multiplied by the program channel's
                    // fps, or by KjVideoPreviewFps while that is unknown. For example, 12.3 s at
                    // 29.97 fps gives 368.6, which rounds to frame 369.
                    double fps = _programChannelFps > 0 ? _programChannelFps : KjVideoPreviewFps;
                    await _engine.SendAsync($"CALL 8-{layer} SEEK {(long)Math.Round(startSeconds * fps)}");
                }
                else
                {
                    // The layer is rewound only if it has already played past one second; null
                    // (empty layer or failed query) and short times skip the seek.
                    double? t = await LayerTimeAsync(8, layer);
                    if (t is > 1) await _engine.SendAsync($"CALL 8-{layer} SEEK 0");
                }
                // Each start takes a new generation number. A pause (which also increments the
                // counter) or a newer start arriving within the 150 ms delay makes the numbers
                // differ, so the delayed resume is dropped.
                int generation = Interlocked.Increment(ref _vodPauseGeneration);
                // Fire-and-forget on the thread pool; its own try/catch keeps a failed resume from
                // going unobserved.
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    await System.Threading.Tasks.Task.Delay(150);
                    if (generation != Volatile.Read(ref _vodPauseGeneration)) return;
                    try { await _engine.SendAsync($"RESUME 8-{layer}"); } catch { }
                });
            }
            catch (Exception ex) { AppLog.Warn(ex, "Kayıtlı video başlatılamadı."); }
        }

        /// <summary>YouTube ögesinin ısıtılmış katmanını yayında duraklatır / devam ettirir.</summary>
        private async System.Threading.Tasks.Task PauseRoutedVodAsync(PlaylistItem? item, bool pause)
        {
            // WEB sayfasındaki (sayfanın kendi oynattığı <video>) duraklat/devam et
            if (item is not null && IsWebSourceItem(item))
            {
                // Web items are paused inside the page's own video through a CALL … VIDEO command,
                // not by pausing the layer, and they return before the VOD handling below.
                try { await _engine.SendAsync($"CALL 8-{WebLayerFor(item)} VIDEO {(pause ? "PAUSE" : "PLAY")}"); }
                catch (Exception ex) { AppLog.Warn(ex, "WEB sayfasındaki video duraklatılamadı / sürdürülemedi."); }
                return;
            }
            if (!YouTubeLive.IsVodItem(item?.EngineName)) return;
            // Bumping the generation on both pause and resume cancels any resume still pending
            // from StartVodOnAirAsync, so a pause sent right after starting is not undone 150 ms
            // later.
            Interlocked.Increment(ref _vodPauseGeneration);
            string? watch = YouTubeLive.WatchUrlOf(item!.EngineName);
            if (watch is null) return;
            try { await _engine.SendAsync($"{(pause ? "PAUSE" : "RESUME")} 8-{YouTubeLayerFor(watch)}"); }
            catch (Exception ex) { AppLog.Warn(ex, "Kayıtlı web videosu duraklatılamadı / sürdürülemedi."); }
        }

        /// <summary>Ayarlar'da önizlenen doğrudan video / canlı yayın ısınma katmanında oynatılır ya da başa alınır.</summary>
        private async System.Threading.Tasks.Task PreviewVodAsync(string watchUrl, bool play)
        {
            // Stopping in preview pauses the layer and then rewinds it to frame 0, so the next
            // play starts from the beginning. Engine errors are ignored.
            int layer = YouTubeLayerFor(watchUrl);
            try
            {
                if (play) await _engine.SendAsync($"RESUME 8-{layer}");
                else
                {
                    await _engine.SendAsync($"PAUSE 8-{layer}");
                    await _engine.SendAsync($"CALL 8-{layer} SEEK 0");
                }
            }
            catch { }
        }

        /// <summary>Bir doğrudan video / canlı yayın ısınma katmanında artık kullanılmıyorsa kapatır.</summary>
        private async System.Threading.Tasks.Task StopYouTubeWarmAsync(string watchUrl)
        {
            int layer;
            // The lookup and the removal happen under one lock, so when two callers race on the
            // same key only one continues to the engine commands.
            lock (YouTubeWarm)
            {
                if (!YouTubeWarm.TryGetValue(watchUrl, out layer)) return;
                YouTubeWarm.Remove(watchUrl);
            }
            // Bookkeeping is cleared before any engine command, so the key is forgotten even if
            // STOP fails. Clearing _webIdlePaused lets a later warm of the same key be muted
            // again.
            _ytWarmStartedAt.Remove(watchUrl);
            _webWarmUrl.Remove(watchUrl);
            _webIdlePaused.Remove(watchUrl);
            try
            {
                // While disconnected only the bookkeeping is dropped; the log line is still
                // written.
                if (_engine.IsConnected)
                {
                    // katmanı durdur ve mixer ayarlarını temizle
                    await _engine.SendAsync($"STOP 8-{layer}");
                    await _engine.SendAsync($"MIXER 8-{layer} CLEAR");
                }
                AppLog.Info($"Kullanılmayan doğrudan video / canlı yayın kapatıldı (8-{layer}).");
            }
            catch { }
        }

        /// <summary>
        /// Düzenli denetim: artık gerekmeyen ısınma katmanlarını kapatır, boşta kalan web katmanlarını
        /// susturur, sıradaki canlı kaynağın bağlantısını tazeleyip önceden ısıtır.
        /// </summary>
        private async void LiveWarmTimer_Tick(object? sender, EventArgs e)
        {
            // The tick is async void and can fire again while awaiting, so _liveWarmBusy blocks
            // overlapping runs and the finally block releases it.
            if (_liveWarmBusy || !_engine.IsConnected || _isClosingApp) return;
            _liveWarmBusy = true;
            try
            {
                PlaylistItem? current = _currentPlayingItem;
                PlaylistItem? next = null;
                // The next item is the one after the current item. There is none when the current
                // item is last or is no longer in the list, and it is the first item when nothing
                // is playing.
                int ci = current is null ? -1 : _playlistItems.IndexOf(current);
                if (ci >= 0 && ci + 1 < _playlistItems.Count) next = _playlistItems[ci + 1];
                else if (current is null && _playlistItems.Count > 0) next = _playlistItems[0];

                // Korunacaklar: yayındaki + sonraki + Ayarlar'da düzenlenen
                string? keepCur = YouTubeLive.WatchUrlOf(current?.EngineName);
                string? nextYt = YouTubeLive.WatchUrlOf(next?.EngineName);
                string? keepEdit = YouTubeLive.WatchUrlOf(_openMediaSettingsWindow?.EditedItem?.EngineName);

                // Keys are compared case-insensitively, so the same URL in a different case counts
                // as one warm layer.
                var needed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var u in new[] { keepCur, nextYt, keepEdit }) if (u is not null) needed.Add(u);
                // Web ögeleri: listedeki her web ögesinin katmanı korunur; yayında, sırada ya da
                // düzenlenmekte olanlar etkin sayılır (ekleme kipindeki ayar penceresi sayılmaz).
                PlaylistItem? editedItem = _openMediaSettingsAddMode ? null : _openMediaSettingsWindow?.EditedItem;
                HashSet<string> activeWeb = new(StringComparer.OrdinalIgnoreCase);
                foreach (PlaylistItem? w in new[] { current, next, editedItem })
                    if (w is not null && IsWebSourceItem(w)) activeWeb.Add(WebWarmKey(w));
                // Every web item in the playlist keeps its layer, so this tick only pauses idle
                // web layers and never stops them. Only removing the item from the list lets its
                // layer be stopped.
                foreach (PlaylistItem w in _playlistItems) if (IsWebSourceItem(w)) needed.Add(WebWarmKey(w)); // listedekiler KORUNUR
                needed.UnionWith(activeWeb);
                foreach (string pinnedLive in _pinnedWarm) needed.Add(pinnedLive);  // sabitlendi

                List<string> stale;
                // The stale keys are copied under the lock and stopped afterwards, because
                // awaiting inside a lock is not allowed and StopYouTubeWarmAsync takes the same
                // lock.
                lock (YouTubeWarm) stale = YouTubeWarm.Keys.Where(k => !needed.Contains(k)).ToList();
                foreach (string staleKey in stale) await StopYouTubeWarmAsync(staleKey);

                // Yayında, sırada ya da düzenlenmekte olmayan web katmanlarını duraklat ve gizle.
                List<KeyValuePair<string, int>> idle;
                // Idle means a "web#" key that is not on air, next, edited or pinned, and that has
                // not already been muted.
                lock (YouTubeWarm)
                    idle = YouTubeWarm.Where(p => p.Key.StartsWith("web#", StringComparison.Ordinal)
                                               && !activeWeb.Contains(p.Key) && !_pinnedWarm.Contains(p.Key)
                                               && !_webIdlePaused.Contains(p.Key)).ToList();  // bir kez susturulan tekrar susturulmaz
                foreach (var p in idle)
                {
                    // The key is marked before the commands are sent, so a failed pause or opacity
                    // command is not retried on later ticks.
                    _webIdlePaused.Add(p.Key);
                    try { await _engine.SendAsync($"CALL 8-{p.Value} VIDEO PAUSE"); await _engine.SendAsync($"MIXER 8-{p.Value} OPACITY 0"); }
                    catch { }
                }

                // Sonraki doğrudan video / canlı yayın için bağlantı henüz alınmadıysa önceden hazırla.
                if (nextYt is not null)
                {
                    // Pre-warming runs only when the next URL has no layer yet, which avoids
                    // reloading a layer that is already prepared.
                    bool warm; lock (YouTubeWarm) warm = YouTubeWarm.ContainsKey(nextYt);
                    if (!warm)
                    {
                        await RefreshPageStreamIfExpiredAsync(next);
                        // The watch URL is read again because refreshing an expired page stream
                        // may have changed the item's EngineName.
                        nextYt = YouTubeLive.WatchUrlOf(next?.EngineName);
                        if (nextYt is not null)
                            await EnsureYouTubeWarmAsync(nextYt, vod: YouTubeLive.IsVodItem(next?.EngineName));
                    }
                }

                await WatchOnAirSourceAsync(current);

                bool metaChanged = false;
                // Items whose thumbnail path is empty or whose file has disappeared get a designed
                // thumbnail, and the grid is refreshed at most once per tick.
                foreach (PlaylistItem pi in _playlistItems)
                {
                    if (string.IsNullOrEmpty(pi.ThumbnailPath) || !File.Exists(pi.ThumbnailPath))
                    {
                        string? d = DesignedThumbnailFor(pi);
                        if (d is not null) { pi.ThumbnailPath = d; metaChanged = true; }
                    }
                }
                if (metaChanged) PlaylistDataGrid.Items.Refresh();

                // Keeps the URL box in step with the page's current address, but only while the
                // user is not typing in it.
                if (_webLoadedUrl is not null && !WebUrlTextBox.IsKeyboardFocusWithin)
                {
                    string? pageUrl = (await GetWebPageInfoAsync(null)).Item1;
                    // Focus is checked again after the await, because the user may have clicked
                    // into the box while the page info was loading.
                    if (pageUrl is not null && pageUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(WebUrlTextBox.Text, pageUrl, StringComparison.Ordinal)
                        && !WebUrlTextBox.IsKeyboardFocusWithin)
                        WebUrlTextBox.Text = pageUrl;
                }

                // Sıradaki WEB ögesi de aktarımdan önce ısıtılır.
                if (next is not null && IsWebSourceItem(next))
                    await EnsureWebItemWarmAsync(next, false);
            }
            catch (Exception ex) { AppLog.Debug("Canlı kaynak ısıtma denetimi: " + ex.Message); }
            finally { _liveWarmBusy = false; }
        }

        // ---- Ağ kaynakları (SRT / RTMP / UDP / RTSP / HLS) ----

        private static bool IsNetworkSourceUrl(string? url)
        {
            return !string.IsNullOrWhiteSpace(url)
                && (url.StartsWith("srt://", StringComparison.OrdinalIgnoreCase)
                    || url.StartsWith("rtmp://", StringComparison.OrdinalIgnoreCase)
                    || url.StartsWith("rtmps://", StringComparison.OrdinalIgnoreCase)
                    || url.StartsWith("udp://", StringComparison.OrdinalIgnoreCase)
                    || url.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase)
                    || ((url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        && url.Contains(".m3u8", StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>Ağ kaynağı için kısa ad: şema, adres (dinleyici) ve port.</summary>
        private static string NetworkSourceLabel(string url)
        {
            try
            {
                var uri = new Uri(url.Replace("srt://:", "srt://0.0.0.0:"));
                string host = uri.Host == "0.0.0.0" ? "dinleyici" : uri.Host;
                // Uri.Port is -1 when a scheme with no default port has no explicit port, so the
                // port part is left out.
                string port = uri.Port <= 0 ? "" : ":" + uri.Port.ToString();
                return uri.Scheme.ToUpperInvariant() + " " + host + port;
            }
            catch
            {
                // If the URL cannot be parsed, the label is the masked URL cut to 40 characters
                // plus an ellipsis.
                string masked = StreamHealth.MaskUrl(url);
                return masked.Length > 40 ? masked.Substring(0, 40) + "…" : masked;
            }
        }

        /// <summary>
        /// Builds a playlist item typed "ndi" in both SourceType and MediaType, with the raw URL as
        /// its engine name. Its trim covers the whole duration, taken from the inputs box with 3600
        /// passed as the fallback, and the thumbnail is set only if the asset file exists.
        /// </summary>
        private PlaylistItem CreateNetworkSourcePlaylistItem(string url)
        {
            int duration = ParseDurationToSeconds(InputsDurationTextBox.Text, 3600);
            string label = NetworkSourceLabel(url);
            string thumb = Path.Combine(AppContext.BaseDirectory, "assets", "thumbnails", "ndi.png");
            return new PlaylistItem
            {
                Id = GetNextVirtualSourceId(),
                SourceType = "ndi",
                SourceName = url,
                SourceFormat = "",
                ManualDurationSeconds = duration,
                FilePath = "",
                FileName = label,
                EngineName = url,
                Title = label,
                MediaType = "ndi",
                DurationSeconds = duration,
                TrimStartSeconds = 0,
                TrimEndSeconds = duration,
                ThumbnailPath = File.Exists(thumb) ? thumb : null,
                CategoryName = "AĞ KAYNAĞI",
                CategoryColor = NdiCategoryColor,
                VideoLiveLogoEnabled = InputsLiveLogoCheckBox.IsChecked.GetValueOrDefault(),
                VideoNewsTickerEnabled = InputsNewsTickerCheckBox.IsChecked.GetValueOrDefault(),
                VideoLogoMode = "normal",
                VideoKjNote = "",
                VideoVolume = 1,
                Note = label,
                KjText = "▭"
            };
        }

        private async void NetworkSourcePreviewButton_Click(object sender, RoutedEventArgs e)
        {
            string url = (NetworkSourceUrlTextBox.Text ?? "").Trim();
            if (!IsNetworkSourceUrl(url))
            {
                ShowAlarm("Ağ kaynağı adresi srt://, rtmp://, udp://, rtsp:// ya da .m3u8 ile bitmeli.", AlarmLevel.Warning);
                return;
            }
            // When the engine is disconnected the click does nothing and shows no alarm.
            if (!_engine.IsConnected) return;

            try
            {
                BeginSourceLoading(LeftPanelMode.Ndi);
                NdiPreviewPlaceholderText.Visibility = Visibility.Collapsed;
                // Channel 2 is cleared before the URL is played on its layer 10, so an earlier
                // preview does not stay underneath.
                await _engine.SendAsync("CLEAR 2");
                string reply = await _engine.SendAsync("PLAY 2-10 " + Amcp.Quote(url));
                if (!IsEngineSuccess(reply))
                {
                    // On failure the placeholder is shown again, because it was hidden before the
                    // play command.
                    NdiPreviewPlaceholderText.Visibility = Visibility.Visible;
                    ShowAlarm("Ağ kaynağı açılamadı: " + reply.Trim(), AlarmLevel.Warning);
                    return;
                }
                AppLog.Info("Ağ kaynağı önizlemede: " + StreamHealth.MaskUrl(url));
            }
            catch (Exception ex)
            {
                AppLog.Warn(ex, "Ağ kaynağı önizlenemedi.");
            }
            finally
            {
                // The loading ring stays up for another 1.5 s after success, failure or an
                // exception alike, before its depth count is released.
                await Task.Delay(1500);
                EndSourceLoading(LeftPanelMode.Ndi);
            }
        }

        /// Kamera ve NDI panelleri için yükleme göstergesi: sayaç sıfırdan büyükken halka görünür,
        /// önizleme gizlenir ve panel etkileşime kapanır.
        private void BeginSourceLoading(LeftPanelMode mode)
        {
            // Depth counters let overlapping loads share one ring, which stays until each Begin
            // has its End. Modes other than Camera and Ndi change no counter and only reapply the
            // visuals.
            if (mode == LeftPanelMode.Camera) _cameraLoadingDepth++;
            else if (mode == LeftPanelMode.Ndi) _ndiLoadingDepth++;
            ApplySourceLoadingVisual(mode);
        }
        private void EndSourceLoading(LeftPanelMode mode)
        {
            // End clamps at zero, so an extra End cannot leave the counter negative and hide the
            // ring on the next Begin.
            if (mode == LeftPanelMode.Camera) _cameraLoadingDepth = Math.Max(0, _cameraLoadingDepth - 1);
            else if (mode == LeftPanelMode.Ndi) _ndiLoadingDepth = Math.Max(0, _ndiLoadingDepth - 1);
            ApplySourceLoadingVisual(mode);
        }
        private void ResetSourceLoading(LeftPanelMode mode)
        {
            // Reset forces the counter to zero no matter how many loads are still open.
            if (mode == LeftPanelMode.Camera) _cameraLoadingDepth = 0;
            else if (mode == LeftPanelMode.Ndi) _ndiLoadingDepth = 0;
            ApplySourceLoadingVisual(mode);
        }
        private void ApplySourceLoadingVisual(LeftPanelMode mode)
        {
            try
            {
                if (mode == LeftPanelMode.Camera)
                {
                    bool showRing = _cameraLoadingDepth > 0;
                    DecklinkPreviewLoadingPanel.Visibility = showRing ? Visibility.Visible : Visibility.Collapsed;
                    // The WindowsFormsHost preview draws above WPF content, so it is hidden while
                    // loading to let the ring show. Hidden rather than Collapsed keeps its layout
                    // space.
                    DecklinkPreviewWindowsFormsHost.Visibility = showRing ? Visibility.Hidden : Visibility.Visible;
                    SetPanelInteractive(CameraPanel, DecklinkPreviewLoadingPanel, !showRing);
                    if (CameraAddButton is not null) CameraAddButton.IsEnabled = !showRing;
                }
                else if (mode == LeftPanelMode.Ndi)
                {
                    bool showRing = _ndiLoadingDepth > 0;
                    NdiPreviewLoadingPanel.Visibility = showRing ? Visibility.Visible : Visibility.Collapsed;
                    NdiPreviewWindowsFormsHost.Visibility = showRing ? Visibility.Hidden : Visibility.Visible;
                    SetPanelInteractive(NdiPanel, NdiPreviewLoadingPanel, !showRing);
                    if (InputsAddButton is not null) InputsAddButton.IsEnabled = !showRing;
                }
            }
            catch { }
        }
        private static void SetPanelInteractive(Panel panel, UIElement indicator, bool interactive)
        {
            if (panel is null)
                return;

            panel.IsHitTestVisible = interactive;
            foreach (UIElement child in panel.Children)
            {
                // Any child that contains the indicator keeps full opacity, so the ring is not
                // dimmed along with the 0.45 rest of the panel.
                bool isIndicator = child is Visual visual && visual.IsAncestorOf(indicator);
                child.Opacity = interactive || isIndicator ? 1.0 : 0.45;
            }
        }

        // ---- Kaynak listelerinin arka planda yenilenmesi ----
        /// <summary>Kaynak listelerini arka planda yenileyen zamanlayıcıyı ve playlist klasörünün
        /// izleyicisini kurar.</summary>
        private void InitializeSourceRefresh()
        {
            _sourceRefreshTimer.Tick += SourceRefreshTimer_Tick;
            _sourceRefreshTimer.Start();

            // Each file event restarts this timer, so a burst of writes to the playlist folder
            // leads to a single reload once the timer elapses.
            _playlistWatcherDebounce.Tick += (_, _) =>
            {
                _playlistWatcherDebounce.Stop();
                try { LoadSavedPlaylists(); }
                catch (Exception ex) { AppLog.Warn(ex, "Playlist listesi yenilenemedi."); }
            };
            try
            {
                _playlistWatcher = new FileSystemWatcher(GetPlaylistFolder(), "*.json")
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                    IncludeSubdirectories = false
                };
                // Watcher events arrive on other threads, so restarting the debounce timer is
                // marshalled onto the window's dispatcher.
                FileSystemEventHandler restart = (_, _) => Dispatcher.BeginInvoke((Action)RestartPlaylistDebounce);
                _playlistWatcher.Created += restart;
                _playlistWatcher.Deleted += restart;
                _playlistWatcher.Changed += restart;
                // Renamed uses a different handler type, so it needs its own lambda.
                _playlistWatcher.Renamed += (_, _) => Dispatcher.BeginInvoke((Action)RestartPlaylistDebounce);
                _playlistWatcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                // If the folder cannot be watched, refresh setup still continues, because the
                // source timer was already started above.
                AppLog.Warn(ex, "Playlist klasörü izlenemiyor; liste panel açılınca yenilenecek.");
            }
        }

        private void StopSourceRefresh()
        {
            _sourceRefreshTimer.Stop();
            _playlistWatcherDebounce.Stop();
            // Events are turned off before disposing, and the field is set to null, so a second
            // call skips this block.
            if (_playlistWatcher is not null)
            {
                _playlistWatcher.EnableRaisingEvents = false;
                _playlistWatcher.Dispose();
                _playlistWatcher = null;
            }
        }

        private void RestartPlaylistDebounce()
        {
            _playlistWatcherDebounce.Stop();
            _playlistWatcherDebounce.Start();
        }

        private async void SourceRefreshTimer_Tick(object? sender, EventArgs e)
        {
            try
            {
                _sourceRefreshTick++;
                // NDI sources refresh on every tick while their panel is shown and not on the
                // Network tab. Capture cards refresh only on even ticks, so tick 1 refreshes NDI
                // alone and tick 2 refreshes both.
                if (IsPanelShown("ndi") && _inputsTab != InputsTab.Network)
                    await RefreshNdiSourcesAsync();

                if (_sourceRefreshTick % 2 == 0 && IsPanelShown("kamera"))
                    await RefreshCaptureSourcesAsync(force: false);
            }
            catch (Exception ex)
            {
                AppLog.Warn(ex, "Kaynak listesi arka planda yenilenemedi.");
            }
        }

        // ---- Blackmagic/DeckLink yakalama kartı tarayıcısı ----
        // Yakalama SÜRÜCÜSÜNDEN okunur (kartlar + her biri için desteklenen BİÇİMLER); sürücü yoksa
        // genel listeye düşülür.

        private async Task RefreshCaptureSourcesAsync(bool force)
        {
            // A scan still running makes later calls return at once; the flag is cleared in
            // finally even if the scan throws.
            if (_captureScanRunning) return;
            _captureScanRunning = true;
            try
            {
                // The driver scan runs off the UI thread; only applying its result touches the
                // controls.
                CaptureScanResult scan = await Task.Run(DeckLinkScanner.Scan);
                // An unchanged signature and driver state, with the list already filled beyond the
                // placeholder, leaves the combo box untouched so an open dropdown or a selection
                // is not reset. force bypasses this check.
                if (!force && _captureScan is not null
                    && scan.Signature == _captureScan.Signature
                    && scan.DriverAvailable == _captureScan.DriverAvailable
                    && DecklinkSourceComboBox.Items.Count > 1)
                {
                    return;                       // kart/biçim listesi değişmedi; aşağı açılır sıfırlanmasın
                }

                // A change is logged only when compared with an earlier scan, not on the first
                // scan.
                if (_captureScan is not null && scan.Signature != _captureScan.Signature)
                {
                    AppLog.Info("Yakalama kartı listesi değişti: "
                        + (scan.Inputs.Count == 0 ? "kart yok" : string.Join(", ", scan.Inputs)));
                }

                _captureScan = scan;
                ApplyCaptureScan(scan);
            }
            finally
            {
                _captureScanRunning = false;
            }
        }

        /// <summary>Taramayı aşağı açılır kutulara yazar; önceki kart ve biçim seçimini korur.</summary>
        private void ApplyCaptureScan(CaptureScanResult scan)
        {
            // The selected device number and format are read before the items are cleared, because
            // clearing would lose the selection.
            int selectedNumber = GetSelectedDecklinkDeviceNumber();
            string keepFormat = GetSelectedDecklinkFormat();

            // The flag stays true while the items are rebuilt and is reset in finally even if
            // rebuilding throws.
            _isLoadingDecklinkSources = true;
            try
            {
                DecklinkSourceComboBox.Items.Clear();
                DecklinkSourceComboBox.Items.Add(DecklinkPlaceholder);

                if (scan.DriverAvailable || scan.Inputs.Count > 0)
                {
                    foreach (CaptureInputInfo input in scan.Inputs)
                        DecklinkSourceComboBox.Items.Add(input);
                    bool anyUsable = scan.Inputs.Any(i => !i.IsUnsupported);
                    // When no listed input is usable, a text entry reports that no card is
                    // installed. That entry yields device number 0, so it is never reselected.
                    if (!anyUsable)
                        DecklinkSourceComboBox.Items.Add("Takılı yakalama kartı bulunamadı");
                    DecklinkSourceComboBox.ToolTip = scan.DriverAvailable
                        ? "Kartlar Blackmagic sürücüsünden okunuyor (10 sn'de bir yenilenir)"
                        : "Blackmagic sürücüsü bulunamadı";
                }
                else
                {
                    // Without a driver or any detected input, a generic list DECKLINK 1 to 8 is
                    // shown instead.
                    for (int n = 1; n <= 8; n++)
                        DecklinkSourceComboBox.Items.Add($"DECKLINK {n}");
                    DecklinkSourceComboBox.ToolTip = "Blackmagic sürücüsü bulunamadı; genel liste gösteriliyor";
                }

                // Reselection goes by device number, so "DECKLINK 3" from the generic list can
                // match card 3 from a driver scan. A previous number of 0 never matches, and the
                // placeholder is selected instead.
                object? selected = DecklinkSourceComboBox.Items.Cast<object>()
                    .FirstOrDefault(item => selectedNumber > 0 && DeviceNumberOf(item) == selectedNumber);
                DecklinkSourceComboBox.SelectedItem = selected ?? DecklinkSourceComboBox.Items[0];

                // A generic string entry is not a CaptureInputInfo, so it passes null and gets the
                // fallback formats.
                FillDecklinkFormats(selected as CaptureInputInfo, keepFormat);
            }
            finally
            {
                _isLoadingDecklinkSources = false;
            }
        }

        /// <summary>Seçili kartın desteklediği biçimler (kart yoksa genel liste).</summary>
        private void FillDecklinkFormats(CaptureInputInfo? input, string keepFormat)
        {
            // The card's own formats are used only when it has at least one; otherwise
            // DeckLinkScanner.FallbackFormats is used.
            IReadOnlyList<string> formats = input?.Formats is { Count: > 0 } ? input.Formats : DeckLinkScanner.FallbackFormats;

            // The caller's flag value is saved and restored, so a call from ApplyCaptureScan
            // leaves it true until that outer rebuild ends.
            bool was = _isLoadingDecklinkSources;
            _isLoadingDecklinkSources = true;
            try
            {
                DecklinkFormatComboBox.Items.Clear();
                foreach (string format in formats)
                    DecklinkFormatComboBox.Items.Add(new ComboBoxItem { Content = format });

                ComboBoxItem? same = DecklinkFormatComboBox.Items.OfType<ComboBoxItem>().FirstOrDefault(i =>
                    string.Equals(i.Content?.ToString(), keepFormat, StringComparison.OrdinalIgnoreCase));
                // The kept format is matched case-insensitively; if it is not offered, the first
                // format is selected.
                DecklinkFormatComboBox.SelectedItem = same ?? DecklinkFormatComboBox.Items.OfType<ComboBoxItem>().FirstOrDefault();
                DecklinkFormatComboBox.ToolTip = input is null
                    ? "Biçim"
                    : $"{input.DisplayName}: kartın desteklediği biçimler";
            }
            finally
            {
                _isLoadingDecklinkSources = was;
            }
        }

        /// <summary>Aşağı açılır seçeneğinin kart numarası: keşif nesnesinden ya da seçenek adından (DECKLINK n).</summary>
        private static int DeviceNumberOf(object? item)
        {
            // Unsupported inputs give 0, so they can never be reselected by number.
            if (item is CaptureInputInfo info)
                return info.IsUnsupported ? 0 : info.DeviceNumber;

            string text = item?.ToString() ?? "";
            if (!text.StartsWith("DECKLINK ", StringComparison.OrdinalIgnoreCase))
                return 0;

            // Takes the text after "DECKLINK " up to the first space or em dash, so "DECKLINK 3 —
            // HD" gives 3. Text that does not parse gives 0.
            return int.TryParse(text[9..].Split(' ', '—')[0], out int number) ? number : 0;
        }
    }
}
