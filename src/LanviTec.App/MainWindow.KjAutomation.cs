/*
 * Drives three kinds of on-air graphics over text commands to the playout engine: auto banner
 * clips, the fixed live logo and news ticker cards, and templates with a frosted-glass backdrop.
 * Banner playback uses a busy flag, a last-shown time and a last path. A timer clears the busy
 * flag after the clip's probed duration. The logo and ticker toggles send or stop a KJ card, then
 * sync the top buttons and save the card list. A frosted template is played twice: once as a mask
 * on a key layer and once on its own layer. The blur comes either from the engine's MIXER BACKDROP
 * or from a blurred copy of the program video on the layer just above the key. Sessions live in
 * _frostedGlassByTemplateLayer, keyed by template layer. SyncFrostedGlassAsync keeps the
 * copy-based sessions in step with the current program item and the pause state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using LanviTec.App.Core.Engine;
using LanviTec.App.Core.Logging;
using LanviTec.App.Core.Playout;
using LanviTec.App.Helpers;
using LanviTec.App.Models;
using LanviTec.App.Services;
using LanviTec.App.Views.Common;

namespace LanviTec.App
{
    public partial class MainWindow
    {

        #region AutoBannerOverlay

        /// <summary>
        /// Plays one banner clip on channel 1 and keeps the banner marked busy until the clip's
        /// length plus 300 ms has passed. It returns without doing anything while a promo overlay
        /// is playing or being checked, for a blank path, when the engine is disconnected, or when
        /// the file is missing. For example, a 12.34 s clip gives ceil(12340) + 300 = 12640 ms; an
        /// unknown length falls back to 8 s, which gives 8300 ms.
        /// </summary>
        private async Task PlayAutoBannerOverlayAsync(string filePath)
        {
            if (_isPromoOverlayPlaying || _isPromoOverlayChecking)
                return;

            if (string.IsNullOrWhiteSpace(filePath))
                return;

            if (!_engine.IsConnected)
                return;

            if (!File.Exists(filePath))
                return;

            // A configured layer at or below the program video layer is replaced by the AutoBanner
            // layer, so the banner is never placed at or under the program.
            int overlayLayer = _autoBannerSettings.Layer <= EngineLayers.ProgramVideo ? EngineLayers.AutoBanner : _autoBannerSettings.Layer;
            string playTarget = $"1-{overlayLayer}";
            string safePath = Amcp.Quote(filePath.Replace("\\", "/"));

            // The busy flag, time and path are set before the PLAY is sent, so another trigger
            // during the await already sees the banner as busy. The path is what
            // PreventSameAdBackToBack compares against in SelectAutoBannerOverlayFile.
            _isAutoBannerOverlayPlaying = true;
            _lastAutoBannerOverlayTime = DateTime.Now;
            _lastAutoBannerOverlayPath = filePath;

            try
            {
                string response = await _engine.SendAsync($"PLAY {playTarget} {safePath}");

                // On a rejected PLAY only the busy flag is cleared; the last time and path set
                // above are kept.
                if (!IsEngineSuccess(response))
                {
                    _isAutoBannerOverlayPlaying = false;
                    return;
                }

                await WriteAutoBannerOverlayLogAsync(filePath);
                LogAsRun(
                    "REKLAM BANDI",
                    title: Path.GetFileNameWithoutExtension(filePath),
                    category: "Bant reklamı",
                    durationSeconds: null,
                    filePath: filePath);

                double durationSeconds = await GetAutoBannerOverlayDurationSecondsAsync(filePath);

                if (durationSeconds <= 0)
                    durationSeconds = 8.0;

                int delayMs = (int)Math.Ceiling(durationSeconds * 1000.0) + 300;

                // The clear runs in the background and goes through the Dispatcher, so the flag
                // only changes on the UI thread. It clears the flag even if a stop or reset has
                // already done so.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(delayMs);

                    Dispatcher.Invoke(() =>
                    {
                        _isAutoBannerOverlayPlaying = false;
                    });
                });
            }
            catch
            {
                _isAutoBannerOverlayPlaying = false;
            }
        }

        /// <summary>
        /// Picks the layer by the same rule as playback. Here missing settings are also tolerated
        /// and fall back to the AutoBanner layer.
        /// </summary>
        private async Task StopAutoBannerOverlayAsync()
        {
            int overlayLayer = EngineLayers.AutoBanner;

            if (_autoBannerSettings != null && _autoBannerSettings.Layer > EngineLayers.ProgramVideo)
                overlayLayer = _autoBannerSettings.Layer;

            await StopAutoBannerOverlayAsync(overlayLayer);
        }

        /// <summary>
        /// When the engine is disconnected this returns before the finally, so the busy flag stays
        /// as it was. Otherwise the flag is cleared whether the STOP succeeds or throws.
        /// </summary>
        private async Task StopAutoBannerOverlayAsync(int layer)
        {
            if (!_engine.IsConnected)
                return;

            if (layer <= EngineLayers.ProgramVideo)
                layer = EngineLayers.AutoBanner;

            try
            {
                await _engine.SendAsync($"STOP 1-{layer}");
            }
            catch
            {
            }
            finally
            {
                _isAutoBannerOverlayPlaying = false;
            }
        }

        /// <summary>
        /// Every failure comes back as 0, whether blank path, missing file, probe exception or no
        /// duration. The caller turns 0 into its 8 s default.
        /// </summary>
        private async Task<double> GetAutoBannerOverlayDurationSecondsAsync(string filePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(filePath))
                    return 0;

                if (!File.Exists(filePath))
                    return 0;

                MediaFile mediaInfo = await _ffprobe.AnalyzeAsync(filePath);

                if (mediaInfo.DurationSeconds > 0)
                    return mediaInfo.DurationSeconds;

                return 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Identifies the item by file path, else engine name, else title, else the empty string,
        /// compared case-insensitively. If the item is the same one already recorded, nothing is
        /// reset, so repeated calls during one item keep its banner timing. A new item resets the
        /// banner time and busy flag and the promo overlay state.
        /// </summary>
        private void ResetAutoBannerOverlayStateForNewItem(PlaylistItem item)
        {
            if (item == null)
                return;

            string currentId =
                !string.IsNullOrWhiteSpace(item.FilePath)
                    ? item.FilePath
                    : !string.IsNullOrWhiteSpace(item.EngineName)
                        ? item.EngineName
                        : item.Title ?? "";

            if (string.Equals(
                _autoBannerCurrentPlaylistItemId,
                currentId,
                StringComparison.OrdinalIgnoreCase))
                return;
            _autoBannerCurrentPlaylistItemId = currentId;

            _lastAutoBannerOverlayTime = DateTime.MinValue;
            _isAutoBannerOverlayPlaying = false;

            ResetPromoOverlayStateForNewItem(item);
        }

        /// <summary>
        /// Also clears the checking flag, which the per-item reset leaves alone. The sequential
        /// index and the last path are kept.
        /// </summary>
        private void ResetAutoBannerOverlayRuntimeState()
        {
            _isAutoBannerOverlayPlaying = false;
            _isAutoBannerOverlayChecking = false;
            _lastAutoBannerOverlayTime = DateTime.MinValue;
        }

        /// <summary>
        /// Lists only the folder's top level and keeps .mov, .mp4 and .webm in any letter case.
        /// Sorting by name, ignoring case, gives sequential play a stable order. A missing or
        /// unreadable folder yields an empty list.
        /// </summary>
        private List<string> GetAutoBannerOverlayFiles(string folder)
        {
            try
            {
                string[] extensions =
                {
                    ".mov",
                    ".mp4",
                    ".webm"
                };

                return Directory.EnumerateFiles(folder, "*.*", SearchOption.TopDirectoryOnly)
                    .Where(file => extensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
                    .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Returns null for a null or empty list. In random mode one file is returned directly. In
        /// sequential mode the shared index wraps around. For example, with 3 files and the index
        /// at 2 it returns files[2] and the index goes back to 0. An index left past the end by a
        /// shorter list restarts at 0.
        /// </summary>
        private string SelectAutoBannerOverlayFile(List<string> files)
        {
            if (files == null || files.Count == 0)
                return null;

            if (_autoBannerSettings.RandomPlay)
            {
                if (files.Count == 1)
                    return files[0];

                var rnd = new Random();
                List<string> candidates = files;

                // With back-to-back prevention on, the last played path is removed from the
                // choices. If nothing is left, which happens when every entry equals it, the full
                // list is used again.
                if (_autoBannerSettings.PreventSameAdBackToBack &&
                    !string.IsNullOrWhiteSpace(_lastAutoBannerOverlayPath))
                {
                    candidates = files
                        .Where(x => !string.Equals(x, _lastAutoBannerOverlayPath, StringComparison.OrdinalIgnoreCase))
                        .ToList();

                    if (candidates.Count == 0)
                        candidates = files;
                }

                return candidates[rnd.Next(candidates.Count)];
            }

            if (_autoBannerSequentialIndex < 0)
                _autoBannerSequentialIndex = 0;

            if (_autoBannerSequentialIndex >= files.Count)
                _autoBannerSequentialIndex = 0;

            string selected = files[_autoBannerSequentialIndex];

            _autoBannerSequentialIndex++;

            if (_autoBannerSequentialIndex >= files.Count)
                _autoBannerSequentialIndex = 0;

            return selected;
        }

        #endregion

        #region FixedOverlay

        /// <summary>
        /// Exceptions are caught here because an async void handler has no caller to receive them;
        /// they are shown to the user instead.
        /// </summary>
        private async void LiveLogoButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await ToggleFixedOverlayCoreAsync("live_logo");
            }
            catch (Exception ex)
            {
                AppMessageBox.Show("Canlı logo aç/kapat hatası:\n" + ex.Message);
            }
        }

        /// <summary>
        /// Same pattern as the logo button, for the news ticker card.
        /// </summary>
        private async void NewsTickerButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await ToggleFixedOverlayCoreAsync("news_ticker");
            }
            catch (Exception ex)
            {
                AppMessageBox.Show("Haber bandı aç/kapat hatası:\n" + ex.Message);
            }
        }

        /// <summary>
        /// Brings the news ticker card in line with the source resolved from settings. A blank
        /// result changes nothing. A missing card is rebuilt from the defaults and saved. An
        /// unchanged source, compared by ordinal, returns early. A changed one is stored and resent
        /// if on air, then saved. Errors are only logged as warnings.
        /// </summary>
        private async Task RefreshNewsTickerSourceAsync()
        {
            try
            {
                _appSettings.NewsTicker ??= new NewsTickerSettings();
                string resolved = _appSettings.NewsTicker.ResolveSource(AppPaths.EngineTemplateDirectory);

                if (string.IsNullOrWhiteSpace(resolved))
                    return;

                KjItem item = _kjItems.FirstOrDefault(x => x.Type == "news_ticker");

                if (item == null)
                {
                    // Kart silinmişti; kaynak hâlâ çözülüyorsa KJ paneli kalıcı olarak
                    // kaybolmasın — varsayılan setten geri üret.
                    AddDefaultKjItemsFromSettings();
                    KjItemsListBox.Items.Refresh();
                    await SaveKjItemsAsync();
                    return;
                }

                if (string.Equals(item.Source, resolved, StringComparison.Ordinal))
                    return;

                item.Source = resolved;
                AppLog.Info("Haber bandı kaynağı değişti: " + resolved);

                if (item.IsOnAir)
                    await SendKjItemToProgramWithSavedSettingsAsync(item);

                KjItemsListBox.Items.Refresh();
                await SaveKjItemsAsync();
            }
            catch (Exception ex)
            {
                AppLog.Warn(ex, "Haber bandı kaynağı güncellenemedi.");
            }
        }

        /// <summary>
        /// Toggles the logo or ticker card by its Type. A missing card throws, and the click
        /// handler shows the error. IsOnAir, the enabled field and the button state change only
        /// after the engine call returns without throwing. If the call throws, the old state stays.
        /// Stopping the logo is a plain STOP on the card's layer, while the ticker goes through
        /// StopNewsTickerLayerAsync on channel 1.
        /// </summary>
        private async Task ToggleFixedOverlayCoreAsync(string type)
        {
            KjItem item = _kjItems.FirstOrDefault(x => x.Type == type);
            bool isLogo = type == "live_logo";

            if (item == null)
                throw new InvalidOperationException(isLogo ? "Canlı Logo KJ kartı bulunamadı." : "Haber Bandı KJ kartı bulunamadı.");

            if (!item.IsOnAir)
            {
                await SendKjItemToProgramWithSavedSettingsAsync(item);
                item.IsOnAir = true;

                if (isLogo)
                {
                    _liveLogoEnabled = true;
                    SetTopButtonState(LiveLogoButton, true);
                }
                else
                {
                    _newsTickerEnabled = true;
                    SetTopButtonState(NewsTickerButton, true);
                }
            }
            else
            {
                if (isLogo)
                {
                    await _engine.SendAsync($"STOP 1-{item.Layer}");
                }
                else
                {
                    await StopNewsTickerLayerAsync(item, 1);
                }

                item.IsOnAir = false;

                if (isLogo)
                {
                    _liveLogoEnabled = false;
                    SetTopButtonState(LiveLogoButton, false);
                }
                else
                {
                    _newsTickerEnabled = false;
                    SetTopButtonState(NewsTickerButton, false);
                }
            }

            // Runs for both directions: the buttons are synced, the list redrawn and the card list
            // saved after every toggle.
            SyncTopKjButtonStates();
            KjItemsListBox.Items.Refresh();
            await SaveKjItemsAsync();
        }

        #endregion

        #region FrostedGlass

        /// <summary>
        /// The string goes into FrostedGlassSession.Filter and is sent as the VF argument of LOADBG
        /// for the blurred program copy. Sigma is written with the invariant culture, so it always
        /// uses a decimal point.
        /// </summary>
        private static string FrostedGlassFilterFor(double blurPx)
        {
            if (blurPx < 1.0)
                return "scale=384:216";

            // The sigma is a fifth of the blur in px, on the 384x216 downscale. For example, 18 px
            // gives sigma 3.6, clamped between 0.3 and 25. Below 1 px only the downscale
            // is applied.
            double sigma = Math.Clamp(blurPx / 5.0, 0.3, 25.0);
            return "scale=384:216,gblur=sigma=" + sigma.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Turns the blur in pixels into the MIXER BACKDROP level as log2(max(px, 1)) + 1.5,
        /// clamped to 1 to 7 and rounded to two places. For example, 18 px gives 4.17 + 1.5 = 5.67;
        /// 1 px or less gives 1.5; 128 px gives 8.5, which is clamped to 7.
        /// </summary>
        private static double BackdropLevelFor(double blurPx)
        {
            return Math.Round(Math.Clamp(Math.Log2(Math.Max(blurPx, 1.0)) + 1.5, 1.0, 7.0), 2);
        }

        /// <summary>
        /// Reads the template's JSON and reports whether any visible layer has a "cam" whose "tur"
        /// is "buzlu", with the largest "bulanik" value as the blur (18 when absent). A layer with
        /// no "gorunur" counts as visible. Results are cached per template id together with the
        /// file's UTC write time, so an edited file is read again. Any read or parse error gives
        /// (false, 0) and is not cached.
        /// </summary>
        private (bool, double) GetTemplateFrostedGlass(string templateId)
        {
            try
            {
                string jsonPath = PromoTemplateJsonPath(templateId);

                if (!File.Exists(jsonPath))
                    return (false, 0);

                DateTime writeTime = File.GetLastWriteTimeUtc(jsonPath);

                if (_frostedGlassTemplateCache.TryGetValue(templateId, out var cached) && cached.Item1 == writeTime)
                    return (cached.Item2, cached.Item3);

                bool hasFrostedGlass = false;
                double blur = 0;

                if (GetIgnoreCase(JsonNode.Parse(File.ReadAllText(jsonPath)), "katmanlar") is JsonArray layers)
                {
                    foreach (JsonNode layer in layers)
                    {
                        JsonNode visible = GetIgnoreCase(layer, "gorunur");

                        if (visible == null || visible.GetValue<bool>())
                        {
                            JsonNode glass = GetIgnoreCase(layer, "cam");

                            if (string.Equals(GetString(glass, "tur"), "buzlu", StringComparison.Ordinal))
                            {
                                hasFrostedGlass = true;
                                blur = Math.Max(blur, GetDouble(glass, "bulanik", 18.0));
                            }
                        }
                    }
                }

                _frostedGlassTemplateCache[templateId] = (writeTime, hasFrostedGlass, blur);
                return (hasFrostedGlass, blur);
            }
            catch
            {
                return (false, 0);
            }
        }

        /// <summary>
        /// Parses the data as a JSON object; blank, invalid or non-object input becomes an empty
        /// object. It sets the given flag to true and serialises the result compactly. It returns
        /// the UTF-8 bytes in Base64 as the only property, "selvabex64". For example, empty input
        /// with flag "X" encodes {"X":true}.
        /// </summary>
        private static string TemplateDataWithFlag(string plainJson, string flag)
        {
            JsonObject data;

            try
            {
                data = JsonNode.Parse(string.IsNullOrWhiteSpace(plainJson) ? "{}" : plainJson) as JsonObject
                    ?? new JsonObject();
            }
            catch
            {
                data = new JsonObject();
            }

            data[flag] = true;
            string json = data.ToJsonString(new JsonSerializerOptions { WriteIndented = false });

            return "{\"selvabex64\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(json)) + "\"}";
        }

        /// <summary>
        /// Tries four key layers, starting at FrostedGlassKjPoolStart and going up in steps of 2,
        /// because the layer right above each key holds that session's blurred copy. With a start
        /// of S the candidates are S, S+2, S+4 and S+6. It returns null when every one is used by a
        /// registered session.
        /// </summary>
        private int? FreeFrostedGlassKjKeyLayer()
        {
            HashSet<int> usedLayers = _frostedGlassByTemplateLayer.Values
                .Select(s => s.KeyLayer)
                .ToHashSet();

            for (int i = 0; i < 4; i++)
            {
                int keyLayer = FrostedGlassKjPoolStart + i * 2;

                if (!usedLayers.Contains(keyLayer))
                    return keyLayer;
            }

            return null;
        }

        /// <summary>
        /// A program copy can only be made for a playing item that is not filler, not a live source
        /// and has a play path. The out item is set to the current item even when the answer is
        /// false.
        /// </summary>
        private bool CanBlurCurrentProgram(out PlaylistItem item)
        {
            item = _currentPlayingItem;

            return item != null
                && !_fillerActive
                && !IsLiveSourceItem(item)
                && !string.IsNullOrWhiteSpace(GetPlayPath(item));
        }

        /// <summary>
        /// Asks the engine for a layer's INFO with a 2 s timeout and reads the first group of
        /// ForegroundTimeRegex as invariant-culture seconds. A missing match, an unparsable number
        /// or any exception gives null.
        /// </summary>
        private async Task<double?> GetEngineLayerSecondsAsync(int channel, int layer)
        {
            try
            {
                string response = await _engine.SendAsync($"INFO {channel}-{layer}", TimeSpan.FromSeconds(2));
                Match match = ForegroundTimeRegex.Match(response);

                if (match.Success &&
                    double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds))
                    return seconds;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Loads the program file into the background of the layer above the key, seeked ahead by a
        /// lead time, so that it is in step with the program when it starts. It makes up to 3
        /// attempts and stops as soon as the item changes or the engine disconnects. When the
        /// program is paused no lead is added, and it returns as soon as the load succeeds.
        /// </summary>
        private async Task<bool> PrepareFrostedGlassBlurAsync(FrostedGlassSession s, PlaylistItem item)
        {
            int blurLayer = s.KeyLayer + 1;
            string path = Amcp.Quote(GetPlayPath(item));
            double lead = _frostedGlassLeadSeconds;

            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (!ReferenceEquals(item, _currentPlayingItem) || !_engine.IsConnected)
                    return false;

                Stopwatch clock = Stopwatch.StartNew();

                double? engineSeconds = await GetEngineLayerSecondsAsync(s.Channel, EngineLayers.ProgramVideo);
                // If the engine cannot report the position, the locally tracked elapsed time is
                // used.
                double programSeconds = engineSeconds ?? GetCurrentElapsed().TotalSeconds;
                // Half of the INFO round trip is taken as the delay between the engine's reading
                // and its arrival here, and is subtracted from the wait below.
                double halfQueryMs = clock.Elapsed.TotalMilliseconds / 2.0;
                clock.Restart();

                bool paused = _isPaused;
                int frame = PlaylistSecondsToFrame(item, programSeconds + (paused ? 0 : lead));

                string response = await _engine.SendAsync(
                    $"LOADBG {s.Channel}-{blurLayer} {path} SEEK {frame} VF {Amcp.Quote(s.Filter)}");

                if (!IsEngineSuccess(response))
                {
                    AppLog.Warn("Buzlu cam için program kopyası hazırlanamadı: " + response.Trim());
                    return false;
                }

                double loadSeconds = clock.Elapsed.TotalSeconds;
                // The shared lead adapts to the latest load time: load × 1.4 + 0.35 s, clamped to
                // 0.8 to 6 s. For example, a 1 s load gives 1.75 s, which the next call then
                // starts from.
                _frostedGlassLeadSeconds = Math.Clamp(loadSeconds * 1.4 + 0.35, 0.8, 6.0);

                if (paused)
                    return true;

                // Waits out whatever remains of the lead. For example, lead 1.0 s, half query 20
                // ms and a 1200 ms load give −220 ms. That is too late, so the shared lead becomes
                // 1.2 × 1.4 + 0.35 = 2.03 s and the next attempt uses 2.53 s.
                double waitMs = lead * 1000.0 - halfQueryMs - clock.Elapsed.TotalMilliseconds;

                if (waitMs < 0)
                {
                    lead = Math.Min(8.0, _frostedGlassLeadSeconds + 0.5);
                }
                else
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(waitMs));
                    // After the wait the copy only counts as ready if the same item is still on
                    // air.
                    return ReferenceEquals(item, _currentPlayingItem);
                }
            }

            AppLog.Warn("Buzlu cam: program kopyası zamanında hazırlanamadı; cam süt cam olarak kalır.");
            return false;
        }

        private async Task<bool> PlayPreparedFrostedGlassBlurAsync(FrostedGlassSession s, PlaylistItem item)
        {
            int blurLayer = s.KeyLayer + 1;

            // The copy is only started if this session is still the one registered for its
            // template layer and the item has not changed. Otherwise the blur layer is cleared,
            // unless another session uses the same channel and key layer, and false is returned.
            if (!(_frostedGlassByTemplateLayer.TryGetValue(s.TemplateLayer, out FrostedGlassSession current) && ReferenceEquals(current, s)) ||
                !ReferenceEquals(item, _currentPlayingItem))
            {
                if (!_frostedGlassByTemplateLayer.Values.Any(x =>
                        !ReferenceEquals(x, s) && x.Channel == s.Channel && x.KeyLayer == s.KeyLayer))
                {
                    await _engine.SendAsync($"CLEAR {s.Channel}-{blurLayer}");
                }

                return false;
            }

            string response = await _engine.SendAsync($"PLAY {s.Channel}-{blurLayer}");

            if (!IsEngineSuccess(response))
            {
                AppLog.Warn("Buzlu cam için program kopyası başlatılamadı: " + response.Trim());
                return false;
            }

            // Recording the item is what lets SyncFrostedGlassAsync notice a later program change
            // and clear this copy.
            s.ProgramItem = item;
            s.BlurActive = true;
            s.Paused = false;

            // A copy started while the program is paused is paused at once, and s.Paused records
            // this for the pause sync.
            if (_isPaused)
            {
                await _engine.SendAsync($"PAUSE {s.Channel}-{blurLayer}");
                s.Paused = true;
            }

            return true;
        }

        /// <summary>
        /// Logs, in milliseconds, how far the copy runs from the program. For example, 10.52 s
        /// against 10.50 s logs 20 ms. Nothing is logged if either query fails.
        /// </summary>
        private async Task LogFrostedGlassOffsetAsync(FrostedGlassSession s)
        {
            double? programSeconds = await GetEngineLayerSecondsAsync(s.Channel, EngineLayers.ProgramVideo);
            double? blurSeconds = await GetEngineLayerSecondsAsync(s.Channel, s.KeyLayer + 1);

            if (programSeconds.HasValue && blurSeconds.HasValue)
            {
                AppLog.Info(
                    $"Buzlu cam: program kopyası başladı (fark {(blurSeconds.Value - programSeconds.Value) * 1000.0:0} ms, hazırlık payı {_frostedGlassLeadSeconds:0.0} sn, {s.Filter}).");
            }
        }

        /// <summary>
        /// Starts the copy for a running copy-based session. If preparation fails, any partly
        /// loaded copy is cleared, unless another session shares the same channel and key layer.
        /// Errors from that clear are ignored.
        /// </summary>
        private async Task StartFrostedGlassBlurAsync(FrostedGlassSession s)
        {
            if (!CanBlurCurrentProgram(out PlaylistItem item) || item == null)
                return;

            if (await PrepareFrostedGlassBlurAsync(s, item))
            {
                if (await PlayPreparedFrostedGlassBlurAsync(s, item))
                    await LogFrostedGlassOffsetAsync(s);
            }
            else if (!_frostedGlassByTemplateLayer.Values.Any(x =>
                         !ReferenceEquals(x, s) && x.Channel == s.Channel && x.KeyLayer == s.KeyLayer))
            {
                try
                {
                    await _engine.SendAsync($"CLEAR {s.Channel}-{s.KeyLayer + 1}");
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Puts a frosted template on air on channel 1. False means the template has no frosted
        /// glass, the engine is disconnected, no usable key layer exists, or a step failed and the
        /// session was removed. Any earlier session on the template layer is stopped first. The key
        /// layer must sit above the program video, with its copy layer below the template. For
        /// example, key 20 and template 22 pass, but template 21 is rejected because 20 + 1 ≥ 21.
        /// </summary>
        private async Task<bool> PlayTemplateWithFrostedGlassAsync(int channel, int templateLayer, int? keyLayer, string templateId, string plainJson)
        {
            if (channel != 1 || !_engine.IsConnected)
                return false;

            var (hasFrostedGlass, blur) = GetTemplateFrostedGlass(templateId);

            if (!hasFrostedGlass)
                return false;

            await StopFrostedGlassAsync(templateLayer, false);

            int? resolvedKeyLayer = keyLayer ?? FreeFrostedGlassKjKeyLayer();

            if (!resolvedKeyLayer.HasValue || resolvedKeyLayer.Value <= EngineLayers.ProgramVideo || resolvedKeyLayer.Value + 1 >= templateLayer)
                return false;

            var s = new FrostedGlassSession
            {
                Channel = channel,
                TemplateLayer = templateLayer,
                KeyLayer = resolvedKeyLayer.Value,
                TemplateId = templateId,
                Filter = FrostedGlassFilterFor(blur),
                Starting = true
            };

            string name = Amcp.Quote(TemplateEngineName(templateId));

            try
            {
                // The mask copy is added with play-on-load 0, so it waits for the shared PLAY
                // further down.
                string response = await _engine.SendAsync(
                    $"CG {channel}-{s.KeyLayer} ADD 1 {name} 0 {Amcp.Quote(TemplateDataWithFlag(plainJson, "selvabexMaske"))}");

                if (!IsEngineSuccess(response))
                    return false;

                // The backdrop support is probed while still unknown (null). The first answer is
                // kept in _engineSupportsBackdrop, so after one rejection later sessions go
                // straight to the program-copy path.
                if (_engineSupportsBackdrop != false)
                {
                    string level = BackdropLevelFor(blur).ToString("0.##", CultureInfo.InvariantCulture);
                    string backdropResponse = await _engine.SendAsync($"MIXER {channel}-{s.KeyLayer} BACKDROP {level}");

                    s.Gpu = IsEngineSuccess(backdropResponse);
                    _engineSupportsBackdrop = s.Gpu;

                    if (!s.Gpu)
                        AppLog.Warn("Yayın motoru MIXER BACKDROP'u tanımadı; buzlu cam eski yolla (program kopyası) yapılacak: " + backdropResponse.Trim());
                }

                // Without GPU backdrop, the key layer is set as a keyer, so the mask cuts the
                // blurred copy on the layer above it.
                if (!s.Gpu)
                    await _engine.SendAsync($"MIXER {channel}-{s.KeyLayer} KEYER 1");

                // The session is registered before the main template is added, so every later
                // failure path can remove it through StopFrostedGlassAsync.
                _frostedGlassByTemplateLayer[templateLayer] = s;

                response = await _engine.SendAsync(
                    $"CG {channel}-{templateLayer} ADD 1 {name} 0 {Amcp.Quote(TemplateDataWithFlag(plainJson, "selvabexArkaBulanik"))}");

                if (!IsEngineSuccess(response))
                {
                    await StopFrostedGlassAsync(templateLayer, false);
                    return false;
                }

                s.BlurPx = blur;

                PlaylistItem item = null;
                // Only copy-based sessions prepare a copy here. GPU sessions, or copies that could
                // not be prepared, get a short fixed wait instead, and SyncFrostedGlassAsync can
                // start the copy later.
                bool blurReady = !s.Gpu && CanBlurCurrentProgram(out item) && item != null;

                if (blurReady)
                    blurReady = await PrepareFrostedGlassBlurAsync(s, item);

                if (!blurReady)
                    await Task.Delay(s.Gpu ? 250 : 400);

                if (blurReady && item != null)
                    await PlayPreparedFrostedGlassBlurAsync(s, item);

                // Mask and template are started one right after the other, so they appear
                // together.
                await _engine.SendAsync($"CG {channel}-{s.KeyLayer} PLAY 1");
                response = await _engine.SendAsync($"CG {channel}-{templateLayer} PLAY 1");

                if (!IsEngineSuccess(response))
                {
                    await StopFrostedGlassAsync(templateLayer, false);

                    try
                    {
                        await _engine.SendAsync($"STOP {channel}-{templateLayer}");
                    }
                    catch
                    {
                    }

                    return false;
                }

                // A GPU session counts as active once playing. For a copy-based session the offset
                // is only logged when its copy actually started, and the log runs in the
                // background.
                if (s.Gpu)
                    s.BlurActive = true;
                else if (s.BlurActive)
                    _ = LogFrostedGlassOffsetAsync(s);

                return true;
            }
            catch (Exception ex)
            {
                AppLog.Warn(ex, "Buzlu camlı şablon yayına alınamadı.");
                await StopFrostedGlassAsync(templateLayer, false);
                return false;
            }
            finally
            {
                // Clearing Starting in every outcome hands the session back to
                // SyncFrostedGlassAsync, which skips sessions that are starting.
                s.Starting = false;
            }
        }

        /// <summary>
        /// Starts the copy for a registered copy-based session that is neither active nor starting.
        /// Starting stays set for the whole attempt, so repeated sync passes cannot start a second
        /// copy for the same session. All errors are swallowed.
        /// </summary>
        private async Task BeginFrostedGlassBlurAsync(int templateLayer)
        {
            if (_frostedGlassByTemplateLayer.TryGetValue(templateLayer, out FrostedGlassSession s) &&
                !s.Gpu && !s.BlurActive && !s.Starting)
            {
                s.Starting = true;

                try
                {
                    await StartFrostedGlassBlurAsync(s);
                }
                catch
                {
                }
                finally
                {
                    s.Starting = false;
                }
            }
        }

        /// <summary>
        /// Sends new data only to the mask copy on the key layer, with the same mask flag it was
        /// added with. A template layer without a session is ignored, and errors are swallowed.
        /// </summary>
        private async Task UpdateFrostedGlassAsync(int templateLayer, string plainJson)
        {
            if (!_frostedGlassByTemplateLayer.TryGetValue(templateLayer, out FrostedGlassSession s))
                return;

            try
            {
                await _engine.SendAsync(
                    $"CG {s.Channel}-{s.KeyLayer} UPDATE 1 {Amcp.Quote(TemplateDataWithFlag(plainJson, "selvabexMaske"))}");
            }
            catch
            {
            }
        }

        /// <summary>
        /// The session is removed before any command is sent, so a copy still being prepared sees
        /// it is gone and does not start. With animation on a connected engine, the mask plays its
        /// out step and the clear runs in the background after outMs. Otherwise everything is
        /// cleared at once.
        /// </summary>
        private async Task StopFrostedGlassAsync(int templateLayer, bool animate, int outMs = 0)
        {
            if (!_frostedGlassByTemplateLayer.TryGetValue(templateLayer, out FrostedGlassSession s))
                return;

            _frostedGlassByTemplateLayer.Remove(templateLayer);

            try
            {
                if (animate && _engine.IsConnected)
                {
                    await _engine.SendAsync($"CG {s.Channel}-{s.KeyLayer} STOP 1");

                    _ = ClearFrostedGlassAfterOutAsync(s, outMs);

                    return;
                }

                await ClearFrostedGlassAfterOutAsync(s, 0);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reconciles copy-based sessions with the current program. A copy whose item changed, or
        /// that can no longer be blurred, is cleared. An inactive session that could be blurred is
        /// started in the background. An active copy is paused or resumed to match the program.
        /// Sessions that are starting or use the GPU are left alone.
        /// </summary>
        private async Task SyncFrostedGlassAsync()
        {
            if (_frostedGlassByTemplateLayer.Count == 0 || !_engine.IsConnected)
                return;

            // A snapshot is iterated because the awaited commands and background starts can change
            // the dictionary during the loop.
            foreach (FrostedGlassSession s in _frostedGlassByTemplateLayer.Values.ToList())
            {
                try
                {
                    if (s.Starting || s.Gpu)
                        continue;

                    bool canBlur = CanBlurCurrentProgram(out PlaylistItem item);

                    if (s.BlurActive && (!canBlur || !ReferenceEquals(item, s.ProgramItem)))
                    {
                        await _engine.SendAsync($"CLEAR {s.Channel}-{s.KeyLayer + 1}");
                        s.BlurActive = false;
                        s.ProgramItem = null;
                    }

                    if (!s.BlurActive)
                    {
                        if (canBlur)
                            _ = BeginFrostedGlassBlurAsync(s.TemplateLayer);

                        continue;
                    }

                    if (s.BlurActive && s.Paused != _isPaused)
                    {
                        await _engine.SendAsync($"{(_isPaused ? "PAUSE" : "RESUME")} {s.Channel}-{s.KeyLayer + 1}");
                        s.Paused = _isPaused;
                    }
                }
                catch
                {
                }
            }
        }

        #endregion
    }
}
