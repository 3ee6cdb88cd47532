/*
 * Drives the main window's web input panel and the NDI source list: typed text becomes a URL,
 * which is loaded into an engine HTML layer on channel 7, shown in an embedded preview window, and
 * driven by forwarded mouse and keyboard input while interaction is unlocked. `_webLoadedUrl` is
 * the shared switch. While it is null, the next load uses PLAY [HTML] and navigation, page calls
 * and forwarded input are skipped. Once a load succeeds, later loads use CALL URL. The panel can
 * also toggle preview audio, handle commands from the media settings window, and turn the page, or
 * a video found on it, into a playlist item. Preview state lives in `_webPreviewShown`,
 * `_webInteractionOn`, `_previewListen` and `_largeWebTarget`, which several methods read and
 * write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LanviTec.App.Core.Engine;
using LanviTec.App.Core.Logging;
using LanviTec.App.Core.Media;
using LanviTec.App.Models;
using LanviTec.App.Controls;
using LanviTec.App.Services;
using Keys = System.Windows.Input.Key;

namespace LanviTec.App
{
    public partial class MainWindow
    {
        /// <summary>
        /// Polls the engine for NDI sources and rebuilds the combo box only when the set of engine
        /// URIs has changed. A toast reports newly appeared sources.
        /// </summary>
        private async Task RefreshNdiSourcesAsync()
        {
            // Skips the poll while another refresh is running, while a full source load is in
            // progress, or while the engine is disconnected.
            if (_ndiRefreshRunning || _isLoadingNdiSources || !_engine.IsConnected)
            {
                return;
            }
            _ndiRefreshRunning = true;
            // The flag is reset in `finally`, so an exception from the engine query cannot leave
            // later refreshes blocked.
            try
            {
                var latest = await GetNdiSourcesFromEngineAsync();
                var current = _liveSourceCache;
                // Order is ignored: a cache of {a, b} and a reply of {b, a} sort to the same
                // sequence, so nothing is repopulated and the combo's selection is left alone.
                if (current.Count == latest.Count && current.Select(s => s.EngineUri).OrderBy(x => x).SequenceEqual(latest.Select(s => s.EngineUri).OrderBy(x => x)))
                {
                    return;
                }
                // The selected URI is read before the cache is replaced, so
                // `PopulateLiveSourceCombo` can select the same source again in the rebuilt list.
                var selected = (NdiSourceComboBox.SelectedItem as Models.NdiSourceItem)?.EngineUri;
                _liveSourceCache = latest;
                PopulateLiveSourceCombo(selected);
                // Counts the URIs in the new list that were absent from the old cache, skipping
                // the app's own outputs. For example, old {a} and new {a, b, c} give 2.
                int added = latest.Count(s => !IsOwnNdiOutput(s) && current.All(c => c.EngineUri != s.EngineUri));
                // No toast is shown while the app is closing or before `_ndiNewSourceToastAfter`.
                // The combo is still updated in those cases.
                if (added > 0 && !_isClosingApp && DateTime.Now >= _ndiNewSourceToastAfter)
                {
                    Views.Common.AppToast.Show($"{added} yeni NDI kaynağı bulundu.", "NDI", Views.Common.ToastKind.Info);
                }
            }
            finally
            {
                _ndiRefreshRunning = false;
            }
        }

        /// <summary>
        /// Matches on either `SourceType` or `MediaType`, ignoring case. A null item is not a web
        /// item. Direct-video items built further down use "ndi" for both fields, so they do not
        /// match.
        /// </summary>
        private static bool IsWebSourceItem(PlaylistItem item) =>
            item != null && (string.Equals(item.SourceType, "web", StringComparison.OrdinalIgnoreCase)
                || string.Equals(item.MediaType, "web", StringComparison.OrdinalIgnoreCase));

        /// <summary>Yazılan metni bir URL'ye çevirir: tam URL aynen, alan adı varsayılan olarak https, boşluklu metin Google araması.</summary>
        internal static string NormalizeWebUrl(string text)
        {
            // Null is treated like empty text, and empty text yields null. Callers treat a null
            // result as invalid input.
            string s = (text ?? "").Trim();
            if (s.Length == 0)
            {
                return null;
            }
            if (Regex.IsMatch(s, @"^[a-zA-Z][a-zA-Z0-9+.-]*://"))
            {
                return s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || s.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                    ? s.Replace(" ", "%20")
                    : null;
            }
            if (s.Contains(' ') || !s.Contains('.'))
            {
                return "https://www.google.com/search?q=" + Uri.EscapeDataString(s);
            }
            return "https://" + s.Replace(" ", "%20");
        }

        /// <summary>
        /// Builds a short display label from a URL.
        /// </summary>
        private static string WebLabel(string url)
        {
            try
            {
                string host = new Uri(url).Host;
                return host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host.Substring(4) : host;
            }
            catch
            {
                // When `Uri` parsing throws, the label falls back to the first 40 characters of
                // the text plus an ellipsis.
                return url.Length > 40 ? url.Substring(0, 40) + "…" : url;
            }
        }

        /// <summary>
        /// Returns the pixel size the preview windows use as their input size, chosen from the
        /// channel video mode.
        /// </summary>
        private (int Width, int Height) WebInputSize()
        {
            // The mode comes from app settings first, then the template mode, then "1080p5000",
            // and is lowercased before the checks below.
            string mode = (_appSettings?.External?.ChannelVideoMode ?? EngineServerService.GetTemplateVideoMode() ?? "1080p5000").ToLowerInvariant();
            // The branch order decides the result: "720p5000" gives 1280x720, any mode containing
            // "2160" gives 3840x2160, "pal" or a mode starting with "576" gives 1024x576, and
            // "ntsc" gives 720x486.
            if (mode.StartsWith("720"))
            {
                return (1280, 720);
            }
            if (mode.Contains("2160"))
            {
                return (3840, 2160);
            }
            if (mode == "pal" || mode.StartsWith("576"))
            {
                return (1024, 576);
            }
            if (mode == "ntsc")
            {
                return (720, 486);
            }
            // Every other mode, including the "1080p5000" fallback, lands here at 1920x1080.
            return (1920, 1080);
        }

        /// <summary>Sayfayı WEB girişine yükler: ilk seferde PLAY [HTML], sonraki gezinmelerde CALL URL. true = başarılı.</summary>
        private async Task<bool> LoadWebUrlAsync(string url)
        {
            // Without a connection nothing is sent; a warning alarm is raised and false is
            // returned.
            if (!_engine.IsConnected)
            {
                ShowAlarm("Yayın motoru bağlı değil; web sayfası açılamadı.", AlarmLevel.Warning);
                return false;
            }
            // While no page has been loaded, PLAY [HTML] sends the URL to the layer. After that,
            // CALL URL navigates the page that is already loaded.
            string response = _webLoadedUrl == null
                ? await _engine.SendAsync($"PLAY 7-{WebInputLayer} [HTML] {Amcp.Quote(url)}")
                : await _engine.SendAsync($"CALL 7-{WebInputLayer} URL {Amcp.Quote(url)}");
            // If a CALL URL navigation fails, the load is retried once with PLAY [HTML]. A failed
            // first PLAY is not retried.
            if (!IsEngineSuccess(response) && _webLoadedUrl != null)
            {
                response = await _engine.SendAsync($"PLAY 7-{WebInputLayer} [HTML] {Amcp.Quote(url)}");
            }
            if (!IsEngineSuccess(response))
            {
                // The alarm shows the engine's reply, trimmed.
                ShowAlarm("Web sayfası açılamadı: " + response.Trim(), AlarmLevel.Warning);
                return false;
            }
            // The URL is recorded only on success, which makes the next load take the CALL URL
            // path.
            _webLoadedUrl = url;
            AppLog.Info("WEB girişi: " + WebLabel(url) + " açıldı.");
            return true;
        }

        /// <summary>
        /// Both the Go button and the Enter key go through `GoToTypedUrlAsync`.
        /// </summary>
        private async void WebGoButton_Click(object sender, RoutedEventArgs e) => await GoToTypedUrlAsync();

        private async void WebUrlTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != Keys.Enter)
            {
                return;
            }
            // The key is marked handled before the await, so other handlers do not also process
            // Enter.
            e.Handled = true;
            await GoToTypedUrlAsync();
        }

        private async Task GoToTypedUrlAsync()
        {
            // Invalid text raises a warning and loads nothing.
            string url = NormalizeWebUrl(WebUrlTextBox.Text);
            if (url == null)
            {
                ShowAlarm("Geçerli bir web adresi yazın (ör. youtube.com).", AlarmLevel.Warning);
                return;
            }
            // The normalized URL, such as a built search URL, is written back so the box shows
            // what was actually loaded.
            WebUrlTextBox.Text = url;
            // The preview is shown only after the page has loaded successfully.
            if (await LoadWebUrlAsync(url))
            {
                await ShowWebPreviewAsync();
            }
        }

        private bool WebInteractionEnabled => _webInteractionOn;

        private void WebInteractToggle_Click(object sender, RoutedEventArgs e) => SetWebInteraction(!_webInteractionOn);

        /// <summary>
        /// Applies the interaction lock to the channel 7 preview window, and to the large channel 5
        /// preview only while it is attached as a web preview. It then refreshes the button, the
        /// status line and the hint text.
        /// </summary>
        private void SetWebInteraction(bool on)
        {
            _webInteractionOn = on;
            EnginePreviewWindow.ForChannel(7).Interactive = on;
            // `_webLargePreviewActive` is set by `AttachWebInputToPreview`, and is true only when
            // channel 5 is attached for web input.
            if (_webLargePreviewActive)
            {
                EnginePreviewWindow.ForChannel(5).Interactive = on;
            }
            Controls.Icon.SetGlyph(WebInteractToggle, on ? "\uE785" : "\uE72E");
            // The lock button is orange while locked and grey while interaction is open.
            WebInteractToggle.Foreground = on ? new SolidColorBrush(Color.FromRgb(201, 201, 201)) : new SolidColorBrush(Color.FromRgb(240, 160, 48));
            WebInteractToggle.ToolTip = on
                ? "Fare / klavye etkileşimi AÇIK (kilitlemek için tıklayın: yanlışlıkla tıklama sayfaya gitmez)"
                : "Etkileşim KİLİTLİ: önizlemeye tıklamak sayfayı etkilemez (açmak için tıklayın)";
            UpdateWebStateText();
            WebHintText.Text = on
                ? "Önizlemeye tıklayıp fare ve klavyeyle sayfayı kullanın (YouTube'da tam ekran için F). Yayına alınca sayfa aynı kalır."
                : "Etkileşim kilitli: fare ve klavye sayfaya gitmez. Açmak için kilit düğmesine basın.";
            AppLog.Info("WEB etkileşimi " + (on ? "açıldı." : "kilitlendi."));
        }

        /// <summary>Durum satırı: etkileşim (açık/kilitli) + aktifse "ses dinleniyor". WebStateText yoksa no-op.</summary>
        private void UpdateWebStateText()
        {
            if (WebStateText == null)
            {
                return;
            }
            string text = _webInteractionOn ? "Etkileşim açık" : "Kilitli";
            // "Listening" is read from `_previewListen`, the same set `SetPreviewListenAsync`
            // keeps.
            if (_previewListen.Contains(7))
            {
                text += " · ses dinleniyor";
            }
            WebStateText.Text = text;
        }

        /// <summary>Önizleme kanalına (port 1300) ses çıkışı ekler/kaldırır. Yayına giden çıkışa etkisi yok.</summary>
        private async Task SetPreviewListenAsync(int channel, bool on)
        {
            // Does nothing when the channel is already in the requested state.
            if (on == _previewListen.Contains(channel))
            {
                return;
            }
            // When turning listening off, the channel leaves the set before any engine call, so it
            // reads as off even if REMOVE throws or the engine is disconnected.
            if (!on)
            {
                _previewListen.Remove(channel);
            }
            try
            {
                // When disconnected, turning listening on sends no command but still adds the
                // channel to the set.
                if (_engine.IsConnected)
                {
                    string response = await _engine.SendAsync(on ? $"ADD {channel}-1300 AUDIO" : $"REMOVE {channel}-1300");
                    // Only a failed ADD is reported; the reply to REMOVE is not checked.
                    if (on && !IsEngineSuccess(response))
                    {
                        ShowAlarm("Önizleme sesi açılamadı: " + response.Trim(), AlarmLevel.Warning);
                        // This early return keeps the channel out of the set. The `finally` block
                        // still refreshes the button.
                        return;
                    }
                }
                if (on)
                {
                    _previewListen.Add(channel);
                }
            }
            catch (Exception ex)
            {
                AppLog.Warn(ex, "Önizleme sesi ayarlanamadı.");
            }
            finally
            {
                // Only channel 7 has a panel button. Channel 5 listening, set from the settings
                // window, updates nothing here.
                if (channel == 7)
                {
                    UpdateWebListenButton();
                }
            }
        }

        private void UpdateWebListenButton()
        {
            // Sets the listen button's glyph, colour and tooltip from channel 7 membership, then
            // refreshes the status line.
            bool on = _previewListen.Contains(7);
            Controls.Icon.SetGlyph(WebListenButton, on ? "\uE767" : "\uE74F");
            WebListenButton.Foreground = on ? new SolidColorBrush(Color.FromRgb(61, 214, 140)) : new SolidColorBrush(Color.FromRgb(201, 201, 201));
            WebListenButton.ToolTip = on
                ? "Ses dinleniyor (kapatmak için tıklayın)"
                : "Sesi dinle (bilgisayar hoparlörü; yayına etkisi yok)";
            UpdateWebStateText();
        }

        /// <summary>
        /// Toggles channel 7 listening based on whether it is in the set right now.
        /// </summary>
        private async void WebListenButton_Click(object sender, RoutedEventArgs e) =>
            await SetPreviewListenAsync(7, !_previewListen.Contains(7));

        private async void WebBackButton_Click(object sender, RoutedEventArgs e) => await WebCallAsync("BACK");

        private async void WebForwardButton_Click(object sender, RoutedEventArgs e) => await WebCallAsync("FORWARD");

        private async void WebReloadButton_Click(object sender, RoutedEventArgs e) => await WebCallAsync("RELOAD");

        /// <summary>
        /// Sends BACK, FORWARD, RELOAD or any other command to the web layer. The engine's reply is
        /// not checked.
        /// </summary>
        private async Task WebCallAsync(string what)
        {
            // Skipped when no page is loaded or the engine is disconnected. Any exception from the
            // send is swallowed.
            if (_webLoadedUrl == null || !_engine.IsConnected)
            {
                return;
            }
            try
            {
                await _engine.SendAsync($"CALL 7-{WebInputLayer} {what}");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Prepares a playlist item for playout. YouTube items go through the warm cache or start
        /// VOD playback. Other web items are warmed through `EnsureWebItemWarmAsync`, and all other
        /// items are left alone.
        /// </summary>
        private async Task EnsureWebSourceLoadedAsync(PlaylistItem item, double startSeconds = 0)
        {
            string ytWatch = LanviTec.App.Core.Media.YouTubeLive.WatchUrlOf(item.EngineName);
            if (ytWatch != null)
            {
                bool warm;
                // `YouTubeWarm` is read under a lock on itself.
                lock (YouTubeWarm)
                {
                    warm = YouTubeWarm.ContainsKey(ytWatch);
                }
                if (!warm)
                {
                    // When the stream is not warm yet, the page stream is refreshed if expired.
                    // The watch URL is then read again from `EngineName`, keeping the old value if
                    // the new read gives null.
                    await RefreshPageStreamIfExpiredAsync(item);
                    ytWatch = LanviTec.App.Core.Media.YouTubeLive.WatchUrlOf(item.EngineName) ?? ytWatch;
                }
                if (LanviTec.App.Core.Media.YouTubeLive.IsVodItem(item.EngineName))
                {
                    // VOD items start at `startSeconds` and skip the live warm-up.
                    await StartVodOnAirAsync(ytWatch, startSeconds);
                    return;
                }
                await EnsureYouTubeWarmAsync(ytWatch, true, false, false);
                return;
            }
            if (!IsWebSourceItem(item))
            {
                return;
            }
            await EnsureWebItemWarmAsync(item, true);
        }

        /// <summary>
        /// Reloads the page that was loaded before engine recovery, and shows the preview again if
        /// it was visible.
        /// </summary>
        private async Task RestoreWebInputAfterRecoveryAsync()
        {
            // YouTube warm entries are forgotten before anything is reloaded.
            ForgetYouTubeWarm();
            string url = _webLoadedUrl;
            if (url == null)
            {
                return;
            }
            // Clearing the URL makes `LoadWebUrlAsync` send PLAY [HTML] instead of CALL URL. If
            // that load fails, the URL stays null.
            _webLoadedUrl = null;
            await LoadWebUrlAsync(url);
            if (_webPreviewShown)
            {
                // The flag is reset so `ShowWebPreviewAsync` adds the preview consumer again.
                _webPreviewShown = false;
                await ShowWebPreviewAsync();
            }
        }

        /// <summary>
        /// Shows the web preview, but only while connected and while the "web" panel is visible.
        /// </summary>
        private async Task ShowWebPreviewAsync()
        {
            if (!_engine.IsConnected || !IsPanelShown("web"))
            {
                return;
            }
            try
            {
                // The input size is set before the window is embedded, so forwarded input is sized
                // to the channel's video mode.
                var (width, height) = WebInputSize();
                var preview = EnginePreviewWindow.ForChannel(7);
                preview.InputWidth = width;
                preview.InputHeight = height;
                preview.Interactive = WebInteractionEnabled;
                // `_webInputHooked` prevents subscribing the input handler twice across repeated
                // calls.
                if (!_webInputHooked)
                {
                    preview.Input += OnWebPreviewInput;
                    _webInputHooked = true;
                }
                // The preview consumer is added only once per shown state. `HideWebPreviewAsync`
                // resets the flag.
                if (!_webPreviewShown)
                {
                    await AddPreviewConsumerAsync(7);
                    _webPreviewShown = true;
                }
                // A zero handle means the native window does not exist yet, so embedding waits for
                // a later call. Otherwise the window is re-embedded whenever it is not already
                // inside `WebPreviewHostPanel`.
                if (preview.Handle != IntPtr.Zero && (_embeddedWebPreview == null || !WindowEmbedder.IsWindowEmbeddedInPanel(preview.Handle, WebPreviewHostPanel)))
                {
                    _embeddedWebPreview = WindowEmbedder.EmbedWindow(preview.Handle, WebPreviewHostPanel);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged rather than raised to the caller.
                AppLog.Warn(ex, "WEB önizlemesi açılamadı.");
            }
        }

        /// <summary>
        /// Removes the channel 7 preview consumer. The loaded page, the input subscription and the
        /// embedded window are left in place.
        /// </summary>
        private async Task HideWebPreviewAsync()
        {
            if (!_webPreviewShown)
            {
                return;
            }
            // The flags are cleared before the engine call, so repeated calls are no-ops even if
            // REMOVE fails.
            _webPreviewShown = false;
            _previewConsumerAddedAt.Remove(7);
            try
            {
                if (_engine.IsConnected)
                {
                    await _engine.SendAsync($"REMOVE 7-{PreviewScreenPort}");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Forwards preview input arguments unchanged as a CALL on the web layer. Input is ignored
        /// until a page has been loaded.
        /// </summary>
        private void OnWebPreviewInput(string args)
        {
            if (_webLoadedUrl == null)
            {
                return;
            }
            // `BeginInvoke` queues the send on the window's dispatcher thread. Send errors are
            // swallowed, so dropped input is not reported.
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                try
                {
                    if (_engine.IsConnected)
                    {
                        await _engine.SendAsync($"CALL 7-{WebInputLayer} {args}");
                    }
                }
                catch
                {
                }
            }));
        }

        /// <summary>Büyük önizlemedeki fare/klavye girdisini büyük önizlemenin hedefine (<see cref="_largeWebTarget"/>) iletir.</summary>
        private void OnLargeWebPreviewInput(string args)
        {
            // The target is captured when the input arrives, so a later change to
            // `_largeWebTarget` does not redirect input that is already queued. Unlike
            // `OnWebPreviewInput`, there is no loaded-page check.
            string target = _largeWebTarget;
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                try
                {
                    if (_engine.IsConnected)
                    {
                        await _engine.SendAsync("CALL " + target + " " + args);
                    }
                }
                catch
                {
                }
            }));
        }

        /// <summary>
        /// Builds a "web" playlist item. The URL comes from the address box, or from the loaded
        /// page when the box text is invalid.
        /// </summary>
        private PlaylistItem CreateWebPlaylistItem()
        {
            string url = NormalizeWebUrl(WebUrlTextBox.Text) ?? _webLoadedUrl;
            // With neither URL available, a message box is shown and null is returned; callers
            // then add nothing.
            if (url == null)
            {
                Views.Common.AppMessageBox.Show("Önce bir web adresi açın (adres yazıp Git'e basın).", "WEB");
                return null;
            }
            // The duration is parsed from the inputs box with 3600 as the default, and the trim
            // range runs from 0 to that duration.
            int duration = ParseDurationToSeconds(InputsDurationTextBox.Text, 3600);
            string label = WebLabel(url);
            var webItem = new PlaylistItem
            {
                Id = GetNextVirtualSourceId(),
                SourceType = "web",
                SourceName = url,
                SourceFormat = "",
                ManualDurationSeconds = duration,
                FilePath = "",
                FileName = label,
                EngineName = url,
                Title = label,
                MediaType = "web",
                DurationSeconds = duration,
                TrimStartSeconds = 0,
                TrimEndSeconds = duration,
                ThumbnailPath = null,
                CategoryName = "WEB",
                CategoryColor = NdiCategoryColor,
                VideoLiveLogoEnabled = InputsLiveLogoCheckBox.IsChecked == true,
                VideoNewsTickerEnabled = InputsNewsTickerCheckBox.IsChecked == true,
                VideoLogoMode = "normal",
                VideoKjNote = "",
                VideoVolume = 1.0,
                Note = label,
                KjText = "▭"
            };
            // The custom name is applied after the defaults, and the designed thumbnail is set
            // after that.
            ApplyCustomSourceName(webItem, InputsCustomNameTextBox);
            webItem.ThumbnailPath = DesignedThumbnail("web");
            // The page thumbnail capture is not awaited, so the item is returned immediately with
            // the designed thumbnail.
            CaptureWebPageThumbnailAsync(webItem);
            return webItem;
        }

        /// <summary>Önizleme penceresinin fare/klavye girdisini WEB girişine bağlar ya da çözer; büyük önizleme (5) girdiyi kendi hedefine iletir.</summary>
        private void AttachWebInputToPreview(int channel, bool on)
        {
            // Switches one preview window between web input and no input, and records whether
            // channel 5 is the large web preview.
            try
            {
                var w = EnginePreviewWindow.ForChannel(channel);
                var (width, height) = WebInputSize();
                w.InputWidth = width;
                w.InputHeight = height;
                // Both handlers are removed first (removing one that is not subscribed does
                // nothing), so each call leaves at most one subscription.
                w.Input -= OnWebPreviewInput;
                w.Input -= OnLargeWebPreviewInput;
                // True only when channel 5 is being attached, which lets `SetWebInteraction` apply
                // the lock to it.
                _webLargePreviewActive = on && channel == 5;
                if (on)
                {
                    w.Interactive = WebInteractionEnabled;
                    if (channel == 5)
                    {
                        w.Input += OnLargeWebPreviewInput;
                    }
                    else
                    {
                        w.Input += OnWebPreviewInput;
                    }
                }
                else
                {
                    // Detaching also forces the window to non-interactive.
                    w.Interactive = false;
                }
            }
            catch (Exception ex)
            {
                AppLog.Warn(ex, "Büyük önizleme etkileşimi ayarlanamadı.");
            }
        }

        /// <summary>Medya Ayarları penceresinden gelen WEB komutlarını işler: düzenlenen öğe bir web öğesiyse komutlar
        /// büyük önizlemenin hedefine (<see cref="_largeWebTarget"/>), değilse WEB girişine gider.</summary>
        private async Task HandleWebCommandFromSettingsAsync(string command)
        {
            // There are two routes. An existing web item open in settings is driven through
            // `_largeWebTarget`; in add mode, or for any other item, commands act on the panel's
            // web input.
            var editing = _openMediaSettingsWindow?.EditedItem;
            if (!_openMediaSettingsAddMode && editing != null && IsWebSourceItem(editing))
            {
                string target = _largeWebTarget;
                if (command.StartsWith("URL ", StringComparison.Ordinal))
                {
                    // An address that does not normalize is ignored.
                    string address = NormalizeWebUrl(command.Substring(4));
                    if (address == null)
                    {
                        return;
                    }
                    // For an edit copy, the item's address is reset to `_webEdit.OriginalUrl` and
                    // only the large preview navigates, so the stored item does not take the new
                    // address.
                    if (IsWebEditCopyOf(editing))
                    {
                        editing.EngineName = _webEdit.OriginalUrl;
                        editing.SourceName = _webEdit.OriginalUrl;
                        try { await _engine.SendAsync("CALL " + target + " URL " + Amcp.Quote(address)); } catch { }
                        return;
                    }
                    // Otherwise the item takes the new address, is warmed again, and the grid and
                    // session are updated.
                    editing.EngineName = address;
                    editing.SourceName = address;
                    await EnsureWebItemWarmAsync(editing, false);
                    PlaylistDataGrid.Items.Refresh();
                    SavePlayoutSessionState();
                    return;
                }
                if (command.StartsWith("LISTEN ", StringComparison.Ordinal))
                {
                    // "LISTEN" ending in "1" turns channel 5 preview audio on; any other ending
                    // turns it off.
                    await SetPreviewListenAsync(5, command.EndsWith("1", StringComparison.Ordinal));
                    return;
                }
                if (command.StartsWith("LOCK ", StringComparison.Ordinal))
                {
                    // "LOCK" ending in "0" unlocks interaction; any other ending locks it.
                    SetWebInteraction(command.EndsWith("0", StringComparison.Ordinal));
                    return;
                }
                // Any other command is forwarded as is to the large target, and errors are
                // ignored.
                try
                {
                    if (_engine.IsConnected)
                    {
                        await _engine.SendAsync("CALL " + target + " " + command);
                    }
                }
                catch
                {
                }
                return;
            }
            if (command.StartsWith("URL ", StringComparison.Ordinal))
            {
                // On this route the URL is only trimmed, not normalized, before it is loaded into
                // the web input.
                string url = command.Substring(4).Trim();
                WebUrlTextBox.Text = url;
                await LoadWebUrlAsync(url);
                return;
            }
            if (command.StartsWith("LISTEN ", StringComparison.Ordinal))
            {
                await SetPreviewListenAsync(5, command.EndsWith("1", StringComparison.Ordinal));
                return;
            }
            string ytWatch =
                LanviTec.App.Core.Media.YouTubeLive.WatchUrlOf(_openMediaSettingsWindow?.EditedItem?.EngineName);
            // RELOAD on a YouTube item warms the stream again instead of reloading the page. The
            // last argument says whether the item is VOD.
            if (ytWatch != null && command == "RELOAD")
            {
                await EnsureYouTubeWarmAsync(
                    ytWatch,
                    true,
                    true,
                    LanviTec.App.Core.Media.YouTubeLive.IsVodItem(_openMediaSettingsWindow?.EditedItem?.EngineName));
                return;
            }
            if (command.StartsWith("LOCK ", StringComparison.Ordinal))
            {
                SetWebInteraction(command.EndsWith("0", StringComparison.Ordinal));
                return;
            }
            // Every remaining command goes through `WebCallAsync`, which needs a page to be
            // loaded.
            await WebCallAsync(command);
        }

        /// <summary>
        /// Opens media settings for a web item built from the panel; nothing opens when no URL is
        /// available.
        /// </summary>
        private async void WebOpenLargeButton_Click(object sender, RoutedEventArgs e)
        {
            PlaylistItem item = CreateWebPlaylistItem();
            if (item == null)
            {
                return;
            }
            await OpenMediaSettingsForItemAsync(item, false, true);
        }

        /// <summary>Web girişindeki (ya da verilen hedefteki) sayfanın adresini ve başlığını CALL PAGE ile okur; okunamazsa (null, null).</summary>
        private async Task<(string PageUrl, string Title)> GetWebPageInfoAsync(string target = null)
        {
            // Sends CALL target PAGE, by default to the web input layer. After carriage returns
            // are stripped and empty lines dropped, a reply whose first line begins with 201
            // carries the data on its second line.
            try
            {
                string response = await _engine.SendAsync("CALL " + (target ?? $"7-{WebInputLayer}") + " PAGE");
                string[] lines = response.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length >= 2 && lines[0].StartsWith("201", StringComparison.Ordinal))
                {
                    string[] fields = lines[1].Split('\t');
                    string pageUrl = fields[0].Trim();
                    string title = fields.Length > 1 ? fields[1].Trim() : null;
                    return (pageUrl.Length > 0 ? pageUrl : null, string.IsNullOrWhiteSpace(title) ? null : title);
                }
            }
            catch
            {
            }
            // Any other reply, or an exception, gives (null, null).
            return (null, null);
        }

        /// <summary>Web girişindeki sayfadaki video/ses elemanlarının URL'lerini listeler (yoksa boş liste).</summary>
        private async Task<List<string>> GetWebPageMediaAsync(string target = null)
        {
            // Uses the same reply format as `GetWebPageInfoAsync`, but the data line is a
            // '|'-separated list: "u1|u2|" gives [u1, u2]. The result is never null, only possibly
            // empty.
            var urls = new List<string>();
            try
            {
                string response = await _engine.SendAsync("CALL " + (target ?? $"7-{WebInputLayer}") + " MEDIA");
                string[] lines = response.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length >= 2 && lines[0].StartsWith("201", StringComparison.Ordinal))
                {
                    foreach (string u in lines[1].Split('|', StringSplitOptions.RemoveEmptyEntries))
                    {
                        urls.Add(u.Trim());
                    }
                }
            }
            catch
            {
            }
            return urls;
        }

        /// <summary>Açık web sayfasındaki videoyu doğrudan motora aldırır: YouTube sayfasında yerleşik yayın açıcı, değilse
        /// sayfadaki medya (süresi okunursa kayıtlı video, okunamazsa canlı akış). Ardından medya ayarlarını açar.</summary>
        private async void WebYouTubeLiveButton_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when disconnected. Otherwise the button is disabled with a progress
            // label, and the `finally` block restores it on every exit.
            if (!_engine.IsConnected)
            {
                return;
            }
            WebYouTubeLiveButton.IsEnabled = false;
            object oldContent = WebYouTubeLiveButton.Content;
            WebYouTubeLiveButton.Content = "Video alınıyor…";
            try
            {
                (string PageUrl, string Title) snapshot = await GetWebPageInfoAsync();
                string pageUrl = snapshot.PageUrl, pageTitle = snapshot.Title;
                // The page address is taken from the engine's current page first, then the last
                // loaded URL, then the address box text.
                string page = pageUrl ?? _webLoadedUrl ?? NormalizeWebUrl(WebUrlTextBox.Text);
                if (page == null)
                {
                    Views.Common.AppMessageBox.Show("Önce bir sayfa açın ve videoyu başlatın.", "Videoyu Doğrudan Al");
                    return;
                }
                string pageSource = "";
                int duration = ParseDurationToSeconds(InputsDurationTextBox.Text, 3600);
                string thumbSource;
                string source, category, note, title;
                bool yt = LanviTec.App.Core.Media.YouTubeLive.IsYouTubeUrl(page);
                if (yt)
                {
                    (string liveUrl, string liveTitle, string error) =
                        await LanviTec.App.Core.Media.YouTubeLive.PrepareAsync(page, true);
                    // If YouTube preparation fails, its error text (or a default) is shown and no
                    // item is created.
                    if (liveUrl == null)
                    {
                        Views.Common.AppMessageBox.Show(
                            error ?? "YouTube canlı yayını alınamadı.",
                            "Videoyu Doğrudan Al");
                        return;
                    }
                    source = "yt:" + page;
                    category = "YOUTUBE CANLI";
                    note = "YouTube canlı (doğrudan)";
                    title = liveTitle;
                    thumbSource = liveUrl;
                }
                else
                {
                    // For a non-YouTube page, the media URLs listed by the page are tried first.
                    string media = await LanviTec.App.Core.Media.YouTubeLive.PickPageMediaAsync(
                        await GetWebPageMediaAsync());
                    if (media == null)
                    {
                        WebYouTubeLiveButton.Content = "Video aranıyor… sayfada oynat'a basın";
                        WebHintText.Text = "Video aranıyor: sayfa yeniden yüklendi. Oynatıcı kendiliğinden başlamazsa " +
                                           "önizlemede oynat düğmesine basın (20 sn).";
                        // Falls back to `DetectPageMediaAsync` on the web layer. The hint text
                        // tells the user to press play in the preview, with 20 seconds given.
                        media = await DetectPageMediaAsync($"7-{WebInputLayer}", false);
                        // PROBE 0 is sent after detection whatever its result. Errors are ignored,
                        // and the normal hint is restored.
                        try { await _engine.SendAsync($"CALL 7-{WebInputLayer} PROBE 0"); } catch { }
                        WebHintText.Text = "Önizlemeye tıklayıp fare ve klavyeyle sayfayı kullanın. Yayına alınca sayfa aynı kalır.";
                    }
                    if (media == null)
                    {
                        Views.Common.AppMessageBox.Show(
                            "Bu sayfada oynatılabilir bir video bulunamadı.\n\n" +
                            "Sayfadaki videoyu başlatıp (oynat düğmesi) yeniden deneyin. Şifreli (DRM) yayınlar " +
                            "ve yalnızca uygulamada izlenebilen yayınlar alınamaz.",
                            "Videoyu Doğrudan Al");
                        return;
                    }
                    // The page address is kept in `SourceFormat` with a "page:" prefix.
                    pageSource = "page:" + page;
                    thumbSource = media;
                    // Kayıtlıysa dosya olarak (süresiyle), değilse canlı akış olarak.
                    double? length = await LanviTec.App.Core.Media.YouTubeLive.ProbeDurationAsync(media);
                    if (length != null)
                    {
                        source = "vod:" + media;
                        category = "WEB VİDEO";
                        note = "Sayfadaki video (doğrudan)";
                        // The duration is rounded and at least 1 second: 12.4 gives 12, and 0.3
                        // rounds to 0 and becomes 1.
                        duration = Math.Max(1, (int)Math.Round(length.Value));
                    }
                    else
                    {
                        source = "stream:" + media;
                        category = "CANLI YAYIN";
                        note = "Sayfadaki canlı yayın (doğrudan)";
                    }
                    title = pageTitle;
                    AppLog.Info(
                        "Sayfadaki video alındı (" + (length != null ? "kayıtlı" : "canlı") + "): " +
                        Amcp.MaskSecrets(media));
                }
                // The label is the page or stream title, or the host when there is none, cut to 80
                // characters.
                string label = string.IsNullOrWhiteSpace(title) ? WebLabel(page) : title;
                if (label.Length > 80)
                {
                    label = label.Substring(0, 80);
                }
                // `SourceType` and `MediaType` are "ndi", so `IsWebSourceItem` does not match this
                // item.
                var item = new PlaylistItem
                {
                    Id = GetNextVirtualSourceId(),
                    SourceType = "ndi",
                    SourceName = source,
                    SourceFormat = pageSource,
                    ManualDurationSeconds = duration,
                    FilePath = "",
                    FileName = label,
                    EngineName = source,
                    Title = label,
                    MediaType = "ndi",
                    DurationSeconds = duration,
                    TrimStartSeconds = 0,
                    TrimEndSeconds = duration,
                    ThumbnailPath = null,
                    CategoryName = category,
                    CategoryColor = NdiCategoryColor,
                    VideoLiveLogoEnabled = InputsLiveLogoCheckBox.IsChecked == true,
                    VideoNewsTickerEnabled = InputsNewsTickerCheckBox.IsChecked == true,
                    VideoLogoMode = "normal",
                    VideoKjNote = "",
                    VideoVolume = 1.0,
                    Note = note,
                    KjText = "▭"
                };
                ApplyCustomSourceName(item, InputsCustomNameTextBox);
                item.ThumbnailPath = DesignedThumbnailFor(item);
                // The stream thumbnail capture is not awaited; the designed thumbnail stands until
                // it finishes.
                CaptureStreamThumbnailAsync(item, thumbSource);
                // The button is restored before the settings window opens, so it works again while
                // that window is in use.
                WebYouTubeLiveButton.Content = oldContent;
                WebYouTubeLiveButton.IsEnabled = true;
                await OpenMediaSettingsForItemAsync(item, false, true);
            }
            finally
            {
                WebYouTubeLiveButton.Content = oldContent;
                WebYouTubeLiveButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Does nothing when `CreateWebPlaylistItem` returns null.
        /// </summary>
        private void AddWebToPlaylist()
        {
            PlaylistItem item = CreateWebPlaylistItem();
            if (item != null)
            {
                AddPlaylistItemFromSourcePanel(item);
            }
        }

        /// <summary>Panel kaynaklarından (NDI/YouTube/dosya/web) listeye ekler: seçili satırın hemen altına girer, seçimleri
        /// temizler, alt panel kontrollerini sıfırlar ve oturumu kaydeder.</summary>
        private void AddPlaylistItemFromSourcePanel(PlaylistItem item)
        {
            // The insert index is clamped to the list count, so it cannot point past the end.
            int insertIndex = Math.Min(GetPlaylistInsertIndex(), _playlistItems.Count);
            _playlistItems.Insert(insertIndex, item);
            if (IsWebSourceItem(item))
            {
                // Only web items adopt the panel browser, and the call is not awaited.
                AdoptPanelBrowserAsync(item);
            }
            RecalculatePlaylist();
            ClearSelectionsAfterAdd();
            PlaylistDataGrid.ScrollIntoView(item);
            PlaylistDataGrid.Items.Refresh();
            // Alt panel kontrollerini ekledikten sonra sifirla (ayarlari satira yazdi).
            InputsLiveLogoCheckBox.IsChecked = false;
            InputsNewsTickerCheckBox.IsChecked = false;
            InputsCustomNameTextBox.Clear();
            SavePlayoutSessionState();
        }

        /// <summary>Hazır tasarlanmış bir thumbnail dosyasının tam yolu varsa döndürür (yoksa null — grid varsayılanı kullanır).</summary>
        private static string DesignedThumbnail(string name)
        {
            // Looks for assets/thumbnails/<name>.png under the app's base directory.
            string path = System.IO.Path.Combine(AppContext.BaseDirectory, "assets", "thumbnails", name + ".png");
            return File.Exists(path) ? path : null;
        }
    }
}
