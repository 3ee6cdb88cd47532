/*
 * Edits and previews the per-media overlay cards of one media item, mirrors the main video's mixer
 * settings onto the preview layer, and sends the item to air. Each card handler follows the same
 * path: copy the editor fields into the selected card, stop and replay that card on the preview
 * channel, then raise ItemSaved with the whole media item rather than the card. Text cards and
 * safe-area guides are built as HTML strings; the guides are written to a fixed file and played on
 * their own preview layer by file URI. Sending to air either commits a live source with a fixed
 * duration, or loads the file on layer 1-10, seeks to the trim start and plays it.
 */
using LanviTec.App.Core.Kj;
using LanviTec.App.Core.Engine;
using LanviTec.App.Helpers;
using LanviTec.App.Services;
using LanviTec.App.Models;
using LanviTec.App.Core.Logging;
using LanviTec.App.Views.Common;
using LanviTec.App.Views;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using LanviTec.App.Core.Media;
using LanviTec.App.Core.Playout;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace LanviTec.App;

public partial class MediaSettingsWindow : Window
{
    /// <summary>
    /// Rewinds a video-like card to zero and leaves its preview paused on the first frame. The
    /// editor is saved into the card first so other edited fields are kept before StartSeconds is
    /// forced to 0.
    /// </summary>
    private async void MediaKjVideoRestartButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedMediaKjItem == null)
            return;

        if (!IsMediaKjVideoLike(_selectedMediaKjItem))
            return;

        SaveMediaKjEditorToSelectedItem();

        _selectedMediaKjItem.StartSeconds = 0;
        _mediaKjVideoPreviewElapsed = 0;

        if (MediaKjVideoStartSecondsTextBox != null)
            MediaKjVideoStartSecondsTextBox.Text = "0";

        // The flag marks the slider move as programmatic while Value is assigned; the finally
        // block lowers it again even if the assignment throws.
        _isLoadingMediaKjVideoTimeline = true;
        try
        {
            if (MediaKjVideoTimelineSlider != null)
                MediaKjVideoTimelineSlider.Value = 0;
        }
        finally
        {
            _isLoadingMediaKjVideoTimeline = false;
        }

        UpdateMediaKjVideoTimelineTexts();

        // Builds the engine address as channel-layer; for example, preview channel 2 and card
        // layer 20 give "2-20".
        var channelLayer = $"{PreviewChannel}-{_selectedMediaKjItem.Layer}";

        try
        {
            // The card is loaded on preview only once. After that, SEEK 0 followed by PAUSE holds
            // it on its start frame. Engine errors are swallowed, and the local state below is
            // reset anyway so the button and timer show a paused preview.
            if (!_isMediaKjVideoPreviewLoaded)
            {
                await PlayMediaKjOnPreviewAsync(_selectedMediaKjItem);
                _isMediaKjVideoPreviewLoaded = true;
            }

            await _engine.SendAsync($"CALL {channelLayer} SEEK 0");
            await _engine.SendAsync($"PAUSE {channelLayer}");
        }
        catch
        {
        }

        _isMediaKjVideoPreviewPlaying = false;
        // The timeline timer stops because the preview no longer advances.
        _mediaKjVideoTimelineTimer.Stop();

        if (MediaKjVideoPauseResumeButton != null)
            SetMediaKjVideoPauseButton(false);

        ItemSaved?.Invoke(_item);
    }

    /// <summary>
    /// Translates the item's main video settings into a fixed sequence of mixer commands on the
    /// preview layer. Nothing is sent while the engine is disconnected.
    /// </summary>
    private async Task ApplyMainVideoMixerSettingsToPreviewAsync()
    {
        if (!_engine.IsConnected)
            return;

        var channelLayer = $"{PreviewChannel}-{PreviewLayer}";

        double opacity = 1.0;

        // An alpha of 0 or less counts as unset and gives full opacity. For example, VideoAlpha
        // 128 gives 128/255 = 0.502. The clamp caps values above 255 at 1.0.
        if (_item.VideoAlpha > 0)
            opacity = _item.VideoAlpha / 255.0;

        opacity = Math.Max(0.0, Math.Min(1.0, opacity));

        // A zoom of zero or below falls back to 1 so that the layer is never sized to nothing.
        double zoom = _item.VideoZoom <= 0 ? 1.0 : _item.VideoZoom;
        double zoomX = _item.VideoZoomX <= 0 ? 1.0 : _item.VideoZoomX;
        double zoomY = _item.VideoZoomY <= 0 ? 1.0 : _item.VideoZoomY;

        // Pan values shift the layer centre away from 0.5, and the size is the overall zoom times
        // the per-axis zoom. For example, pan X 0.1, zoom 1.2, zoomX 1 and zoomY 1 give FILL 0.600
        // 0.500 1.200 1.200.
        double fillX = 0.5 + _item.VideoPanX;
        double fillY = 0.5 + _item.VideoPanY;

        double fillW = zoom * zoomX;
        double fillH = zoom * zoomY;

        // ANCHOR is set to the centre first so that the FILL position below refers to the layer
        // centre. Every number uses invariant three-decimal formatting, so a comma-decimal culture
        // cannot write "0,500" into the command text.
        await _engine.SendAsync($"MIXER {channelLayer} ANCHOR 0.5 0.5");
        await _engine.SendAsync($"MIXER {channelLayer} OPACITY {opacity.ToString("0.000", CultureInfo.InvariantCulture)}");

        await _engine.SendAsync(
            $"MIXER {channelLayer} FILL " +
            $"{fillX.ToString("0.000", CultureInfo.InvariantCulture)} " +
            $"{fillY.ToString("0.000", CultureInfo.InvariantCulture)} " +
            $"{fillW.ToString("0.000", CultureInfo.InvariantCulture)} " +
            $"{fillH.ToString("0.000", CultureInfo.InvariantCulture)}");

        await _engine.SendAsync(
            $"MIXER {channelLayer} ROTATION " +
            $"{_item.VideoRotation.ToString("0.000", CultureInfo.InvariantCulture)}");

        await _engine.SendAsync(
            $"MIXER {channelLayer} CROP " +
            $"{_item.VideoCropX1.ToString("0.000", CultureInfo.InvariantCulture)} " +
            $"{_item.VideoCropY1.ToString("0.000", CultureInfo.InvariantCulture)} " +
            $"{_item.VideoCropX2.ToString("0.000", CultureInfo.InvariantCulture)} " +
            $"{_item.VideoCropY2.ToString("0.000", CultureInfo.InvariantCulture)}");

        // Each stored percentage passes through PercentToEngineColorValue. VideoRed drives
        // BRIGHTNESS, VideoGreen drives CONTRAST and VideoBlue drives the middle LEVELS argument,
        // as the code stands.
        await _engine.SendAsync(
            $"MIXER {channelLayer} BRIGHTNESS " +
            $"{PercentToEngineColorValue((int)_item.VideoRed).ToString("0.000", CultureInfo.InvariantCulture)}");

        await _engine.SendAsync(
            $"MIXER {channelLayer} CONTRAST " +
            $"{PercentToEngineColorValue((int)_item.VideoGreen).ToString("0.000", CultureInfo.InvariantCulture)}");

        await _engine.SendAsync(
            $"MIXER {channelLayer} SATURATION " +
            $"{PercentToEngineColorValue((int)_item.VideoSaturation).ToString("0.000", CultureInfo.InvariantCulture)}");

        // Only the middle LEVELS value changes; the ranges on either side stay at 0 and 1.
        await _engine.SendAsync(
            $"MIXER {channelLayer} LEVELS 0 1 " +
            $"{PercentToEngineColorValue((int)_item.VideoBlue).ToString("0.000", CultureInfo.InvariantCulture)} 0 1");

        // The extra colour-grade commands are sent after the base mixer commands, one at a time
        // and in the order they are produced.
        foreach (var cmd in ColorGrade.Commands(channelLayer, ColorExtras.From(_item)))
            await _engine.SendAsync(cmd);
    }

    /// <summary>
    /// Saves the editor and restarts the selected card on preview so the current fields take
    /// effect.
    /// </summary>
    private async void MediaKjRefreshSelectedWebButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedMediaKjItem == null)
            return;

        SaveMediaKjEditorToSelectedItem();
        await RefreshSelectedMediaKjPreviewAsync();
        ItemSaved?.Invoke(_item);
    }

    private async void MediaKjApplySelectedWebSourceButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedMediaKjItem == null)
            return;

        SaveMediaKjEditorToSelectedItem();
        // The source box is reloaded from the card after the save, so it shows the Source value
        // the card now holds.
        MediaKjSourceTextBox.Text = _selectedMediaKjItem.Source ?? "";
        await RefreshSelectedMediaKjPreviewAsync();
        ItemSaved?.Invoke(_item);
    }

    private async void MediaKjApplySelectedColorButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedMediaKjItem == null)
            return;

        SaveMediaKjEditorToSelectedItem();
        // Colour cards follow the same save, reload and replay flow as web sources.
        MediaKjSourceTextBox.Text = _selectedMediaKjItem.Source ?? "";
        await RefreshSelectedMediaKjPreviewAsync();
        ItemSaved?.Invoke(_item);
    }

    private async void MediaKjSelectedColorPickButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedMediaKjItem == null)
            return;

        var currentSelected = MediaKjSelectedColorTextBox.Text;
        // The picker's starting colour comes from the text box. If the box is blank, it comes from
        // the card's background colour, and failing that from its Source. The value is normalised
        // before the picker opens.
        if (string.IsNullOrWhiteSpace(currentSelected))
            currentSelected = !string.IsNullOrWhiteSpace(_selectedMediaKjItem.BackgroundColor)
                ? _selectedMediaKjItem.BackgroundColor
                : _selectedMediaKjItem.Source;

        currentSelected = NormalizeMediaKjEngineColor(currentSelected);

        var picker = new ColorPickerWindow(currentSelected)
        {
            Owner = this
        };

        if (picker.ShowDialog() != true)
            return;

        // The picked hex is normalised again so that the text box, the swatch and the saved card
        // all hold the same form.
        var selected = NormalizeMediaKjEngineColor(picker.SelectedHex);
        MediaKjSelectedColorTextBox.Text = selected;
        SetMediaKjSelectedColorPreview(selected);

        // The card is saved only after the box and swatch are set, then the source box is reloaded
        // from the card.
        SaveMediaKjEditorToSelectedItem();
        MediaKjSourceTextBox.Text = _selectedMediaKjItem.Source ?? "";

        // Seçim görünür bir katmanda varsa önizlemede hemen güncelle.
        if (_selectedMediaKjItem.IsEnabled)
            await RefreshSelectedMediaKjPreviewAsync();

        ItemSaved?.Invoke(_item);
    }

    /// <summary>
    /// Stopping before playing restarts the card from scratch with its current settings instead of
    /// leaving earlier content on the layer.
    /// </summary>
    private async Task RefreshSelectedMediaKjPreviewAsync()
    {
        if (_selectedMediaKjItem == null)
            return;

        await StopMediaKjPreviewItemAsync(_selectedMediaKjItem);
        await PlayMediaKjOnPreviewAsync(_selectedMediaKjItem);
    }

    private string BuildMediaKjTextHtml(MediaKjItem item)
    {
        // The first line falls back from TextLine1 to Text and then to Source.
        var line1 = !string.IsNullOrWhiteSpace(item.TextLine1)
            ? item.TextLine1
            : !string.IsNullOrWhiteSpace(item.Text)
                ? item.Text
                : item.Source;

        var line2 = item.TextLine2 ?? "";

        // Both lines are HTML-encoded so markup characters show as literal text; for example, "A &
        // B" becomes "A &amp; B". A missing colour defaults to opaque white and a size of 0 or
        // less defaults to 64px.
        var text1 = WebUtility.HtmlEncode(line1);
        var text2 = WebUtility.HtmlEncode(line2);

        var color = string.IsNullOrWhiteSpace(item.TextColor) ? "#ffffffff" : item.TextColor;
        var fontSize = item.TextFontSize <= 0 ? 64 : item.TextFontSize;

        var fontFamily = CssFontFamily(item.TextFontFamily);
        // The CSS weight comes from the same family string, so the chosen face and the weight stay
        // paired.
        var fontWeight = CssFontWeight(item.TextFontFamily);

        var fontFaceCss = BuildNunitoFontFaceCss();

        var shadow = "";

        // The shadow rule exists only when shadows are enabled; otherwise it is empty. With
        // offsets 2 and 2.5 and blur 4, the rule reads "text-shadow:2px 2.5px 4px <color>;",
        // because the "0.###" format drops trailing zeros.
        if (item.TextShadowEnabled)
        {
            var shadowColor = string.IsNullOrWhiteSpace(item.TextShadowColor) ? "#ff000000" : item.TextShadowColor;

            shadow =
                $"text-shadow:{item.TextShadowOffsetX.ToString("0.###", CultureInfo.InvariantCulture)}px " +
                $"{item.TextShadowOffsetY.ToString("0.###", CultureInfo.InvariantCulture)}px " +
                $"{item.TextShadowBlur.ToString("0.###", CultureInfo.InvariantCulture)}px " +
                $"{CssColor(shadowColor)};";
        }

        var second = string.IsNullOrWhiteSpace(text2)
            ? ""
            : "<div class='line2'>" + text2 + "</div>";

        return
$@"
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
    color:{CssColor(color)};
    background:transparent;
    padding:0;
    font-family:{fontFamily};
    font-size:{fontSize.ToString("0.###", CultureInfo.InvariantCulture)}px;
    font-weight:{fontWeight};
    line-height:1;
    text-align:right;
    {shadow}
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
    <div class='line1'>{text1}</div>
    {second}
</div>
</body>
</html>";
    }

    private string BuildNunitoFontFaceCss()
    {
        var fontDir = Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts");

        var bold = Path.Combine(fontDir, "Nunito-Bold.ttf").Replace("\\", "/");
        var extraBold = Path.Combine(fontDir, "Nunito-ExtraBold.ttf").Replace("\\", "/");
        var black = Path.Combine(fontDir, "Nunito-Black.ttf").Replace("\\", "/");

        return $@"
@font-face {{
    font-family:'Nunito';
    src:url('file:///{bold}') format('truetype');
    font-weight:700;
}}

@font-face {{
    font-family:'Nunito';
    src:url('file:///{extraBold}') format('truetype');
    font-weight:800;
}}

@font-face {{
    font-family:'Nunito';
    src:url('file:///{black}') format('truetype');
    font-weight:900;
}}";
    }

    private string CssColor(string value) => KjCss.Color(value);

    private string CssFontFamily(string value) => KjCss.FontFamily(value);

    /// <summary>
    /// Only the three exact trimmed family names map to 700, 800 and 900, matching the font-face
    /// rules. Blank or any other names get "bold".
    /// </summary>
    private string CssFontWeight(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "bold";

        value = value.Trim();

        return value switch
        {
            "Nunito Bold" => "700",
            "Nunito ExtraBold" => "800",
            "Nunito Black" => "900",
            _ => "bold"
        };
    }

    /// <summary>
    /// Writes the HTML as UTF-8 into the overlay directory, creating the directory if needed. A
    /// blank id becomes a new 32-hex-digit GUID, and invalid file-name characters become '_', so
    /// "a/b" is written as "a_b.html". The same id always overwrites the same file.
    /// </summary>
    private string SaveTemporaryMediaKjHtml(string id, string html)
    {
        var dir = AppPaths.KjHtmlDirectory;
        Directory.CreateDirectory(dir);

        var safeId = string.IsNullOrWhiteSpace(id) ? Guid.NewGuid().ToString("N") : id;

        foreach (var ch in Path.GetInvalidFileNameChars())
            safeId = safeId.Replace(ch, '_');

        var file = Path.Combine(dir, safeId + ".html");
        File.WriteAllText(file, html, Encoding.UTF8);

        return file;
    }

    /// <summary>
    /// Creates the settings directory on every call so the returned path can be written to at once.
    /// </summary>
    private string GetKjActionSafeSettingsFilePath()
    {
        var dir = AppPaths.KjDirectory;
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "kj_action_safe_mode.txt");
    }

    /// <summary>
    /// Reads the saved guide mode. Only the five listed values are accepted; a missing file, any
    /// other text, or any read error all give "off".
    /// </summary>
    private string LoadSavedKjActionSafeMode()
    {
        try
        {
            var file = GetKjActionSafeSettingsFilePath();

            if (!File.Exists(file))
                return "off";

            var value = File.ReadAllText(file).Trim();

            return value switch
            {
                "off" => "off",
                "smpte_ebu" => "smpte_ebu",
                "smpte_ebu_43" => "smpte_ebu_43",
                "safe_90_80" => "safe_90_80",
                "safe_90_80_43" => "safe_90_80_43",
                _ => "off"
            };
        }
        catch
        {
            return "off";
        }
    }

    /// <summary>
    /// Shows or clears the safe-area guides on their own preview layer. Web and YouTube live items,
    /// and the "off" mode, send STOP instead. Otherwise the HTML is rewritten to a fixed file on
    /// each call, played, stretched to the full frame and set opaque. Exceptions are caught and the
    /// layer is left as it was.
    /// </summary>
    private async Task ApplyMediaKjActionSafeOverlayAsync()
    {
        if (!_engine.IsConnected)
            return;

        try
        {
            var mode = LoadSavedKjActionSafeMode();

            if (IsWebItem || IsYouTubeLiveItem || string.IsNullOrWhiteSpace(mode) || mode == "off")
            {
                await _engine.SendAsync($"STOP {PreviewChannel}-{MediaKjPreviewActionSafeLayer}");
                return;
            }

            var html = BuildKjActionSafeHtml(mode);

            var htmlFile = AppPaths.KjActionSafeGuidesHtmlFile;

            Directory.CreateDirectory(Path.GetDirectoryName(htmlFile)!);
            File.WriteAllText(htmlFile, html, Encoding.UTF8);

            var htmlUrl = new Uri(htmlFile).AbsoluteUri;
            var htmlUrlQuoted = Amcp.Quote(htmlUrl);

            await _engine.SendAsync(
                $"PLAY {PreviewChannel}-{MediaKjPreviewActionSafeLayer} [HTML] {htmlUrlQuoted}");

            await _engine.SendAsync(
                $"MIXER {PreviewChannel}-{MediaKjPreviewActionSafeLayer} FILL 0 0 1 1");

            await _engine.SendAsync(
                $"MIXER {PreviewChannel}-{MediaKjPreviewActionSafeLayer} OPACITY 1");
        }
        catch
        {
        }
    }

    /// <summary>
    /// The two SMPTE/EBU modes use 93% action and 90% title areas. Every other mode string uses 90%
    /// and 80%. Modes ending in "_43" also draw rectangles for a centred 4:3 area.
    /// </summary>
    private string BuildKjActionSafeHtml(string mode)
    {
        bool fourThree = mode == "smpte_ebu_43" || mode == "safe_90_80_43";

        double actionPercent;
        double titlePercent;
        string label;

        if (mode == "smpte_ebu" || mode == "smpte_ebu_43")
        {
            actionPercent = 93.0;
            titlePercent = 90.0;
            label = fourThree ? "SMPTE/EBU + 4:3" : "SMPTE/EBU";
        }
        else
        {
            actionPercent = 90.0;
            titlePercent = 80.0;
            label = fourThree ? "90% / 80% + 4:3" : "90% / 80%";
        }

        var actionRect = BuildSafeRectCss(
            "action",
            actionPercent,
            "#00ff66",
            "Action Safe");

        var titleRect = BuildSafeRectCss(
            "title",
            titlePercent,
            "#ffcc00",
            "Title Safe");

        var fourThreeRect = "";

        if (fourThree)
        {
            fourThreeRect = BuildFourByThreeSafeRects(actionPercent, titlePercent);
        }

        // The 4:3 column is fixed at 12.5% from the left and 75% wide, which is 4/3 divided by
        // 16/9 for a 16:9 frame. The root and rectangles ignore pointer events.
        return $@"
<!DOCTYPE html>
<html>
<head>
<meta charset='utf-8'>
<style>
html, body {{
    margin:0;
    padding:0;
    width:100%;
    height:100%;
    overflow:hidden;
    background:transparent;
    font-family:Arial, sans-serif;
}}

.safe-root {{
    position:absolute;
    left:0;
    top:0;
    width:100%;
    height:100%;
    pointer-events:none;
}}

.safe-label {{
    position:absolute;
    left:8px;
    top:6px;
    color:rgba(255,255,255,0.90);
    font-size:22px;
    background:rgba(0,0,0,0.42);
    padding:4px 9px;
    border-radius:4px;
}}

.safe-rect {{
    position:absolute;
    box-sizing:border-box;
    pointer-events:none;
}}

.safe-rect span {{
    position:absolute;
    left:6px;
    top:4px;
    font-size:18px;
    font-weight:bold;
    text-shadow:1px 1px 2px black;
}}

.action {{
    border:3px solid rgba(0,255,102,0.95);
}}

.action span {{
    color:rgba(0,255,102,0.95);
}}

.title {{
    border:3px dashed rgba(255,204,0,0.95);
}}

.title span {{
    color:rgba(255,204,0,0.95);
}}

.four-three-main {{
    position:absolute;
    left:12.5%;
    top:0%;
    width:75%;
    height:100%;
    box-sizing:border-box;
    border-left:3px solid rgba(0,180,255,0.95);
    border-right:3px solid rgba(0,180,255,0.95);
}}

.four-three-main span {{
    position:absolute;
    right:8px;
    top:6px;
    color:rgba(0,180,255,0.95);
    font-size:18px;
    font-weight:bold;
    text-shadow:1px 1px 2px black;
}}

.four-three-action {{
    border:2px solid rgba(0,180,255,0.88);
}}

.four-three-title {{
    border:2px dashed rgba(255,80,210,0.90);
}}
</style>
</head>
<body>
<div class='safe-root'>
    <div class='safe-label'>{label}</div>

    {actionRect}
    {titleRect}
    {fourThreeRect}
</div>
</body>
</html>";
    }

    /// <summary>
    /// Centres a square-percent rectangle with equal margins of (100 - percent) / 2 on each side.
    /// For example, 93 gives a 3.5% margin and 80 gives a 10% margin. The label uses one decimal,
    /// as in "Action Safe 93%".
    /// </summary>
    private string BuildSafeRectCss(
        string className,
        double percent,
        string color,
        string label)
    {
        var margin = (100.0 - percent) / 2.0;

        var invariant = CultureInfo.InvariantCulture;

        return $@"
<div class='safe-rect {className}'
     style='left:{margin.ToString("0.###", invariant)}%;
            top:{margin.ToString("0.###", invariant)}%;
            width:{percent.ToString("0.###", invariant)}%;
            height:{percent.ToString("0.###", invariant)}%;'>
    <span>{label} {percent.ToString("0.#", invariant)}%</span>
</div>";
    }

    /// <summary>
    /// Fits the action and title areas inside the 4:3 column. Width and left inset scale by the 75%
    /// column, while top and height use the full frame height. For example, action 90 gives a 5%
    /// inset, left 12.5 + 75*5/100 = 16.25, width 67.5, top 5 and height 90.
    /// </summary>
    private string BuildFourByThreeSafeRects(
        double actionPercent,
        double titlePercent)
    {
        var mainX = 12.5;
        var mainWidth = 75.0;

        var actionMainPercent = ((100.0 - actionPercent) / 2.0);
        var actionLeft = mainX + (mainWidth * actionMainPercent / 100.0);
        var actionSize = mainWidth * actionPercent / 100.0;
        var actionTop = (100.0 - actionPercent) / 2.0;

        var titleMainPercent = ((100.0 - titlePercent) / 2.0);
        var titleLeft = mainX + (mainWidth * titleMainPercent / 100.0);
        var titleSize = mainWidth * titlePercent / 100.0;
        var titleTop = (100.0 - titlePercent) / 2.0;

        return $@"
<div class='four-three-main'>
    <span>4:3</span>
</div>

<div class='safe-rect four-three-action'
     style='left:{actionLeft.ToString("0.###", CultureInfo.InvariantCulture)}%;
            top:{actionTop.ToString("0.###", CultureInfo.InvariantCulture)}%;
            width:{actionSize.ToString("0.###", CultureInfo.InvariantCulture)}%;
            height:{actionPercent.ToString("0.###", CultureInfo.InvariantCulture)}%;'>
</div>

<div class='safe-rect four-three-title'
     style='left:{titleLeft.ToString("0.###", CultureInfo.InvariantCulture)}%;
            top:{titleTop.ToString("0.###", CultureInfo.InvariantCulture)}%;
            width:{titleSize.ToString("0.###", CultureInfo.InvariantCulture)}%;
            height:{titlePercent.ToString("0.###", CultureInfo.InvariantCulture)}%;'>
</div>";
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the backslashes added for quotes are
    /// not doubled again. Line breaks are removed to keep the HTML on one command line; for
    /// example, a"b\c becomes a\"b\\c.
    /// </summary>
    private string EscapeEngineHtml(string? html)
    {
        if (html == null)
            return "";

        return html
            .Replace("\\", "\\\\")
            .Replace("\"", "\\\"")
            .Replace("\r", "")
            .Replace("\n", "");
    }

    /// <summary>
    /// Adds a custom card chosen in the input dialog. A cancelled dialog or no created item adds
    /// nothing. For video and image cards, the name becomes the file name without its extension, so
    /// D:\clips\intro.mp4 gives "intro"; path errors leave the name unchanged.
    /// </summary>
    private async void MediaKjAddButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var picker = new KjInputSelectWindow
            {
                Owner = this
            };

            if (picker.ShowDialog() != true || picker.CreatedItem == null)
                return;

            var createdKj = picker.CreatedItem;

            if (createdKj.Type == "video" || createdKj.Type == "image")
            {
                if (!string.IsNullOrWhiteSpace(createdKj.Source))
                {
                    try
                    {
                        var fileName = Path.GetFileNameWithoutExtension(createdKj.Source);
                        if (!string.IsNullOrWhiteSpace(fileName))
                            createdKj.Name = fileName;
                    }
                    catch
                    {
                    }
                }
            }

            _item.MediaKjItems ??= new List<MediaKjItem>();

            // The "custom:" prefix on SourceKjId ties the card to its own id. The card takes a
            // free layer and plays once rather than looping.
            var mediaItem = MainWindow.CreateMediaKjItemFromKjItem(createdKj, true);
            mediaItem.SourceKjId = "custom:" + mediaItem.Id;
            mediaItem.Layer = GetFreeCustomMediaKjLayer();
            mediaItem.IsLoop = false;

            _item.MediaKjItems.Add(mediaItem);

            // The loading flag brackets the collection add, and the finally block resets it even
            // if the add throws.
            _isLoadingMediaKjUi = true;
            try
            {
                _mediaKjItems.Add(mediaItem);
            }
            finally
            {
                _isLoadingMediaKjUi = false;
            }

            // The new card is selected and scrolled into view before it is played on preview.
            MediaKjCardsListBox.SelectedItem = mediaItem;
            MediaKjCardsListBox.ScrollIntoView(mediaItem);

            await PlayMediaKjOnPreviewAsync(mediaItem);
            MediaKjCardsListBox.Items.Refresh();

            ItemSaved?.Invoke(_item);
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Medyaya özel KJ eklenemedi.");

            AppMessageBox.Show(
                "KJ eklenemedi:\n\n" + ex.Message,
                "KJ Ekle",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Deletes the selected card only if it is custom. The virtual main-video card is ignored, and
    /// cards from the overlay panel get an information message instead of being removed.
    /// </summary>
    private async void MediaKjDeleteButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (MediaKjCardsListBox.SelectedItem is not MediaKjItem selected)
                return;

            if (IsMainVideoVirtualItem(selected))
                return;

            if (!selected.IsCustom)
            {
                AppMessageBox.Show(
                    "Bu kart KJ panelinden geliyor; buradan silinmez.\n\n" +
                    "Bu videoda görünmesini istemiyorsanız işaretini kaldırın.",
                    "KJ Sil",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var confirm = AppMessageBox.Show(
                "\"" + selected.Name + "\" bu videodan silinsin mi?",
                "KJ Sil",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes)
                return;

            // The preview is stopped before the card is removed from the item list and the UI
            // list, then the first remaining card is selected.
            await StopMediaKjPreviewItemAsync(selected);

            _item.MediaKjItems?.Remove(selected);
            _mediaKjItems.Remove(selected);

            if (_mediaKjItems.Count > 0)
                MediaKjCardsListBox.SelectedIndex = 0;

            MediaKjCardsListBox.Items.Refresh();

            ItemSaved?.Invoke(_item);
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Medyaya özel KJ silinemedi.");

            AppMessageBox.Show(
                "KJ silinemedi:\n\n" + ex.Message,
                "KJ Sil",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Returns the highest unused layer, scanning down from UserKjEnd to UserKjStart. For example,
    /// with a range of 10 to 20 and layers 20 and 19 in use, it returns 18. When every layer is
    /// taken, UserKjEnd is returned and shared.
    /// </summary>
    private int GetFreeCustomMediaKjLayer()
    {
        var usedLayers = new HashSet<int>(
            (_item.MediaKjItems ?? new List<MediaKjItem>()).Select(x => x.Layer));

        for (int layer = EngineLayers.UserKjEnd;
             layer >= EngineLayers.UserKjStart;
             layer--)
        {
            if (!usedLayers.Contains(layer))
                return layer;
        }

        return EngineLayers.UserKjEnd;
    }

    private async void SendToAirButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_engine.IsConnected)
            return;

        try
        {
            // A live source's duration comes from the End box, then from _duration, and finally
            // from 3600 seconds. The trim range is reset to cover all of it.
            if (IsLiveSourceItem())
            {
                if (!TryParseTimecode(EndTextBox.Text, out var liveDuration))
                    liveDuration = _duration;

                if (liveDuration <= 0)
                    liveDuration = 3600;

                _duration = liveDuration;
                _trimStart = 0;
                _trimEnd = liveDuration;

                _item.DurationSeconds = ToDurationInt(liveDuration);
                _item.ManualDurationSeconds = ToDurationInt(liveDuration);
                _item.TrimStartSeconds = 0;
                _item.TrimEndSeconds = liveDuration;

                SaveMediaKjEditorToSelectedItem();
                SaveVideoSpecialSettingsToItem();

                // When a web commit delegate is set, it replaces the engine play command: the page
                // is committed, both events are raised and the window closes.
                if (WebEditCommit != null)
                {
                    await WebEditCommit(true);
                    ItemSaved?.Invoke(_item);
                    ItemSentToAir?.Invoke(_item, 0);
                    AppMessageBox.Show("Sayfa yayına gönderildi.");
                    Close();
                    return;
                }

                var liveResponse = await _engine.SendAsync(BuildProgramPlayCommand());

                // On an engine failure the response is shown and neither event is raised.
                if (!IsEngineSuccess(liveResponse))
                {
                    AppMessageBox.Show("Canlı kaynak yayına verilemedi:\n" + liveResponse);
                    return;
                }

                ItemSaved?.Invoke(_item);
                ItemSentToAir?.Invoke(_item, 0);
                AppMessageBox.Show("Canlı kaynak yayına gönderildi.");

                if (IsWebItem)
                    Close();

                return;
            }

            // For files, the trim range is stored and the source is loaded on layer 1-10. A 120 ms
            // pause follows before the seek.
            _item.TrimStartSeconds = _trimStart;
            _item.TrimEndSeconds = _trimEnd;

            SaveMediaKjEditorToSelectedItem();
            SaveVideoSpecialSettingsToItem();

            var engineSource = GetEngineSource();
            var startFrame = SecondsToFrame(_trimStart);

            var loadCommand = $"LOAD 1-10 {Amcp.Quote(engineSource)}";
            var loadResponse = await _engine.SendAsync(loadCommand);

            if (!IsEngineSuccess(loadResponse))
            {
                AppMessageBox.Show("Video yayına hazırlanamadı:\n" + loadResponse);
                return;
            }

            await Task.Delay(120);

            // A seek is sent only for a start frame above zero. Any failed step shows the engine
            // response and stops before the events are raised.
            if (startFrame > 0)
            {
                var seekResponse = await _engine.SendAsync(
                    $"CALL 1-10 SEEK {startFrame}");

                if (!IsEngineSuccess(seekResponse))
                {
                    AppMessageBox.Show("Video başlangıç noktasına alınamadı:\n" + seekResponse);
                    return;
                }
            }

            var playResponse = await _engine.SendAsync("PLAY 1-10");

            if (!IsEngineSuccess(playResponse))
            {
                AppMessageBox.Show("Video yayına verilemedi:\n" + playResponse);
                return;
            }

            ItemSaved?.Invoke(_item);
            // ItemSentToAir receives the trim start so the listener knows the on-air start offset.
            ItemSentToAir?.Invoke(_item, _trimStart);

            AppMessageBox.Show("Video seçilen başlangıç noktasından yayına gönderildi.");
        }
        catch (Exception ex)
        {
            AppMessageBox.Show("Medya yayına gönderilemedi:\n" + ex.Message);
        }
    }
}
