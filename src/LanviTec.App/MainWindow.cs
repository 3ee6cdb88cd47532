/*
 * Drives the KJ preview channel and web-template KJs by sending AMCP command strings through
 * `_engine` and keeping several window fields in step. Preview copies of items go to channel 4,
 * while on-air template and video commands target channel 1 or a caller-chosen channel. A
 * one-second dedup timer hides a preview layer while the same layer is on air. Template play and
 * stop bump a per channel-layer generation counter so delayed clean-up can detect newer work. The
 * video part keeps the preview slider in frames, `StartSeconds` in seconds and a countdown of
 * remaining time, and uses `_isLoadingKjVideoTimeline` to mark slider changes made by code.
 */
using System.Collections.Concurrent;
using LanviTec.App.Core.Engine;
using LanviTec.App.Core.Kj;
using LanviTec.App.Core.Logging;
using LanviTec.App.Helpers;
using System.Web;
using System.IO;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using LanviTec.App.Models;
using Microsoft.Win32;
using MessageBox = LanviTec.App.Views.Common.AppMessageBox;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace LanviTec.App;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds the preview channel in a fixed order: embed the preview screen, send the current
    /// program as background, then apply the action-safe overlay. The placeholder is hidden only
    /// when all three steps succeed, because any exception skips that line.
    /// </summary>
    private async Task RefreshKjPreviewBackgroundOnlyAsync()
    {
        // Without an engine connection no AMCP command can be sent, so there is nothing to
        // refresh.
        if (!_engine.IsConnected)
            return;

        if (!IsKjPanelShown())
            return;

        try
        {
            TryEmbedKjPreviewScreen(false);
            await SendCurrentProgramToKjPreviewBackgroundAsync();
            await ApplyKjActionSafeOverlayAsync();

            KjPreviewPlaceholderText.Visibility = Visibility.Collapsed;
        }
        catch
        {
            // Önizleme yenileme asla ana akışı bozmasın.
        }
    }

    /// <summary>
    /// Fire-and-forget wrapper for UI handlers. Being `async void`, an unhandled exception here
    /// would not reach the caller, so failures are logged as a warning instead.
    /// </summary>
    private async void RefreshKjPreviewIfVisible()
    {
        try
        {
            if (!IsKjPanelShown())
                return;

            await RefreshKjPreviewBackgroundOnlyAsync();
        }
        catch (Exception ex)
        {
            AppLog.Warn(ex, "KJ önizlemesi yenilenemedi.");
        }
    }

    /// <summary>
    /// Copies an item's visual, text and template settings into a new object whose `Channel` is
    /// forced to 4. `IsOnAir` and `StartSeconds` are not copied, so they keep whatever values the
    /// new object is created with. Because reference-typed values are assigned directly, the copy
    /// shares them with the source.
    /// </summary>
    private KjItem CloneKjItemForPreview(KjItem source)
    {
        return new KjItem
        {
            Id = source.Id,
            Type = source.Type,
            Name = source.Name,
            Source = source.Source,
            ThumbnailPath = source.ThumbnailPath,
            Channel = 4,
            Layer = source.Layer,
            IsLoop = source.IsLoop,
            Opacity = source.Opacity,
            Zoom = source.Zoom,
            ZoomX = source.ZoomX,
            ZoomY = source.ZoomY,
            PanX = source.PanX,
            PanY = source.PanY,
            Rotation = source.Rotation,
            CropX1 = source.CropX1,
            CropY1 = source.CropY1,
            CropX2 = source.CropX2,
            CropY2 = source.CropY2,
            Red = source.Red,
            Green = source.Green,
            Blue = source.Blue,
            Saturation = source.Saturation,
            Hue = source.Hue,
            Temperature = source.Temperature,
            Tint = source.Tint,
            Lut = source.Lut,
            LutStrength = source.LutStrength,
            ChromaEnabled = source.ChromaEnabled,
            ChromaColor = source.ChromaColor,
            ChromaTolerance = source.ChromaTolerance,
            ChromaSoftness = source.ChromaSoftness,
            ChromaSpill = source.ChromaSpill,
            FxBlur = source.FxBlur,
            FxSharpen = source.FxSharpen,
            FxGlow = source.FxGlow,
            FxShadowX = source.FxShadowX,
            FxShadowY = source.FxShadowY,
            FxShadowBlur = source.FxShadowBlur,
            FxShadowOpacity = source.FxShadowOpacity,
            FxVignette = source.FxVignette,
            FxSepia = source.FxSepia,
            FxPixelate = source.FxPixelate,
            FxNegative = source.FxNegative,
            Alpha = source.Alpha,
            EffectName = source.EffectName,
            EffectStrength = source.EffectStrength,
            Text = source.Text,
            TextLine1 = source.TextLine1,
            TextLine2 = source.TextLine2,
            TextColor = source.TextColor,
            BackgroundColor = source.BackgroundColor,
            TextFontSize = source.TextFontSize,
            TextFontFamily = source.TextFontFamily,
            TextShadowEnabled = source.TextShadowEnabled,
            TextShadowColor = source.TextShadowColor,
            TextShadowOffsetX = source.TextShadowOffsetX,
            TextShadowOffsetY = source.TextShadowOffsetY,
            TextShadowBlur = source.TextShadowBlur,
            TemplateData = source.TemplateData,
            TemplateOutMs = source.TemplateOutMs
        };
    }

    /// <summary>
    /// Routed items are the non-null, non-fixed items that are not web templates ("sablon"). Only
    /// these take part in the preview-hiding logic below.
    /// </summary>
    private bool IsRoutedKjItem(KjItem item) => item is not null && !IsFixedKjItem(item) && item.Type != "sablon";

    private bool IsKjPreviewLayerHidden(int layer) => _kjPreviewHiddenLayers.Contains(layer);

    /// <summary>
    /// Creates the one-second timer only once. The `-=` before the `+=` makes repeated calls keep a
    /// single handler subscription instead of stacking duplicate ticks.
    /// </summary>
    private void StartKjPreviewDedup()
    {
        if (_kjPreviewDedupTimer is null)
            _kjPreviewDedupTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        _kjPreviewDedupTimer.Tick -= KjPreviewDedupTick;
        _kjPreviewDedupTimer.Tick += KjPreviewDedupTick;
        _kjPreviewDedupTimer.Start();
    }

    /// <summary>
    /// `_kjPreviewDedupRunning` guards against overlap: this `async void` tick can still be
    /// awaiting engine replies when the next tick fires, and a second pass must not start then.
    /// </summary>
    private async void KjPreviewDedupTick(object? sender, EventArgs e)
    {
        if (_kjPreviewDedupRunning || !_engine.IsConnected)
            return;

        _kjPreviewDedupRunning = true;
        try
        {
            // Iterates over a snapshot (`ToList`), so the awaits below can run without enumerating
            // `_kjItems` while it is being changed.
            foreach (var item in _kjItems.Where(IsRoutedKjItem).ToList())
            {
                // A layer must be hidden on the preview channel when the item is on air and the
                // same layer is loaded in preview. Setting opacity to 0 hides it without unloading
                // the clip.
                var shouldHide = item.IsOnAir && _activeKjPreviewLayers.Contains(item.Layer);
                var isHidden = _kjPreviewHiddenLayers.Contains(item.Layer);

                if (shouldHide && !isHidden)
                {
                    _kjPreviewHiddenLayers.Add(item.Layer);
                    await _engine.SendAsync($"MIXER 4-{item.Layer} OPACITY 0");
                }
                else if (!shouldHide && isHidden)
                {
                    // Several items can share a layer, so the layer is un-hidden only when no
                    // routed item on that layer is still on air. The item's full mixer settings
                    // are then re-sent to channel 4, restoring its opacity, but only if the layer
                    // is still active in preview.
                    var onAirStillExists = _kjItems.Any(x => x.Layer == item.Layer && IsRoutedKjItem(x) && x.IsOnAir);
                    if (!onAirStillExists)
                    {
                        _kjPreviewHiddenLayers.Remove(item.Layer);
                        if (_activeKjPreviewLayers.Contains(item.Layer))
                            await ApplyKjMixerSettingsToChannelAsync(item, 4);
                    }
                }
            }
        }
        catch
        {
            // Sessiz geç: bir sonraki timer tick'inde tekrar dener.
        }
        finally
        {
            // Cleared in `finally` so a failed pass still lets the next tick run.
            _kjPreviewDedupRunning = false;
        }
    }


    // ===== Web şablon KJ'leri =====
    internal static string TemplateEngineName(string templateId) => "selvabex-kj/" + templateId;

    /// <summary>
    /// Empty ids and ids that do not match `TemplateIdPattern` throw before the id is used to build
    /// a file path or an engine command.
    /// </summary>
    private static void ValidateTemplateId(string templateId)
    {
        if (string.IsNullOrWhiteSpace(templateId) || !TemplateIdPattern.IsMatch(templateId))
            throw new InvalidOperationException("Geçersiz şablon kimliği.");
    }

    private static string TemplateFilePath(string templateId)
        => Path.Combine(AppPaths.EngineTemplateDirectory, "selvabex-kj", templateId + ".html");

    /// <summary>
    /// Missing or blank data becomes "{}" before encoding. For example, the data {"a":1} is UTF-8
    /// encoded, Base64 encoded and wrapped as the single field of a new JSON object, so quotes and
    /// line breaks in the user data never reach the AMCP parameter as-is.
    /// </summary>
    private static string TemplateDataOrEmpty(KjItem item)
    {
        var data = string.IsNullOrWhiteSpace(item.TemplateData) ? "{}" : item.TemplateData;
        // Şablon verisi tek satırlık BASE64 kapsül içinde iletilir.
        return "{\"selvabex64\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(data)) + "\"}";
    }

    /// <summary>
    /// The key is "channel-layer", for example "1-5". An unseen key starts at 0 and is incremented,
    /// so the first call returns 1 and each later call returns one more.
    /// </summary>
    private int NextTemplateGeneration(int channel, int layer)
    {
        var key = channel + "-" + layer;
        _templateLayerGeneration.TryGetValue(key, out var gen);
        _templateLayerGeneration[key] = ++gen;
        return gen;
    }

    /// <summary>
    /// True only if no play or stop has bumped this channel-layer since the given generation was
    /// taken. An older captured value therefore marks stale delayed work.
    /// </summary>
    private bool IsTemplateGenerationCurrent(int channel, int layer, int generation)
        => _templateLayerGeneration.TryGetValue(channel + "-" + layer, out var gen) && gen == generation;

    private async Task PlayTemplateKjAsync(KjItem item, int channel)
    {
        // The id is validated and its HTML file must exist before anything is sent, so a bad item
        // fails with a readable message instead of an engine error.
        ValidateTemplateId(item.Source);
        if (!File.Exists(TemplateFilePath(item.Source)))
            throw new InvalidOperationException("\"" + item.SafeName + "\" şablonunun dosyası bulunamadı. KJ Studio'da şablonu bir kez kaydedin.");

        // Bumps the generation so any pending clear-after-out from an earlier stop on this layer
        // becomes stale and does not wipe the template that is starting now.
        NextTemplateGeneration(channel, item.Layer);

        // Frosted Glass şablonları ayrı yoldan açılır; açıldıysa normal CG ADD yapılmaz.
        if (await PlayTemplateWithFrostedGlassAsync(channel, item.Layer, null, item.Source, item.TemplateData))
            return;

        // CG ADD on CG layer 1 with play-on-load 1 and the encoded item data. Both the template
        // name and the data are quoted through `Amcp.Quote`.
        var cmd = $"CG {channel}-{item.Layer} ADD 1 {Amcp.Quote(TemplateEngineName(item.Source))} 1 {Amcp.Quote(TemplateDataOrEmpty(item))}";
        var response = await _engine.SendAsync(cmd);
        if (!IsEngineSuccess(response))
            throw new InvalidOperationException("\"" + item.SafeName + "\" şablonu yayın motorunda başlatılamadı: " + response.Trim());
    }

    /// <summary>
    /// Sends new data to the running template. Frosted glass is updated only on channel 1, as it is
    /// in the stop path below.
    /// </summary>
    private async Task UpdateTemplateKjAsync(KjItem item, int channel)
    {
        var response = await _engine.SendAsync($"CG {channel}-{item.Layer} UPDATE 1 {Amcp.Quote(TemplateDataOrEmpty(item))}");
        if (!IsEngineSuccess(response))
            throw new InvalidOperationException("\"" + item.SafeName + "\" güncellenemedi: " + response.Trim());

        if (channel == 1)
            await UpdateFrostedGlassAsync(item.Layer, item.TemplateData);
    }

    /// <summary>
    /// A new generation is taken first, so the delayed layer clear belongs to this stop only. STOP
    /// errors are swallowed so that frosted-glass shutdown and the layer clear still run.
    /// </summary>
    private async Task StopTemplateKjAsync(KjItem item, int channel, bool waitForOut = true)
    {
        var generation = NextTemplateGeneration(channel, item.Layer);
        try { await _engine.SendAsync($"CG {channel}-{item.Layer} STOP 1"); } catch { }

        // Out time: 600 ms when none is set, otherwise the template's value plus 80 ms, clamped to
        // 0..5000. For example, 300 gives 380, and 6000 gives 6080, which is cut to 5000.
        int outMs = Math.Clamp(item.TemplateOutMs <= 0 ? 600 : item.TemplateOutMs + 80, 0, 5000);
        if (channel == 1)
            await StopFrostedGlassAsync(item.Layer, true, outMs);

        // With `waitForOut` false, the clear runs in the background and the caller returns right
        // after STOP. Exceptions from that task are not observed here.
        if (waitForOut)
            await StopTemplateLayerAfterOutAsync(channel, item, generation, outMs);
        else
            _ = StopTemplateLayerAfterOutAsync(channel, item, generation, outMs);
    }


    // ===== Haber bandı: şablon ile aynı motor, ayrı ayarlar =====
    private static bool IsTemplateTicker(KjItem item) => string.Equals(item.Type, "news_ticker", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A source of the form "selvabex-kj:&lt;id&gt;" selects that id directly. Any other source
    /// uses the id chosen in the news-ticker settings. If the chosen template's file is missing, a
    /// fixed built-in id is used instead.
    /// </summary>
    private string TickerTemplateId(KjItem item)
    {
        var source = item.Source ?? "";
        var id = source.StartsWith("selvabex-kj:", StringComparison.Ordinal) ? source.Substring("selvabex-kj:".Length) : _appSettings.NewsTicker.EffectiveTemplateId(AppPaths.EngineTemplateDirectory);
        if (!File.Exists(TemplateFilePath(id))) id = "ikrahaberbandi";
        return id;
    }

    private async Task PlayTemplateTickerAsync(KjItem item, int channel)
    {
        var id = TickerTemplateId(item);
        // Validation runs after the fallback choice, so a settings id that points at an existing
        // file must still match the id pattern.
        ValidateTemplateId(id);
        if (!File.Exists(TemplateFilePath(id))) throw new InvalidOperationException("Haber bandı şablonu bulunamadı. Web sunucusu açılışta kurar; Playout'u yeniden başlatın.");
        NextTemplateGeneration(channel, item.Layer);
        // Without its own out time the ticker gets 900 ms, which the stop path turns into 980 ms.
        if (item.TemplateOutMs <= 0) item.TemplateOutMs = 900;
        // Unlike template KJs, the ticker starts with a fixed encoded payload instead of the
        // item's `TemplateData`.
        var cmd = $"CG {channel}-{item.Layer} ADD 1 {Amcp.Quote(TemplateEngineName(id))} 1 {Amcp.Quote("{\"selvabex64\":\"e30=\"}")}";
        var response = await _engine.SendAsync(cmd);
        if (!IsEngineSuccess(response)) throw new InvalidOperationException("Haber bandı yayın motorunda başlatılamadı: " + response.Trim());
    }

    /// <summary>
    /// Stops the ticker without waiting for its out animation to finish.
    /// </summary>
    private async Task StopNewsTickerLayerAsync(KjItem item, int channel = 1)
        => await StopTemplateKjAsync(item, channel, false);

    /// <summary>
    /// Matches by exact, case-sensitive `Source`. When duplicates exist, the first one in list
    /// order wins.
    /// </summary>
    private KjItem? FindTemplateKj(string templateId)
        => _kjItems.FirstOrDefault(x => x.Type == "sablon" && string.Equals(x.Source, templateId, StringComparison.Ordinal));

    /// <summary>
    /// Returns the existing card for a template id, renaming it, or creates one on a free user
    /// layer. The name falls back to a default when blank, and is trimmed and cut to 120
    /// characters.
    /// </summary>
    private KjItem GetOrCreateTemplateKj(string templateId, string templateName)
    {
        ValidateTemplateId(templateId);
        var existing = FindTemplateKj(templateId);
        var name = string.IsNullOrWhiteSpace(templateName) ? "KJ Şablonu" : templateName.Trim();
        if (name.Length > 120) name = name[..120];

        if (existing is null)
        {
            if (!TryGetFreeUserKjLayer(out var layer))
                throw new InvalidOperationException("KJ listesi dolu. Yeni KJ için kullanılmayan kartları silin.");

            existing = new KjItem
            {
                Type = "sablon",
                Name = name,
                Source = templateId,
                Channel = 1,
                Layer = layer,
                IsOnAir = false,
                IsLoop = false
            };
            // New cards go to the top of the list, and the list is then renormalized so order and
            // layers stay consistent.
            _kjItems.Insert(0, existing);
            NormalizeKjListOrderAndLayers();
        }
        else
        {
            existing.Name = name;
        }

        // The thumbnail is set only when the PNG exists. An existing thumbnail is never cleared
        // when the file is absent.
        var thumb = Path.Combine(AppPaths.DataRoot, "kj-studio", "sablonlar", templateId + ".png");
        if (File.Exists(thumb)) existing.ThumbnailPath = thumb;
        return existing;
    }

    /// <summary>
    /// Only JSON objects are kept: arrays, plain values and null become "{}". The compact JSON may
    /// be at most 262,144 characters, and anything larger throws.
    /// </summary>
    private static string SerializeTemplateData(JsonNode data)
    {
        if (data is not JsonObject) return "{}";
        var json = data.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
        if (json.Length > 262_144) throw new InvalidOperationException("KJ verisi çok büyük.");
        return json;
    }

    /// <summary>
    /// Syncs the top buttons, redraws the list and then persists it, after a change that came from
    /// outside the normal UI path.
    /// </summary>
    private async Task AfterKjRemoteChangeAsync()
    {
        SyncTopKjButtonStates();
        KjItemsListBox.Items.Refresh();
        await SaveKjItemsAsync();
    }


    /// <summary>
    /// Negative input shows as zero. Hours are not wrapped at 24, so 3725.4 s gives "01:02:05" and
    /// 90000 s gives "25:00:00".
    /// </summary>
    private string FormatSeconds(double seconds)
    {
        if (seconds < 0) seconds = 0;
        var time = TimeSpan.FromSeconds(seconds);
        return $"{(int)time.TotalHours:00}:{time.Minutes:00}:{time.Seconds:00}";
    }

    /// <summary>
    /// Slider positions are whole frames. Seconds are multiplied by the preview rate and floored,
    /// and negatives become 0; at a rate of 50, 1.23 s gives frame 61.
    /// </summary>
    private int KjSecondsToFrame(double seconds)
    {
        return Math.Max(0, (int)Math.Floor(seconds * KjVideoPreviewFps));
    }

    /// <summary>
    /// Inverse of the conversion above without rounding, so converting a frame back gives the start
    /// of that frame, not the original seconds.
    /// </summary>
    private double KjFrameToSeconds(double frame)
    {
        return frame / KjVideoPreviewFps;
    }

    private string FormatKjVideoTime(double seconds)
    {
        if (seconds < 0) seconds = 0;
        var totalSeconds = TimeSpan.FromSeconds(seconds);

        if (!_showMillisecondsInCounters)
        {
            // Ayarlar > Sayaç ekranlarında frame/milisaniye gösterimi kapatıldıysa
            // KJ Studio önizleme zamanı da saniye-altı hane göstermez.
            return $"{(int)totalSeconds.TotalHours:00}:{totalSeconds.Minutes:00}:{totalSeconds.Seconds:00}";
        }

        // The fractional second times the preview rate gives the frame within the current second.
        // At a rate of 50, 12.5 s gives frame 25, which is shown as ":25" after the seconds.
        var frame = (int)Math.Floor((seconds - Math.Floor(seconds)) * KjVideoPreviewFps);

        if (frame < 0) frame = 0;
        if (frame >= KjVideoPreviewFps) frame = 24;

        return $"{(int)totalSeconds.TotalHours:00}:{totalSeconds.Minutes:00}:{totalSeconds.Seconds:00}:{frame:00}";
    }

    private void UpdateKjVideoTimelineTexts()
    {
        // The slider holds frames, so both its value and its maximum are converted back to seconds
        // before formatting.
        var currentSeconds = KjFrameToSeconds(KjVideoTimelineSlider.Value);
        var totalSeconds = KjFrameToSeconds(KjVideoTimelineSlider.Maximum);
        var remainingSeconds = Math.Max(0, totalSeconds - currentSeconds);

        KjVideoCurrentTimeText.Text = FormatKjVideoTime(currentSeconds);
        KjVideoTotalTimeText.Text = FormatKjVideoTime(totalSeconds);

        // The remaining-time text is blank when the total is zero, that is, when the duration is
        // unknown.
        if (KjVideoRemainingTimeText is not null)
            KjVideoRemainingTimeText.Text = totalSeconds > 0 ? "kalan " + FormatKjVideoTime(remainingSeconds) : "";
    }

    /// <summary>
    /// Durations are cached per source path. A failed probe returns 0 without caching, so the next
    /// call probes again.
    /// </summary>
    private async Task<double> GetKjVideoDurationSecondsAsync(KjItem item)
    {
        if (string.IsNullOrWhiteSpace(item.Source)) return 0;

        if (_kjVideoDurationCache.TryGetValue(item.Source, out var cached))
            return cached;

        try
        {
            var media = await _ffprobe.AnalyzeAsync(item.Source);
            var durationSeconds = media.DurationSeconds;
            if (durationSeconds < 0) durationSeconds = 0;
            _kjVideoDurationCache[item.Source] = durationSeconds;
            return durationSeconds;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Works like the duration lookup, but a missing path, a non-positive rate or a probe failure
    /// all fall back to `KjVideoFps`. Only a successful probe is cached.
    /// </summary>
    private async Task<double> GetKjVideoFpsAsync(KjItem item)
    {
        if (string.IsNullOrWhiteSpace(item.Source)) return KjVideoFps;

        if (_kjVideoFpsCache.TryGetValue(item.Source, out var cached))
            return cached;

        try
        {
            var media = await _ffprobe.AnalyzeAsync(item.Source);
            var fps = media.Fps;
            if (fps <= 0) fps = KjVideoFps;
            _kjVideoFpsCache[item.Source] = fps;
            return fps;
        }
        catch
        {
            return KjVideoFps;
        }
    }

    /// <summary>
    /// Non-video items just hide the player panel. For video, the slider is rebuilt from the probed
    /// duration and the item's stored start point, and the preview state is reset to unloaded and
    /// paused.
    /// </summary>
    private async Task LoadKjVideoTimelineAsync(KjItem item)
    {
        if (item.Type != "video")
        {
            KjVideoPlayerPanel.Visibility = Visibility.Collapsed;
            return;
        }

        KjVideoPlayerPanel.Visibility = Visibility.Visible;
        // The flag stays set while the slider is moved by code, so `ValueChanged` does not rewrite
        // `StartSeconds` from intermediate values. `finally` clears it even if probing throws.
        _isLoadingKjVideoTimeline = true;

        try
        {
            _kjVideoPreviewDuration = await GetKjVideoDurationSecondsAsync(item);
            if (_kjVideoPreviewDuration < 0) _kjVideoPreviewDuration = 0;

            // Remaining time counts from the stored start point. For example, with a 30 s clip and
            // `StartSeconds` 12, 18 s remain.
            _kjVideoPreviewRemaining = Math.Max(0, _kjVideoPreviewDuration - item.StartSeconds);

            // Serbest önizleme çubuğu
            KjVideoTimelineSlider.Minimum = 0;
            KjVideoTimelineSlider.Maximum = KjSecondsToFrame(_kjVideoPreviewDuration);
            KjVideoTimelineSlider.Value = KjSecondsToFrame(item.StartSeconds);

            KjLoopCheckBox.IsChecked = item.IsLoop;

            _isKjVideoPreviewLoaded = false;
            _isKjVideoPreviewPlaying = false;
            _isKjVideoPaused = true;
            SetKjVideoPauseButton(false);

            UpdateKjVideoTimelineTexts();
        }
        finally
        {
            _isLoadingKjVideoTimeline = false;
        }
    }

    /// <summary>
    /// Seeking needs the clip loaded on this preview layer. If it is not loaded, the clip is loaded
    /// instead, and the load seeks to the slider's current frame.
    /// </summary>
    private async Task SeekSelectedVideoKjPreviewAsync(double seconds)
    {
        if (_selectedKjItem is null) return;
        if (_selectedKjItem.Type != "video") return;
        if (!_engine.IsConnected) return;

        // Video önizlemede yüklü değilse önce seçilen konumdan yüklenir.
        if (!_isKjVideoPreviewLoaded || !_activeKjPreviewLayers.Contains(_selectedKjItem.Layer))
        {
            await LoadSelectedVideoKjToPreviewAsync();
            return;
        }

        // The target is clamped to 0..duration when the duration is known. For a 10 s clip, 12 s
        // becomes 10 s and −1 s becomes 0.
        seconds = Math.Max(0, seconds);
        if (_kjVideoPreviewDuration > 0 && seconds > _kjVideoPreviewDuration)
            seconds = _kjVideoPreviewDuration;

        var frame = KjSecondsToFrame(seconds);
        var channelLayer = $"4-{_selectedKjItem.Layer}";
        _selectedKjItem.StartSeconds = seconds;
        _kjVideoPreviewRemaining = Math.Max(0, _kjVideoPreviewDuration - seconds);

        // The slider is moved under the loading flag so the handler does not process this change a
        // second time.
        _isLoadingKjVideoTimeline = true;
        KjVideoTimelineSlider.Value = frame;
        _isLoadingKjVideoTimeline = false;

        var response = await _engine.SendAsync($"CALL {channelLayer} SEEK {frame}");
        if (!IsEngineSuccess(response))
        {
            LanviTec.App.Core.Logging.AppLog.Warn($"Video KJ konumlanamadı: CALL {channelLayer} SEEK {frame} -> {response}");
            MessageBox.Show("Video seçilen yere götürülemedi. Videoyu yeniden önizlemeye yükleyip tekrar deneyin.", "Video KJ");
            return;
        }

        // When preview is not playing, a PAUSE after the seek keeps the picture still on the
        // chosen frame.
        if (!_isKjVideoPreviewPlaying)
        {
            await _engine.SendAsync($"PAUSE {channelLayer}");
            _isKjVideoPaused = true;
            SetKjVideoPauseButton(false);
        }

        UpdateKjVideoTimelineTexts();
        await SaveKjItemsAsync();
    }

    /// <summary>
    /// Loads the selected video onto channel 4 over the current program background, seeks to the
    /// slider position, applies the item's mixer settings and marks the layer active. The result is
    /// a paused, ready preview.
    /// </summary>
    private async Task LoadSelectedVideoKjToPreviewAsync()
    {
        if (_selectedKjItem is null) return;
        if (_selectedKjItem.Type != "video") return;
        if (!_engine.IsConnected) return;

        TryEmbedKjPreviewScreen(false);
        await SendCurrentProgramToKjPreviewBackgroundAsync();

        // Items with spatial effects play their original file with no extra arguments. Otherwise
        // `ResolveForPlay` may return a different path together with extra AMCP arguments, which
        // are appended to LOAD.
        var colorExtras = LanviTec.App.Core.Media.ColorExtras.From(_selectedKjItem);
        var colorResolved = colorExtras.HasSpatialEffects
            ? (_selectedKjItem.Source, "", false)
            : LanviTec.App.Core.Media.AlphaClipOptimizer.ResolveForPlay(_selectedKjItem.Source);
        // Backslashes become forward slashes before quoting, so Windows paths reach the engine as
        // forward-slash paths.
        var source = Amcp.Quote(colorResolved.Item1.Replace("\\", "/"));
        var channelLayer = $"4-{_selectedKjItem.Layer}";

        var amcpAddition =
            (_selectedKjItem.IsLoop ? " LOOP" : "")
            + colorResolved.Item2;

        // KJ Studio serbest video zaman çubuğu:
        // slider (frame) serbest değer tutar; AMCP sadece yakın frame'e konumlanır.
        var frame = (int)KjVideoTimelineSlider.Value;
        // The slider's frame becomes the stored start point, so the saved item reopens at the same
        // position.
        var seconds = KjFrameToSeconds(frame);
        _selectedKjItem.StartSeconds = seconds;

        var loadCommand = $"LOAD {channelLayer} {source}{amcpAddition}";
        var loadResponse = await _engine.SendAsync(loadCommand);
        if (!IsEngineSuccess(loadResponse))
        {
            AppLog.Warn("Video KJ önizlemeye yüklenemedi: " + loadCommand + " -> " + loadResponse);
            MessageBox.Show("Video önizlemeye yüklenemedi.\n\nDosyanın yerinde olduğunu ve açılabildiğini kontrol edin:\n" + _selectedKjItem.Source, "Video KJ");
            return;
        }

        // The PAUSE and SEEK are sent only after a short wait that follows a successful LOAD.
        await Task.Delay(100);

        // Önce PAUSE verip SEEK yapıyoruz.
        // Böylece önizleme her zaman timeline'daki seçilen saniyeden başlar.
        await _engine.SendAsync($"PAUSE {channelLayer}");
        await _engine.SendAsync($"CALL {channelLayer} SEEK {frame}");

        await ApplyKjMixerSettingsToChannelAsync(_selectedKjItem, 4);

        // Recording the layer as active lets later seeks skip reloading, and it also makes the
        // dedup timer consider this layer.
        _activeKjPreviewLayers.Add(_selectedKjItem.Layer);

        _isKjVideoPreviewLoaded = true;
        _isKjVideoPreviewPlaying = false;
        _isKjVideoPaused = true;

        _kjVideoPreviewRemaining = Math.Max(0, _kjVideoPreviewDuration - seconds);

        SetKjVideoPauseButton(false);

        UpdateKjVideoTimelineTexts();
        await SaveKjItemsAsync();
    }

    /// <summary>
    /// Each item has at most one deadline, computed as now plus the remaining seconds with
    /// negatives treated as 0. Calling again replaces the deadline. The timer is created once and
    /// started only when idle.
    /// </summary>
    private void TrackKjVideoEnd(KjItem item, double remainingSeconds)
    {
        _kjVideoEndWatch[item] = DateTime.UtcNow.AddSeconds(Math.Max(0d, remainingSeconds));
        if (_kjVideoEndWatchTimer is null)
        {
            _kjVideoEndWatchTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _kjVideoEndWatchTimer.Tick += KjVideoEndWatchTimer_Tick;
        }
        if (!_kjVideoEndWatchTimer.IsEnabled)
            _kjVideoEndWatchTimer.Start();
    }

    /// <summary>
    /// An entry fires once the current time reaches its deadline minus `KjVideoEndMarginSeconds`,
    /// and it is removed whether or not it is acted on. Looping items and items no longer on air
    /// are dropped without handling. A snapshot is iterated so removal is allowed inside the loop.
    /// </summary>
    private async void KjVideoEndWatchTimer_Tick(object? sender, EventArgs e)
    {
        var now = DateTime.UtcNow;
        foreach (var pair in _kjVideoEndWatch.ToArray())
        {
            var item = pair.Key;
            var endAt = pair.Value;
            if (now < endAt.AddSeconds(-KjVideoEndMarginSeconds)) continue;
            _kjVideoEndWatch.Remove(item);
            if (item.IsLoop || !item.IsOnAir) continue;
            await HandleKjVideoFinishedAsync(item);
        }
        // The timer stops when nothing is left to watch, and `TrackKjVideoEnd` restarts it when
        // needed.
        if (_kjVideoEndWatch.Count == 0)
            _kjVideoEndWatchTimer?.Stop();
    }

    /// <summary>
    /// Advances the preview clock by counting down rather than asking the engine. Each tick takes
    /// 0.1 s off the remaining time, and the slider is recomputed as duration minus remaining.
    /// </summary>
    private async void KjVideoTimelineTimer_Tick(object sender, EventArgs e)
    {
        if (_selectedKjItem is null) return;
        if (_selectedKjItem.Type != "video") return;

        // Önyüklenmiş/oynatılmayan video çalınıyor kabul edilmez.
        if (_isKjVideoPaused) return;
        if (!_isKjVideoPreviewPlaying) return;
        if (_isDraggingKjVideoTimeline) return;

        if (_kjVideoPreviewRemaining > 0)
        {
            _kjVideoPreviewRemaining -= 0.1;
            if (_kjVideoPreviewRemaining < 0)
                _kjVideoPreviewRemaining = 0;

            var playedSeconds = _kjVideoPreviewDuration - _kjVideoPreviewRemaining;
            if (playedSeconds < 0) playedSeconds = 0;

            var frame = KjSecondsToFrame(playedSeconds);

            // Yayındaki döngüsüz video için bitiş izlemesini kalan süreye göre güncel tut.
            if (_selectedKjItem.IsOnAir && !_selectedKjItem.IsLoop)
                TrackKjVideoEnd(_selectedKjItem, _kjVideoPreviewRemaining);

            _isLoadingKjVideoTimeline = true;
            // The value is capped at the slider maximum, because flooring the played seconds could
            // otherwise land on a frame beyond the range.
            KjVideoTimelineSlider.Value = Math.Min(frame, KjVideoTimelineSlider.Maximum);
            _isLoadingKjVideoTimeline = false;

            UpdateKjVideoTimelineTexts();

            if (_kjVideoPreviewRemaining <= 0)
            {
                var channelLayer = $"4-{_selectedKjItem.Layer}";

                _kjVideoTimelineTimer.Stop();
                _isKjVideoPreviewPlaying = false;
                _isKjVideoPaused = true;

                // For a looping clip only the UI clock restarts from zero, and no engine command
                // is sent here. The engine clip was loaded with LOOP.
                if (_selectedKjItem.IsLoop)
                {
                    _kjVideoPreviewRemaining = _kjVideoPreviewDuration;

                    _isLoadingKjVideoTimeline = true;
                    KjVideoTimelineSlider.Value = 0;
                    _isLoadingKjVideoTimeline = false;

                    _isKjVideoPreviewPlaying = true;
                    _isKjVideoPaused = false;

                    SetKjVideoPauseButton(true);
                    UpdateKjVideoTimelineTexts();

                    _kjVideoTimelineTimer.Start();
                }
                else
                {
                    // A non-looping clip that reaches the end is stopped on preview and, if it was
                    // on air, on channel 1 too. The item is then reset to start at 0 and saved.
                    await _engine.SendAsync($"STOP {channelLayer}");
                    _activeKjPreviewLayers.Remove(_selectedKjItem.Layer);

                    if (_selectedKjItem.IsOnAir)
                    {
                        // Video normal ON AIR olarak başlatılmışsa bitişte aynı katmanı da kapat.
                        await _engine.SendAsync($"STOP 1-{_selectedKjItem.Layer}");
                        _selectedKjItem.IsOnAir = false;
                    }

                    _isKjVideoPreviewLoaded = false;
                    _isKjVideoPreviewPlaying = false;
                    _isKjVideoPaused = true;

                    _isLoadingKjVideoTimeline = true;
                    KjVideoTimelineSlider.Value = 0;
                    _isLoadingKjVideoTimeline = false;

                    _selectedKjItem.StartSeconds = 0;
                    _kjVideoPreviewRemaining = _kjVideoPreviewDuration;

                    SetKjVideoPauseButton(false);
                    KjItemsListBox.Items.Refresh();
                    UpdateKjVideoTimelineTexts();
                    await SaveKjItemsAsync();
                }
            }
        }
    }

    /// <summary>
    /// Only user-driven changes update the start point and remaining time. Changes made by code
    /// while `_isLoadingKjVideoTimeline` is set return early. No seek is sent here: the seek
    /// happens on mouse release.
    /// </summary>
    private void KjVideoTimelineSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_isLoadingKjVideoTimeline) return;
        if (_selectedKjItem is null || _selectedKjItem.Type != "video") return;
        var seconds = KjFrameToSeconds(KjVideoTimelineSlider.Value);
        _selectedKjItem.StartSeconds = seconds;
        _kjVideoPreviewRemaining = Math.Max(0, _kjVideoPreviewDuration - seconds);
        UpdateKjVideoTimelineTexts();
    }

    /// <summary>
    /// Pauses the clock's slider updates during a drag, so ticks do not fight the user's thumb
    /// position.
    /// </summary>
    private void KjVideoTimelineSlider_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _isDraggingKjVideoTimeline = true;
    }

    /// <summary>
    /// On release, the frame under the thumb is converted to seconds and sought. The drag flag is
    /// cleared only when a video item is selected.
    /// </summary>
    private async void KjVideoTimelineSlider_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_selectedKjItem is null || _selectedKjItem.Type != "video") return;
        _isDraggingKjVideoTimeline = false;

        var seconds = KjFrameToSeconds(KjVideoTimelineSlider.Value);
        await SeekSelectedVideoKjPreviewAsync(seconds);
    }

    /// <summary>
    /// The loop checkbox is copied to the item first, so the LOOP flag in the LOAD command matches
    /// what is on screen.
    /// </summary>
    private async void KjVideoPreviewLoadButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedKjItem is null || _selectedKjItem.Type != "video") return;

        _selectedKjItem.IsLoop = KjLoopCheckBox.IsChecked == true;
        await LoadSelectedVideoKjToPreviewAsync();
    }

    /// <summary>
    /// Resets the slider, the start point and the remaining time to the beginning, then seeks to 0.
    /// If the clip is not loaded, the seek falls back to a full load from frame 0.
    /// </summary>
    private async void KjVideoRestartButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedKjItem is null || _selectedKjItem.Type != "video") return;

        _isLoadingKjVideoTimeline = true;
        KjVideoTimelineSlider.Value = 0;
        _isLoadingKjVideoTimeline = false;

        _selectedKjItem.StartSeconds = 0;
        _kjVideoPreviewRemaining = _kjVideoPreviewDuration;

        await SeekSelectedVideoKjPreviewAsync(0);
        UpdateKjVideoTimelineTexts();
    }
}
