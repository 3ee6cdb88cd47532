/*
 * Edits, stores and sends KJ items for the main window, using the shared list _kjItems, the
 * editor's current item _selectedKjItem and the set _activeKjPreviewLayers. Editor and button
 * handlers copy control values into the selected item, save the list with SaveKjItemsAsync, and
 * resend the item only to the channels where it is shown: channel 4 when its layer is in the
 * preview set, channel 1 when it is on air. For text and image items, the text and image builders
 * produce self-contained HTML pages. For web items, the page address is set by the user instead.
 * Layer helpers give user items descending layers inside the user range and pin fixed item types
 * to engine layers. LoadKjItemsAsync fills the list from kj_settings.json, adds defaults,
 * normalizes layers and restores on-air items.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LanviTec.App.Core.Kj;
using LanviTec.App.Core.Logging;
using LanviTec.App.Core.Playout;
using LanviTec.App.Helpers;
using LanviTec.App.Models;
using LanviTec.App.Services;
using LanviTec.App.Views.Common;

namespace LanviTec.App;

public partial class MainWindow
{
    #region KJ

    /// <summary>
    /// Applies only to color-type items. The typed color is normalized, then written to Source,
    /// BackgroundColor and both text boxes so they agree. For example, "00ff00" becomes
    /// "#ff00ff00". The list is saved before anything is resent, and a channel that is not showing
    /// the item gets nothing.
    /// </summary>
    private async void ApplySelectedColorKjButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedKjItem == null)
        {
            return;
        }

        if (_selectedKjItem.Type != "color")
        {
            return;
        }

        var normalized = NormalizeKjEngineColor(KjSelectedColorTextBox.Text);

        _selectedKjItem.Source = normalized;
        _selectedKjItem.BackgroundColor = normalized;
        KjSourceTextBox.Text = normalized;
        KjSelectedColorTextBox.Text = normalized;
        SetKjSelectedColorPreview(normalized);

        await SaveKjItemsAsync();

        if (_activeKjPreviewLayers.Contains(_selectedKjItem.Layer))
        {
            await SendKjToSpecificChannelAsync(_selectedKjItem, 4);
            await ApplyKjMixerSettingsToChannelAsync(_selectedKjItem, 4);
        }

        if (_selectedKjItem.IsOnAir)
        {
            await SendKjToSpecificChannelAsync(_selectedKjItem, 1);
            await ApplyKjMixerSettingsToChannelAsync(_selectedKjItem, 1);
        }

        // Redraws the list rows so they show the edited values.
        KjItemsListBox.Items.Refresh();
    }

    /// <summary>
    /// Works only when a web-like item is selected and saves nothing. The preview channel 4 is
    /// restarted before on-air channel 1, and any channel not showing the item is left alone.
    /// </summary>
    private async void RefreshSelectedWebKjButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedKjItem == null)
        {
            return;
        }

        if (!IsWebLikeKj(_selectedKjItem))
        {
            return;
        }

        // Web kartı canlı/önizleme CG'de açıkken yeniliyoruz.
        // Browser CG re-use/reattach hatasına karşı STOP sonrası SEND ile taze instance açılır.

        if (_activeKjPreviewLayers.Contains(_selectedKjItem.Layer))
        {
            await _engine.SendAsync($"STOP 4-{_selectedKjItem.Layer}");
            await SendKjToSpecificChannelAsync(_selectedKjItem, 4);
            await ApplyKjMixerSettingsToChannelAsync(_selectedKjItem, 4);
        }

        if (_selectedKjItem.IsOnAir)
        {
            await _engine.SendAsync($"STOP 1-{_selectedKjItem.Layer}");
            await SendKjToSpecificChannelAsync(_selectedKjItem, 1);
            await ApplyKjMixerSettingsToChannelAsync(_selectedKjItem, 1);
        }
    }

    /// <summary>
    /// A blank or whitespace address is rejected with a message and nothing is changed. Otherwise
    /// the trimmed address is stored and saved, and the refresh handler restarts the item on every
    /// channel that shows it.
    /// </summary>
    private async void ApplySelectedWebSourceButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedKjItem == null)
        {
            return;
        }

        if (!IsWebLikeKj(_selectedKjItem))
        {
            return;
        }

        var source = KjSelectedWebSourceTextBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(source))
        {
            AppMessageBox.Show("Web adresi boş olamaz.", "Web KJ");
            return;
        }

        _selectedKjItem.Source = source;
        KjSourceTextBox.Text = source;

        await SaveKjItemsAsync();

        // The refresh handler is async void, so this call returns at its first await and the
        // restart carries on without being awaited here.
        RefreshSelectedWebKjButton_Click(sender, e);
    }

    /// <summary>
    /// Shared handler for the editor controls. It exits while _isLoadingKjEditor is set, so values
    /// put into controls while an item is being loaded do not write back into that item. It copies
    /// general, text and color fields and then the transform sliders, refreshes the labels and
    /// list, and saves before pushing any change out.
    /// </summary>
    private async void KjSettingChanged(object sender, RoutedEventArgs e)
    {
        if (_isLoadingKjEditor)
        {
            return;
        }

        if (_selectedKjItem == null)
        {
            return;
        }

        _selectedKjItem.Name = KjNameTextBox.Text;
        _selectedKjItem.Source = KjSourceTextBox.Text;
        if (KjLoopCheckBox != null)
        {
            _selectedKjItem.IsLoop = KjLoopCheckBox.IsChecked == true;
        }

        if (_selectedKjItem.Type == "text")
        {
            _selectedKjItem.TextLine1 = KjTextLine1TextBox.Text?.Trim() ?? "";
            _selectedKjItem.TextLine2 = KjTextLine2TextBox.Text?.Trim() ?? "";
            _selectedKjItem.Text = _selectedKjItem.TextLine1;

            // When the slider is the sender, the slider wins and the box is rewritten. Otherwise
            // the box is parsed with commas turned into dots, so "72,5" reads as 72.5, and the
            // slider follows it. Unparsable text falls back to the slider value. Every path clamps
            // the size to 12–180, so typing 300 stores 180.
            if (sender == KjTextFontSizeSlider)
            {
                _selectedKjItem.TextFontSize = ClampDouble(KjTextFontSizeSlider.Value, 12, 180);
                KjTextFontSizeTextBox.Text = _selectedKjItem.TextFontSize.ToString("0", CultureInfo.InvariantCulture);
            }
            else if (double.TryParse(
                KjTextFontSizeTextBox.Text.Replace(",", "."),
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out var fontSize))
            {
                _selectedKjItem.TextFontSize = ClampDouble(fontSize, 12, 180);
                KjTextFontSizeSlider.Value = _selectedKjItem.TextFontSize;
            }
            else
            {
                _selectedKjItem.TextFontSize = ClampDouble(KjTextFontSizeSlider.Value, 12, 180);
                KjTextFontSizeTextBox.Text = _selectedKjItem.TextFontSize.ToString("0", CultureInfo.InvariantCulture);
            }

            _selectedKjItem.TextFontFamily = GetComboBoxText(KjTextFontFamilyComboBox, "Arial");
            // Invalid color text is normalized to the opaque default rather than rejected.
            _selectedKjItem.TextColor = NormalizeKjEngineColor(KjTextColorTextBox.Text);
            _selectedKjItem.TextShadowEnabled = KjTextShadowEnabledCheckBox.IsChecked == true;
            _selectedKjItem.TextShadowColor = NormalizeKjEngineColor(KjTextShadowColorTextBox.Text);
            _selectedKjItem.TextShadowOffsetX = ClampDouble(KjTextShadowOffsetXSlider.Value, -30, 30);
            _selectedKjItem.TextShadowOffsetY = ClampDouble(KjTextShadowOffsetYSlider.Value, -30, 30);
            _selectedKjItem.TextShadowBlur = ClampDouble(KjTextShadowBlurSlider.Value, 0, 50);
        }

        // The source box is rewritten only when it differs by more than letter case, so
        // "#FF000000" stays as typed while "#ff000000" is stored.
        if (_selectedKjItem.Type == "color")
        {
            var normalized = NormalizeKjEngineColor(KjSourceTextBox.Text);
            _selectedKjItem.BackgroundColor = normalized;
            _selectedKjItem.Source = normalized;

            if (!string.Equals(KjSourceTextBox.Text, normalized, StringComparison.OrdinalIgnoreCase))
            {
                KjSourceTextBox.Text = normalized;
            }

            if (KjSelectedColorTextBox != null)
            {
                KjSelectedColorTextBox.Text = normalized;
                SetKjSelectedColorPreview(normalized);
            }
        }

        // Alpha 0-1 mapping tek yerden yapılır.
        _selectedKjItem.Alpha = KjOpacityPercentToAlpha(KjOpacitySlider.Value);
        _selectedKjItem.Zoom = KjZoomSlider.Value;
        _selectedKjItem.ZoomX = KjZoomXSlider.Value;
        _selectedKjItem.ZoomY = KjZoomYSlider.Value;
        _selectedKjItem.PanX = KjPanXSlider.Value;
        _selectedKjItem.PanY = KjPanYSlider.Value;
        _selectedKjItem.Rotation = KjRotationSlider.Value;
        _selectedKjItem.CropX1 = KjCropX1Slider.Value;
        _selectedKjItem.CropY1 = KjCropY1Slider.Value;
        _selectedKjItem.CropX2 = KjCropX2Slider.Value;
        _selectedKjItem.CropY2 = KjCropY2Slider.Value;

        UpdateKjColorValueTexts();
        UpdateKjPositionValueTexts();

        KjPreviewTitleText.Text = _selectedKjItem.SafeName;
        KjItemsListBox.Items.Refresh();
        await SaveKjItemsAsync();

        // Position and color controls go straight to the live mixer. Other changes restart the
        // debounce timer, because Stop then Start resets its interval, so a burst of edits leads
        // to one preview update after the last change.
        if (IsKjPositionControl(sender) || IsKjColorControl(sender))
        {
            ApplyKjMixerLiveOnly();
        }
        else
        {
            _kjPreviewDebounceTimer.Stop();
            _kjPreviewDebounceTimer.Start();
        }
    }

    private void KjTextStyleValueBox_LostFocus(object sender, RoutedEventArgs e)
    {
        KjSettingChanged(sender, e);
    }

    /// <summary>
    /// Only Enter commits. Keyboard focus is then cleared and the key is marked handled so it goes
    /// no further.
    /// </summary>
    private void KjTextStyleValueBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter)
        {
            return;
        }

        KjSettingChanged(sender, e);
        System.Windows.Input.Keyboard.ClearFocus();
        e.Handled = true;
    }

    /// <summary>
    /// The picker opens with the current text. Its result is normalized and applied only when the
    /// dialog returns true. The shadow color picker below follows the same pattern.
    /// </summary>
    private void KjTextColorPickButton_Click(object sender, RoutedEventArgs e)
    {
        var picker = new ColorPickerWindow(KjTextColorTextBox.Text)
        {
            Owner = this
        };

        if (picker.ShowDialog() == true)
        {
            KjTextColorTextBox.Text = NormalizeKjEngineColor(picker.SelectedHex);
            KjSettingChanged(sender, e);
        }
    }

    private void KjTextShadowColorPickButton_Click(object sender, RoutedEventArgs e)
    {
        var picker = new ColorPickerWindow(KjTextShadowColorTextBox.Text)
        {
            Owner = this
        };

        if (picker.ShowDialog() == true)
        {
            KjTextShadowColorTextBox.Text = NormalizeKjEngineColor(picker.SelectedHex);
            KjSettingChanged(sender, e);
        }
    }

/// <summary>
/// Creates a new item through the selector dialog. It names media items after their file, gives the
/// item a free user layer, and sets it to off-air channel 1 with no loop. It then saves, prepares
/// the preview channel and shows the new item there.
/// </summary>
private async void AddKjItemButton_Click(object sender, RoutedEventArgs e)
{
    try
    {
        var selector = new KjInputSelectWindow
        {
            Owner = this
        };

        var result = selector.ShowDialog();

        if (result != true || selector.CreatedItem == null)
        {
            return;
        }

        var created = selector.CreatedItem;

        // For videos and images the name is the file name without extension. If path parsing
        // throws, the raw source is used as the name.
        if (created.Type == "video" || created.Type == "image")
        {
            if (!string.IsNullOrWhiteSpace(created.Source))
            {
                try
                {
                    var fileName = System.IO.Path.GetFileNameWithoutExtension(created.Source);

                    if (!string.IsNullOrWhiteSpace(fileName))
                    {
                        created.Name = fileName;
                    }
                }
                catch
                {
                    created.Name = created.Source;
                }
            }
        }

        var newLayer = GetNextUserKjLayer();
        // A negative layer means the user range is full, and GetNextUserKjLayer has already shown
        // the message.
        if (newLayer < 0)
        {
            return;
        }

        created.Layer = newLayer;
        created.Channel = 1;
        created.IsOnAir = false;
        created.IsLoop = false;

        // Empty color sources get the default, and Source is set to the normalized value so both
        // fields match.
        if (created.Type == "color")
        {
            if (string.IsNullOrWhiteSpace(created.Source))
            {
                created.Source = "#ff000000";
            }

            created.BackgroundColor = NormalizeKjEngineColor(created.Source);
            created.Source = created.BackgroundColor;
        }

        // Inserting at index 0 puts the item first among user items. When normalization renumbers,
        // the first item gets the top layer. For example, with three user items the new one
        // receives KjUserLayerStart + 2.
        _kjItems.Insert(0, created);
        NormalizeKjListOrderAndLayers();
        KjItemsListBox.SelectedItem = created;
        LoadKjItemToEditor(created);
        ShowKjEditorPanel("general");
        KjItemsListBox.Items.Refresh();

        await SaveKjItemsAsync();

        // Order matters here: the program background is sent to preview first, then other off-air
        // preview layers are cleared, and only then is the new item loaded.
        await SendCurrentProgramToKjPreviewBackgroundAsync();

        await ClearOffAirKjPreviewLayersExceptAsync(created);

        // Videos load their timeline before the preview load and skip the generic preview path.
        if (created.Type == "video")
        {
            await LoadKjVideoTimelineAsync(created);
            await LoadSelectedVideoKjToPreviewAsync();
            return;
        }

        await PreviewKjItemAsync(created);
    }
    catch (Exception ex)
    {
        AppLog.Warn(ex, "KJ eklenemedi.");
        AppMessageBox.Show("KJ eklenirken hata oluştu:\n\n" + ex.Message, "KJ Ekle", MessageBoxButton.OK, MessageBoxImage.Error);
    }
}

    // Kesin format: #aarrggbb
    // Örnek: siyah -> #ff000000, beyaz -> #ffffffff
    private string NormalizeKjEngineColor(string? value)
    {
        // Blank input and any malformed input fall back to the default. The value is trimmed, one
        // leading "#" is stripped, and it is trimmed again, so "# 12AbCd" works. Six digits get an
        // "ff" alpha prefix: "12AbCd" becomes "#ff12abcd". Lengths other than 6 or 8, such as the
        // short form "fff", and any non-hex character give the default.
        if (string.IsNullOrWhiteSpace(value))
        {
            return "#ff000000";
        }

        var raw = value.Trim();

        if (raw.StartsWith("#", StringComparison.Ordinal))
        {
            raw = raw.Substring(1);
        }

        raw = raw.Trim();

        if (raw.Length == 6)
        {
            raw = "ff" + raw;
        }

        if (raw.Length != 8)
        {
            return "#ff000000";
        }

        foreach (var c in raw)
        {
            if (!Uri.IsHexDigit(c))
            {
                return "#ff000000";
            }
        }

        return "#" + raw.ToLowerInvariant();
    }

    /// <summary>
    /// Builds the effects panel only once. It does nothing if the panel exists or the host is
    /// missing. Its ValuesChanged event is wired before it is placed in the host.
    /// </summary>
    private void EnsureKjEffectsPanel()
    {
        if (_kjEffectsPanel != null || KjEffectsHost == null)
        {
            return;
        }
        _kjEffectsPanel = new EffectsPanel();
        _kjEffectsPanel.ValuesChanged += OnKjEffectsChanged;
        KjEffectsHost.Child = _kjEffectsPanel;
    }

    /// <summary>
    /// The loading flag is raised around SetValues so that change events fired while the panel is
    /// being filled are ignored by OnKjEffectsChanged. The finally block clears the flag even if
    /// SetValues throws.
    /// </summary>
    private void LoadKjEffects(KjItem item)
    {
        EnsureKjEffectsPanel();
        if (_kjEffectsPanel == null)
        {
            return;
        }

        _isLoadingKjEffects = true;
        try
        {
            _kjEffectsPanel.SetValues(EffectValues.From(item));
        }
        finally
        {
            _isLoadingKjEffects = false;
        }
    }

    /// <summary>
    /// Ignores changes while the panel or editor is loading. Otherwise it copies the panel values
    /// onto the selected item, applies the color grade live, and then schedules a save. Failures
    /// are only logged.
    /// </summary>
    private async void OnKjEffectsChanged(object? sender, EventArgs e)
    {
        if (_isLoadingKjEffects || _isLoadingKjEditor || _kjEffectsPanel == null)
        {
            return;
        }

        // The selection is read once into a local so the null check and the later uses refer to
        // the same item.
        var kj = _selectedKjItem;
        if (kj == null)
        {
            return;
        }

        _kjEffectsPanel.GetValues().ApplyTo(kj);

        try
        {
            await ApplyKjColorGradeLiveAsync(kj);
            ScheduleKjItemsSave();
        }
        catch (Exception ex)
        {
            AppLog.Warn(ex, "KJ efekti uygulanamadı.");
        }
    }

    /// <summary>
    /// Writes the page to the KJ HTML folder, creating it if needed. It returns the full path and
    /// overwrites any earlier file for the same id. A blank id gets a new 32-character GUID.
    /// Characters that are invalid in file names become underscores, so "a:b" is written as
    /// "a_b.html".
    /// </summary>
    private string SaveTemporaryKjHtml(string id, string html)
    {
        var folder = AppPaths.KjHtmlDirectory;
        Directory.CreateDirectory(folder);

        var safeId = string.IsNullOrWhiteSpace(id)
            ? Guid.NewGuid().ToString("N")
            : id;

        foreach (var c in Path.GetInvalidFileNameChars())
        {
            safeId = safeId.Replace(c, '_');
        }

        var file = Path.Combine(folder, safeId + ".html");

        File.WriteAllText(file, html, System.Text.Encoding.UTF8);

        return file;
    }

    private string CssColor(string value)
    {
        return KjCss.Color(value);
    }

    private string CssFontFamily(string value)
    {
        return KjCss.FontFamily(value);
    }

    /// <summary>
    /// Only the three exact, case-sensitive Nunito names give numeric weights, so "nunito bold" or
    /// a blank value yields "bold".
    /// </summary>
    private string CssFontWeight(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "bold";
        }

        value = value.Trim();

        return value switch
        {
            "Nunito Bold" => "700",
            "Nunito ExtraBold" => "800",
            "Nunito Black" => "900",
            _ => "bold"
        };
    }

    private string BuildTextKjHtml(KjItem item)
    {
        var line1 = !string.IsNullOrWhiteSpace(item.TextLine1)
            ? item.TextLine1
            : !string.IsNullOrWhiteSpace(item.Text)
                ? item.Text
                : item.Source;

        var line2 = item.TextLine2 ?? "";

        var text1 = System.Net.WebUtility.HtmlEncode(line1);
        var text2 = System.Net.WebUtility.HtmlEncode(line2);

        var color =
            string.IsNullOrWhiteSpace(item.TextColor)
                ? "#ffffffff"
                : item.TextColor;

        var fontSize = item.TextFontSize <= 0 ? 64 : item.TextFontSize;
        var fontFamily = CssFontFamily(item.TextFontFamily);
        var fontWeight = CssFontWeight(item.TextFontFamily);

        var nunitoFontFaceCss = BuildNunitoFontFaceCss();

        var shadowCss = "";

        if (item.TextShadowEnabled)
        {
            var shadowColor =
                string.IsNullOrWhiteSpace(item.TextShadowColor)
                    ? "#ff000000"
                    : item.TextShadowColor;

            shadowCss =
                "text-shadow:" +
                item.TextShadowOffsetX.ToString("0.###", CultureInfo.InvariantCulture) +
                "px " +
                item.TextShadowOffsetY.ToString("0.###", CultureInfo.InvariantCulture) +
                "px " +
                item.TextShadowBlur.ToString("0.###", CultureInfo.InvariantCulture) +
                "px " +
                CssColor(shadowColor) +
                ";";
        }

        var line2Html =
            string.IsNullOrWhiteSpace(text2)
                ? ""
                : "<div class='line2'>" + text2 + "</div>";

        // Doubled braces in this interpolated verbatim string are literal CSS braces. The text
        // block is anchored 108px from the right and 80px from the bottom, and right-aligned.
        return
$@"
<!DOCTYPE html>
<html>
<head>
<meta charset='utf-8'>
<style>
{nunitoFontFaceCss}
html, body {{
    margin:0;
    padding:0;
    width:100%;
    height:100%;
    overflow:hidden;
    background:transparent;
}}

.kj {{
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
    {shadowCss}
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
<div class='kj'>
    <div class='line1'>{text1}</div>
    {line2Html}
</div>
</body>
</html>";
    }

    private string BuildImageKjHtml(KjItem item)
    {
        // Dosya varsa HTML içine base64 data URL olarak gömülür.
        var imageSource = "";

        try
        {
            if (File.Exists(item.Source))
            {
                // The MIME type comes from the lowercased extension, and any unlisted extension is
                // labelled image/png.
                var extension = Path.GetExtension(item.Source).ToLowerInvariant();

                var mime = extension switch
                {
                    ".jpg" => "image/jpeg",
                    ".jpeg" => "image/jpeg",
                    ".png" => "image/png",
                    ".webp" => "image/webp",
                    ".gif" => "image/gif",
                    _ => "image/png"
                };

                var bytes = File.ReadAllBytes(item.Source);
                var base64 = Convert.ToBase64String(bytes);

                imageSource = "data:" + mime + ";base64," + base64;
            }
            else
            {
                // If the file is missing, or reading it throws, the path is used directly with
                // backslashes turned to slashes. For example, "C:\logos\a.png" becomes
                // "C:/logos/a.png".
                imageSource = item.Source.Replace("\\", "/");
            }
        }
        catch
        {
            imageSource = item.Source.Replace("\\", "/");
        }

        // The source is HTML-encoded for the src attribute. The same image is drawn twice: the
        // lower copy (z-index 1) carries the effect and clip CSS, and the plain copy sits on top
        // (z-index 2).
        var safeSource = System.Net.WebUtility.HtmlEncode(imageSource);
        var effectCss = BuildKjEffectCss(item);
        var effectClipCss = BuildKjEffectClipCss(item);

        return
$@"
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
}}

.kj-wrap {{
    position:absolute;
    left:0;
    top:0;
    width:100%;
    height:100%;
}}

.kj-effect {{
    position:absolute;
    left:0;
    top:0;
    width:100%;
    height:100%;
    object-fit:contain;
    {effectCss}
    {effectClipCss}
    z-index:1;
}}

.kj-main {{
    position:absolute;
    left:0;
    top:0;
    width:100%;
    height:100%;
    object-fit:contain;
    z-index:2;
}}
</style>
</head>
<body>
    <div class='kj-wrap'>
        <img class='kj-effect' src='{safeSource}'/>
        <img class='kj-main' src='{safeSource}'/>
    </div>
</body>
</html>";
    }

    /// <summary>
    /// Appends a v parameter holding the current tick count, using "&amp;" when the address already
    /// contains "?". So "page?x=1" becomes "page?x=1&amp;v=&lt;ticks&gt;". A blank source is
    /// returned unchanged and is not trimmed.
    /// </summary>
    private string AddCacheBusterToWebSource(string source)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return source;
        }

        var trimmed = source.Trim();
        var stamp = DateTime.Now.Ticks.ToString();

        return trimmed.Contains("?")
            ? trimmed + "&v=" + stamp
            : trimmed + "?v=" + stamp;
    }

    /// <summary>
    /// Creates the KJ folder on every call so callers can read or write the returned path directly.
    /// </summary>
    private string GetKjSettingsFilePath()
    {
        var folder = AppPaths.KjDirectory;

        Directory.CreateDirectory(folder);

        return Path.Combine(folder, "kj_settings.json");
    }


    private bool IsFixedKjItem(KjItem item)
    {
        return FixedKjTypes.Contains(item.Type);
    }

    /// <summary>
    /// normal_logo and ad_logo share EngineLayers.Logo, and any non-fixed type keeps its current
    /// layer.
    /// </summary>
    private int GetFixedKjLayer(KjItem item)
    {
        return item.Type switch
        {
            "live_logo" => EngineLayers.LiveLogo,
            "news_ticker" => EngineLayers.NewsTicker,
            "normal_logo" => EngineLayers.Logo,
            "ad_logo" => EngineLayers.Logo,
            _ => item.Layer
        };
    }

    /// <summary>
    /// Fixes the order of fixed items at the end of the list, and unknown types sort last with 99.
    /// </summary>
    private int GetFixedKjSortOrder(KjItem item)
    {
        return item.Type switch
        {
            "live_logo" => 1,
            "news_ticker" => 2,
            "normal_logo" => 3,
            "ad_logo" => 4,
            _ => 99
        };
    }

    /// <summary>
    /// Layers are collected from every item, fixed ones included. The first choice is one above the
    /// highest used layer in the user range; an empty range gives KjUserLayerStart. If that is past
    /// UserKjEnd or taken, the range is scanned from the start for the first gap. For example, with
    /// start S and S, S+1 and UserKjEnd used, the result is S+2. Returns false with -1 when every
    /// layer is taken.
    /// </summary>
    private bool TryGetFreeUserKjLayer(out int layer)
    {
        var usedLayers = new HashSet<int>(_kjItems.Select(x => x.Layer));

        var userStart = KjUserLayerStart;
        var userEnd = EngineLayers.UserKjEnd;

        var highestUserLayer = usedLayers
            .Where(x => x >= userStart && x <= userEnd)
            .DefaultIfEmpty(userStart - 1)
            .Max();

        var next = highestUserLayer + 1;

        if (next <= userEnd && !usedLayers.Contains(next))
        {
            layer = next;
            return true;
        }

        for (var l = userStart; l <= userEnd; l++)
        {
            if (!usedLayers.Contains(l))
            {
                layer = l;
                return true;
            }
        }

        layer = -1;

        return false;
    }

    private int GetNextUserKjLayer()
    {
        if (TryGetFreeUserKjLayer(out var layer))
        {
            return layer;
        }

        AppMessageBox.Show(
            "KJ listesi dolu. Yeni KJ eklemek için kullanmadığınız KJ kartlarından bazılarını silin.",
            "KJ Ekle");

        return -1;
    }

    /// <summary>
    /// Rebuilds _kjItems with user items first, in their current order, and fixed items after them
    /// sorted by GetFixedKjSortOrder. User items are numbered down from top, so three items
    /// starting at S get S+2, S+1 and S.
    /// </summary>
    private void NormalizeKjListOrderAndLayers()
    {
        var userItems = _kjItems
            .Where(x => !IsFixedKjItem(x))
            .ToList();

        var fixedItems = _kjItems
            .Where(IsFixedKjItem)
            .OrderBy(GetFixedKjSortOrder)
            .ToList();

        var top = KjUserLayerStart + userItems.Count - 1;
        // If the computed top reaches 580 or more, it is capped at EngineLayers.UserKjEnd.
        if (top >= 580)
        {
            top = EngineLayers.UserKjEnd;
        }

        var hasActiveUserLayerMismatch = false;

        for (var i = 0; i < userItems.Count; i++)
        {
            var item = userItems[i];
            var expectedLayer = top - i;

            if (item.Layer == expectedLayer)
            {
                continue;
            }

            // If an item whose layer would change is on air or in preview, renumbering is skipped
            // for all user items. They are only sorted by their existing layers, highest first, so
            // no layer that is currently shown is moved.
            if (item.IsOnAir || _activeKjPreviewLayers.Contains(item.Layer))
            {
                hasActiveUserLayerMismatch = true;
                break;
            }
        }

        if (hasActiveUserLayerMismatch)
        {
            userItems = userItems
                .OrderByDescending(x => x.Layer)
                .ToList();
        }
        else
        {
            for (var i = 0; i < userItems.Count; i++)
            {
                userItems[i].Layer = top - i;
            }
        }

        foreach (var fixedItem in fixedItems)
        {
            // Fixed items are always reset to their engine layers, whatever the user items do.
            fixedItem.Layer = GetFixedKjLayer(fixedItem);
        }

        _kjItems.Clear();

        foreach (var item in userItems)
        {
            _kjItems.Add(item);
        }

        foreach (var item in fixedItems)
        {
            _kjItems.Add(item);
        }
    }

    /// <summary>
    /// A button counts as on when any item of its type is on air. The state is stored in the flags
    /// and shown on both top buttons.
    /// </summary>
    private void SyncTopKjButtonStates()
    {
        var logoOn = _kjItems.Any(x =>
            x.Type == "live_logo" &&
            x.IsOnAir);

        var tickerOn = _kjItems.Any(x =>
            x.Type == "news_ticker" &&
            x.IsOnAir);

        _liveLogoEnabled = logoOn;
        _newsTickerEnabled = tickerOn;

        SetTopButtonState(LiveLogoButton, logoOn);
        SetTopButtonState(NewsTickerButton, tickerOn);
    }

    /// <summary>
    /// Clears the list, then reads the settings file off the UI thread through AtomicFile, which is
    /// given a check that the text deserializes to a non-null list. The text is then deserialized
    /// again here. Blank text leaves only the defaults added afterwards. Next come normalization,
    /// binding and restoring on-air items. Any exception is shown in a message box instead of being
    /// thrown.
    /// </summary>
    private async Task LoadKjItemsAsync()
    {
        try
        {
            _kjItems.Clear();

            var filePath = GetKjSettingsFilePath();

            var loadedJson = await Task.Run(() =>
                LanviTec.App.Core.IO.AtomicFile.ReadAllTextWithBackup(
                    filePath,
                    text => JsonSerializer.Deserialize<List<KjItem>>(text) is not null));

            if (!string.IsNullOrWhiteSpace(loadedJson))
            {
                var loadedItems = JsonSerializer.Deserialize<List<KjItem>>(loadedJson);

                if (loadedItems is not null)
                {
                    foreach (var item in loadedItems)
                    {
                        _kjItems.Add(item);
                    }
                }
            }

            AddDefaultKjItemsFromSettings();

            NormalizeKjListOrderAndLayers();
            KjItemsListBox.ItemsSource = _kjItems;

            await RestoreOnAirKjItemsAsync();
        }
        catch (Exception ex)
        {
            AppMessageBox.Show("KJ ayarları yüklenemedi:\n" + ex.Message, "KJ Hatası");
        }
    }

    #endregion
}
