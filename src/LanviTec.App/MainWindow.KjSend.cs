/*
 * Moves KJ graphics between preview channel 4 and program channel 1 of the engine, and manages the
 * preview window embedded in the editor. SendKjToSpecificChannelAsync is the core: it picks a PLAY
 * command by item type and then applies the mixer settings. Preview paths clone the item, play the
 * clone on channel 4 and record the layer in _activeKjPreviewLayers. On-air paths set IsOnAir,
 * write the as-run log, sync the top buttons and save the list. A preview layer is stopped only
 * when no on-air item shares its number, and never when it is the action-safe layer.
 */
using LanviTec.App.Core.Engine;
using LanviTec.App.Core.Media;
using LanviTec.App.Core.Playout;
using LanviTec.App.Models;
using LanviTec.App.Services;
using LanviTec.App.Views.Common;
using Microsoft.Win32;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Color = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Image = System.Windows.Controls.Image;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using Slider = System.Windows.Controls.Slider;
using TabControl = System.Windows.Controls.TabControl;
using TextBox = System.Windows.Controls.TextBox;

namespace LanviTec.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Sending is awaited inside try so that any engine error becomes a message box; an async
        /// void handler has no caller that could catch it.
        /// </summary>
        private async void SendSelectedKjToAirButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedKjItem == null)
            {
                AppMessageBox.Show("Önce bir KJ kartı seçmelisiniz.", "KJ");
                return;
            }

            try
            {
                await SendSelectedKjPreviewToProgramAsync(_selectedKjItem);
            }
            catch (Exception ex)
            {
                AppMessageBox.Show("KJ yayına gönderilemedi:\n" + ex.Message, "KJ Hatası");
            }
        }

        /// <summary>
        /// A null keepItem means every off-air item's layer is a candidate; otherwise the kept
        /// item's layer is excluded, unless another off-air item also uses it.
        /// </summary>
        private async Task ClearOffAirKjPreviewLayersExceptAsync(KjItem keepItem)
        {
            if (!_engine.IsConnected)
                return;

            var layers = _kjItems
                .Where(x => !x.IsOnAir)
                .Where(x => keepItem == null || x.Id != keepItem.Id)
                .Select(x => x.Layer)
                .Distinct()
                .ToList();

            foreach (var layer in layers)
            {
                // The action-safe overlay layer is never stopped here.
                if (layer == KjPreviewActionSafeLayer)
                    continue;

                // Items can share a layer number; for example, if two cards use layer 20 and one
                // is on air, preview layer 20 keeps running.
                bool stillNeeded = _kjItems.Any(x => x.Layer == layer && x.IsOnAir);
                if (!stillNeeded)
                {
                    // A failed STOP is ignored so the remaining layers are still handled; that
                    // layer then stays in the tracked set.
                    try
                    {
                        await _engine.SendAsync($"STOP 4-{layer}");
                        _activeKjPreviewLayers.Remove(layer);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Does nothing when the engine is disconnected; IsOnAir is set only after the send
        /// returns, so an exception leaves the card off air.
        /// </summary>
        private async Task SendSelectedKjPreviewToProgramAsync(KjItem item)
        {
            if (!_engine.IsConnected)
                return;

            // For video, the loop checkbox and the timeline slider position are copied into the
            // item first, so the program starts from the frame chosen in the editor.
            if (item.Type == "video")
            {
                item.IsLoop = KjLoopCheckBox.IsChecked == true;
                item.StartSeconds = KjFrameToSeconds(KjVideoTimelineSlider.Value);
            }

            await SendKjItemToProgramWithSavedSettingsAsync(item);
            item.IsOnAir = true;
            LogAsRun("GRAFİK YAYINDA", item.Name, KjTypeDisplayName(item.Type), null, item.Source);

            // Live logo and news ticker cards also switch on their own top-bar toggles and flags.
            if (item.Type == "live_logo")
            {
                _liveLogoEnabled = true;
                SetTopButtonState(LiveLogoButton, true);
            }
            else if (item.Type == "news_ticker")
            {
                _newsTickerEnabled = true;
                SetTopButtonState(NewsTickerButton, true);
            }

            SyncTopKjButtonStates();
            KjItemsListBox.Items.Refresh();
            await SaveKjItemsAsync();
        }

        private async void RemoveSelectedKjFromAirButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedKjItem == null)
                return;

            try
            {
                // Template and ticker cards use their own stop routines on channel 1; every other
                // type stops its layer directly.
                if (_selectedKjItem.Type == "sablon")
                    await StopTemplateKjAsync(_selectedKjItem, 1, true);
                else if (_selectedKjItem.Type == "news_ticker")
                    await StopNewsTickerLayerAsync(_selectedKjItem, 1);
                else
                    await _engine.SendAsync($"STOP 1-{_selectedKjItem.Layer}");

                // Video cards are also stopped on preview channel 4, and the editor's
                // video-preview flags and timeline timer are reset.
                if (_selectedKjItem.Type == "video")
                {
                    await _engine.SendAsync($"STOP 4-{_selectedKjItem.Layer}");
                    _activeKjPreviewLayers.Remove(_selectedKjItem.Layer);
                    _isKjVideoPreviewLoaded = false;
                    _isKjVideoPreviewPlaying = false;
                    _isKjVideoPaused = true;
                    SetKjVideoPauseButton(false);
                    _kjVideoTimelineTimer.Stop();
                }

                // Cleared only after the stop commands succeed; if one throws, the card stays on
                // air and the error is shown.
                _selectedKjItem.IsOnAir = false;
                LogAsRun("GRAFİK KALDIRILDI", _selectedKjItem.Name, KjTypeDisplayName(_selectedKjItem.Type), null, _selectedKjItem.Source);

                SyncTopKjButtonStates();
                KjItemsListBox.Items.Refresh();
                await SaveKjItemsAsync();
            }
            catch (Exception ex)
            {
                AppMessageBox.Show("KJ yayından kaldırılamadı:\n" + ex.Message, "KJ Hatası");
            }
        }

        /// <summary>
        /// Exactly one PLAY is chosen by type for "channel-layer", and then the mixer settings are
        /// applied. A type that matches no branch sends no PLAY but still gets mixer commands.
        /// </summary>
        private async Task SendKjToSpecificChannelAsync(KjItem item, int targetChannel)
        {
            string channelLayer = $"{targetChannel}-{item.Layer}";

            // Types that need a source stop here with an error when it is blank, so neither a PLAY
            // nor any mixer command is sent.
            if ((item.Type == "image" || item.Type == "video" || item.Type == "live_logo" ||
                 item.Type == "normal_logo" || item.Type == "ad_logo" || item.Type == "stream" ||
                 item.Type == "web_page" || item.Type == "news_ticker" || item.Type == "ndi")
                && string.IsNullOrWhiteSpace(item.Source))
            {
                ShowPlayoutError(item.SafeName + " için kaynak boş. Lütfen kaynak alanını doldurun.", "KJ Kaynak Eksik");
                return;
            }


            if (item.Type == "color")
            {
                // BackgroundColor takes precedence over Source, and the normalised value is
                // written back to both fields, so later sends use the same string.
                string color = NormalizeKjEngineColor(!string.IsNullOrWhiteSpace(item.BackgroundColor) ? item.BackgroundColor : item.Source);
                item.BackgroundColor = color;
                item.Source = color;

                string colorResponse = await _engine.SendAsync($"PLAY {channelLayer} {Amcp.Quote(color)} CUT 0 Linear RIGHT");
                // Only the colour branch checks the engine reply; on failure it returns before the
                // mixer settings are applied.
                if (!IsEngineSuccess(colorResponse))
                {
                    ShowPlayoutError(
                        "Renk KJ başlatılamadı.\n\nGönderilen komut:\n" +
                        $"PLAY {channelLayer} {Amcp.Quote(color)} CUT 0 Linear RIGHT\n\n" +
                        "Yayın motoru cevabı:\n" + colorResponse,
                        "Renk KJ Hatası");
                    return;
                }
            }
            else if (item.Type == "image")
            {
                // Backslashes are turned into forward slashes before the path is quoted.
                string path = Amcp.Quote(item.Source.Replace("\\", "/"));
                if (item.IsLoop)
                    await _engine.SendAsync($"PLAY {channelLayer} {path} LOOP");
                else
                    await _engine.SendAsync($"PLAY {channelLayer} {path}");
            }
            else if (item.Type == "video" || item.Type == "live_logo" || item.Type == "normal_logo" || item.Type == "ad_logo")
            {
                string playSource = item.Source;
                string extraResult = "";

                // This flag is true for all four types in this branch, so the optimiser is tried
                // whenever the item has no spatial effects.
                bool isLogoVideo = item.Type == "normal_logo" || item.Type == "ad_logo" || item.Type == "live_logo" || item.Type == "video";

                if (isLogoVideo && !ColorExtras.From(item).HasSpatialEffects)
                {
                    // Item1 is the path to play; Item2 is a suffix appended after the loop part,
                    // and an empty suffix means no optimised route was used.
                    var optimizedRoute = AlphaClipOptimizer.ResolveForPlay(item.Source);
                    playSource = optimizedRoute.Item1;
                    extraResult = optimizedRoute.Item2;
                }

                string q = Amcp.Quote(playSource.Replace("\\", "/"));
                // Fixed logo videos always loop, whatever IsLoop says.
                string loopPart = (item.IsLoop || IsFixedLogoVideoKj(item)) ? " LOOP" : "";
                await _engine.SendAsync($"PLAY {channelLayer} {q}{loopPart}{extraResult}");

                // For the program logo layer, the on-air source and whether the optimised route
                // was used are recorded; if it was not used, a swap to the optimised clip is
                // started without being awaited.
                if (targetChannel == 1 && item.Layer == EngineLayers.Logo)
                {
                    _logoOnAirSource = item.Source;
                    _logoOnAirOptimized = extraResult.Length > 0;

                    if (extraResult.Length == 0 && !ColorExtras.From(item).HasSpatialEffects)
                        SwapLogoToOptimizedWhenReadyAsync(item.Source);
                }
            }
            else if (item.Type == "camera")
            {
                // The source is parsed into a DeckLink device number, and the capture format is
                // fixed at 1080p5000.
                int device = ParseDecklinkDeviceNumber(item.Source);
                await _engine.SendAsync($"PLAY {channelLayer} DECKLINK DEVICE {device} FORMAT 1080p5000");
            }
            else if (item.Type == "ndi")
            {
                await _engine.SendAsync($"PLAY {channelLayer} {Amcp.Quote(item.Source)}");
            }
            else if (IsTemplateTicker(item))
            {
                await PlayTemplateTickerAsync(item, targetChannel);
            }
            else if (item.Type == "stream" || item.Type == "web_page")
            {
                string htmlSource = AddCacheBusterToWebSource(item.Source);
                await _engine.SendAsync($"PLAY {channelLayer} [HTML] {Amcp.Quote(htmlSource)}");
            }
            else if (item.Type == "sablon")
            {
                await PlayTemplateKjAsync(item, targetChannel);
            }
            else if (item.Type == "text")
            {
                // An empty Text falls back to Source, and that fallback is stored on the item.
                if (string.IsNullOrWhiteSpace(item.Text))
                    item.Text = item.Source;

                string html = BuildTextKjHtml(item);
                // The generated HTML is written to a temporary file keyed by the item Id, and that
                // file's path is what the engine plays.
                string tempHtml = SaveTemporaryKjHtml(item.Id, html);
                string q = Amcp.Quote(tempHtml.Replace("\\", "/"));
                await _engine.SendAsync($"PLAY {channelLayer} [HTML] {q}");
            }

            // Reached for every type except the two early returns above, so the mixer state is
            // re-sent after each PLAY.
            await ApplyKjMixerSettingsToChannelAsync(item, targetChannel);
        }

        private async Task ForceReloadActiveFixedVideoLogoLoopsAsync()
        {
            if (!_engine.IsConnected)
                return;

            // On-air fixed logo videos are replayed on channel 1 in layer order; a failure on one
            // logo is ignored so the rest still reload.
            var logos = _kjItems.Where(x => x.IsOnAir && IsFixedLogoVideoKj(x)).OrderBy(x => x.Layer).ToList();

            foreach (var logo in logos)
            {
                try
                {
                    await SendKjToSpecificChannelAsync(logo, 1);
                    logo.IsOnAir = true;
                }
                catch { }
            }
        }

        private async Task ResetActiveFixedKjLayersToGlobalSettingsAsync()
        {
            if (!_engine.IsConnected)
                return;

            // Only the first item of each fixed type is used, matched case-insensitively; if that
            // item is off air, nothing is sent for the type, even when another item of the same
            // type is on air.
            string[] types = { "live_logo", "news_ticker", "normal_logo", "ad_logo" };

            foreach (var type in types)
            {
                var item = _kjItems.FirstOrDefault(x => string.Equals(x.Type, type, StringComparison.OrdinalIgnoreCase));
                if (item != null && item.IsOnAir)
                    await ApplyKjMixerSettingsToChannelAsync(item, 1);
            }
        }

        private async Task RestoreGeneralOnAirUserKjItemsToProgramAsync()
        {
            if (!_engine.IsConnected)
                return;

            // Restores only KJ cards flagged OnAir in the KJ editor; fixed KJ types are skipped.
            var active = _kjItems
                .Where(x => x.IsOnAir)
                .Where(x => !IsFixedKjItem(x))
                .OrderBy(x => x.Layer)
                .ToList();

            foreach (var item in active)
            {
                // Each card's failure is swallowed so one bad card does not stop the others from
                // being restored.
                try { await SendKjItemToProgramWithSavedSettingsAsync(item); }
                catch { }
            }

            KjItemsListBox.Items.Refresh();
        }

        private async Task StopKjSettingsPreviewAsync()
        {
            try
            {
                // Both timers are stopped first so neither fires while the preview is being torn
                // down.
                _kjPreviewDebounceTimer.Stop();
                _kjVideoTimelineTimer.Stop();

                if (_engine.IsConnected)
                {
                    // Layer 1, the program background, and the action-safe layer are always
                    // cleared; other tracked layers are cleared only when no on-air item uses
                    // them.
                    await _engine.SendAsync("CLEAR 4-1");
                    await _engine.SendAsync($"CLEAR 4-{KjPreviewActionSafeLayer}");

                    // ToList takes a copy, so removing layers from _activeKjPreviewLayers inside
                    // the loop does not change the sequence being enumerated.
                    var activeButNotOnAir = _activeKjPreviewLayers
                        .Where(layer => !_kjItems.Any(kj => kj.IsOnAir && kj.Layer == layer))
                        .ToList();

                    foreach (var layer in activeButNotOnAir)
                    {
                        try
                        {
                            await _engine.SendAsync($"CLEAR 4-{layer}");
                            _activeKjPreviewLayers.Remove(layer);
                        }
                        catch { }
                    }
                }

                _lastKjPreviewLayer = null;

                _isKjVideoPreviewLoaded = false;
                _isKjVideoPreviewPlaying = false;
                _isKjVideoPaused = false;
                _kjVideoPreviewDuration = 0;
                _kjVideoPreviewRemaining = 0;

                // Each control is null-checked so the reset continues even when one is absent; any
                // other exception in the method is swallowed.
                if (KjPreviewLoadingPanel != null)
                    KjPreviewLoadingPanel.Visibility = Visibility.Collapsed;

                if (KjPreviewPlaceholderText != null)
                    KjPreviewPlaceholderText.Visibility = Visibility.Visible;

                if (KjPreviewTitleText != null)
                    KjPreviewTitleText.Text = "";

                if (KjVideoPauseResumeButton != null)
                    SetKjVideoPauseButton(false);
            }
            catch { }
        }

        /// <summary>
        /// A clone is sent because SendKjToSpecificChannelAsync can write back to the item (colour,
        /// text), which keeps preview changes off the real card. The layer is recorded only after
        /// the send succeeds.
        /// </summary>
        private async Task PlayKjOnPreviewLayerAsync(KjItem item)
        {
            KjItem previewItem = CloneKjItemForPreview(item);
            await SendKjToSpecificChannelAsync(previewItem, 4);
            _activeKjPreviewLayers.Add(item.Layer);
        }

        private bool IsKjLayerOnAir(int layer)
        {
            return _kjItems.Any(x => x.Layer == layer && x.IsOnAir);
        }

        /// <summary>
        /// Follows the same keep rules as the clear methods: the action-safe layer and any layer an
        /// on-air item uses are left running.
        /// </summary>
        private async Task StopPreviewLayerIfNotOnAirAsync(int layer)
        {
            if (layer == KjPreviewActionSafeLayer)
                return;

            if (IsKjLayerOnAir(layer))
                return;

            try
            {
                await _engine.SendAsync($"STOP 4-{layer}");
                _activeKjPreviewLayers.Remove(layer);
            }
            catch { }
        }

        /// <summary>
        /// Fits a 16:9 box inside the grid after a 12 px margin. For example, 812x400 gives
        /// 800x388; width 800 would need height 450, which is over 388, so the height becomes 388
        /// and the width about 689.8.
        /// </summary>
        private void KjPreviewOuterGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (KjPreviewAspectHost == null)
                return;

            // Max(1, …) keeps both sizes positive when the grid is smaller than the margin.
            double availableWidth = Math.Max(1, e.NewSize.Width - 12);
            double availableHeight = Math.Max(1, e.NewSize.Height - 12);

            double targetWidth = availableWidth;
            double targetHeight = targetWidth * 9.0 / 16.0;

            if (targetHeight > availableHeight)
            {
                targetHeight = availableHeight;
                targetWidth = targetHeight * 16.0 / 9.0;
            }

            KjPreviewAspectHost.Width = targetWidth;
            KjPreviewAspectHost.Height = targetHeight;
        }

        /// <summary>
        /// Returns true early when a detached window handle is already known or the screen is
        /// already ready. Otherwise it looks for the window by channel, then by three title
        /// variants in turn, and embeds the first one found.
        /// </summary>
        private bool TryEmbedKjPreviewScreen(bool showMessage)
        {
            try
            {
                if (_isKjPreviewDetached && _embeddedKjPreviewWindowInfo != null && _embeddedKjPreviewWindowInfo.WindowHandle != IntPtr.Zero)
                    return true;

                if (IsKjPreviewScreenReady())
                    return true;

                _embeddedKjPreviewWindowInfo = null;

                IntPtr found = WindowEmbedder.FindPreviewWindowByChannel(4);

                if (found == IntPtr.Zero)
                    found = WindowEmbedder.FindEngineScreenWindowByTitle("Screen consumer [4");

                if (found == IntPtr.Zero)
                    found = WindowEmbedder.FindEngineScreenWindowByTitle("Screen Consumer [4");

                if (found == IntPtr.Zero)
                    found = WindowEmbedder.FindEngineScreenWindowByTitle("consumer [4");

                if (found == IntPtr.Zero)
                {
                    if (showMessage)
                        AppMessageBox.Show("KJ önizleme penceresi bulunamadı.", "KJ Önizleme");
                    return false;
                }

                // Embedding always resets the detached state and the button text.
                _embeddedKjPreviewWindowInfo = WindowEmbedder.EmbedWindow(found, KjPreviewHostPanel);
                _isKjPreviewDetached = false;
                UpdateKjPreviewDetachButtonText();
                // The result reflects readiness after embedding, not just whether a handle was
                // found.
                return IsKjPreviewScreenReady();
            }
            catch (Exception ex)
            {
                if (showMessage)
                    AppMessageBox.Show("KJ önizleme ekranı yerleştirilemedi:\n" + ex.Message, "KJ Önizleme Hatası");

                return false;
            }
        }

        private void UpdateKjPreviewDetachButtonText()
        {
            if (KjPreviewDetachButton == null)
                return;

            KjPreviewDetachButton.Content = _isKjPreviewDetached ? "İçeri Al" : "Ekranı Ayır";
        }

        private void OnEnginePreviewCloseRequested(int channel)
        {
            // The engine callback is marshalled to the UI thread. A close request on channel 4
            // while detached runs the toggle handler, which takes its re-embed branch.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (channel == 4 && _isKjPreviewDetached)
                    KjPreviewDetachButton_Click(this, new RoutedEventArgs());
            }));
        }

        /// <summary>
        /// Toggles the preview between detached and embedded. When no handle is known yet, it first
        /// adds a channel-4 preview consumer, waits 500 ms and tries to embed; if there is still no
        /// handle, it shows a message and stops.
        /// </summary>
        private async void KjPreviewDetachButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!_engine.IsConnected)
                {
                    AppMessageBox.Show("Yayın motoru bağlı değil.", "KJ Önizleme");
                    return;
                }

                if (_embeddedKjPreviewWindowInfo == null || _embeddedKjPreviewWindowInfo.WindowHandle == IntPtr.Zero)
                {
                    await AddPreviewConsumerAsync(4);
                    await Task.Delay(500);
                    TryEmbedKjPreviewScreen(true);
                }

                if (_embeddedKjPreviewWindowInfo == null || _embeddedKjPreviewWindowInfo.WindowHandle == IntPtr.Zero)
                {
                    AppMessageBox.Show("KJ önizleme penceresi bulunamadı.", "KJ Önizleme");
                    return;
                }

                // After either detaching or re-embedding, the channel-4 consumer is added again
                // when EnginePreviewWindow.Enabled is set.
                if (!_isKjPreviewDetached)
                {
                    WindowEmbedder.DetachWindow(_embeddedKjPreviewWindowInfo);
                    _isKjPreviewDetached = true;
                    if (EnginePreviewWindow.Enabled)
                        await AddPreviewConsumerAsync(4);
                    KjPreviewPlaceholderText.Visibility = Visibility.Collapsed;
                }
                else
                {
                    _isKjPreviewDetached = false;
                    _embeddedKjPreviewWindowInfo = WindowEmbedder.EmbedWindow(_embeddedKjPreviewWindowInfo.WindowHandle, KjPreviewHostPanel);
                    if (EnginePreviewWindow.Enabled)
                        await AddPreviewConsumerAsync(4);
                    KjPreviewPlaceholderText.Visibility = Visibility.Collapsed;
                }

                UpdateKjPreviewDetachButtonText();
            }
            catch (Exception ex)
            {
                AppMessageBox.Show(
                    "KJ önizleme ekranı ayrılamadı / yerleştirilemedi:\n\n" + ex.Message,
                    "KJ Önizleme Hatası",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shows the loading panel, tries to embed and routes the program into preview layer 1. It
        /// then plays the item on its own layer, waits 150 ms, applies the action-safe overlay and
        /// tries to embed again. Any failure hides the loading panel and brings back the
        /// placeholder.
        /// </summary>
        private async Task PreviewKjItemAsync(KjItem item)
        {
            if (!_engine.IsConnected)
                return;

            try
            {
                KjPreviewLoadingPanel.Visibility = Visibility.Visible;
                KjPreviewPlaceholderText.Visibility = Visibility.Collapsed;
                TryEmbedKjPreviewScreen(false);

                await SendCurrentProgramToKjPreviewBackgroundAsync();

                // Switching layers stops the previous one unless it is on air; for example, moving
                // from layer 20 to 21 stops preview layer 20 unless an on-air card uses 20.
                if (_lastKjPreviewLayer.HasValue && _lastKjPreviewLayer.Value != item.Layer)
                    await StopPreviewLayerIfNotOnAirAsync(_lastKjPreviewLayer.Value);

                // On-air cards are played on the preview only when their layer is not already
                // tracked. Off-air cards are always stopped and replayed so that edits appear.
                if (item.IsOnAir)
                {
                    if (!_activeKjPreviewLayers.Contains(item.Layer))
                        await PlayKjOnPreviewLayerAsync(item);
                }
                else
                {
                    try
                    {
                        await _engine.SendAsync($"STOP 4-{item.Layer}");
                        _activeKjPreviewLayers.Remove(item.Layer);
                    }
                    catch { }

                    await PlayKjOnPreviewLayerAsync(item);
                }

                _lastKjPreviewLayer = item.Layer;

                await Task.Delay(150);
                await ApplyKjActionSafeOverlayAsync();
                TryEmbedKjPreviewScreen(false);

                KjPreviewLoadingPanel.Visibility = Visibility.Collapsed;
                KjPreviewPlaceholderText.Visibility = Visibility.Collapsed;
                KjPreviewTitleText.Text = item.SafeName;
            }
            catch
            {
                KjPreviewLoadingPanel.Visibility = Visibility.Collapsed;
                KjPreviewPlaceholderText.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Both branches send the same four commands: route program channel 1 into preview layer 1,
        /// full frame, opaque and muted. If any of them throws, a dark colour is played instead; a
        /// failure in that fallback reaches the caller.
        /// </summary>
        private async Task SendCurrentProgramToKjPreviewBackgroundAsync()
        {
            try
            {
                if (_currentPlayingItem == null)
                {
                    await _engine.SendAsync("PLAY 4-1 route://1");
                    await _engine.SendAsync("MIXER 4-1 FILL 0 0 1 1");
                    await _engine.SendAsync("MIXER 4-1 OPACITY 1");
                    await _engine.SendAsync("MIXER 4-1 VOLUME 0");
                    return;
                }

                await _engine.SendAsync("PLAY 4-1 route://1");
                await _engine.SendAsync("MIXER 4-1 FILL 0 0 1 1");
                await _engine.SendAsync("MIXER 4-1 OPACITY 1");
                await _engine.SendAsync("MIXER 4-1 VOLUME 0");
            }
            catch
            {
                await _engine.SendAsync("PLAY 4-1 COLOR \"#101010\"");
            }
        }
    }
}
