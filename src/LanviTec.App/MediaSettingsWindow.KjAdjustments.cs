/*
 * Copies the overlay editor's controls into the model for the selected overlay item, or for the
 * main video when the selection is the virtual main-video entry, and then updates the preview
 * engine. The value boxes beside the sliders are parsed, clamped and written into the sliders
 * first. SaveMediaKjEditorToSelectedItem then copies every control into the model, the value boxes
 * are reformatted from the sliders, the preview gets either a single change or a full settings
 * push, and ItemSaved is raised with the parent `_item`. Preview helpers send `STOP channel-layer`
 * commands through `_engine` and swallow any failure.
 */
using LanviTec.App.Core.Logging;
using LanviTec.App.Models;
using LanviTec.App.Services;
using Microsoft.Win32;
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace LanviTec.App
{
    public partial class MediaSettingsWindow : Window
    {
        /// <summary>
        /// Reads the editor controls into the model. For the virtual main-video entry, only zoom,
        /// pan, rotation, crop and alpha are written, into the `Video*` properties of `_item`, and
        /// the method returns. For any other item, it writes general fields first and then
        /// type-specific blocks, and the transform values last.
        /// </summary>
        private void SaveMediaKjEditorToSelectedItem()
        {
            if (_selectedMediaKjItem is null)
            {
                return;
            }

            // The virtual entry keeps no state of its own, so the enabled flag, name, timing and
            // type fields below never apply to the main video.
            if (IsMainVideoVirtualItem(_selectedMediaKjItem))
            {
                _item.VideoZoom = ClampDouble(MediaKjZoomSlider.Value, 0.0, 3.0);
                _item.VideoZoomX = ClampDouble(MediaKjZoomXSlider.Value, 0.0, 3.0);
                _item.VideoZoomY = ClampDouble(MediaKjZoomYSlider.Value, 0.0, 3.0);
                _item.VideoPanX = ClampDouble(MediaKjPanXSlider.Value, -1.0, 1.0);
                _item.VideoPanY = ClampDouble(MediaKjPanYSlider.Value, -1.0, 1.0);
                _item.VideoRotation = ClampDouble(MediaKjRotationSlider.Value, -360.0, 360.0);
                _item.VideoCropX1 = ClampDouble(MediaKjCropX1Slider.Value, 0.0, 1.0);
                _item.VideoCropY1 = ClampDouble(MediaKjCropY1Slider.Value, 0.0, 1.0);
                _item.VideoCropX2 = ClampDouble(MediaKjCropX2Slider.Value, 0.0, 1.0);
                _item.VideoCropY2 = ClampDouble(MediaKjCropY2Slider.Value, 0.0, 1.0);
                // The cast truncates the clamped value, so 200.7 becomes 200.
                _item.VideoAlpha = (int)ClampDouble(MediaKjAlphaSlider.Value, 0.0, 255.0);
                return;
            }

            _selectedMediaKjItem.IsEnabled = MediaKjEnabledEditorCheckBox.IsChecked == true;
            if (IsMediaKjVideoLike(_selectedMediaKjItem))
            {
                _selectedMediaKjItem.IsLoop = MediaKjVideoLoopCheckBox.IsChecked == true;
            }
            _selectedMediaKjItem.Name = MediaKjNameTextBox.Text?.Trim() ?? string.Empty;

            // A comma is replaced with a dot so that "1,5" parses as 1.5 under the invariant
            // culture. If the text does not parse, EntrySeconds keeps its previous value. Parsed
            // values are held to 0..86400, so "100000" is stored as 86400 and "-3" as 0.
            if (double.TryParse(
                MediaKjEntrySecondsTextBox.Text.Replace(",", "."),
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out var entrySeconds))
            {
                _selectedMediaKjItem.EntrySeconds = Math.Clamp(entrySeconds, 0, 86400);
            }

            if (double.TryParse(
                MediaKjOnAirSecondsTextBox.Text.Replace(",", "."),
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out var onAirSeconds))
            {
                _selectedMediaKjItem.OnAirSeconds = Math.Clamp(onAirSeconds, 0, 86400);
            }

            _selectedMediaKjItem.EntryFromEnd = MediaKjEntryFromEndCheckBox.IsChecked == true;
            // Source is set from the general text box here, but the color, web and text blocks
            // below can overwrite it. Whichever of those blocks runs last decides the stored
            // Source.
            _selectedMediaKjItem.Source = MediaKjSourceTextBox.Text?.Trim() ?? string.Empty;
            // The type key is trimmed and lower-cased, so " Text " still selects the text block.
            var typeKey = (_selectedMediaKjItem.Type ?? string.Empty).Trim().ToLowerInvariant();
            // StartSeconds has only a lower bound. A negative entry becomes 0, and unparsable text
            // leaves the old value in place.
            if (IsMediaKjVideoLike(_selectedMediaKjItem))
            {
                if (MediaKjVideoLoopCheckBox != null)
                {
                    _selectedMediaKjItem.IsLoop = MediaKjVideoLoopCheckBox.IsChecked == true;
                }

                if (MediaKjVideoStartSecondsTextBox != null && double.TryParse(
                    MediaKjVideoStartSecondsTextBox.Text.Replace(",", "."),
                    NumberStyles.Any,
                    CultureInfo.InvariantCulture,
                    out var videoStartSeconds))
                {
                    _selectedMediaKjItem.StartSeconds = Math.Max(0, videoStartSeconds);
                }
            }

            // For color items, the normalized color is stored both as BackgroundColor and as
            // Source. The text box is rewritten only when its text differs from the normalized
            // form other than by letter case, and the preview swatch is refreshed either way.
            if (IsMediaKjColorLike(_selectedMediaKjItem))
            {
                var selectedColor = NormalizeMediaKjEngineColor(MediaKjSelectedColorTextBox.Text);
                _selectedMediaKjItem.BackgroundColor = selectedColor;
                _selectedMediaKjItem.Source = selectedColor;
                var selectedColorText = MediaKjSelectedColorTextBox?.Text;
                if (MediaKjSelectedColorTextBox != null && !string.Equals(selectedColorText, selectedColor, StringComparison.OrdinalIgnoreCase))
                {
                    MediaKjSelectedColorTextBox.Text = selectedColor;
                }
                SetMediaKjSelectedColorPreview(selectedColor);
            }
            // For web items, the dedicated web source box takes the place of the general Source
            // value.
            if (IsMediaKjWebLike(_selectedMediaKjItem) && MediaKjSelectedWebSourceTextBox != null)
            {
                _selectedMediaKjItem.Source = MediaKjSelectedWebSourceTextBox.Text?.Trim() ?? string.Empty;
            }
            // For text items, Text and Source both mirror the first line, and the second line is
            // kept only in TextLine2.
            if (typeKey == "text")
            {
                _selectedMediaKjItem.TextLine1 = MediaKjTextLine1TextBox.Text?.Trim() ?? string.Empty;
                _selectedMediaKjItem.TextLine2 = MediaKjTextLine2TextBox.Text?.Trim() ?? string.Empty;
                _selectedMediaKjItem.Text = _selectedMediaKjItem.TextLine1;
                _selectedMediaKjItem.Source = _selectedMediaKjItem.TextLine1;
                // The font size comes from the slider when the user is working with it (keyboard
                // focus, mouse capture or hover), and the text box is then reformatted. Otherwise
                // the text box is authoritative and the slider follows it. For example, typing
                // "200" without touching the slider stores 180 and moves the slider to 180. If the
                // text is unparsable, the slider value is used and the box is reset.
                if (MediaKjTextFontSizeSlider.IsKeyboardFocusWithin || MediaKjTextFontSizeSlider.IsMouseCaptureWithin || MediaKjTextFontSizeSlider.IsMouseOver)
                {
                    _selectedMediaKjItem.TextFontSize = ClampDouble(MediaKjTextFontSizeSlider.Value, 12.0, 180.0);
                    MediaKjTextFontSizeTextBox.Text = _selectedMediaKjItem.TextFontSize.ToString("0", CultureInfo.InvariantCulture);
                }
                else if (double.TryParse(
                    MediaKjTextFontSizeTextBox.Text.Replace(",", "."),
                    NumberStyles.Any,
                    CultureInfo.InvariantCulture,
                    out var textFontSize))
                {
                    _selectedMediaKjItem.TextFontSize = ClampDouble(textFontSize, 12.0, 180.0);
                    MediaKjTextFontSizeSlider.Value = _selectedMediaKjItem.TextFontSize;
                }
                else
                {
                    _selectedMediaKjItem.TextFontSize = ClampDouble(MediaKjTextFontSizeSlider.Value, 12.0, 180.0);
                    MediaKjTextFontSizeTextBox.Text = _selectedMediaKjItem.TextFontSize.ToString("0", CultureInfo.InvariantCulture);
                }
                // "Arial" is passed to GetComboBoxText as the fallback font family.
                _selectedMediaKjItem.TextFontFamily = GetComboBoxText(MediaKjTextFontFamilyComboBox, "Arial");
                _selectedMediaKjItem.TextColor = NormalizeMediaKjEngineColor(MediaKjTextColorTextBox.Text);
                _selectedMediaKjItem.TextShadowEnabled = MediaKjTextShadowEnabledCheckBox.IsChecked == true;
                _selectedMediaKjItem.TextShadowColor = NormalizeMediaKjEngineColor(MediaKjTextShadowColorTextBox.Text);
                _selectedMediaKjItem.TextShadowOffsetX = ClampDouble(MediaKjTextShadowOffsetXSlider.Value, -30.0, 30.0);
                _selectedMediaKjItem.TextShadowOffsetY = ClampDouble(MediaKjTextShadowOffsetYSlider.Value, -30.0, 30.0);
                _selectedMediaKjItem.TextShadowBlur = ClampDouble(MediaKjTextShadowBlurSlider.Value, 0.0, 50.0);
            }
            // The transform and crop values are written for every non-virtual item, whatever its
            // type.
            _selectedMediaKjItem.Zoom = ClampDouble(MediaKjZoomSlider.Value, 0.0, 3.0);
            _selectedMediaKjItem.ZoomX = ClampDouble(MediaKjZoomXSlider.Value, 0.0, 3.0);
            _selectedMediaKjItem.ZoomY = ClampDouble(MediaKjZoomYSlider.Value, 0.0, 3.0);
            _selectedMediaKjItem.PanX = ClampDouble(MediaKjPanXSlider.Value, -1.0, 1.0);
            _selectedMediaKjItem.PanY = ClampDouble(MediaKjPanYSlider.Value, -1.0, 1.0);
            _selectedMediaKjItem.Rotation = ClampDouble(MediaKjRotationSlider.Value, -360.0, 360.0);
            _selectedMediaKjItem.CropX1 = ClampDouble(MediaKjCropX1Slider.Value, 0.0, 1.0);
            _selectedMediaKjItem.CropY1 = ClampDouble(MediaKjCropY1Slider.Value, 0.0, 1.0);
            _selectedMediaKjItem.CropX2 = ClampDouble(MediaKjCropX2Slider.Value, 0.0, 1.0);
            _selectedMediaKjItem.CropY2 = ClampDouble(MediaKjCropY2Slider.Value, 0.0, 1.0);
            _selectedMediaKjItem.Alpha = (int)ClampDouble(MediaKjAlphaSlider.Value, 0.0, 255.0);
        }

        /// <summary>
        /// Returns false for null, and true for video-like items or for the listed type keys. The
        /// type comparison ignores surrounding spaces and letter case.
        /// </summary>
        private bool IsMediaKjChromaCapable(MediaKjItem? item)
        {
            if (item is null)
            {
                return false;
            }

            if (IsMediaKjVideoLike(item))
            {
                return true;
            }

            var typeKey = (item.Type ?? string.Empty).Trim().ToLowerInvariant();
            return typeKey is "image" or "ndi" or "stream" or "live_logo" or "normal_logo" or "ad_logo";
        }

        /// <summary>
        /// Color-grade changes are ignored while `_isLoadingMediaKjEditor` is set or nothing is
        /// selected. The handler is async void, so every failure is caught and logged here rather
        /// than left to escape.
        /// </summary>
        private async void MediaKjColorGradePanel_ValuesChanged(object? sender, EventArgs e)
        {
            if (_isLoadingMediaKjEditor || _selectedMediaKjItem is null)
            {
                return;
            }

            var values = MediaKjColorGradePanel.GetValues();

            try
            {
                // The main video takes the grade values on `_item` itself and receives a full
                // main-video settings push.
                if (IsMainVideoVirtualItem(_selectedMediaKjItem))
                {
                    values.ApplyTo(_item);
                    await ApplyMainVideoMixerSettingsToPreviewAsync();
                    ItemSaved?.Invoke(_item);
                    return;
                }

                var item = _selectedMediaKjItem;
                values.ApplyTo(item);

                // A disabled item is still pushed to the preview when it is the one shown
                // temporarily (`_temporaryPreviewMediaKjItemId`). In every other case only the
                // model changes.
                if (item.IsEnabled || _temporaryPreviewMediaKjItemId == item.Id)
                {
                    await ApplySingleMediaKjMixerChangeAsync(item, "Color");
                }
                // ItemSaved always carries the parent `_item`, even when a child overlay changed.
                ItemSaved?.Invoke(_item);
            }
            catch (Exception ex)
            {
                AppLog.Warn(ex, "Medya Ayarları: renk ayarı önizlemeye uygulanamadı.");
            }
        }

        /// <summary>
        /// Formats each transform and crop slider with three invariant decimals, so 1.23456 shows
        /// as "1.235". Alpha is formatted separately.
        /// </summary>
        private void UpdateMediaKjPositionValueTexts()
        {
            MediaKjZoomValueBox.Text = MediaKjZoomSlider.Value.ToString("0.000", CultureInfo.InvariantCulture);
            MediaKjZoomXValueBox.Text = MediaKjZoomXSlider.Value.ToString("0.000", CultureInfo.InvariantCulture);
            MediaKjZoomYValueBox.Text = MediaKjZoomYSlider.Value.ToString("0.000", CultureInfo.InvariantCulture);
            MediaKjPanXValueBox.Text = MediaKjPanXSlider.Value.ToString("0.000", CultureInfo.InvariantCulture);
            MediaKjPanYValueBox.Text = MediaKjPanYSlider.Value.ToString("0.000", CultureInfo.InvariantCulture);
            MediaKjRotationValueBox.Text = MediaKjRotationSlider.Value.ToString("0.000", CultureInfo.InvariantCulture);
            MediaKjCropX1ValueBox.Text = MediaKjCropX1Slider.Value.ToString("0.000", CultureInfo.InvariantCulture);
            MediaKjCropY1ValueBox.Text = MediaKjCropY1Slider.Value.ToString("0.000", CultureInfo.InvariantCulture);
            MediaKjCropX2ValueBox.Text = MediaKjCropX2Slider.Value.ToString("0.000", CultureInfo.InvariantCulture);
            MediaKjCropY2ValueBox.Text = MediaKjCropY2Slider.Value.ToString("0.000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Alpha is shown as a truncated integer, matching the cast used when saving.
        /// </summary>
        private void UpdateMediaKjColorValueTexts()
        {
            MediaKjAlphaValueBox.Text = ((int)MediaKjAlphaSlider.Value).ToString(CultureInfo.InvariantCulture);
        }

        private void MediaKjTextStyleValueBox_LostFocus(object sender, RoutedEventArgs e)
        {
            MediaKjEditorSettingChanged(sender, e);
        }

        /// <summary>
        /// Enter commits the value in the same way as losing focus. It then clears keyboard focus
        /// and marks the key handled so that no further handlers process it.
        /// </summary>
        private void MediaKjTextStyleValueBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                MediaKjEditorSettingChanged(sender, e);
                Keyboard.ClearFocus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// The picker opens with the current text. Only a confirmed dialog writes the normalized
        /// hex back and triggers the editor change.
        /// </summary>
        private void MediaKjTextColorPickButton_Click(object sender, RoutedEventArgs e)
        {
            var picker = new ColorPickerWindow(MediaKjTextColorTextBox.Text) { Owner = this };
            if (picker.ShowDialog() == true)
            {
                MediaKjTextColorTextBox.Text = NormalizeMediaKjEngineColor(picker.SelectedHex);
                MediaKjEditorSettingChanged(sender, e);
            }
        }

        private void MediaKjTextShadowColorPickButton_Click(object sender, RoutedEventArgs e)
        {
            var picker = new ColorPickerWindow(MediaKjTextShadowColorTextBox.Text) { Owner = this };
            if (picker.ShowDialog() == true)
            {
                MediaKjTextShadowColorTextBox.Text = NormalizeMediaKjEngineColor(picker.SelectedHex);
                MediaKjEditorSettingChanged(sender, e);
            }
        }

        private void MediaKjPositionValueBox_LostFocus(object sender, RoutedEventArgs e)
        {
            ApplyMediaKjPositionValueFromTextBox(sender as TextBox);
        }

        private void MediaKjPositionValueBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ApplyMediaKjPositionValueFromTextBox(sender as TextBox);
                Keyboard.ClearFocus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// The box's Tag names the target slider. Unparsable text is discarded by reformatting all
        /// value boxes from the sliders, and nothing is saved. A parsed value is clamped by key:
        /// pan to -1..1, rotation to -360..360, crop to 0..1, and zoom or any unknown key to 0..3.
        /// For example, Rotation 400 becomes 360.
        /// </summary>
        private async void ApplyMediaKjPositionValueFromTextBox(TextBox? textBox)
        {
            if (textBox is null)
            {
                return;
            }

            var key = textBox.Tag?.ToString() ?? string.Empty;
            // NumberStyles.Float allows a sign, decimal point and exponent but no thousands
            // separators, so "1.000" is read as 1.0.
            var raw = (textBox.Text ?? string.Empty).Trim().Replace(",", ".");
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            {
                UpdateMediaKjPositionValueTexts();
                return;
            }

            var min = key switch
            {
                "PanX" or "PanY" => -1.0,
                "Rotation" => -360.0,
                _ => 0.0
            };
            var max = key switch
            {
                "PanX" or "PanY" => 1.0,
                "Rotation" => 360.0,
                "CropX1" or "CropY1" or "CropX2" or "CropY2" => 1.0,
                _ => 3.0
            };
            value = ClampDouble(value, min, max);

            // An unrecognized Tag changes no slider, but the save, refresh and preview steps below
            // still run.
            switch (key)
            {
                case "Zoom":
                    MediaKjZoomSlider.Value = value;
                    break;
                case "ZoomX":
                    MediaKjZoomXSlider.Value = value;
                    break;
                case "ZoomY":
                    MediaKjZoomYSlider.Value = value;
                    break;
                case "PanX":
                    MediaKjPanXSlider.Value = value;
                    break;
                case "PanY":
                    MediaKjPanYSlider.Value = value;
                    break;
                case "Rotation":
                    MediaKjRotationSlider.Value = value;
                    break;
                case "CropX1":
                    MediaKjCropX1Slider.Value = value;
                    break;
                case "CropY1":
                    MediaKjCropY1Slider.Value = value;
                    break;
                case "CropX2":
                    MediaKjCropX2Slider.Value = value;
                    break;
                case "CropY2":
                    MediaKjCropY2Slider.Value = value;
                    break;
            }

            // The slider must be set before saving, because the save reads only sliders. The boxes
            // are reformatted afterwards to show the clamped value.
            SaveMediaKjEditorToSelectedItem();
            UpdateMediaKjPositionValueTexts();
            if (IsMainVideoVirtualItem(_selectedMediaKjItem))
            {
                await ApplyMainVideoMixerSettingsToPreviewAsync();
            }
            else if (_selectedMediaKjItem is not null && _selectedMediaKjItem.IsEnabled)
            {
                // The change name sent is the box's Tag, or "Mixer" when the Tag is null. Disabled
                // non-virtual items are saved but not pushed.
                await ApplySingleMediaKjMixerChangeAsync(_selectedMediaKjItem, textBox.Tag?.ToString() ?? "Mixer");
            }
            ItemSaved?.Invoke(_item);
        }

        private void MediaKjColorValueBox_LostFocus(object sender, RoutedEventArgs e)
        {
            ApplyMediaKjColorValueFromTextBox(sender as TextBox);
        }

        private void MediaKjColorValueBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ApplyMediaKjColorValueFromTextBox(sender as TextBox);
                Keyboard.ClearFocus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Only the "Alpha" key moves a slider, clamped to 0..255. Any other key still saves the
        /// current controls and pushes them to the preview.
        /// </summary>
        private async void ApplyMediaKjColorValueFromTextBox(TextBox? textBox)
        {
            if (textBox is null)
            {
                return;
            }

            var key = textBox.Tag?.ToString() ?? string.Empty;
            var raw = (textBox.Text ?? string.Empty).Trim().Replace(",", ".");
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            {
                UpdateMediaKjColorValueTexts();
                return;
            }

            if (key == "Alpha")
            {
                MediaKjAlphaSlider.Value = ClampDouble(value, 0.0, 255.0);
            }
            SaveMediaKjEditorToSelectedItem();
            UpdateMediaKjColorValueTexts();
            if (IsMainVideoVirtualItem(_selectedMediaKjItem))
            {
                await ApplyMainVideoMixerSettingsToPreviewAsync();
            }
            else if (_selectedMediaKjItem is not null && _selectedMediaKjItem.IsEnabled)
            {
                await ApplySingleMediaKjMixerChangeAsync(_selectedMediaKjItem, textBox.Tag?.ToString() ?? "Mixer");
            }
            ItemSaved?.Invoke(_item);
        }

        /// <summary>
        /// Puts the slider named by the button's Tag back to its neutral value: zoom 1, pan and
        /// rotation 0, crop start 0 and crop end 1, which is the full frame. Unlike the value
        /// boxes, it pushes the item's full mixer settings instead of a single named change.
        /// </summary>
        private async void MediaKjResetSinglePositionButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button)
            {
                return;
            }

            var key = button.Tag?.ToString() ?? string.Empty;

            switch (key)
            {
                case "Zoom":
                    MediaKjZoomSlider.Value = 1.0;
                    break;
                case "ZoomX":
                    MediaKjZoomXSlider.Value = 1.0;
                    break;
                case "ZoomY":
                    MediaKjZoomYSlider.Value = 1.0;
                    break;
                case "PanX":
                    MediaKjPanXSlider.Value = 0.0;
                    break;
                case "PanY":
                    MediaKjPanYSlider.Value = 0.0;
                    break;
                case "Rotation":
                    MediaKjRotationSlider.Value = 0.0;
                    break;
                case "CropX1":
                    MediaKjCropX1Slider.Value = 0.0;
                    break;
                case "CropY1":
                    MediaKjCropY1Slider.Value = 0.0;
                    break;
                case "CropX2":
                    MediaKjCropX2Slider.Value = 1.0;
                    break;
                case "CropY2":
                    MediaKjCropY2Slider.Value = 1.0;
                    break;
            }

            SaveMediaKjEditorToSelectedItem();
            UpdateMediaKjPositionValueTexts();
            if (IsMainVideoVirtualItem(_selectedMediaKjItem))
            {
                await ApplyMainVideoMixerSettingsToPreviewAsync();
            }
            else if (_selectedMediaKjItem is not null && _selectedMediaKjItem.IsEnabled)
            {
                await ApplyMediaKjMixerSettingsToPreviewAsync(_selectedMediaKjItem);
            }
            ItemSaved?.Invoke(_item);
        }

        /// <summary>
        /// Resets every transform and crop slider to neutral in one step, then saves and pushes
        /// once, so the preview sees a single combined update.
        /// </summary>
        private async void MediaKjResetAllPositionButton_Click(object sender, RoutedEventArgs e)
        {
            MediaKjZoomSlider.Value = 1.0;
            MediaKjZoomXSlider.Value = 1.0;
            MediaKjZoomYSlider.Value = 1.0;
            MediaKjPanXSlider.Value = 0.0;
            MediaKjPanYSlider.Value = 0.0;
            MediaKjRotationSlider.Value = 0.0;
            MediaKjCropX1Slider.Value = 0.0;
            MediaKjCropY1Slider.Value = 0.0;
            MediaKjCropX2Slider.Value = 1.0;
            MediaKjCropY2Slider.Value = 1.0;
            SaveMediaKjEditorToSelectedItem();
            UpdateMediaKjPositionValueTexts();
            if (IsMainVideoVirtualItem(_selectedMediaKjItem))
            {
                await ApplyMainVideoMixerSettingsToPreviewAsync();
            }
            else if (_selectedMediaKjItem is not null && _selectedMediaKjItem.IsEnabled)
            {
                await ApplyMediaKjMixerSettingsToPreviewAsync(_selectedMediaKjItem);
            }
            ItemSaved?.Invoke(_item);
        }

        /// <summary>
        /// Restores alpha to fully opaque (255) when the Tag is "Alpha". Any other Tag only
        /// re-saves and re-pushes the current values.
        /// </summary>
        private async void MediaKjResetSingleColorButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button)
            {
                return;
            }

            var key = button.Tag?.ToString() ?? string.Empty;
            if (key == "Alpha")
            {
                MediaKjAlphaSlider.Value = 255.0;
            }

            SaveMediaKjEditorToSelectedItem();
            UpdateMediaKjColorValueTexts();
            if (IsMainVideoVirtualItem(_selectedMediaKjItem))
            {
                await ApplyMainVideoMixerSettingsToPreviewAsync();
            }
            else if (_selectedMediaKjItem is not null && _selectedMediaKjItem.IsEnabled)
            {
                await ApplyMediaKjMixerSettingsToPreviewAsync(_selectedMediaKjItem);
            }
            ItemSaved?.Invoke(_item);
        }

        /// <summary>
        /// Does nothing when the engine is disconnected or the item is null. An item on
        /// PreviewLayer is never stopped here, so that layer stays untouched. A send failure is
        /// ignored.
        /// </summary>
        private async Task StopMediaKjPreviewItemAsync(MediaKjItem item)
        {
            if (!_engine.IsConnected || item is null)
            {
                return;
            }

            if (item.Layer == PreviewLayer)
            {
                return;
            }

            try
            {
                await _engine.SendAsync($"STOP {PreviewChannel}-{item.Layer}");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rebuilds the preview from scratch: it stops the overlay layers, plays each enabled item
        /// in ascending layer order, then reapplies the action-safe overlay. Any exception silently
        /// ends the rebuild at that point, leaving it partly done.
        /// </summary>
        private async Task RefreshEnabledMediaKjPreviewAsync()
        {
            if (!_engine.IsConnected)
            {
                return;
            }

            if (_item.MediaKjItems is null)
            {
                return;
            }

            try
            {
                await ClearMediaKjPreviewLayersAsync();
                var enabledItems = _item.MediaKjItems
                    .Where(x => x.IsEnabled)
                    .OrderBy(x => x.Layer);

                foreach (var mediaKjItem in enabledItems)
                {
                    await PlayMediaKjOnPreviewAsync(mediaKjItem);
                }
                await ApplyMediaKjActionSafeOverlayAsync();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sends STOP for each item's layer, skipping PreviewLayer and the action-safe layer. Each
        /// send has its own catch, so one failure does not stop the rest. Items that share a layer
        /// cause that layer to be stopped more than once. This method does not check whether the
        /// engine is connected.
        /// </summary>
        private async Task ClearMediaKjPreviewLayersAsync()
        {
            if (_item.MediaKjItems is null)
            {
                return;
            }

            foreach (var item in _item.MediaKjItems)
            {
                if (item.Layer == PreviewLayer || item.Layer == MediaKjPreviewActionSafeLayer)
                {
                    continue;
                }

                try
                {
                    await _engine.SendAsync($"STOP {PreviewChannel}-{item.Layer}");
                }
                catch
                {
                }
            }
        }
    }
}
