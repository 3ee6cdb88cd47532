/*
 * Loads one media item's settings into the editor controls, switches between the general, position
 * and color tabs, and writes control edits back to the selected item while pushing them to the
 * preview. LoadSelectedMediaKjToEditor raises _isLoadingMediaKjEditor around its writes, so
 * MediaKjEditorSettingChanged and MediaKjEditorTextChanged ignore the events those writes raise.
 * The main-video virtual item is filled from the window's _item fields with its identity controls
 * locked. Other items get a type-specific general panel, chosen by the Is...Like checks.
 * _temporaryPreviewMediaKjItemId marks an item shown on the preview without being enabled, and it
 * is cleared once that item is enabled or the selection moves away.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Threading.Tasks;
using LanviTec.App.Models;

namespace LanviTec.App;

public partial class MediaSettingsWindow
{
    /// <summary>
    /// Ends the temporary preview of the previously previewed item when the selection moves to a
    /// different id. It returns early when no temporary id is set or when the same item is
    /// reselected, so that preview keeps running. If the id is no longer found in
    /// _item.MediaKjItems, or the list is null, only the id is cleared. The preview is stopped only
    /// for a disabled item, because an enabled item belongs on the preview anyway.
    /// </summary>
    private async Task StopTemporaryMediaKjPreviewItemAsync(string newSelectedId)
    {
        if (string.IsNullOrWhiteSpace(_temporaryPreviewMediaKjItemId))
            return;

        if (_temporaryPreviewMediaKjItemId == newSelectedId)
            return;

        var oldItem = _item.MediaKjItems?.FirstOrDefault(x => x.Id == _temporaryPreviewMediaKjItemId);

        if (oldItem == null)
        {
            _temporaryPreviewMediaKjItemId = null;
            return;
        }

        if (!oldItem.IsEnabled)
        {
            await StopMediaKjPreviewItemAsync(oldItem);
        }

        _temporaryPreviewMediaKjItemId = null;
    }
    /// <summary>
    /// Copies one item's values into the editor controls. The loading flag stays set for every
    /// control write and is reset in finally, so the change handlers treat none of these writes as
    /// user edits, even if a write throws.
    /// </summary>
    private void LoadSelectedMediaKjToEditor(LanviTec.App.Models.MediaKjItem item)
    {
        _isLoadingMediaKjEditor = true;

        // The type match ignores case. Text items have no source, so the source label and box are
        // collapsed for them and shown for every other type.
        var isText =
            string.Equals(item.Type, "text", StringComparison.OrdinalIgnoreCase);

        var sourceVisibility = isText
            ? Visibility.Collapsed
            : Visibility.Visible;

        if (MediaKjSourceLabelText != null)
            MediaKjSourceLabelText.Visibility = sourceVisibility;

        if (MediaKjSourceTextBox != null)
            MediaKjSourceTextBox.Visibility = sourceVisibility;
        try
        {
            if (MediaKjEditorPanel != null)
                MediaKjEditorPanel.Visibility = Visibility.Visible;

            if (MediaKjBottomEditorPanel != null)
                MediaKjBottomEditorPanel.Visibility = Visibility.Visible;

            MediaKjSelectedTitleText.Text = item.Name;

            MediaKjEnabledEditorCheckBox.IsChecked = item.IsEnabled;
            MediaKjLoopCheckBox.IsChecked = item.IsLoop;
            // "0.##" with the invariant culture prints at most two decimals with a dot separator,
            // whatever the user's locale, e.g. 2.5 gives "2.5", 3.14159 gives "3.14" and 4 gives
            // "4".
            MediaKjEntrySecondsTextBox.Text = item.EntrySeconds.ToString("0.##", CultureInfo.InvariantCulture);
            MediaKjOnAirSecondsTextBox.Text = item.OnAirSeconds.ToString("0.##", CultureInfo.InvariantCulture);
            MediaKjEntryFromEndCheckBox.IsChecked = item.EntryFromEnd;

            // The main-video item reads its values from _item's Video* fields instead of from
            // item. Its enabled, loop, name and source controls are forced to fixed values and
            // disabled. The method returns before the general-panel path and opens the position
            // tab instead.
            if (IsMainVideoVirtualItem(item))
            {
                // ÖNEMLİ:
                // Bu sadece mevcut _item üzerindeki ana video ayarlarını gösterir.
                MediaKjSelectedTitleText.Text = "🎬 Ana Video";
                MediaKjEnabledEditorCheckBox.IsChecked = true;
                MediaKjEnabledEditorCheckBox.IsEnabled = false;

                MediaKjLoopCheckBox.IsChecked = false;
                MediaKjLoopCheckBox.IsEnabled = false;

                MediaKjNameTextBox.Text = "Ana Video";
                MediaKjNameTextBox.IsEnabled = false;

                if (MediaKjSourceTextBox != null)
                {
                    // The source shows the file path, then the engine name, then an empty string,
                    // whichever is first non-null.
                    MediaKjSourceTextBox.Text = _item.FilePath ?? _item.EngineName ?? "";
                    MediaKjSourceTextBox.IsEnabled = false;
                }

                MediaKjTypeText.Text = MediaKjTypeNames.Display(item.Type);

                // Main video gets no type-specific general panel, so all of them are collapsed.
                HideAllMediaKjTypeGeneralPanels();

                // A zoom of zero or less counts as unset and shows 1.0. The value is then clamped
                // to 0..3, e.g. 0 gives 1.0 and 5 gives 3.
                MediaKjZoomSlider.Value = ClampDouble(_item.VideoZoom <= 0 ? 1.0 : _item.VideoZoom, 0, 3);
                MediaKjZoomXSlider.Value = ClampDouble(_item.VideoZoomX <= 0 ? 1.0 : _item.VideoZoomX, 0, 3);
                MediaKjZoomYSlider.Value = ClampDouble(_item.VideoZoomY <= 0 ? 1.0 : _item.VideoZoomY, 0, 3);

                MediaKjPanXSlider.Value = ClampDouble(_item.VideoPanX, -1, 1);
                MediaKjPanYSlider.Value = ClampDouble(_item.VideoPanY, -1, 1);
                MediaKjRotationSlider.Value = ClampDouble(_item.VideoRotation, -360, 360);

                MediaKjCropX1Slider.Value = ClampDouble(_item.VideoCropX1, 0, 1);
                MediaKjCropY1Slider.Value = ClampDouble(_item.VideoCropY1, 0, 1);
                // Right and bottom crop edges of zero or less count as unset and show 1.0. With X1
                // = 0 and X2 = 0 stored, the sliders show 0..1, the whole frame.
                MediaKjCropX2Slider.Value = ClampDouble(_item.VideoCropX2 <= 0 ? 1.0 : _item.VideoCropX2, 0, 1);
                MediaKjCropY2Slider.Value = ClampDouble(_item.VideoCropY2 <= 0 ? 1.0 : _item.VideoCropY2, 0, 1);

                // Main video is not an MLT.ItemXml effect — show full chroma unconditionally.
                MediaKjColorGradePanel.ShowChroma = true;
                MediaKjColorGradePanel.SetValues(Views.Common.ColorGradeValues.From(_item));
                // An alpha of zero or less loads as 255, so a stored 0 shows as fully opaque.
                // Other values are clamped to 0..255.
                MediaKjAlphaSlider.Value = _item.VideoAlpha <= 0 ? 255 : ClampDouble(_item.VideoAlpha, 0, 255);

                UpdateMediaKjPositionValueTexts();
                UpdateMediaKjColorValueTexts();
                ShowMediaKjPositionEditorTab();

                return;
            }

            // These controls are shared by every selection. A main-video selection disables them,
            // so they must be re-enabled here for a regular item.
            MediaKjEnabledEditorCheckBox.IsEnabled = true;
            MediaKjLoopCheckBox.IsEnabled = true;
            MediaKjNameTextBox.IsEnabled = true;
            if (MediaKjSourceTextBox != null) MediaKjSourceTextBox.IsEnabled = true;

            MediaKjNameTextBox.Text = item.Name ?? "";
            if (MediaKjSourceTextBox != null) MediaKjSourceTextBox.Text = item.Source ?? "";
            MediaKjTypeText.Text = MediaKjTypeNames.Display(item.Type);
            // Shows and fills the panel for the item's type. A type that matches none of its
            // branches leaves all type panels hidden.
            LoadMediaKjTypeGeneralPanel(item);

            MediaKjZoomSlider.Value = ClampDouble(item.Zoom <= 0 ? 1.0 : item.Zoom, 0, 3);
            MediaKjZoomXSlider.Value = ClampDouble(item.ZoomX <= 0 ? 1.0 : item.ZoomX, 0, 3);
            MediaKjZoomYSlider.Value = ClampDouble(item.ZoomY <= 0 ? 1.0 : item.ZoomY, 0, 3);

            MediaKjPanXSlider.Value = ClampDouble(item.PanX, -1, 1);
            MediaKjPanYSlider.Value = ClampDouble(item.PanY, -1, 1);
            MediaKjRotationSlider.Value = ClampDouble(item.Rotation, -360, 360);

            MediaKjCropX1Slider.Value = ClampDouble(item.CropX1, 0, 1);
            MediaKjCropY1Slider.Value = ClampDouble(item.CropY1, 0, 1);
            MediaKjCropX2Slider.Value = ClampDouble(item.CropX2 <= 0 ? 1.0 : item.CropX2, 0, 1);
            MediaKjCropY2Slider.Value = ClampDouble(item.CropY2 <= 0 ? 1.0 : item.CropY2, 0, 1);

            // The chroma (green screen) controls are shown only for item types that can use them.
            MediaKjColorGradePanel.ShowChroma = IsMediaKjChromaCapable(item);
            MediaKjColorGradePanel.SetValues(Views.Common.ColorGradeValues.From(item));
            MediaKjAlphaSlider.Value = item.Alpha <= 0 ? 255 : ClampDouble(item.Alpha, 0, 255);

            UpdateMediaKjPositionValueTexts();
            UpdateMediaKjColorValueTexts();
            // Regular items open on the general tab, main video on the position tab.
            ShowMediaKjGeneralEditorTab();
        }
        finally
        {
            _isLoadingMediaKjEditor = false;
        }
    }

    /// <summary>
    /// Collapses all four type panels, skipping any that is null.
    /// </summary>
    private void HideAllMediaKjTypeGeneralPanels()
    {
        if (MediaKjVideoGeneralPanel != null)
            MediaKjVideoGeneralPanel.Visibility = Visibility.Collapsed;

        if (MediaKjColorGeneralPanel != null)
            MediaKjColorGeneralPanel.Visibility = Visibility.Collapsed;

        if (MediaKjWebGeneralPanel != null)
            MediaKjWebGeneralPanel.Visibility = Visibility.Collapsed;

        if (MediaKjTextGeneralPanel != null)
            MediaKjTextGeneralPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Tests categories in a fixed order: video-like, then color-like, then web-like, then text.
    /// Each branch returns, so at most one panel becomes visible.
    /// </summary>
    private void LoadMediaKjTypeGeneralPanel(MediaKjItem item)
    {
        HideAllMediaKjTypeGeneralPanels();

        if (IsMediaKjVideoLike(item))
        {
            if (MediaKjVideoGeneralPanel != null)
                MediaKjVideoGeneralPanel.Visibility = Visibility.Visible;

            if (MediaKjVideoLoopCheckBox != null)
                MediaKjVideoLoopCheckBox.IsChecked = item.IsLoop;

            if (MediaKjVideoStartSecondsTextBox != null)
                MediaKjVideoStartSecondsTextBox.Text =
                item.StartSeconds.ToString("0.###", CultureInfo.InvariantCulture);

            // The timeline load is started but not awaited, so this method finishes filling the
            // editor without waiting for it.
            _ = LoadMediaKjVideoTimelineAsync(item);

            return;
        }

        if (IsMediaKjColorLike(item))
        {
            MediaKjColorGeneralPanel!.Visibility = Visibility.Visible;

            // BackgroundColor is used when it is not blank, otherwise Source. The chosen text is
            // normalized before it is shown and previewed.
            var colorText =
                !string.IsNullOrWhiteSpace(item.BackgroundColor)
                    ? item.BackgroundColor
                    : item.Source;

            colorText = NormalizeMediaKjEngineColor(colorText);

            MediaKjSelectedColorTextBox!.Text = colorText;
            SetMediaKjSelectedColorPreview(colorText);

            return;
        }

        if (IsMediaKjWebLike(item))
        {
            MediaKjWebGeneralPanel!.Visibility = Visibility.Visible;

            MediaKjSelectedWebSourceTextBox!.Text =
                item.Source ?? "";

            return;
        }
        // Trims and lowercases the type, so " Text " matches "text".
        var normalizedMediaType =
            item.Type?.Trim().ToLowerInvariant() ?? "";

        if (normalizedMediaType == "text")
        {
            MediaKjTextGeneralPanel!.Visibility = Visibility.Visible;

            // Yeni text item ilk açıldığında otomatik:
            // Satır 1 = Grup adı
            // Satır 2 = Dosya/People adı
            // Ama kaydedilmiş noktada tekrar yazılmaz.
            if (string.IsNullOrWhiteSpace(item.TextLine1))
            {
                item.TextLine1 =
                    string.IsNullOrWhiteSpace(_item.DisplayGroupTitle)
                        ? _item.ParentFolderName ?? ""
                        : _item.DisplayGroupTitle.Trim();
            }

            if (string.IsNullOrWhiteSpace(item.TextLine2))
            {
                item.TextLine2 =
                    string.IsNullOrWhiteSpace(_item.DisplayTitle)
                        ? _item.Title ?? ""
                        : _item.DisplayTitle.Trim();
            }

            MediaKjTextLine1TextBox!.Text = item.TextLine1 ?? "";
            MediaKjTextLine2TextBox!.Text = item.TextLine2 ?? "";

            // A font size of zero or less shows 64. The text box below uses the same default, so
            // the slider and box agree.
            MediaKjTextFontSizeSlider!.Value =
                item.TextFontSize <= 0 ? 64 : item.TextFontSize;

            MediaKjTextFontSizeTextBox!.Text =
                (item.TextFontSize <= 0 ? 64 : item.TextFontSize)
                .ToString("0", CultureInfo.InvariantCulture);

            // A blank family selects "Arial". If no entry matches, SelectComboBoxText selects the
            // first entry.
            SelectComboBoxText(
                MediaKjTextFontFamilyComboBox!,
                string.IsNullOrWhiteSpace(item.TextFontFamily)
                    ? "Arial"
                    : item.TextFontFamily);

            // Blank text and shadow colors show fixed default strings. Stored values are shown
            // unchanged.
            MediaKjTextColorTextBox!.Text =
                string.IsNullOrWhiteSpace(item.TextColor)
                    ? "#ffffffff"
                    : item.TextColor;

            MediaKjTextShadowEnabledCheckBox!.IsChecked =
                item.TextShadowEnabled;

            MediaKjTextShadowColorTextBox!.Text =
                string.IsNullOrWhiteSpace(item.TextShadowColor)
                    ? "#ff000000"
                    : item.TextShadowColor;

            // A shadow offset of exactly 0 counts as unset and shows 3, and a blur of 0 shows 6.
            // Negative offsets pass through unchanged.
            MediaKjTextShadowOffsetXSlider!.Value =
                item.TextShadowOffsetX == 0 ? 3 : item.TextShadowOffsetX;

            MediaKjTextShadowOffsetYSlider!.Value =
                item.TextShadowOffsetY == 0 ? 3 : item.TextShadowOffsetY;

            MediaKjTextShadowBlurSlider!.Value =
                item.TextShadowBlur == 0 ? 6 : item.TextShadowBlur;

            return;
        }
    }


    /// <summary>
    /// Selects the ComboBoxItem whose content text equals value, ignoring case. Entries that are
    /// not ComboBoxItem are skipped. When nothing matches, index 0 is selected.
    /// </summary>
    private void SelectComboBoxText(ComboBox? comboBox, string value)
    {
        if (comboBox == null)
            return;

        foreach (var obj in comboBox.Items)
        {
            if (obj is ComboBoxItem boxItem)
            {
                var text = boxItem.Content?.ToString();

                if (string.Equals(text, value, StringComparison.OrdinalIgnoreCase))
                {
                    comboBox.SelectedItem = boxItem;
                    return;
                }
            }
        }

        comboBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Returns the fallback when the box is null, nothing is selected, the selection is not a
    /// ComboBoxItem, or its content is null.
    /// </summary>
    private string GetComboBoxText(ComboBox? comboBox, string fallback)
    {
        if (comboBox?.SelectedItem is ComboBoxItem item)
            return item.Content?.ToString() ?? fallback;

        return fallback;
    }

    /// <summary>
    /// "video" is always video-like. The three logo types count only when the source has a video
    /// file extension, e.g. "live_logo" with "a.MP4" gives true and with "a.png" gives false.
    /// </summary>
    private bool IsMediaKjVideoLike(MediaKjItem item)
    {
        if (item == null)
            return false;

        var type = item.Type?.Trim().ToLowerInvariant() ?? "";

        if (type == "video")
            return true;

        if ((type == "live_logo" || type == "normal_logo" || type == "ad_logo"))
            return IsMediaKjVideoFileSource(item.Source);

        return false;
    }

    /// <summary>
    /// Accepts both spellings of color as well as "solid_color", after trimming and lowercasing.
    /// </summary>
    private bool IsMediaKjColorLike(MediaKjItem item)
    {
        if (item == null)
            return false;

        var type = item.Type?.Trim().ToLowerInvariant() ?? "";

        return type == "color" ||
               type == "colour" ||
               type == "solid_color";
    }

    private bool IsMediaKjWebLike(MediaKjItem item)
    {
        if (item == null)
            return false;

        var type = item.Type?.Trim().ToLowerInvariant() ?? "";

        return type == "web_page" || type == "stream";
    }

    /// <summary>
    /// Path.GetExtension keeps the dot and is lowercased here, so "clip.MKV" matches. A source
    /// without an extension yields "" and returns false.
    /// </summary>
    private bool IsMediaKjVideoFileSource(string? source)
    {
        if (string.IsNullOrWhiteSpace(source))
            return false;

        var ext = Path.GetExtension(source).ToLowerInvariant();

        return ext == ".mp4" || ext == ".mov" || ext == ".mxf" ||
               ext == ".avi" || ext == ".mkv" || ext == ".ts" ||
               ext == ".mpg" || ext == ".mpeg" || ext == ".webm" ||
               ext == ".m4v";
    }

    /// <summary>
    /// The three tab buttons each delegate to the matching Show...EditorTab method.
    /// </summary>
    private void MediaKjGeneralTabButton_Click(object sender, RoutedEventArgs e)
    {
        ShowMediaKjGeneralEditorTab();
    }

    private void MediaKjPositionTabButton_Click(object sender, RoutedEventArgs e)
    {
        ShowMediaKjPositionEditorTab();
    }

    private void MediaKjColorTabButton_Click(object sender, RoutedEventArgs e)
    {
        ShowMediaKjColorEditorTab();
    }

    /// <summary>
    /// Each Show...EditorTab method makes exactly one of the three panels visible and styles the
    /// buttons to match.
    /// </summary>
    private void ShowMediaKjGeneralEditorTab()
    {
        MediaKjGeneralPanel.Visibility = Visibility.Visible;
        MediaKjPositionPanel.Visibility = Visibility.Collapsed;
        MediaKjColorPanel.Visibility = Visibility.Collapsed;

        SetMediaKjEditorTabVisual(MediaKjGeneralTabButton, true);
        SetMediaKjEditorTabVisual(MediaKjPositionTabButton, false);
        SetMediaKjEditorTabVisual(MediaKjColorTabButton, false);
    }

    private void ShowMediaKjPositionEditorTab()
    {
        MediaKjGeneralPanel.Visibility = Visibility.Collapsed;
        MediaKjPositionPanel.Visibility = Visibility.Visible;
        MediaKjColorPanel.Visibility = Visibility.Collapsed;

        SetMediaKjEditorTabVisual(MediaKjGeneralTabButton, false);
        SetMediaKjEditorTabVisual(MediaKjPositionTabButton, true);
        SetMediaKjEditorTabVisual(MediaKjColorTabButton, false);
    }

    private void ShowMediaKjColorEditorTab()
    {
        MediaKjGeneralPanel.Visibility = Visibility.Collapsed;
        MediaKjPositionPanel.Visibility = Visibility.Collapsed;
        MediaKjColorPanel.Visibility = Visibility.Visible;

        SetMediaKjEditorTabVisual(MediaKjGeneralTabButton, false);
        SetMediaKjEditorTabVisual(MediaKjPositionTabButton, false);
        SetMediaKjEditorTabVisual(MediaKjColorTabButton, true);
    }

    /// <summary>
    /// The active tab gets a highlight foreground and a lighter background and border, while
    /// inactive tabs get gray tones. New brushes are created on every call, and a null button is
    /// ignored.
    /// </summary>
    private void SetMediaKjEditorTabVisual(Button? button, bool active)
    {
        if (button == null)
            return;

        button.Foreground = active
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(216, 149, 73))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(140, 140, 140));

        button.Background = active
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 30, 30))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(22, 22, 22));

        button.BorderBrush = active
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(56, 56, 56))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(38, 38, 38));
    }

    /// <summary>
    /// Handles non-text edits. It returns while the editor is loading or when nothing is selected.
    /// Otherwise it saves every control into the item, refreshes the value texts and card list,
    /// then routes the change to the preview by the key taken from the sender.
    /// </summary>
    private async void MediaKjEditorSettingChanged(object sender, RoutedEventArgs e)
    {
        if (_isLoadingMediaKjEditor)
            return;

        if (_selectedMediaKjItem == null)
            return;

        // Keeps the font-size box in step with the slider, clamped to 12..180 and rounded, e.g.
        // 200.4 shows "180".
        if (sender == MediaKjTextFontSizeSlider)
        {
            MediaKjTextFontSizeTextBox!.Text =
                ClampDouble(
                    MediaKjTextFontSizeSlider.Value,
                    12,
                    180)
                .ToString("0", CultureInfo.InvariantCulture);
        }

        SaveMediaKjEditorToSelectedItem();

        UpdateMediaKjPositionValueTexts();
        UpdateMediaKjColorValueTexts();

        MediaKjCardsListBox.Items.Refresh();

        var changeKey = GetMediaKjControlChangeKey(sender);

        // Main-video edits go straight to the preview mixer and are saved. The enable and
        // temporary-preview logic is skipped for it.
        if (IsMainVideoVirtualItem(_selectedMediaKjItem))
        {
            await ApplyMainVideoMixerSettingsToPreviewAsync();
            ItemSaved?.Invoke(_item);
            return;
        }

        // Toggling Enabled plays or stops the item on the preview. Enabling clears the temporary
        // id, since the item now stays on the preview by itself. Fixed types then copy their
        // settings into the video special settings.
        if (changeKey == "Enabled")
        {
            if (_selectedMediaKjItem.IsEnabled)
            {
                await PlayMediaKjOnPreviewAsync(_selectedMediaKjItem);
                _temporaryPreviewMediaKjItemId = null;
            }
            else
            {
                await StopMediaKjPreviewItemAsync(_selectedMediaKjItem);
            }

            if (IsFixedMediaKjType(_selectedMediaKjItem.Type))
                SyncVideoSpecialSettingsFromFixedMediaKjItems(_selectedMediaKjItem);

            MediaKjCardsListBox.Items.Refresh();
            ItemSaved?.Invoke(_item);
            return;
        }

        // Mix item pre-visible iken de settings'i önce önizleyye canlı uygula.
        // Böylece slider/crop/color ayarı, kapatılmadan sol preview'a düşer.
        if (_selectedMediaKjItem.IsEnabled ||
            _temporaryPreviewMediaKjItemId == _selectedMediaKjItem.Id)
        {
            // Only items currently on the preview get a scheduled update: enabled items, or the
            // temporarily previewed one. For any other item the edit is only saved.
            ScheduleMediaKjPreviewUpdate(changeKey);
        }

        ItemSaved?.Invoke(_item);
    }

    /// <summary>
    /// Maps the sending control to the kind of preview update it needs. All four crop sliders share
    /// "Crop". Text font and shadow controls need "Reload", and any other sender falls back to
    /// "Mixer".
    /// </summary>
    private string GetMediaKjControlChangeKey(object sender)
    {
        if (sender == MediaKjZoomSlider) return "Zoom";
        if (sender == MediaKjZoomXSlider) return "ZoomX";
        if (sender == MediaKjZoomYSlider) return "ZoomY";
        if (sender == MediaKjPanXSlider) return "PanX";
        if (sender == MediaKjPanYSlider) return "PanY";
        if (sender == MediaKjRotationSlider) return "Rotation";

        if (sender == MediaKjCropX1Slider) return "Crop";
        if (sender == MediaKjCropY1Slider) return "Crop";
        if (sender == MediaKjCropX2Slider) return "Crop";
        if (sender == MediaKjCropY2Slider) return "Crop";

        if (sender == MediaKjAlphaSlider) return "Alpha";
        if (sender == MediaKjEnabledEditorCheckBox) return "Enabled";

        if (sender == MediaKjTextFontSizeSlider ||
            sender == MediaKjTextFontFamilyComboBox ||
            sender == MediaKjTextShadowEnabledCheckBox ||
            sender == MediaKjTextShadowOffsetXSlider ||
            sender == MediaKjTextShadowOffsetYSlider ||
            sender == MediaKjTextShadowBlurSlider)
            return "Reload";

        return "Mixer";
    }

    /// <summary>
    /// Handles text-box edits. It saves all controls, updates the title so name edits appear at
    /// once, and refreshes the card list. Only text-type items schedule a "Reload" preview update,
    /// and only while they are on the preview. Edits to other item types are saved and reported
    /// through ItemSaved with no preview update from this handler.
    /// </summary>
    private async void MediaKjEditorTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isLoadingMediaKjEditor)
            return;

        if (_selectedMediaKjItem == null)
            return;

        SaveMediaKjEditorToSelectedItem();

        MediaKjSelectedTitleText.Text = _selectedMediaKjItem.Name;
        MediaKjCardsListBox.Items.Refresh();

        if (string.Equals(_selectedMediaKjItem.Type, "text", StringComparison.OrdinalIgnoreCase))
        {
            if (_selectedMediaKjItem.IsEnabled ||
                _temporaryPreviewMediaKjItemId == _selectedMediaKjItem.Id)
            {
                ScheduleMediaKjPreviewUpdate("Reload");
            }
        }

        ItemSaved?.Invoke(_item);
    }
}
