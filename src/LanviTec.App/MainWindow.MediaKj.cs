/*
 * Keeps a per-playlist-item list of media KJ overlays in step with the main KJ panel, decides
 * which copies start enabled, and puts the enabled user items on channel 1 layers according to
 * their type (colour, template, text HTML, web page, video or any other source). After a
 * successful play, the mixer settings are applied, the layer is recorded in
 * _activeMediaKjProgramLayers and its counter in _mediaKjLayerGeneration is bumped. Delayed work,
 * such as the video auto-stop and the stop after a template's out animation, captures that counter
 * and does nothing if the layer was replayed in the meantime. _activeMediaKjTemplateLayers
 * remembers template ids so that clearing can send the template's own stop before the hard STOP. A
 * separate click handler pauses and resumes the selected video KJ on a channel 4 layer.
 */
using LanviTec.App.Core.Engine;
using LanviTec.App.Core.Media;
using LanviTec.App.Core.Playout;
using LanviTec.App.Models;
using LanviTec.App.Services;
using LanviTec.App.Views;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ColorFormat = System.Windows.Media.ColorConverter;
using Timer = System.Windows.Threading.DispatcherTimer;

namespace LanviTec.App;

public partial class MainWindow : Window
{
/// <summary>
/// Toggles the selected video KJ between playing and paused on channel 4. If it is playing, it
/// pauses. Otherwise it seeks to the slider frame and resumes, and falls back to PLAY when RESUME
/// is rejected. _isKjVideoPreviewPlaying, _isKjVideoPaused, the button state and
/// _kjVideoTimelineTimer are kept in step on both paths.
/// </summary>
private async void KjVideoPauseResumeButton_Click(object sender, RoutedEventArgs e)
{
    if (_selectedKjItem == null)
    {
        return;
    }

    // This is an exact, case-sensitive comparison, unlike the trimmed and lower-cased type checks
    // elsewhere, so a type such as "Video" is ignored here.
    if (_selectedKjItem.Type != "video")
    {
        return;
    }

    // The channel 4 layer number is the item's own Layer, so the preview uses the same layer
    // number as the one the item has on channel 1.
    string channelLayer = $"4-{_selectedKjItem.Layer}";

    // Eğer henüz Preview Channel'a yüklenmediyse:
    // ilk kullanımda 1:51 gibi şişmiş süreyi sabitlemek için önce yükle.
    if (!_isKjVideoPreviewLoaded || !_activeKjPreviewLayers.Contains(_selectedKjItem.Layer))
    {
        // The loader runs before the playing flag is read below, so whatever it leaves in
        // _isKjVideoPreviewPlaying decides whether this click pauses or plays.
        await LoadSelectedVideoKjToPreviewAsync();
    }

    if (_isKjVideoPreviewPlaying)
    {
        // The early return after this branch keeps the seek and resume commands from being sent on
        // a pause click.
        await _engine.SendAsync($"PAUSE {channelLayer}");

        _isKjVideoPreviewPlaying = false;
        _isKjVideoPaused = true;

        SetKjVideoPauseButton(false);
        _kjVideoTimelineTimer.Stop();

        return;
    }

    // The slider value is truncated to a whole frame, for example 123.9 becomes frame 123.
    int targetFrame = (int)KjVideoTimelineSlider.Value;

    // Timeline ile oynandıysa kaldığı yerden devam et.
    // Önce SEEK gönderiyoruz. Paused durumda gönderilse bile hedefe gider.
    await _engine.SendAsync($"CALL {channelLayer} SEEK {targetFrame}");

    // Eğer pause ile yüklenmiş durumdaysa RESUME olmayabilir.
    // Hata verirse PLAY ile zorla oynat.
    string resumeResponse = await _engine.SendAsync($"RESUME {channelLayer}");

    if (!IsEngineSuccess(resumeResponse))
    {
        resumeResponse = await _engine.SendAsync($"PLAY {channelLayer}");
    }

    // The flags and the timer are set whatever the PLAY fallback answered, so the UI shows
    // playback even if both commands failed.
    _isKjVideoPreviewPlaying = true;
    _isKjVideoPaused = false;

    SetKjVideoPauseButton(true);
    _kjVideoTimelineTimer.Start();
}
    /// <summary>
    /// Copies every listed property one by one, keeping Id and SourceKjId, so the copy still refers
    /// to the same panel KJ. A property added to MediaKjItem that is not listed here is silently
    /// dropped from clones.
    /// </summary>
    private MediaKjItem CloneMediaKjItem(MediaKjItem source)
    {
        return new MediaKjItem
        {
            Id = source.Id,
            SourceKjId = source.SourceKjId,

            Type = source.Type,
            Name = source.Name,

            Source = source.Source,
            ThumbnailPath = source.ThumbnailPath,

            Channel = source.Channel,
            Layer = source.Layer,

            IsEnabled = source.IsEnabled,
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

            StartSeconds = source.StartSeconds,
            EntrySeconds = source.EntrySeconds,
            EntryFromEnd = source.EntryFromEnd,
            OnAirSeconds = source.OnAirSeconds,

            EffectName = source.EffectName,
            EffectStrength = source.EffectStrength,

            TemplateData = source.TemplateData,
            TemplateOutMs = source.TemplateOutMs
        };
    }

    /// <summary>
    /// Builds a new media KJ from a panel KJ. It gets a fresh Guid Id, and SourceKjId links it back
    /// to the panel item, which is how EnsureMediaKjItemsForPlaylistItem matches them later.
    /// Channel is fixed at 5. A null ThumbnailPath or TemplateData becomes "", and an Alpha of 0 or
    /// below becomes 255. EntrySeconds, EntryFromEnd and OnAirSeconds are not copied, so they keep
    /// MediaKjItem's defaults.
    /// </summary>
    internal static MediaKjItem CreateMediaKjItemFromKjItem(KjItem source, bool isEnabled)
    {
        return new MediaKjItem
        {
            Id = Guid.NewGuid().ToString(),
            SourceKjId = source.Id,

            Type = source.Type,
            Name = source.Name,

            Source = source.Source,
            ThumbnailPath = source.ThumbnailPath ?? "",

            Channel = 5,
            Layer = source.Layer,

            // Artık tüm Ana KJ'ler, Medya KJ içinde görünsün.
            // Enabled değeri sadece ilk oluşturmadaki varsayılan durumu belirler.
            IsEnabled = isEnabled,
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
            Alpha = source.Alpha <= 0 ? 255 : source.Alpha,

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

            StartSeconds = source.StartSeconds,

            EffectName = source.EffectName,
            EffectStrength = source.EffectStrength,

            TemplateData = source.TemplateData ?? "",
            TemplateOutMs = source.TemplateOutMs
        };
    }

    /// <summary>
    /// Adds a copy for each panel KJ the item does not yet have, then removes disabled, non-custom
    /// copies whose panel KJ no longer exists. For example, with panel items A and B, and an item
    /// holding A and a disabled copy of C, B is added and C is removed. If C were enabled or custom
    /// it would stay.
    /// </summary>
    private void EnsureMediaKjItemsForPlaylistItem(PlaylistItem item)
    {
        if (item.MediaKjItems == null)
        {
            item.MediaKjItems = new List<MediaKjItem>();
        }

        // Blank SourceKjIds are left out, so copies that are not linked to the panel never block a
        // panel KJ from being added.
        var existingKjIds = new HashSet<string>(
            item.MediaKjItems
                .Select(x => x.SourceKjId ?? "")
                .Where(x => x.Length > 0),
            StringComparer.Ordinal);

        foreach (var kjItem in _kjItems)
        {
            // A panel KJ with no Id is skipped, because without an Id it could never be matched on
            // a later call and would be added again each time.
            if (string.IsNullOrWhiteSpace(kjItem.Id))
            {
                continue;
            }

            // Existing copies are left as they are, so the user's edits survive and the enabled
            // state is decided only when the copy is first created. The set is not updated inside
            // the loop, so two panel items sharing an Id both get copies.
            if (existingKjIds.Contains(kjItem.Id))
            {
                continue;
            }

            bool shouldStartEnabled = ShouldMediaKjStartEnabled(item, kjItem);

            item.MediaKjItems.Add(CreateMediaKjItemFromKjItem(kjItem, shouldStartEnabled));
        }

        // Ana KJ panelinden silinmiş öğelerin kapalı Medya KJ kopyaları kalmasın.
        // Açık olan ve kullanıcının elle eklediği (custom) öğeler silinmez.
        var panelIds = new HashSet<string>(
            _kjItems.Select(x => x.Id ?? ""),
            StringComparer.Ordinal);

        // Copies with a blank SourceKjId are exempt, so only linked copies can be removed here.
        item.MediaKjItems.RemoveAll(x =>
            !x.IsEnabled &&
            !x.IsCustom &&
            !string.IsNullOrWhiteSpace(x.SourceKjId) &&
            !panelIds.Contains(x.SourceKjId));
    }

    /// <summary>
    /// Playlist öğesine ilk kez eklenen Ana KJ'nin Medya KJ içinde varsayılan olarak açık olup olmayacağını belirler:
    ///  - CANLI LOGO ve HABER BANDI: öğenin kendi ayarını izler
    ///  - NORMAL LOGO / REKLAM LOGO: logo moduna göre, AUTO modda o anki otomatik logo tipine göre açılır
    /// </summary>
    private bool ShouldMediaKjStartEnabled(PlaylistItem item, KjItem kjItem)
    {
        // Compares a trimmed, lower-cased type. For the logo types, a null mode counts as "auto",
        // and any unrecognised mode also falls through to the auto comparison. For example, mode
        // "auto" with _currentAutoLogoType "normal" enables normal_logo and disables ad_logo.
        string type = (kjItem.Type ?? "").Trim().ToLowerInvariant();

        if (type == "live_logo")
        {
            return item.VideoLiveLogoEnabled;
        }

        if (type == "news_ticker")
        {
            return item.VideoNewsTickerEnabled;
        }

        if (type == "normal_logo")
        {
            string mode = (item.VideoLogoMode ?? "auto").Trim().ToLowerInvariant();

            if (mode == "normal")
            {
                return true;
            }

            if (mode == "none")
            {
                return false;
            }

            if (mode == "ad" || mode == "reklam")
            {
                return false;
            }

            // _currentAutoLogoType is compared exactly, without trimming or changing case.
            return _currentAutoLogoType == "normal";
        }

        if (type == "ad_logo")
        {
            string mode = (item.VideoLogoMode ?? "auto").Trim().ToLowerInvariant();

            if (mode == "ad" || mode == "reklam")
            {
                return true;
            }

            if (mode == "none")
            {
                return false;
            }

            if (mode == "normal")
            {
                return false;
            }

            return _currentAutoLogoType == "reklam" || _currentAutoLogoType == "ad";
        }

        // Every other type, such as video, image or text, starts disabled.
        return false;
    }

    /// <summary>
    /// Matches the same four types as IsFixedMediaKjType, after trimming and lower-casing.
    /// </summary>
    private bool IsFixedMediaKjTypeForProgram(string? type)
    {
        type = (type ?? "").Trim().ToLowerInvariant();

        return type == "live_logo"
            || type == "normal_logo"
            || type == "ad_logo"
            || type == "news_ticker";
    }

    /// <summary>
    /// Enabled, non-fixed items are played in ascending Layer order, one at a time, with each play
    /// awaited before the next. Timed items are only registered here, not played.
    /// </summary>
    private async Task ApplyUserMediaKjItemsToProgramAsync(PlaylistItem item)
    {
        if (!_engine.IsConnected)
        {
            return;
        }

        if (item.MediaKjItems == null)
        {
            return;
        }

        List<MediaKjItem> userItems = item.MediaKjItems
            .Where(x => x.IsEnabled)
            .Where(x => !IsFixedMediaKjType(x.Type))
            .OrderBy(x => x.Layer)
            .ToList();

        // This runs after the early returns, so the timed-KJ reset is skipped when the engine is
        // disconnected or the item has no media KJ list.
        ResetTimedKjs(item);

        foreach (MediaKjItem media in userItems)
        {
            if (IsTimedKj(media))
            {
                RegisterTimedKj(item, media);
                continue;
            }

            await PlayMediaKjOnProgramAsync(media);
        }
    }

    /// <summary>
    /// Returns 0 for a null item, a blank source, a negative duration or any exception from the
    /// probe. The caller treats 0 as "no auto-stop".
    /// </summary>
    private async Task<double> GetMediaKjVideoDurationSecondsAsync(MediaKjItem? item)
    {
        if (item == null)
        {
            return 0.0;
        }

        if (string.IsNullOrWhiteSpace(item.Source))
        {
            return 0.0;
        }

        try
        {
            FfprobeService.MediaAnalysisResult analysis =
                await _ffprobe.AnalyzeAsync(item.Source);

            double durationSeconds = analysis.DurationSeconds;

            if (durationSeconds < 0.0)
            {
                durationSeconds = 0.0;
            }

            return durationSeconds;
        }
        catch
        {
            return 0.0;
        }
    }

    /// <summary>
    /// This is async void, so callers do not wait for it and do not see its exceptions. It stops a
    /// non-looping video layer once the rest of the clip has played, unless the layer was cleared
    /// or replayed during the wait.
    /// </summary>
    private async void ScheduleMediaKjAutoStopIfNeeded(MediaKjItem item)
    {
        if (item == null)
        {
            return;
        }

        if (!_engine.IsConnected)
        {
            return;
        }

        if (item.IsLoop)
        {
            return;
        }

        string normalizedType = (item.Type ?? "").Trim().ToLowerInvariant();

        if (normalizedType != "video")
        {
            return;
        }

        int layer = item.Layer;

        if (layer <= 0)
        {
            return;
        }

        // The counter is read before awaiting the probe. PlayMediaKjOnProgramAsync tracks the
        // layer just before calling this, so the value read here belongs to this play.
        int generation =
            _mediaKjLayerGeneration.TryGetValue(layer, out int layerGeneration)
                ? layerGeneration
                : 0;

        double durationSeconds =
            await GetMediaKjVideoDurationSecondsAsync(item);

        if (durationSeconds <= 0.0)
        {
            return;
        }

        double playStartSeconds = item.StartSeconds;

        if (playStartSeconds < 0.0)
        {
            playStartSeconds = 0.0;
        }

        // For a 10 s clip with StartSeconds 4, 6 s remain and the delay is 6200 ms. With
        // StartSeconds 12, the remainder is negative, so the full 10 s is used, giving 10200 ms.
        double remainingSeconds = durationSeconds - playStartSeconds;

        if (remainingSeconds <= 0.0)
        {
            remainingSeconds = durationSeconds;
        }

        // Küçük güvenlik payı.
        int delayMs =
            (int)Math.Ceiling(
                (remainingSeconds * 1000.0) + 200.0);

        await Task.Delay(delayMs);

        try
        {
            // ClearActiveUserMediaKjProgramLayersAsync removes layers from this set, so a clear
            // during the wait cancels the stop.
            if (!_activeMediaKjProgramLayers.Contains(layer))
            {
                return;
            }

            int currentGeneration =
                _mediaKjLayerGeneration.TryGetValue(
                    layer,
                    out int currentLayerGeneration)
                    ? currentLayerGeneration
                    : 0;

            // Aynı layer'a yeni video/item bindiyse eski timer müdahale etmesin.
            if (currentGeneration != generation)
            {
                return;
            }

            // Only the set entry is removed. The generation counter stays as it is, because only
            // TrackActiveUserMediaKjProgramLayer advances it.
            await _engine.SendAsync($"STOP 1-{layer}");
            _activeMediaKjProgramLayers.Remove(layer);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Chooses the play command by normalised type. The colour, web page, video and fallback
    /// branches always apply the mixer settings and track the layer. The text and template branches
    /// do so only when the engine accepts the command. The method also changes the item itself: it
    /// moves Layer off ProgramVideo and rewrites the colour fields.
    /// </summary>
    private async Task PlayMediaKjOnProgramAsync(MediaKjItem item)
    {
        if (!_engine.IsConnected)
        {
            return;
        }

        if (item == null)
        {
            return;
        }

        if (IsFixedMediaKjType(item.Type))
        {
            return;
        }

        // The change is stored on the item, so later plays and mixer commands use KjUserLayerStart
        // as well.
        if (item.Layer == EngineLayers.ProgramVideo)
        {
            item.Layer = KjUserLayerStart;
        }

        string channelLayer = $"1-{item.Layer}";

        string normalizedType =
            item.Type?.Trim().ToLowerInvariant() ?? "";

        // These types need a source, so with a blank one nothing is sent and the layer is not
        // tracked.
        if ((normalizedType == "image" ||
             normalizedType == "video" ||
             normalizedType == "stream" ||
             normalizedType == "web_page" ||
             normalizedType == "ndi") &&
            string.IsNullOrWhiteSpace(item.Source))
        {
            return;
        }

        // BackgroundColor is preferred and Source is the fallback. For example, "00FF00" becomes
        // "#ff00FF00", and that value is written back to both fields.
        if (normalizedType == "color")
        {
            string engineColor =
                NormalizeMediaKjEngineColor(
                    string.IsNullOrWhiteSpace(item.BackgroundColor)
                        ? item.Source
                        : item.BackgroundColor);

            item.BackgroundColor = engineColor;
            item.Source = engineColor;

            await _engine.SendAsync(
                $"PLAY {channelLayer} {Amcp.Quote(engineColor)}");

            await ApplyMediaKjMixerSettingsToProgramAsync(item);
            TrackActiveUserMediaKjProgramLayer(item);
            return;
        }

        // On failure PlayTemplateMediaKjAsync has already raised an alarm. On success no mixer
        // settings are applied, only tracking.
        if (normalizedType == "sablon")
        {
            if (!await PlayTemplateMediaKjAsync(item, channelLayer))
            {
                return;
            }

            TrackActiveUserMediaKjProgramLayer(item);
            return;
        }

        // The HTML goes to a temporary file named from item.Id. Backslashes are turned into
        // forward slashes before the path is quoted into the command.
        if (normalizedType == "text")
        {
            string html = BuildMediaKjTextHtml(item);
            string htmlPath = SaveTemporaryKjHtml(item.Id, html);
            string engineHtmlPath = Amcp.Quote(htmlPath.Replace("\\", "/"));

            string htmlResponse =
                await _engine.SendAsync(
                    $"PLAY {channelLayer} [HTML] {engineHtmlPath}");

            if (!IsEngineSuccess(htmlResponse))
            {
                return;
            }

            await ApplyMediaKjMixerSettingsToProgramAsync(item);
            TrackActiveUserMediaKjProgramLayer(item);
            return;
        }

        // The engine's answer is not checked here, so the layer is tracked even if the page failed
        // to load.
        if (normalizedType == "web_page")
        {
            string engineUrl =
                Amcp.Quote(item.Source.Replace("\\", "/"));

            await _engine.SendAsync(
                $"PLAY {channelLayer} [HTML] {engineUrl}");

            await ApplyMediaKjMixerSettingsToProgramAsync(item);
            TrackActiveUserMediaKjProgramLayer(item);
            return;
        }

        // An item with spatial effects keeps its own source and gets no extra option. Otherwise
        // AlphaClipOptimizer may choose a different file and add a loop option.
        if (normalizedType == "video")
        {
            (string playSource, string alphaLoopOption, bool alphaHandled) =
                ColorExtras.From(item).HasSpatialEffects
                    ? (item.Source, "", false)
                    : AlphaClipOptimizer.ResolveForPlay(item.Source);

            string engineSource =
                Amcp.Quote(playSource.Replace("\\", "/"));

            bool shouldLoop =
                item.IsLoop
                || IsFixedMediaKjTypeForProgram(item.Type);

            string loopText =
                (shouldLoop ? " LOOP" : "") + alphaLoopOption;

            // LOAD followed by SEEK and RESUME starts playback at StartSeconds. The PLAY fallback
            // sends no seek, so the clip starts from the beginning.
            string loadResponse =
                await _engine.SendAsync(
                    $"LOAD {channelLayer} {engineSource}{loopText}");

            if (IsEngineSuccess(loadResponse))
            {
                int startFrame = KjSecondsToFrame(item.StartSeconds);

                await _engine.SendAsync(
                    $"CALL {channelLayer} SEEK {startFrame}");

                await _engine.SendAsync(
                    $"RESUME {channelLayer}");
            }
            else
            {
                await _engine.SendAsync(
                    $"PLAY {channelLayer} {engineSource}{loopText}");
            }

            await ApplyMediaKjMixerSettingsToProgramAsync(item);
            TrackActiveUserMediaKjProgramLayer(item);
            // This is called after tracking, so the auto-stop captures the counter that was just
            // bumped. It is not awaited.
            ScheduleMediaKjAutoStopIfNeeded(item);
            return;
        }

        // Image, stream, ndi and unlisted types with a source are played directly. Unlisted types
        // without a source do nothing.
        if (!string.IsNullOrWhiteSpace(item.Source))
        {
            string engineSource =
                Amcp.Quote(item.Source.Replace("\\", "/"));

            string loopText = item.IsLoop ? " LOOP" : "";

            await _engine.SendAsync(
                $"PLAY {channelLayer} {engineSource}{loopText}");

            await ApplyMediaKjMixerSettingsToProgramAsync(item);
            TrackActiveUserMediaKjProgramLayer(item);
        }
    }

    /// <summary>
    /// Returns false, with a warning alarm, when the id fails TemplateIdPattern, when the template
    /// file is missing or when the engine rejects CG ADD. The caller then skips tracking.
    /// </summary>
    private async Task<bool> PlayTemplateMediaKjAsync(MediaKjItem item, string channelLayer)
    {
        string templateId = item.Source ?? "";

        // The id becomes part of a file path and of an engine command, so only ids that match the
        // pattern go on.
        if (!TemplateIdPattern.IsMatch(templateId))
        {
            ShowAlarm("Öğeye özel KJ \"" + item.Name + "\": şablon kimliği geçersiz.", AlarmLevel.Warning);
            return false;
        }

        string templateFile = TemplateFilePath(templateId);

        if (!File.Exists(templateFile))
        {
            ShowAlarm("Öğeye özel KJ \"" + item.Name + "\": şablon dosyası bulunamadı (KJ Studio'da şablonu bir kez kaydedin).", AlarmLevel.Warning);
            return false;
        }

        string cgResponse = await _engine.SendAsync(
            $"CG {channelLayer} ADD 1 {Amcp.Quote(TemplateEngineName(templateId))} 1 {Amcp.Quote(MediaKjTemplateDataForEngine(item))}");

        if (!IsEngineSuccess(cgResponse))
        {
            ShowAlarm("Öğeye özel KJ \"" + item.Name + "\" yayına alınamadı: " + cgResponse.Trim(), AlarmLevel.Warning);
            return false;
        }

        return true;
    }

    // Öğenin TemplateData'sı base64 ile sarılarak motora taşınır;
    // böylece JSON ve Türkçe karakterler bozulmadan iletilir.
    internal static string MediaKjTemplateDataForEngine(MediaKjItem item)
    {
        // Blank data is sent as "{}", which wraps to {"selvabex64":"e30="}.
        string data = string.IsNullOrWhiteSpace(item.TemplateData) ? "{}" : item.TemplateData;
        return "{\"selvabex64\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(data)) + "\"}";
    }

    /// <summary>
    /// Fixed types and the three fixed layers are never tracked. For any other layer, the first
    /// play sets its counter to 1 and each replay adds 1, for example 1 then 2 for layer 20, so
    /// timers captured at 1 give up.
    /// </summary>
    private void TrackActiveUserMediaKjProgramLayer(MediaKjItem item)
    {
        if (item == null)
        {
            return;
        }

        if (IsFixedMediaKjType(item.Type))
        {
            return;
        }

        if (item.Layer == EngineLayers.LiveLogo || item.Layer == EngineLayers.NewsTicker || item.Layer == EngineLayers.Logo)
        {
            return;
        }

        _activeMediaKjProgramLayers.Add(item.Layer);

        _mediaKjLayerGeneration[item.Layer] =
            _mediaKjLayerGeneration.TryGetValue(item.Layer, out int layerGeneration)
                ? layerGeneration + 1
                : 1;

        if (string.Equals(item.Type?.Trim(), "sablon", System.StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(item.Source))
        {
            _activeMediaKjTemplateLayers[item.Layer] = item.Source.Trim();
        }
        else
        {
            // Clearing the entry for a non-template play keeps the clear path from sending a
            // template stop to a layer that now shows something else.
            _activeMediaKjTemplateLayers.Remove(item.Layer);
        }
    }

    /// <summary>
    /// Produces the "#" plus eight hex digits form. Six digits get an "ff" prefix with their case
    /// kept. Eight digits are lower-cased. Blank input or any other length, such as "#abc", becomes
    /// "#ff000000". The digits themselves are not checked.
    /// </summary>
    internal static string NormalizeMediaKjEngineColor(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "#ff000000";
        }

        value = value.Trim();

        if (!value.StartsWith("#"))
        {
            value = "#" + value;
        }

        if (value.Length == 7)
        {
            return "#ff" + value.Substring(1);
        }

        if (value.Length == 9)
        {
            return value.ToLowerInvariant();
        }

        return "#ff000000";
    }

    /// <summary>
    /// The first line falls back from TextLine1 to Text to Source. Colour defaults to "#ffffffff"
    /// and font size to 64. Numbers are written with the invariant culture, so 48.5 becomes
    /// "48.5px" rather than "48,5px".
    /// </summary>
    private string BuildMediaKjTextHtml(MediaKjItem item)
    {
        string line1 =
            !string.IsNullOrWhiteSpace(item.TextLine1)
                ? item.TextLine1
                : !string.IsNullOrWhiteSpace(item.Text)
                    ? item.Text
                    : item.Source;

        string line2 =
            item.TextLine2 ?? "";

        // Encoding makes characters such as < and & appear as text instead of being read as
        // markup.
        string safeLine1 =
            System.Net.WebUtility.HtmlEncode(line1);

        string safeLine2 =
            System.Net.WebUtility.HtmlEncode(line2);

        string textColor =
            string.IsNullOrWhiteSpace(item.TextColor)
                ? "#ffffffff"
                : item.TextColor;

        double fontSize =
            item.TextFontSize <= 0
                ? 64
                : item.TextFontSize;

        string fontFamily =
            CssFontFamily(item.TextFontFamily);

        // Style sekmesindeki Bold işareti → font-weight seçimi
        string fontWeight =
            CssFontWeight(item.TextFontFamily);

        string fontFaceCss = BuildNunitoFontFaceCss();

        // Yazı gölgesi: DROP SHADOW ile aynı text-shadow mekanizması
        string textShadowCss = "";

        // For offsets 2 and 3 with blur 4.5, this gives "text-shadow:2px 3px 4.5px <colour>;".
        if (item.TextShadowEnabled)
        {
            string shadowColor =
                string.IsNullOrWhiteSpace(item.TextShadowColor)
                    ? "#ff000000"
                    : item.TextShadowColor;

            textShadowCss =
                $"text-shadow:" +
                $"{item.TextShadowOffsetX.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}px " +
                $"{item.TextShadowOffsetY.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}px " +
                $"{item.TextShadowBlur.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}px " +
                $"{CssColor(shadowColor)};";
        }

        string secondLine =
            string.IsNullOrWhiteSpace(safeLine2)
                ? ""
                : "<div class='line2'>" + safeLine2 + "</div>";

        // In the interpolated verbatim string, doubled braces produce the literal CSS braces.
        return $@"
<!doctype html>
<html>
<head>
<meta charset='utf-8'>
<style>
{fontFaceCss}
html, body {{
    margin:0;
    width:100%;
    height:100%;
    overflow:hidden;
    background:transparent;
}}

#text {{
    position:absolute;
    right:108px;
    bottom:80px;
    max-width:80%;
    color:{CssColor(textColor)};
    background:transparent;
    padding:0;
    font-family:{fontFamily};
    font-size:{fontSize.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}px;
    font-weight:{fontWeight};
    line-height:1;
    text-align:right;
    {textShadowCss}
}}

.line1 {{
    display:block;
}}

.line2 {{
    display:block;
    font-size:0.72em;
    margin-top:8px;
    opacity:0.95;
}}
</style>
</head>
<body>
<div id='text'>
    <div class='line1'>{safeLine1}</div>
    {secondLine}
</div>
</body>
</html>";
    }

private string BuildNunitoFontFaceCss()
{
    string fontDir =
        Path.Combine(
            AppContext.BaseDirectory,
            "Assets",
            "Fonts");

    string boldPath =
        Path.Combine(fontDir, "Nunito-Bold.ttf")
            .Replace("\\", "/");

    string extraBoldPath =
        Path.Combine(fontDir, "Nunito-ExtraBold.ttf")
            .Replace("\\", "/");

    string blackPath =
        Path.Combine(fontDir, "Nunito-Black.ttf")
            .Replace("\\", "/");

    return $@"
@font-face {{
    font-family:'Nunito';
    src:url('file:///{boldPath}') format('truetype');
    font-weight:700;
}}

@font-face {{
    font-family:'Nunito';
    src:url('file:///{extraBoldPath}') format('truetype');
    font-weight:800;
}}

@font-face {{
    font-family:'Nunito';
    src:url('file:///{blackPath}') format('truetype');
    font-weight:900;
}}";
}

/// <summary>
/// Backslashes are escaped before quotes so that the backslashes added for quotes are not doubled
/// again. For example, a"b\c becomes a\"b\\c. Line breaks are removed.
/// </summary>
private string EscapeEngineHtml(string html)
{
    return html
        .Replace("\\", "\\\\")
        .Replace("\"", "\\\"")
        .Replace("\r", "")
        .Replace("\n", "");
}

private bool IsFixedMediaKjType(string? type)
{
    type = (type ?? "").Trim().ToLowerInvariant();

    return type == "live_logo"
        || type == "news_ticker"
        || type == "normal_logo"
        || type == "ad_logo";
}

/// <summary>
/// ResetTimedKjs runs before the connection check, so timed state is cleared even while
/// disconnected. The generation counters are left as they are.
/// </summary>
private async Task ClearActiveUserMediaKjProgramLayersAsync()
{
    // Takip edilen aktif kullanıcı Medya KJ layer'larını program kanalından temizliyoruz.

    ResetTimedKjs(null);

    if (!_engine.IsConnected)
    {
        return;
    }

    if (_activeMediaKjProgramLayers.Count == 0)
    {
        return;
    }

    // The set is changed inside the loop, so the loop walks a snapshot.
    var layers = _activeMediaKjProgramLayers.ToList();

    foreach (int layer in layers)
    {
        // 80, 90 ve 580 sabit layer'lardır; bunlara STOP gönderilmez, yalnızca takipten çıkarılır.
                    if (layer == EngineLayers.LiveLogo || layer == EngineLayers.NewsTicker || layer == EngineLayers.Logo)
        {
            _activeMediaKjProgramLayers.Remove(layer);
            _activeMediaKjTemplateLayers.Remove(layer);
            continue;
        }

        _activeMediaKjProgramLayers.Remove(layer);

        // Remove with an out value takes the template id off the map in the same step, for layers
        // that were played as templates.
        if (_activeMediaKjTemplateLayers.Remove(layer, out string? templateId))
        {
            await StopTemplateMediaKjLayerAnimatedAsync(layer, templateId);
        }
        else
        {
            try
            {
                await _engine.SendAsync($"STOP 1-{layer}");
            }
            catch
            {
            }
        }
    }
}

/// <summary>
/// Captures the layer's counter, then asks the template to stop. If CG STOP fails or throws, the
/// layer is hard-stopped at once. Otherwise a background task waits for the out animation and sends
/// STOP, unless the layer was replayed or has no counter by then. The method returns before that
/// STOP is sent.
/// </summary>
private async Task StopTemplateMediaKjLayerAnimatedAsync(int layer, string templateId)
{
    int generation = _mediaKjLayerGeneration.TryGetValue(layer, out int gen) ? gen : 0;

    string stopResponse;
    try
    {
        stopResponse = await _engine.SendAsync($"CG 1-{layer} STOP 1");
    }
    catch
    {
        stopResponse = "";
    }

    // An exception leaves an empty response, which goes through the same success check.
    if (!IsEngineSuccess(stopResponse))
    {
        try
        {
            await _engine.SendAsync($"STOP 1-{layer}");
        }
        catch
        {
        }

        return;
    }

    // Şablonun çıkış animasyonu bitene kadar bekleyip layer'ı durdur.
    int outMs = Math.Clamp(GetTemplateOutMs(templateId, 820) + 80, 100, 5000);

    _ = StopAfterOutAsync();

    async Task StopAfterOutAsync()
    {
        await Task.Delay(outMs);

        if (!_mediaKjLayerGeneration.TryGetValue(layer, out int currentGen)
            || currentGen != generation)
        {
            return;
        }

        try
        {
            await _engine.SendAsync($"STOP 1-{layer}");
        }
        catch
        {
        }
    }
}

/// <summary>
/// Reapplies mixer edits only for fixed elements the item shows. Here a blank logo mode counts as
/// "normal", so normal_logo is handled. Modes such as "auto" or "none" apply no logo override.
/// </summary>
private async Task ApplyFixedMediaKjMixerOverridesAsync(PlaylistItem item)
{
    if (!_engine.IsConnected)
    {
        return;
    }

    if (item.MediaKjItems == null)
    {
        return;
    }

    if (item.VideoLiveLogoEnabled)
    {
        await ApplyFixedMediaKjMixerOverrideIfChangedAsync(item, "live_logo");
    }

    if (item.VideoNewsTickerEnabled)
    {
        await ApplyFixedMediaKjMixerOverrideIfChangedAsync(item, "news_ticker");
    }

    // Logo moduna göre NORMAL LOGO veya REKLAM LOGO satırındaki düzenlemeler de programa yansıtılır.
    string mode = string.IsNullOrWhiteSpace(item.VideoLogoMode) ? "normal" : item.VideoLogoMode.Trim().ToLowerInvariant();

    if (mode == "normal")
    {
        await ApplyFixedMediaKjMixerOverrideIfChangedAsync(item, "normal_logo");
    }

    if (mode == "ad" || mode == "reklam")
    {
        await ApplyFixedMediaKjMixerOverrideIfChangedAsync(item, "ad_logo");
    }
}

/// <summary>
/// Takes the first media KJ and the first panel KJ whose type matches exactly, ignoring case but
/// not surrounding spaces, and applies the settings only when HasFixedMediaKjMixerOverride reports
/// a difference.
/// </summary>
private async Task ApplyFixedMediaKjMixerOverrideIfChangedAsync(PlaylistItem item, string type)
{
    MediaKjItem? mediaKj = item.MediaKjItems?.FirstOrDefault(x =>
        string.Equals(x.Type, type, StringComparison.OrdinalIgnoreCase));

    if (mediaKj == null)
    {
        return;
    }

    KjItem? kjItem = _kjItems.FirstOrDefault(x =>
        string.Equals(x.Type, type, StringComparison.OrdinalIgnoreCase));

    if (kjItem == null)
    {
        return;
    }

    if (!HasFixedMediaKjMixerOverride(mediaKj, kjItem))
    {
        return;
    }

    await ApplyMediaKjMixerSettingsToProgramAsync(mediaKj);
}

/// <summary>
/// Zoom values of 0 or below count as 1, and the uniform Zoom multiplies both axes. For example,
/// ZoomX 0, ZoomY 2 and Zoom 1.5 give 1.500 and 3.000. PanX 0.1 gives fillX 0.600. ANCHOR is sent
/// before FILL.
/// </summary>
private async Task ApplyMediaKjFillToProgramAsync(MediaKjItem item)
{
    if (!_engine.IsConnected)
    {
        return;
    }

    string channelLayer = $"1-{item.Layer}";

    double finalZoomX =
        item.ZoomX <= 0
            ? 1.0
            : item.ZoomX;

    double finalZoomY =
        item.ZoomY <= 0
            ? 1.0
            : item.ZoomY;

    double uniformZoom =
        item.Zoom <= 0
            ? 1.0
            : item.Zoom;

    finalZoomX *= uniformZoom;
    finalZoomY *= uniformZoom;

    // Anchor ortada (0.5 0.5) olduğu için FILL konumu da merkez olarak verilir;
    // ölçek bu merkez etrafında uygulanır.
    double fillX = 0.5 + item.PanX;
    double fillY = 0.5 + item.PanY;

    await _engine.SendAsync(
        $"MIXER {channelLayer} ANCHOR 0.5 0.5");

    await _engine.SendAsync(
        $"MIXER {channelLayer} FILL " +
        $"{fillX.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)} " +
        $"{fillY.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)} " +
        $"{finalZoomX.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)} " +
        $"{finalZoomY.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)}");
}

/// <summary>
/// An Alpha above 0 overrides Opacity, for example 128 gives 0.502. Otherwise Opacity is used. The
/// result is kept between 0 and 1, so 1.4 is sent as 1.000.
/// </summary>
private async Task ApplyMediaKjOpacityToProgramAsync(MediaKjItem item)
{
    if (!_engine.IsConnected)
    {
        return;
    }

    string channelLayer = $"1-{item.Layer}";

    double opacity = item.Opacity;

    if (item.Alpha > 0)
    {
        opacity = item.Alpha / 255.0;
    }

    if (opacity < 0)
    {
        opacity = 0;
    }

    if (opacity > 1)
    {
        opacity = 1;
    }

    await _engine.SendAsync(
        $"MIXER {channelLayer} OPACITY " +
        opacity.ToString("0.000", CultureInfo.InvariantCulture));
}
}
