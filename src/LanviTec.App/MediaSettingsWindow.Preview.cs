/*
 * Plays one overlay card (MediaKjItem) on the preview channel's layer and applies its mixer
 * settings, and drives the KJ editor's video timeline. PlayMediaKjOnPreviewAsync picks a play
 * command by card type, then calls ApplyMediaKjMixerSettingsToPreviewAsync. That method sends
 * opacity, fill, rotation, crop and colour in that order, while ApplySingleMediaKjMixerChangeAsync
 * sends only the part one control changed. Timeline fields for elapsed time, duration and the
 * loaded and playing flags are shared by a tick timer, slider handlers and a seek debounce timer.
 * _isLoadingMediaKjVideoTimeline marks slider moves made by code, so ValueChanged does not take
 * them as user seeks. Elapsed time is counted locally rather than read back from the engine.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LanviTec.App.Core.Engine;
using LanviTec.App.Core.Media;
using LanviTec.App.Models;
using LanviTec.App.Services;

namespace LanviTec.App;

// Overlay (KJ) cards on the preview channel 5: the same commands the main window sends to
// channel 1 for the item on air, and the small video timeline of the KJ editor.
public partial class MediaSettingsWindow
{
    /// <summary>
    /// Values below min give min and values above max give max; for example, 1.4 in 0..1 gives 1.
    /// </summary>
    private static double ClampDouble(double value, double min, double max) => Math.Max(min, Math.Min(max, value));

    // The colour rules are the main window's, so the preview and the program agree.
    private static double PercentToEngineColorValue(int value) => MainWindow.PercentToEngineColorValue(value);

    private static string NormalizeMediaKjEngineColor(string? value) => MainWindow.NormalizeMediaKjEngineColor(value);

    /// <summary>
    /// The text is parsed with WPF's ColorConverter, and text it cannot parse shows a transparent
    /// swatch. Only FormatException is caught.
    /// </summary>
    private void SetMediaKjSelectedColorPreview(string color)
    {
        if (MediaKjSelectedColorPreview == null)
            return;

        try
        {
            MediaKjSelectedColorPreview.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        }
        catch (FormatException)
        {
            MediaKjSelectedColorPreview.Background = Brushes.Transparent;
        }
    }

    private async Task PlayMediaKjOnPreviewAsync(MediaKjItem item)
    {
        // A disconnected engine, a null card or the main-video virtual card sends nothing.
        if (!_engine.IsConnected || item == null || IsMainVideoVirtualItem(item))
            return;

        // With the preview channel 5 and layer 20, this gives "5-20".
        string channelLayer = $"{PreviewChannel}-{item.Layer}";
        // The type is trimmed and lower-cased, so "Video " matches "video".
        string type = item.Type?.Trim().ToLowerInvariant() ?? "";

        // Source-based types with no source have nothing to show.
        if ((type is "image" or "video" or "stream" or "web_page" or "ndi") && string.IsNullOrWhiteSpace(item.Source))
            return;

        if (IsMediaKjColorLike(item))
        {
            // A background colour wins over Source. The normalized value is written back into both
            // fields, so later commands and saves use the engine form.
            string engineColor = NormalizeMediaKjEngineColor(string.IsNullOrWhiteSpace(item.BackgroundColor) ? item.Source : item.BackgroundColor);
            item.BackgroundColor = engineColor;
            item.Source = engineColor;
            await _engine.SendAsync($"PLAY {channelLayer} {Amcp.Quote(engineColor)}");
        }
        else if (type == "sablon")
        {
            string templateId = item.Source?.Trim() ?? "";
            // The id becomes part of the engine name, so only the template id form is accepted.
            if (!MainWindow.TemplateIdPattern.IsMatch(templateId))
                return;

            string cg = await _engine.SendAsync(
                $"CG {channelLayer} ADD 1 {Amcp.Quote(MainWindow.TemplateEngineName(templateId))} 1 {Amcp.Quote(MainWindow.MediaKjTemplateDataForEngine(item))}");
            // If CG ADD is refused, the method returns before any mixer settings are sent.
            if (!IsEngineSuccess(cg))
                return;
        }
        else if (type == "text")
        {
            // Text cards are rendered to a temporary HTML file and played with the [HTML]
            // producer. Backslashes become forward slashes in the path.
            string htmlPath = SaveTemporaryMediaKjHtml(item.Id, BuildMediaKjTextHtml(item));
            string response = await _engine.SendAsync($"PLAY {channelLayer} [HTML] {Amcp.Quote(htmlPath.Replace("\\", "/"))}");
            if (!IsEngineSuccess(response))
                return;
        }
        else if (type == "web_page")
        {
            // The web page's response is not checked, so mixer settings follow even if the play
            // was refused.
            await _engine.SendAsync($"PLAY {channelLayer} [HTML] {Amcp.Quote(item.Source.Replace("\\", "/"))}");
        }
        else if (IsMediaKjVideoLike(item))
        {
            // LOAD, SEEK and RESUME start the clip at StartSeconds; a refused LOAD plays from the
            // start.
            string source = Amcp.Quote(item.Source.Replace("\\", "/"));
            // LOOP is added for looping cards and for fixed KJ types.
            string loop = item.IsLoop || IsFixedMediaKjType(item.Type) ? " LOOP" : "";
            if (IsEngineSuccess(await _engine.SendAsync($"LOAD {channelLayer} {source}{loop}")))
            {
                // SecondsToFrame turns StartSeconds into the frame number that SEEK expects.
                await _engine.SendAsync($"CALL {channelLayer} SEEK {SecondsToFrame(item.StartSeconds)}");
                await _engine.SendAsync($"RESUME {channelLayer}");
            }
            else
            {
                await _engine.SendAsync($"PLAY {channelLayer} {source}{loop}");
            }
        }
        else if (!string.IsNullOrWhiteSpace(item.Source))
        {
            // Any other type with a source gets a plain PLAY, looping only when IsLoop is set.
            await _engine.SendAsync($"PLAY {channelLayer} {Amcp.Quote(item.Source.Replace("\\", "/"))}{(item.IsLoop ? " LOOP" : "")}");
        }
        else
        {
            // With no source there is nothing on the layer, so the mixer step is skipped.
            return;
        }

        // Mixer settings follow the play, so they apply to the content just loaded on the layer.
        await ApplyMediaKjMixerSettingsToPreviewAsync(item);
    }

    private async Task ApplyMediaKjMixerSettingsToPreviewAsync(MediaKjItem item)
    {
        if (!_engine.IsConnected || item == null)
            return;

        await ApplyMediaKjOpacityToPreviewAsync(item);
        await ApplyMediaKjFillToPreviewAsync(item);
        await ApplyMediaKjRotationToPreviewAsync(item);
        await ApplyMediaKjCropToPreviewAsync(item);
        await ApplyMediaKjColorToPreviewAsync(item);
    }

    /// <summary>
    /// Sends only the engine command the changed control needs; any other key sends them all.
    /// </summary>
    private async Task ApplySingleMediaKjMixerChangeAsync(MediaKjItem item, string changeKey)
    {
        if (!_engine.IsConnected || item == null)
            return;

        // Any of the five zoom and pan keys maps to the single FILL update.
        switch (changeKey)
        {
            case "Zoom" or "ZoomX" or "ZoomY" or "PanX" or "PanY":
                await ApplyMediaKjFillToPreviewAsync(item);
                break;
            case "Rotation":
                await ApplyMediaKjRotationToPreviewAsync(item);
                break;
            case "Crop":
                await ApplyMediaKjCropToPreviewAsync(item);
                break;
            case "Alpha":
                await ApplyMediaKjOpacityToPreviewAsync(item);
                break;
            case "Color":
                await ApplyMediaKjColorToPreviewAsync(item);
                break;
            default:
                await ApplyMediaKjMixerSettingsToPreviewAsync(item);
                break;
        }
    }

    /// <summary>
    /// Three decimals in invariant culture keep the separator a dot on any locale; for example, 0.5
    /// becomes "0.500".
    /// </summary>
    private static string Num(double value) => value.ToString("0.000", CultureInfo.InvariantCulture);

    private async Task ApplyMediaKjOpacityToPreviewAsync(MediaKjItem item)
    {
        // A positive Alpha (0-255) wins over Opacity.
        double opacity = item.Alpha > 0 ? item.Alpha / 255.0 : item.Opacity;
        await _engine.SendAsync($"MIXER {PreviewChannel}-{item.Layer} OPACITY {Num(ClampDouble(opacity, 0, 1))}");
    }

    private async Task ApplyMediaKjFillToPreviewAsync(MediaKjItem item)
    {
        // Zoom values of 0 or below count as 1; the anchor is the centre, so a pan of 0 keeps the
        // layer centred.
        double zoom = item.Zoom <= 0 ? 1.0 : item.Zoom;
        double width = zoom * (item.ZoomX <= 0 ? 1.0 : item.ZoomX);
        double height = zoom * (item.ZoomY <= 0 ? 1.0 : item.ZoomY);
        // ANCHOR is sent before FILL every time, so FILL positions are always measured from the
        // layer centre.
        await _engine.SendAsync($"MIXER {PreviewChannel}-{item.Layer} ANCHOR 0.5 0.5");
        await _engine.SendAsync($"MIXER {PreviewChannel}-{item.Layer} FILL {Num(0.5 + item.PanX)} {Num(0.5 + item.PanY)} {Num(width)} {Num(height)}");
    }

    private Task ApplyMediaKjRotationToPreviewAsync(MediaKjItem item)
        => _engine.SendAsync($"MIXER {PreviewChannel}-{item.Layer} ROTATION {Num(item.Rotation)}");

    private Task ApplyMediaKjCropToPreviewAsync(MediaKjItem item)
        => _engine.SendAsync($"MIXER {PreviewChannel}-{item.Layer} CROP {Num(item.CropX1)} {Num(item.CropY1)} {Num(item.CropX2)} {Num(item.CropY2)}");

    private async Task ApplyMediaKjColorToPreviewAsync(MediaKjItem item)
    {
        // Red, Green and Blue hold brightness, contrast and gamma; Blue is the gamma of LEVELS.
        string channelLayer = $"{PreviewChannel}-{item.Layer}";
        // Each value goes through the main window's percent mapping; ColorGrade then adds the
        // extra grading commands.
        await _engine.SendAsync($"MIXER {channelLayer} BRIGHTNESS {Num(PercentToEngineColorValue(item.Red))}");
        await _engine.SendAsync($"MIXER {channelLayer} CONTRAST {Num(PercentToEngineColorValue(item.Green))}");
        await _engine.SendAsync($"MIXER {channelLayer} SATURATION {Num(PercentToEngineColorValue(item.Saturation))}");
        await _engine.SendAsync($"MIXER {channelLayer} LEVELS 0 1 {Num(PercentToEngineColorValue(item.Blue))} 0 1");
        foreach (var cmd in ColorGrade.Commands(channelLayer, ColorExtras.From(item)))
            await _engine.SendAsync(cmd);
    }

    // ---------- Type-specific general fields ----------
    private void MediaKjTypeGeneralSettingChanged(object sender, RoutedEventArgs e)
    {
        // The loading guard stops writes while the editor is being filled from a card.
        if (_isLoadingMediaKjEditor || _selectedMediaKjItem == null)
            return;

        // A checkbox state of null counts as unchecked.
        _selectedMediaKjItem.IsLoop = MediaKjVideoLoopCheckBox.IsChecked == true;
        // LOOP is part of the play command, so the layer is played again.
        ScheduleMediaKjPreviewUpdate("Reload");
        // ItemSaved receives the whole media item, not only the selected card.
        ItemSaved?.Invoke(_item);
    }

    /// <summary>
    /// The start time is taken as typed; colour and web address only show their preview here and
    /// are applied with their Uygula buttons.
    /// </summary>
    private void MediaKjTypeGeneralTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isLoadingMediaKjEditor || _selectedMediaKjItem == null)
            return;

        if (sender == MediaKjVideoStartSecondsTextBox)
        {
            // A comma becomes a dot, so "2,5" is read as 2.5. Negative values become 0, and text
            // that cannot be parsed is ignored without saving.
            if (double.TryParse(MediaKjVideoStartSecondsTextBox.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out var start))
            {
                _selectedMediaKjItem.StartSeconds = Math.Max(0, start);
                ItemSaved?.Invoke(_item);
            }
        }
        else if (sender == MediaKjSelectedColorTextBox)
        {
            // Only the swatch changes; the card's colour is not written here.
            SetMediaKjSelectedColorPreview(NormalizeMediaKjEngineColor(MediaKjSelectedColorTextBox.Text));
        }
    }

    // ---------- KJ video timeline (seconds) ----------
    private async Task LoadMediaKjVideoTimelineAsync(MediaKjItem item)
    {
        // State is reset before probing, so the previous card's timeline does not linger.
        _mediaKjVideoTimelineTimer.Stop();
        _isMediaKjVideoPreviewLoaded = false;
        _isMediaKjVideoPreviewPlaying = false;
        _mediaKjVideoPreviewElapsed = Math.Max(0, item.StartSeconds);
        _mediaKjVideoPreviewDuration = 0;

        try
        {
            // The duration comes from ffprobe, and a negative result is floored at 0.
            _mediaKjVideoPreviewDuration = Math.Max(0, (await new FfprobeService().AnalyzeAsync(item.Source)).DurationSeconds);
        }
        catch
        {
            // Without a duration the timeline stays at zero length.
        }

        // The selection may have moved on while the file was probed.
        if (!ReferenceEquals(_selectedMediaKjItem, item))
            return;

        // While this flag is set, ValueChanged ignores the slider writes, so no seek is sent.
        _isLoadingMediaKjVideoTimeline = true;
        try
        {
            MediaKjVideoTimelineSlider.Minimum = 0;
            MediaKjVideoTimelineSlider.Maximum = _mediaKjVideoPreviewDuration;
            // Elapsed time is capped at the duration, so an unknown duration of 0 puts the thumb
            // at 0.
            MediaKjVideoTimelineSlider.Value = Math.Min(_mediaKjVideoPreviewElapsed, _mediaKjVideoPreviewDuration);
        }
        finally
        {
            _isLoadingMediaKjVideoTimeline = false;
        }

        // The pause button is shown in its not-playing state.
        SetMediaKjVideoPauseButton(false);
        UpdateMediaKjVideoTimelineTexts();
    }

    private void UpdateMediaKjVideoTimelineTexts()
    {
        if (MediaKjVideoCurrentTimeText != null)
            MediaKjVideoCurrentTimeText.Text = FormatTime(_mediaKjVideoPreviewElapsed);
        if (MediaKjVideoTotalTimeText != null)
            MediaKjVideoTotalTimeText.Text = FormatTime(_mediaKjVideoPreviewDuration);
    }

    private async void MediaKjVideoPreviewLoadButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedMediaKjItem == null || !IsMediaKjVideoLike(_selectedMediaKjItem))
            return;

        // Editor fields are saved to the card first, so the preview uses the values just typed.
        SaveMediaKjEditorToSelectedItem();
        await PlayMediaKjOnPreviewAsync(_selectedMediaKjItem);
        _isMediaKjVideoPreviewLoaded = true;
        _isMediaKjVideoPreviewPlaying = true;
        // Elapsed time restarts at StartSeconds, matching the position the play command seeks to.
        _mediaKjVideoPreviewElapsed = Math.Max(0, _selectedMediaKjItem.StartSeconds);
        _mediaKjVideoTimelineTimer.Start();
        SetMediaKjVideoPauseButton(true);
        UpdateMediaKjVideoTimelineTexts();
    }

    private async void MediaKjVideoPauseResumeButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedMediaKjItem == null || !IsMediaKjVideoLike(_selectedMediaKjItem))
            return;

        // Before anything is loaded, this button behaves as the load button.
        if (!_isMediaKjVideoPreviewLoaded)
        {
            MediaKjVideoPreviewLoadButton_Click(sender, e);
            return;
        }

        string channelLayer = $"{PreviewChannel}-{_selectedMediaKjItem.Layer}";
        // The flag is flipped first, and then RESUME or PAUSE matches the new state.
        _isMediaKjVideoPreviewPlaying = !_isMediaKjVideoPreviewPlaying;
        if (_isMediaKjVideoPreviewPlaying)
        {
            await _engine.SendAsync($"RESUME {channelLayer}");
            _mediaKjVideoTimelineTimer.Start();
        }
        else
        {
            await _engine.SendAsync($"PAUSE {channelLayer}");
            _mediaKjVideoTimelineTimer.Stop();
        }
        SetMediaKjVideoPauseButton(_isMediaKjVideoPreviewPlaying);
    }

    private void MediaKjVideoTimelineTimer_Tick(object? sender, EventArgs e)
    {
        // Ticks are skipped while paused or dragging, so the timer does not fight the user's
        // thumb.
        if (!_isMediaKjVideoPreviewPlaying || _isDraggingMediaKjVideoTimeline)
            return;

        // The timer runs every 100 ms; a looping clip starts over, any other stops at its end.
        _mediaKjVideoPreviewElapsed += 0.1;
        // With an unknown duration of 0, elapsed time grows with no end check. With a duration of
        // 10 s, elapsed 9.95 becomes 10.05 and then either loops or stops at 10.
        if (_mediaKjVideoPreviewDuration > 0 && _mediaKjVideoPreviewElapsed >= _mediaKjVideoPreviewDuration)
        {
            if (_selectedMediaKjItem?.IsLoop == true)
            {
                // A loop restarts the counter at 0, not at StartSeconds.
                _mediaKjVideoPreviewElapsed = 0;
            }
            else
            {
                _mediaKjVideoPreviewElapsed = _mediaKjVideoPreviewDuration;
                _isMediaKjVideoPreviewPlaying = false;
                _mediaKjVideoTimelineTimer.Stop();
                SetMediaKjVideoPauseButton(false);
            }
        }

        _isLoadingMediaKjVideoTimeline = true;
        try
        {
            // The value is capped at the slider's Maximum.
            MediaKjVideoTimelineSlider.Value = Math.Min(_mediaKjVideoPreviewElapsed, MediaKjVideoTimelineSlider.Maximum);
        }
        finally
        {
            _isLoadingMediaKjVideoTimeline = false;
        }
        UpdateMediaKjVideoTimelineTexts();
    }

    private void MediaKjVideoTimelineSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Slider changes made by code are ignored here.
        if (_isLoadingMediaKjVideoTimeline)
            return;

        _mediaKjVideoPreviewElapsed = MediaKjVideoTimelineSlider.Value;
        UpdateMediaKjVideoTimelineTexts();

        // Like the main timeline, only the last position of a drag is sent.
        _pendingMediaKjVideoSeekSeconds = MediaKjVideoTimelineSlider.Value;
        // Stopping before starting restarts the debounce interval on every move.
        _mediaKjVideoSeekDebounceTimer.Stop();
        _mediaKjVideoSeekDebounceTimer.Start();
    }

    private void MediaKjVideoTimelineSlider_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // While this flag is set, the timer tick leaves the slider alone.
        _isDraggingMediaKjVideoTimeline = true;
    }

    private async void MediaKjVideoTimelineSlider_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _isDraggingMediaKjVideoTimeline = false;
        // On release the pending debounced seek is cancelled and the final position is sought at
        // once.
        _mediaKjVideoSeekDebounceTimer.Stop();
        await SeekSelectedMediaKjVideoAsync(MediaKjVideoTimelineSlider.Value);
    }

    private async Task SeekSelectedMediaKjVideoAsync(double seconds)
    {
        // The selection is copied to a local, so the awaits below keep working on the same card.
        var item = _selectedMediaKjItem;
        if (item == null || !IsMediaKjVideoLike(item) || !_engine.IsConnected)
            return;

        // A seek before the clip is on the preview loads it first.
        if (!_isMediaKjVideoPreviewLoaded)
        {
            // Loading plays the card, so the clip starts running on the preview.
            await PlayMediaKjOnPreviewAsync(item);
            _isMediaKjVideoPreviewLoaded = true;
        }

        string channelLayer = $"{PreviewChannel}-{item.Layer}";
        await _engine.SendAsync($"CALL {channelLayer} SEEK {SecondsToFrame(seconds)}");
        // A paused preview is paused again after the seek, so it stays still at the new position.
        if (!_isMediaKjVideoPreviewPlaying)
            await _engine.SendAsync($"PAUSE {channelLayer}");

        // Only the counters and texts change here; the slider already holds this value.
        _mediaKjVideoPreviewElapsed = seconds;
        UpdateMediaKjVideoTimelineTexts();
    }
}
