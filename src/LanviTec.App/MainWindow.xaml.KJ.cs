/*
 * Sends KJ items to the engine's channel 1 output, keeps the KJ item list stored on disk, and
 * handles the text boxes, sliders and reset buttons for the effect and position controls. The send
 * path branches by item kind. Fixed items and "sablon" items go straight to channel 1. Video items
 * are loaded on a channel 4 layer, seeked and resumed. All other items are played on channel 4 and
 * then routed onto the same layer number of channel 1. _activeKjPreviewLayers records which layers
 * already hold content, and RestoreOnAirKjItemsAsync clears it before replaying every on-air item.
 * The text-box handlers parse and clamp typed numbers into the sliders, and ApplyKjMixerLiveOnly
 * pushes the selected item's mixer settings to the engine.
 */
using LanviTec.App.Core.Engine;
using LanviTec.App.Helpers;
using LanviTec.App.Models;
using LanviTec.App.Services;
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LanviTec.App;

public partial class MainWindow
{
    /// <summary>
    /// Replays every item flagged on air, in ascending layer order, and then saves the list. Each
    /// item is sent on its own, so an item that throws loses its on-air flag while the rest still
    /// go out. The final save stores any flags cleared along the way.
    /// </summary>
    private async Task RestoreOnAirKjItemsAsync()
    {
        if (!_engine.IsConnected)
            return;

        // Clearing the layer record makes each send treat its layer as empty, so
        // PlayKjOnPreviewLayerAsync runs again for it instead of only reapplying mixer settings.
        _activeKjPreviewLayers.Clear();
        _lastKjPreviewLayer = null;

        // The list is a snapshot, so flags changed in the loop do not affect which items are
        // visited. OrderBy is stable, so items on the same layer keep their list order; layers 20
        // and 10 are sent as 10 first.
        var onAirItems = _kjItems
            .Where(x => x.IsOnAir)
            .OrderBy(x => x.Layer)
            .ToList();

        foreach (var item in onAirItems)
        {
            try
            {
                await SendKjItemToProgramWithSavedSettingsAsync(item);

                // The top buttons are switched on only after the send returned without throwing.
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
            }
            catch
            {
                // Any exception from the send marks the item off air. A video item whose LOAD is
                // refused clears the flag itself without throwing.
                item.IsOnAir = false;
            }
        }

        // Runs after the per-item button updates so the top buttons match the final on-air flags.
        SyncTopKjButtonStates();
        KjItemsListBox.Items.Refresh();
        await SaveKjItemsAsync();
        return;
    }

    /// <summary>
    /// Does nothing when the engine is disconnected or the item is null. Only the first three
    /// branches return early; every other type goes through the channel 4 layer and is then routed
    /// to channel 1.
    /// </summary>
    private async Task SendKjItemToProgramWithSavedSettingsAsync(KjItem item)
    {
        if (!_engine.IsConnected)
            return;

        if (item == null)
            return;

        if (IsFixedKjItem(item))
        {
            await SendKjToSpecificChannelAsync(item, 1);
            item.IsOnAir = true;
            return;
        }

        if (item.Type == "sablon")
        {
            await SendKjToSpecificChannelAsync(item, 1);
            item.IsOnAir = true;
            return;
        }

        if (item.Type == "video")
        {
            await SendVideoKjItemToProgramWithSavedSettingsAsync(item);
            return;
        }

        // On first use of a layer the item is played there. Otherwise only its mixer settings are
        // reapplied on channel 4, and PlayKjOnPreviewLayerAsync is not called again.
        if (!_activeKjPreviewLayers.Contains(item.Layer))
        {
            await PlayKjOnPreviewLayerAsync(item);
            _activeKjPreviewLayers.Add(item.Layer);
        }
        else
        {
            await ApplyKjMixerSettingsToChannelAsync(item, 4);
        }

        await _engine.SendAsync($"PLAY 1-{item.Layer} route://4-{item.Layer}");
        // Mixer settings are applied again on channel 1 after routing, so the output layer carries
        // the item's settings as well as channel 4.
        await ApplyKjMixerSettingsToChannelAsync(item, 1);

        item.IsOnAir = true;
        _activeKjPreviewLayers.Add(item.Layer);
    }

    /// <summary>
    /// Negative seconds count as zero, and the result is floored. For example, if KjVideoPreviewFps
    /// were 25, 2.5 seconds would give frame 62.
    /// </summary>
    private int ProgramSecondsToFrame(double seconds)
    {
        if (seconds < 0)
            seconds = 0;

        return Math.Max(0, (int)Math.Floor(seconds * KjVideoPreviewFps));
    }

    /// <summary>
    /// Prefers EngineName over FilePath and turns backslashes into forward slashes, so
    /// "clips\intro" becomes "clips/intro". A null item, or one with neither value, gives an empty
    /// string.
    /// </summary>
    private string GetPlaylistItemProgramSource(PlaylistItem? item)
    {
        if (item == null)
            return "";

        if (!string.IsNullOrWhiteSpace(item.EngineName))
            return item.EngineName.Replace("\\", "/");

        return (item.FilePath ?? "").Replace("\\", "/");
    }

    /// <summary>
    /// A blank source or a lost connection returns without touching IsOnAir. The command order is
    /// LOAD, SEEK, RESUME, mixer on channel 4, route to channel 1, then mixer on channel 1.
    /// </summary>
    private async Task SendVideoKjItemToProgramWithSavedSettingsAsync(KjItem item)
    {
        if (!_engine.IsConnected)
            return;

        if (string.IsNullOrWhiteSpace(item.Source))
            return;

        // Backslashes are normalized before the path is quoted, matching the form
        // GetPlaylistItemProgramSource produces.
        string source = Amcp.Quote(item.Source.Replace("\\", "/"));
        string channelLayer = $"4-{item.Layer}";
        // Fixed items always get LOOP, even when IsLoop is false.
        string loopPart = item.IsLoop || IsFixedKjItem(item)
            ? " LOOP"
            : "";

        // The start frame comes from StartSeconds through KjSecondsToFrame, not
        // ProgramSecondsToFrame.
        int frame = KjSecondsToFrame(item.StartSeconds);

        string loadCommand = $"LOAD {channelLayer} {source}{loopPart}";
        string loadResponse = await _engine.SendAsync(loadCommand);

        // When LOAD is not acknowledged, nothing else is sent and the item is marked off air.
        // No exception is raised, so the flag is cleared here.
        if (!IsEngineSuccess(loadResponse))
        {
            item.IsOnAir = false;
            return;
        }

        await Task.Delay(100);

        // SEEK is sent before RESUME, so playback starts from StartSeconds rather than from the
        // loaded position.
        await _engine.SendAsync($"CALL {channelLayer} SEEK {frame}");
        await _engine.SendAsync($"RESUME {channelLayer}");

        await ApplyKjMixerSettingsToChannelAsync(item, 4);

        await _engine.SendAsync($"PLAY 1-{item.Layer} route://4-{item.Layer}");

        await ApplyKjMixerSettingsToChannelAsync(item, 1);

        item.IsOnAir = true;
        _activeKjPreviewLayers.Add(item.Layer);

        // The video preview flags are set for every item sent this way, but the pause button and
        // the timeline timer change only when this item is the selected one.
        _isKjVideoPreviewLoaded = true;
        _isKjVideoPreviewPlaying = true;
        _isKjVideoPaused = false;

        if (_selectedKjItem != null && _selectedKjItem.Id == item.Id)
        {
            SetKjVideoPauseButton(true);
            _kjVideoTimelineTimer.Start();
        }
    }

    /// <summary>
    /// Serializes a snapshot of the list as indented JSON and writes it through AtomicFile. Every
    /// exception is logged as a warning and never rethrown, so callers that discard the task never
    /// see a fault.
    /// </summary>
    private async Task SaveKjItemsAsync()
    {
        try
        {
            var settingsPath = GetKjSettingsFilePath();

            var json = JsonSerializer.Serialize(
                _kjItems.ToList(),
                new JsonSerializerOptions
                {
                    WriteIndented = true
                });

            await Core.IO.AtomicFile.WriteAllTextAsync(settingsPath, json, true);
        }
        catch (Exception ex)
        {
            Core.Logging.AppLog.Warn(ex, "KJ ayarları kaydedilemedi.");
        }
    }

    /// <summary>
    /// Adds or updates four system items from the app settings. The normal logo and the ad logo
    /// share the same engine layer.
    /// </summary>
    private void AddDefaultKjItemsFromSettings()
    {
        AddOrUpdateSystemKjItem(
            "live_logo",
            "Canlı Logo",
            _appSettings.LiveLogo.LogoPath,
            Core.Playout.EngineLayers.LiveLogo);

        AddOrUpdateSystemKjItem(
            "news_ticker",
            "Haber Bandı",
            _appSettings.NewsTicker.ResolveSource(AppPaths.EngineTemplateDirectory),
            Core.Playout.EngineLayers.NewsTicker);

        AddOrUpdateSystemKjItem(
            "normal_logo",
            "Normal Logo",
            _appSettings.Logos.NormalLogoPath,
            Core.Playout.EngineLayers.Logo);

        AddOrUpdateSystemKjItem(
            "ad_logo",
            "Reklam Logo",
            _appSettings.Logos.ReklamLogoPath,
            Core.Playout.EngineLayers.Logo);
    }

    /// <summary>
    /// Upserts by Type. A blank source skips the call entirely, leaving an existing item as it was.
    /// An existing item gets the new source and layer, has its channel forced to 1, and keeps its
    /// name unless that is blank; its IsLoop and IsOnAir are left as they were. A new item starts
    /// looping and off air.
    /// </summary>
    private void AddOrUpdateSystemKjItem(
        string type,
        string name,
        string source,
        int layer)
    {
        if (string.IsNullOrWhiteSpace(source))
            return;

        // Only the first item of a given type is updated; any later duplicates are left as they
        // are.
        var existing = _kjItems.FirstOrDefault(x => x.Type == type);

        if (existing != null)
        {
            existing.Source = source;
            existing.Layer = layer;
            existing.Channel = 1;

            if (string.IsNullOrWhiteSpace(existing.Name))
                existing.Name = name;

            return;
        }

        _kjItems.Add(new KjItem
        {
            Type = type,
            Name = name,
            Source = source,
            Channel = 1,
            Layer = layer,
            IsLoop = true,
            IsOnAir = false
        });
    }

    /// <summary>
    /// Only changes the on-air flags and sends nothing to the engine. "normal" marks the normal
    /// logo and "reklam" marks the ad logo; any other value, such as "", turns both off.
    /// </summary>
    private void SyncAutoLogoKjState(string activeLogoType)
    {
        var normalLogo = _kjItems.FirstOrDefault(x => x.Type == "normal_logo");
        var reklamLogo = _kjItems.FirstOrDefault(x => x.Type == "ad_logo");

        if (normalLogo != null)
            normalLogo.IsOnAir = activeLogoType == "normal";

        if (reklamLogo != null)
            reklamLogo.IsOnAir = activeLogoType == "reklam";

        KjItemsListBox.Items.Refresh();

        // The save is not awaited; SaveKjItemsAsync handles its own exceptions.
        _ = SaveKjItemsAsync();
    }

    /// <summary>
    /// A sender counts as a position control if it is one of the ten position sliders, or a text
    /// box tagged with one of the ten names that ApplyKjPositionValueFromTextBox switches on.
    /// </summary>
    private bool IsKjPositionControl(object sender)
    {
        if (sender == KjZoomSlider ||
            sender == KjZoomXSlider ||
            sender == KjZoomYSlider ||
            sender == KjPanXSlider ||
            sender == KjPanYSlider ||
            sender == KjRotationSlider ||
            sender == KjCropX1Slider ||
            sender == KjCropY1Slider ||
            sender == KjCropX2Slider ||
            sender == KjCropY2Slider)
        {
            return true;
        }

        if (sender is TextBox textBox)
        {
            var tag = textBox.Tag?.ToString() ?? "";

            return tag == "Zoom" ||
                   tag == "ZoomX" ||
                   tag == "ZoomY" ||
                   tag == "PanX" ||
                   tag == "PanY" ||
                   tag == "Rotation" ||
                   tag == "CropX1" ||
                   tag == "CropY1" ||
                   tag == "CropX2" ||
                   tag == "CropY2";
        }

        return false;
    }

    private bool IsKjEffectControl(object sender)
    {
        return false;
    }

    private bool HasHtmlEffect(KjItem item)
    {
        return false;
    }

    private bool HasAnyEffectValue(KjItem item)
    {
        return false;
    }

    /// <summary>
    /// Leaves the crop at its full range, with left and top at 0 and right and bottom at 1, and
    /// every other effect value at 0. Each slider is set only if it exists.
    /// </summary>
    private void ResetKjEffectControlsToDefaults()
    {
        if (KjEffectStrengthSlider != null)
            KjEffectStrengthSlider.Value = 0;

        if (KjBlurSlider != null)
            KjBlurSlider.Value = 0;

        if (KjGlowSlider != null)
            KjGlowSlider.Value = 0;

        if (KjShadowXSlider != null)
            KjShadowXSlider.Value = 0;

        if (KjShadowYSlider != null)
            KjShadowYSlider.Value = 0;

        if (KjEffectCropLeftSlider != null)
            KjEffectCropLeftSlider.Value = 0;

        if (KjEffectCropTopSlider != null)
            KjEffectCropTopSlider.Value = 0;

        if (KjEffectCropRightSlider != null)
            KjEffectCropRightSlider.Value = 1;

        if (KjEffectCropBottomSlider != null)
            KjEffectCropBottomSlider.Value = 1;

        UpdateKjEffectValueTexts();
    }

    private string BuildImageEffectHtml(KjItem item)
    {
        return "";
    }

    private string BuildTextEffectHtml(KjItem item)
    {
        return "";
    }

    private string BuildVideoEffectHtml(KjItem item)
    {
        return "";
    }

    private Task<string> GetOrCreateBlurredVideoFileAsync(KjItem item)
    {
        return Task.FromResult("");
    }

    private Task SendVideoBlurEffectToSpecificChannelAsync(KjItem item, int targetChannel)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds the same channel-layer form used in engine commands, so channel 1 and layer 20 give
    /// "1-20".
    /// </summary>
    private string GetKjLayerKey(int channel, int layer)
    {
        return $"{channel}-{layer}";
    }

    private void MarkKjVideoLayerStarted(int channel, int layer)
    {
    }

    private TimeSpan GetKjVideoLayerElapsed(int channel, int layer)
    {
        return TimeSpan.Zero;
    }

    private Task SeekKjEffectLayerToMainVideoAsync(KjItem item, int targetChannel)
    {
        return Task.CompletedTask;
    }

    private Task SendKjEffectToSpecificChannelAsync(KjItem item, int targetChannel)
    {
        return Task.CompletedTask;
    }

    private Task ApplyKjEffectMixerSettingsToChannelAsync(KjItem item, int targetChannel)
    {
        return Task.CompletedTask;
    }

    private string BuildKjEffectCss(KjItem item)
    {
        return "filter:none;";
    }

    private string BuildKjEffectClipCss(KjItem item)
    {
        return "";
    }

    /// <summary>
    /// The flag makes overlapping calls return at once, so a change made while an apply is in
    /// progress is dropped rather than queued. Channel 4 is always updated, channel 1 only while
    /// the selected item is on air. Exceptions are swallowed, and finally always releases the flag.
    /// </summary>
    private async void ApplyKjMixerLiveOnly()
    {
        if (_selectedKjItem == null)
            return;

        if (!_engine.IsConnected)
            return;

        if (_isApplyingKjLiveMixer)
            return;

        _isApplyingKjLiveMixer = true;

        try
        {
            await ApplyKjMixerSettingsToChannelAsync(_selectedKjItem, 4);

            if (_selectedKjItem.IsOnAir)
                await ApplyKjMixerSettingsToChannelAsync(_selectedKjItem, 1);
        }
        catch
        {
        }
        finally
        {
            _isApplyingKjLiveMixer = false;
        }
    }
    /// <summary>
    /// Effect values are shown with one decimal and crop values with three. The invariant culture
    /// keeps the decimal point as '.', whatever the system locale.
    /// </summary>
    private void UpdateKjEffectValueTexts()
    {
        KjEffectStrengthValueBox.Text = KjEffectStrengthSlider.Value
            .ToString("0.0", CultureInfo.InvariantCulture);

        KjBlurValueBox.Text = KjBlurSlider.Value
            .ToString("0.0", CultureInfo.InvariantCulture);

        KjGlowValueBox.Text = KjGlowSlider.Value
            .ToString("0.0", CultureInfo.InvariantCulture);

        KjShadowXValueBox.Text = KjShadowXSlider.Value
            .ToString("0.0", CultureInfo.InvariantCulture);

        KjShadowYValueBox.Text = KjShadowYSlider.Value
            .ToString("0.0", CultureInfo.InvariantCulture);

        KjEffectCropLeftValueBox.Text = KjEffectCropLeftSlider.Value
            .ToString("0.000", CultureInfo.InvariantCulture);

        KjEffectCropTopValueBox.Text = KjEffectCropTopSlider.Value
            .ToString("0.000", CultureInfo.InvariantCulture);

        KjEffectCropRightValueBox.Text = KjEffectCropRightSlider.Value
            .ToString("0.000", CultureInfo.InvariantCulture);

        KjEffectCropBottomValueBox.Text = KjEffectCropBottomSlider.Value
            .ToString("0.000", CultureInfo.InvariantCulture);
    }
    private void KjEffectValueBox_LostFocus(object sender, RoutedEventArgs e)
    {
        ApplyKjEffectValueFromTextBox(sender as TextBox);
    }

    private void KjEffectValueBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter applies the value and drops keyboard focus. Setting Handled stops other handlers
        // from acting on the same Enter press.
        if (e.Key == Key.Enter)
        {
            ApplyKjEffectValueFromTextBox(sender as TextBox);

            Keyboard.ClearFocus();
            e.Handled = true;
        }
    }
    /// <summary>
    /// Trims the text and turns commas into dots, so "12,5" parses as 12.5. Text that does not
    /// parse puts the slider values back into the boxes.
    /// </summary>
    private void ApplyKjEffectValueFromTextBox(TextBox? textBox)
    {
        if (textBox == null)
            return;

        var tag = textBox.Tag?.ToString() ?? "";

        var rawText = (textBox.Text ?? "")
            .Trim()
            .Replace(",", ".");

        if (!double.TryParse(
            rawText,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var value))
        {
            UpdateKjEffectValueTexts();
            return;
        }

        // Each tag has its own range; a Blur entry of 75 is stored as 50. An unknown tag changes
        // no slider and only refreshes the boxes.
        switch (tag)
        {
            case "EffectStrength":
                KjEffectStrengthSlider.Value = ClampDouble(value, 0, 100);
                break;

            case "Blur":
                KjBlurSlider.Value = ClampDouble(value, 0, 50);
                break;

            case "Glow":
                KjGlowSlider.Value = ClampDouble(value, 0, 100);
                break;

            case "ShadowX":
                KjShadowXSlider.Value = ClampDouble(value, -100, 100);
                break;

            case "ShadowY":
                KjShadowYSlider.Value = ClampDouble(value, -100, 100);
                break;

            case "EffectCropLeft":
                KjEffectCropLeftSlider.Value = ClampDouble(value, 0, 1);
                break;

            case "EffectCropTop":
                KjEffectCropTopSlider.Value = ClampDouble(value, 0, 1);
                break;

            case "EffectCropRight":
                KjEffectCropRightSlider.Value = ClampDouble(value, 0, 1);
                break;

            case "EffectCropBottom":
                KjEffectCropBottomSlider.Value = ClampDouble(value, 0, 1);
                break;

            default:
                UpdateKjEffectValueTexts();
                break;
        }
    }

    /// <summary>
    /// Resets every effect control, not just one; the reset-all button does the same.
    /// </summary>
    private void KjResetSingleEffectButton_Click(object sender, RoutedEventArgs e)
    {
        ResetKjEffectControlsToDefaults();
    }

    private void KjResetAllEffectButton_Click(object sender, RoutedEventArgs e)
    {
        ResetKjEffectControlsToDefaults();
    }

    /// <summary>
    /// Position values are shown with three decimals, except rotation, which uses one.
    /// </summary>
    private void UpdateKjPositionValueTexts()
    {
        if (KjZoomValueBox != null)
            KjZoomValueBox.Text = KjZoomSlider.Value.ToString("0.000", CultureInfo.InvariantCulture);

        if (KjZoomXValueBox != null)
            KjZoomXValueBox.Text = KjZoomXSlider.Value.ToString("0.000", CultureInfo.InvariantCulture);

        if (KjZoomYValueBox != null)
            KjZoomYValueBox.Text = KjZoomYSlider.Value.ToString("0.000", CultureInfo.InvariantCulture);

        if (KjPanXValueBox != null)
            KjPanXValueBox.Text = KjPanXSlider.Value.ToString("0.000", CultureInfo.InvariantCulture);

        if (KjPanYValueBox != null)
            KjPanYValueBox.Text = KjPanYSlider.Value.ToString("0.000", CultureInfo.InvariantCulture);

        if (KjRotationValueBox != null)
            KjRotationValueBox.Text = KjRotationSlider.Value.ToString("0.0", CultureInfo.InvariantCulture);

        if (KjCropX1ValueBox != null)
            KjCropX1ValueBox.Text = KjCropX1Slider.Value.ToString("0.000", CultureInfo.InvariantCulture);

        if (KjCropY1ValueBox != null)
            KjCropY1ValueBox.Text = KjCropY1Slider.Value.ToString("0.000", CultureInfo.InvariantCulture);

        if (KjCropX2ValueBox != null)
            KjCropX2ValueBox.Text = KjCropX2Slider.Value.ToString("0.000", CultureInfo.InvariantCulture);

        if (KjCropY2ValueBox != null)
            KjCropY2ValueBox.Text = KjCropY2Slider.Value.ToString("0.000", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns the bound that is crossed, so ClampDouble(-5, 0, 1) gives 0. NaN fails both
    /// comparisons and comes back unchanged.
    /// </summary>
    private static double ClampDouble(double value, double min, double max)
    {
        if (value < min)
            return min;

        if (value > max)
            return max;

        return value;
    }

    private void KjPositionValueBox_LostFocus(object sender, RoutedEventArgs e)
    {
        ApplyKjPositionValueFromTextBox(sender as TextBox);
    }

    private void KjPositionValueBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            ApplyKjPositionValueFromTextBox(sender as TextBox);

            Keyboard.ClearFocus();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Parses the same way as the effect boxes. Zoom values are kept in 0–3, pan in -1 to 1,
    /// rotation in -360 to 360 and crop in 0–1, so "1,25" with the Zoom tag sets 1.25.
    /// </summary>
    private void ApplyKjPositionValueFromTextBox(TextBox? textBox)
    {
        if (textBox == null)
            return;

        var tag = textBox.Tag?.ToString() ?? "";

        var rawText = (textBox.Text ?? "")
            .Trim()
            .Replace(",", ".");

        if (!double.TryParse(
            rawText,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var value))
        {
            UpdateKjPositionValueTexts();
            return;
        }

        switch (tag)
        {
            case "Zoom":
                KjZoomSlider.Value = ClampDouble(value, 0, 3);
                break;

            case "ZoomX":
                KjZoomXSlider.Value = ClampDouble(value, 0, 3);
                break;

            case "ZoomY":
                KjZoomYSlider.Value = ClampDouble(value, 0, 3);
                break;

            case "PanX":
                KjPanXSlider.Value = ClampDouble(value, -1, 1);
                break;

            case "PanY":
                KjPanYSlider.Value = ClampDouble(value, -1, 1);
                break;

            case "Rotation":
                KjRotationSlider.Value = ClampDouble(value, -360, 360);
                break;

            case "CropX1":
                KjCropX1Slider.Value = ClampDouble(value, 0, 1);
                break;

            case "CropY1":
                KjCropY1Slider.Value = ClampDouble(value, 0, 1);
                break;

            case "CropX2":
                KjCropX2Slider.Value = ClampDouble(value, 0, 1);
                break;

            case "CropY2":
                KjCropY2Slider.Value = ClampDouble(value, 0, 1);
                break;

            default:
                UpdateKjPositionValueTexts();
                break;
        }
    }

    /// <summary>
    /// A sender that is not a button does nothing. An unknown tag changes no slider, but the boxes
    /// are still refreshed and the mixer settings reapplied.
    /// </summary>
    private void KjResetSinglePositionButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button)
            return;

        var tag = button.Tag?.ToString() ?? "";

        switch (tag)
        {
            // Zoom and the far crop edges (X2, Y2) reset to 1; pan, rotation and the near crop
            // edges (X1, Y1) reset to 0.
            case "Zoom":
                KjZoomSlider.Value = 1;
                break;

            case "ZoomX":
                KjZoomXSlider.Value = 1;
                break;

            case "ZoomY":
                KjZoomYSlider.Value = 1;
                break;

            case "PanX":
                KjPanXSlider.Value = 0;
                break;

            case "PanY":
                KjPanYSlider.Value = 0;
                break;

            case "Rotation":
                KjRotationSlider.Value = 0;
                break;

            case "CropX1":
                KjCropX1Slider.Value = 0;
                break;

            case "CropY1":
                KjCropY1Slider.Value = 0;
                break;

            case "CropX2":
                KjCropX2Slider.Value = 1;
                break;

            case "CropY2":
                KjCropY2Slider.Value = 1;
                break;
        }

        UpdateKjPositionValueTexts();
        ApplyKjMixerLiveOnly();
    }

    /// <summary>
    /// All sliders are reset first, so the engine receives a single mixer apply instead of one per
    /// slider.
    /// </summary>
    private void KjResetAllPositionButton_Click(object sender, RoutedEventArgs e)
    {
        KjZoomSlider.Value = 1;
        KjZoomXSlider.Value = 1;
        KjZoomYSlider.Value = 1;

        KjPanXSlider.Value = 0;
        KjPanYSlider.Value = 0;

        KjRotationSlider.Value = 0;

        KjCropX1Slider.Value = 0;
        KjCropY1Slider.Value = 0;
        KjCropX2Slider.Value = 1;
        KjCropY2Slider.Value = 1;

        UpdateKjPositionValueTexts();
        ApplyKjMixerLiveOnly();
    }


        private void UpdateKjColorValueTexts()
    {
        if (KjOpacityValueText != null && KjOpacitySlider != null)
        {
            // Shows the rounded value with a leading "%", so 72.6 shows as "%73". Math.Round
            // rounds halves to even, so 72.5 shows as "%72".
            KjOpacityValueText.Text =
                "%" + ((int)Math.Round(KjOpacitySlider.Value))
                    .ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Only the opacity slider counts as a color control.
    /// </summary>
    private bool IsKjColorControl(object sender)
    {
        return sender == KjOpacitySlider;
    }

    /// <summary>
    /// Uses the item's own Channel, unlike the send paths, which always target channels 4 and 1.
    /// </summary>
    private async Task ApplyKjMixerSettingsAsync(KjItem item)
    {
        await ApplyKjMixerSettingsToChannelAsync(item, item.Channel);
    }

}
