/*
 * Keeps the video overlay options (live logo, news ticker, logo mode, note, volume) in step
 * between the window's controls, the edited `_item`, and the four fixed overlay entries in
 * `_item.MediaKjItems`, syncing in both directions. It also saves the window and edits trim start
 * and end for the timeline. Trim values come from typed timecodes or from dragging two markers,
 * and are shared through `_trimStart`, `_trimEnd` and `_duration`. Flags such as
 * `_isLoadingVideoSpecialSettings`, `_isLoadingMediaKjEditor` and `_isLoadingTimeline` are raised
 * while code writes to controls, so the matching change handlers return early and do not feed
 * those writes back. Preview updates go through a debounce timer: `ScheduleMediaKjPreviewUpdate`
 * records a change key and restarts the timer, and `ApplyPendingMediaKjPreviewUpdateAsync` acts on
 * one key. Live sources get a fixed trim of zero to the chosen duration, with 3600 seconds used
 * when none is given.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LanviTec.App.Core.Media;
using LanviTec.App.Models;
using LanviTec.App.Views.Common;

namespace LanviTec.App;

public partial class MediaSettingsWindow : Window
{
    /// <summary>
    /// Copies the item's stored values into the controls. A logo mode that matches no item's Tag
    /// falls back to the first entry, and the note prefers `Note` over the older `VideoKjNote`.
    /// </summary>
    private void LoadVideoSpecialSettings()
    {
        // While this flag is set, `VideoSpecialSetting_Changed` and
        // `SaveVideoSpecialSettingsToItem` return at once, so filling controls does not write
        // half-loaded state back into the item.
        _isLoadingVideoSpecialSettings = true;

        try
        {
            VideoLiveLogoCheckBox.IsChecked = _item.VideoLiveLogoEnabled;
            VideoNewsTickerCheckBox.IsChecked = _item.VideoNewsTickerEnabled;

            string mode = string.IsNullOrWhiteSpace(_item.VideoLogoMode)
                ? "auto"
                : _item.VideoLogoMode;

            foreach (ComboBoxItem comboItem in VideoLogoModeComboBox.Items)
            {
                // Exact, case-sensitive match against the Tag, unlike
                // `SetVideoLogoModeComboBoxValue`, which ignores case; a stored "Normal" matches
                // no item here.
                if ((comboItem.Tag?.ToString() ?? "") == mode)
                {
                    VideoLogoModeComboBox.SelectedItem = comboItem;
                    break;
                }
            }

            // No Tag matched, for example an unknown mode string, so the first entry is selected
            // instead of leaving the box empty.
            if (VideoLogoModeComboBox.SelectedIndex < 0)
            {
                VideoLogoModeComboBox.SelectedIndex = 0;
            }

            VideoKjNoteTextBox.Text = string.IsNullOrWhiteSpace(_item.Note)
                ? _item.VideoKjNote ?? ""
                : _item.Note;

            double volume = _item.VideoVolume;

            // Volume is stored as a factor where 1.0 is normal. Zero or negative is shown as 1.0,
            // so the slider reads 100.
            if (volume <= 0)
            {
                volume = 1.0;
            }

            // The slider works in percent: a factor of 1.25 becomes 125. The label truncates
            // through the int cast, so 87.6 shows "87".
            VideoVolumeSlider.Value = volume * 100.0;
            VideoVolumeText.Text = ((int)VideoVolumeSlider.Value).ToString();
        }
        finally
        {
            _isLoadingVideoSpecialSettings = false;
        }
    }

    /// <summary>
    /// Does nothing without a selected card, or when the card is disabled and is not the one being
    /// temporarily previewed. Only the latest key is kept, so a burst of edits leaves one pending
    /// update, and it carries the last key.
    /// </summary>
    private void ScheduleMediaKjPreviewUpdate(string changeKey)
    {
        if (_selectedMediaKjItem == null)
        {
            return;
        }

        if (!_selectedMediaKjItem.IsEnabled &&
            _temporaryPreviewMediaKjItemId != _selectedMediaKjItem.Id)
        {
            return;
        }

        _pendingMediaKjPreviewChangeKey = changeKey;

        // Stop before Start restarts the interval, so each call pushes the pending update back by
        // a full period.
        _mediaKjPreviewUpdateDebounceTimer.Stop();
        _mediaKjPreviewUpdateDebounceTimer.Start();
    }

    /// <summary>
    /// Runs the checks again because the selection, connection or enabled state may have changed
    /// since the update was scheduled. The key "Reload" replays the card on preview; any other key
    /// is passed on as a single mixer change.
    /// </summary>
    private async System.Threading.Tasks.Task ApplyPendingMediaKjPreviewUpdateAsync(string changeKey)
    {
        if (_selectedMediaKjItem == null)
        {
            return;
        }

        if (!_engine.IsConnected)
        {
            return;
        }

        if (!_selectedMediaKjItem.IsEnabled &&
            _temporaryPreviewMediaKjItemId != _selectedMediaKjItem.Id)
        {
            return;
        }

        // The stop is awaited before play, so the card is not started while its earlier instance
        // is still on preview.
        if (changeKey == "Reload")
        {
            await StopMediaKjPreviewItemAsync(_selectedMediaKjItem);
            await PlayMediaKjOnPreviewAsync(_selectedMediaKjItem);
            return;
        }

        await ApplySingleMediaKjMixerChangeAsync(_selectedMediaKjItem, changeKey);
    }

    /// <summary>
    /// Shared change handler for the overlay controls. The order matters: the item is written
    /// first, and the fixed-card sync then reads those new item values. Listeners are notified
    /// before the preview refresh is awaited.
    /// </summary>
    private async void VideoSpecialSetting_Changed(object? sender, RoutedEventArgs e)
    {
        if (_isLoadingVideoSpecialSettings)
        {
            return;
        }

        SaveVideoSpecialSettingsToItem();
        SyncFixedMediaKjItemsFromVideoSpecialSettings();
        RefreshMediaKjCardsAfterFixedSync();

        ItemSaved?.Invoke(_item);
        await RefreshEnabledMediaKjPreviewAsync();
    }

    /// <summary>
    /// Redraws the card list and looks up the selected card again by Id in `_item.MediaKjItems`. If
    /// no card with that Id is found, the old reference stays selected.
    /// </summary>
    private void RefreshMediaKjCardsAfterFixedSync()
    {
        if (MediaKjCardsListBox != null)
        {
            MediaKjCardsListBox.Items.Refresh();
        }

        if (_selectedMediaKjItem != null)
        {
            var refreshedItem = _item.MediaKjItems?.FirstOrDefault(x => x.Id == _selectedMediaKjItem.Id);

            if (refreshedItem != null)
            {
                _selectedMediaKjItem = refreshedItem;

                // Raised so the enabled checkbox's own handler treats this write as loading, not
                // as a user edit.
                _isLoadingMediaKjEditor = true;

                try
                {
                    if (MediaKjEnabledEditorCheckBox != null)
                    {
                        MediaKjEnabledEditorCheckBox.IsChecked = refreshedItem.IsEnabled;
                    }
                }
                finally
                {
                    _isLoadingMediaKjEditor = false;
                }
            }
        }
    }

    /// <summary>
    /// Pushes the overlay settings into the first card of each fixed type; further cards of the
    /// same type are left as they are. Type matching here is exact and case-sensitive. The mode is
    /// trimmed and lowercased, so " Reklam " enables only the ad logo, "normal" enables only the
    /// normal logo, and "none", "auto" or any unknown text turns both off.
    /// </summary>
    private void SyncFixedMediaKjItemsFromVideoSpecialSettings()
    {
        if (_item.MediaKjItems == null)
        {
            return;
        }

        var liveLogo = _item.MediaKjItems.FirstOrDefault(x =>
            x.Type == "live_logo");

        var newsTicker = _item.MediaKjItems.FirstOrDefault(x =>
            x.Type == "news_ticker");

        var normalLogo = _item.MediaKjItems.FirstOrDefault(x =>
            x.Type == "normal_logo");

        var adLogo = _item.MediaKjItems.FirstOrDefault(x =>
            x.Type == "ad_logo");

        if (liveLogo != null)
        {
            liveLogo.IsEnabled = _item.VideoLiveLogoEnabled;
        }

        if (newsTicker != null)
        {
            newsTicker.IsEnabled = _item.VideoNewsTickerEnabled;
        }

        string mode = string.IsNullOrWhiteSpace(_item.VideoLogoMode)
            ? "auto"
            : _item.VideoLogoMode.Trim().ToLowerInvariant();

        if (normalLogo != null)
        {
            normalLogo.IsEnabled = mode == "normal";
        }

        if (adLogo != null)
        {
            adLogo.IsEnabled = mode == "ad" || mode == "reklam";
        }

        if (mode == "none" || mode == "auto")
        {
            if (normalLogo != null)
            {
                normalLogo.IsEnabled = false;
            }

            if (adLogo != null)
            {
                adLogo.IsEnabled = false;
            }
        }

        RefreshMediaKjCardsAfterFixedSync();
    }

    /// <summary>
    /// Trims and lowercases first, and treats null as empty, so " Live_Logo " counts as fixed and
    /// null does not.
    /// </summary>
    private bool IsFixedMediaKjType(string type)
    {
        type = (type ?? "").Trim().ToLowerInvariant();

        return type == "live_logo" ||
               type == "news_ticker" ||
               type == "normal_logo" ||
               type == "ad_logo";
    }

    /// <summary>
    /// Selects the entry whose Tag equals the mode, ignoring case. If none matches, the current
    /// selection is kept, with no fallback to index 0 as in loading.
    /// </summary>
    private void SetVideoLogoModeComboBoxValue(string mode)
    {
        if (VideoLogoModeComboBox == null)
        {
            return;
        }

        foreach (ComboBoxItem comboItem in VideoLogoModeComboBox.Items)
        {
            if (string.Equals(comboItem.Tag?.ToString() ?? "", mode, StringComparison.OrdinalIgnoreCase))
            {
                VideoLogoModeComboBox.SelectedItem = comboItem;
                return;
            }
        }
    }

    /// <summary>
    /// The reverse of `SyncFixedMediaKjItemsFromVideoSpecialSettings`: derives the overlay settings
    /// from the cards. When a logo card has just been turned on, the other logo type is turned off
    /// first, so at most one of the two first-found logo cards stays on.
    /// </summary>
    private void SyncVideoSpecialSettingsFromFixedMediaKjItems(MediaKjItem? changedItem = null)
    {
        if (_item.MediaKjItems == null)
        {
            return;
        }

        // Turning a card off, or passing no card, leaves the other logo untouched.
        if (changedItem != null && changedItem.IsEnabled)
        {
            string changedType = (changedItem.Type ?? "").Trim().ToLowerInvariant();

            if (changedType == "normal_logo")
            {
                var adLogo = _item.MediaKjItems.FirstOrDefault(x => x.Type == "ad_logo");

                if (adLogo != null)
                {
                    adLogo.IsEnabled = false;
                }
            }
            else if (changedType == "ad_logo")
            {
                var normalLogo = _item.MediaKjItems.FirstOrDefault(x => x.Type == "normal_logo");

                if (normalLogo != null)
                {
                    normalLogo.IsEnabled = false;
                }
            }
        }

        // `Any` is used, so an enabled card of a type anywhere in the list counts, not only the
        // first one.
        bool liveLogoEnabled = _item.MediaKjItems.Any(x =>
            x.Type == "live_logo" && x.IsEnabled);

        bool newsTickerEnabled = _item.MediaKjItems.Any(x =>
            x.Type == "news_ticker" && x.IsEnabled);

        bool normalLogoEnabled = _item.MediaKjItems.Any(x =>
            x.Type == "normal_logo" && x.IsEnabled);

        bool adLogoEnabled = _item.MediaKjItems.Any(x =>
            x.Type == "ad_logo" && x.IsEnabled);

        _item.VideoLiveLogoEnabled = liveLogoEnabled;
        _item.VideoNewsTickerEnabled = newsTickerEnabled;

        // The ad logo wins when both are on, which can happen when `changedItem` is null. This
        // path writes "reklam", "normal" or "none", never "auto".
        if (adLogoEnabled)
        {
            _item.VideoLogoMode = "reklam";
        }
        else if (normalLogoEnabled)
        {
            _item.VideoLogoMode = "normal";
        }
        else
        {
            _item.VideoLogoMode = "none";
        }

        // Guards the control writes below, so `VideoSpecialSetting_Changed` does not fire and run
        // the sync back the other way.
        _isLoadingVideoSpecialSettings = true;

        try
        {
            VideoLiveLogoCheckBox.IsChecked = _item.VideoLiveLogoEnabled;
            VideoNewsTickerCheckBox.IsChecked = _item.VideoNewsTickerEnabled;
            SetVideoLogoModeComboBoxValue(_item.VideoLogoMode);
        }
        finally
        {
            _isLoadingVideoSpecialSettings = false;
        }

        RefreshMediaKjCardsAfterFixedSync();
    }

    /// <summary>
    /// Reads the controls back into the item. An indeterminate checkbox counts as false, and a
    /// missing selection or Tag gives "auto".
    /// </summary>
    private void SaveVideoSpecialSettingsToItem()
    {
        if (_isLoadingVideoSpecialSettings)
        {
            return;
        }

        _item.VideoLiveLogoEnabled = VideoLiveLogoCheckBox.IsChecked == true;
        _item.VideoNewsTickerEnabled = VideoNewsTickerCheckBox.IsChecked == true;

        if (VideoLogoModeComboBox.SelectedItem is ComboBoxItem selectedLogoMode)
        {
            _item.VideoLogoMode = selectedLogoMode.Tag?.ToString() ?? "auto";
        }
        else
        {
            _item.VideoLogoMode = "auto";
        }

        string kjNote = VideoKjNoteTextBox.Text?.Trim() ?? "";

        _item.Note = kjNote;

        // Eski alan geriye uyumluluk için tutuluyor.
        _item.VideoKjNote = kjNote;

        // The slider in percent becomes a factor clamped to the range 0 to 2.0: 150 gives 1.5, and
        // 250 gives 2.0.
        double uiVolume = VideoVolumeSlider.Value / 100.0;

        if (uiVolume < 0)
        {
            uiVolume = 0;
        }

        if (uiVolume > 2.0)
        {
            uiVolume = 2.0;
        }

        _item.VideoVolume = uiVolume;
    }

    /// <summary>
    /// Live sources have no resolution or frame rate. Their codec labels are picked in this order:
    /// DeckLink, then a web URL known to `YouTubeLive`, then a browser item, then NDI, then
    /// generic. Live sources show `_duration`; files show the stored `DurationSeconds`.
    /// </summary>
    private void LoadTechnicalDetails()
    {
        if (IsLiveSourceItem())
        {
            TechResolutionText.Text = "-";
            TechFpsText.Text = "-";

            if (string.Equals(_item.SourceType, "decklink", StringComparison.OrdinalIgnoreCase))
            {
                TechVideoCodecText.Text = "DeckLink Live Input";
                TechAudioCodecText.Text = "DeckLink Audio";
            }
            else if (YouTubeLive.WatchUrlOf(_item.EngineName) != null)
            {
                string web = YouTubeLive.WatchUrlOf(_item.EngineName) ?? "";
                // A YouTube item gets its own label. Other URLs are split by `IsHls` into HLS
                // streams, which are then told apart as on demand or live by `IsVodItem`, and
                // direct video.
                TechVideoCodecText.Text = YouTubeLive.IsYouTubeItem(_item.EngineName)
                    ? "YouTube canlı (HLS, H.264)"
                    : (YouTubeLive.IsHls(web) ? (YouTubeLive.IsVodItem(_item.EngineName) ? "Web video (HLS)" : "Canlı yayın (HLS)") : "Web video (doğrudan)");
                TechAudioCodecText.Text = "Videodaki ses";
                FilePathText.Text = YouTubeLive.WatchUrlOf(_item.EngineName) ?? "";
            }
            else if (IsWebItem)
            {
                TechVideoCodecText.Text = "Web tarayıcı (Chromium)";
                TechAudioCodecText.Text = "Sayfa sesi";
            }
            else if (string.Equals(_item.SourceType, "ndi", StringComparison.OrdinalIgnoreCase))
            {
                TechVideoCodecText.Text = "NDI Live Input";
                TechAudioCodecText.Text = "NDI Audio";
            }
            else
            {
                TechVideoCodecText.Text = "Live Input";
                TechAudioCodecText.Text = "Live Audio";
            }

            TechCategoryText.Text = string.IsNullOrWhiteSpace(_item.CategoryName)
                ? "-"
                : _item.CategoryName;

            TechDurationText.Text = FormatTime(_duration);
            return;
        }

        string resolution = "-";

        // Resolution is shown only when both sides are known, meaning positive.
        if (_item.Width > 0 && _item.Height > 0)
        {
            resolution = $"{_item.Width} x {_item.Height}";
        }

        TechResolutionText.Text = resolution;

        // "0.###" drops trailing zeros and keeps at most three decimals: 25 shows "25", and
        // 23.976023 shows "23.976".
        TechFpsText.Text = _item.Fps > 0
            ? _item.Fps.ToString("0.###")
            : "-";

        TechVideoCodecText.Text = string.IsNullOrWhiteSpace(_item.VideoCodec)
            ? "-"
            : _item.VideoCodec;

        TechAudioCodecText.Text = string.IsNullOrWhiteSpace(_item.AudioCodec)
            ? "-"
            : _item.AudioCodec;

        TechCategoryText.Text = string.IsNullOrWhiteSpace(_item.CategoryName)
            ? "-"
            : _item.CategoryName;

        TechDurationText.Text = FormatTime(_item.DurationSeconds);
    }

    /// <summary>
    /// For live sources, the End box sets the whole duration: unparsable text falls back to
    /// `_duration`, and anything not positive becomes 3600. Trim is then fixed to the range from
    /// zero to that duration. In add-to-playlist mode the window closes without the success
    /// message, and `WebEditCommit` is skipped. Any exception shows an error and keeps the window
    /// open.
    /// </summary>
    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (IsLiveSourceItem())
            {
                double liveDuration;
                if (!TryParseTimecode(EndTextBox.Text, out liveDuration))
                {
                    liveDuration = _duration;
                }

                if (liveDuration <= 0)
                {
                    liveDuration = 3600.0;
                }

                _duration = liveDuration;
                _trimStart = 0;
                _trimEnd = liveDuration;
                _item.DurationSeconds = ToDurationInt(liveDuration);
                _item.ManualDurationSeconds = ToDurationInt(liveDuration);
                _item.TrimStartSeconds = 0;
                _item.TrimEndSeconds = liveDuration;
            }
            else
            {
                _item.TrimStartSeconds = _trimStart;
                _item.TrimEndSeconds = _trimEnd;
            }

            SaveMediaKjEditorToSelectedItem();
            SaveVideoSpecialSettingsToItem();
            // The fixed sync runs after the overlay controls are saved, so the first card of each
            // fixed type ends with the enabled state those controls imply.
            SyncFixedMediaKjItemsFromVideoSpecialSettings();

            if (WebEditCommit != null && !_addToPlaylistMode)
            {
                WebEditCommit(false);
            }

            ItemSaved?.Invoke(_item);

            if (_addToPlaylistMode)
            {
                AddToPlaylistRequested?.Invoke(_item);
                Close();
                return;
            }
        }
        catch (Exception ex)
        {
            AppMessageBox.Show("Medya ayarları kaydedilemedi:\n" + ex.Message, "Hata");
            return;
        }

        AppMessageBox.Show("Medya ayarları kaydedildi.");
        Close();
    }

    /// <summary>
    /// Accepts plain seconds ("90,5" gives 90.5, and a negative value gives 0), "m:ss" ("2:30.5"
    /// gives 150.5), or "h:m:s" with an optional fourth part counted as frames at `PreviewFps`.
    /// Unparsable text returns false with seconds at 0.
    /// </summary>
    private bool TryParseTimecode(string text, out double seconds)
    {
        seconds = 0;

        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // A comma is read as a decimal point in every form, because the parsing below uses the
        // invariant culture.
        text = text.Trim().Replace(",", ".");

        if (double.TryParse(
            text,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out double directSeconds))
        {
            seconds = Math.Max(0, directSeconds);
            return true;
        }

        // Text with colons fails the plain double parse above and reaches this split. The seconds
        // part is not range-checked, so "1:90" gives 150.
        string[] parts = text.Split(':');

        if (parts.Length == 2)
        {
            if (!int.TryParse(parts[0], out int m))
            {
                return false;
            }

            if (!double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double sec))
            {
                return false;
            }

            seconds = m * 60 + sec;
            return true;
        }

        if (parts.Length == 3 || parts.Length == 4)
        {
            if (!int.TryParse(parts[0], out int h))
                return false;

            if (!int.TryParse(parts[1], out int m))
                return false;

            if (!int.TryParse(parts[2], out int s))
                return false;

            int f = 0;

            if (parts.Length == 4)
            {
                // A frame part that does not parse leaves f at 0 and does not fail the whole
                // timecode.
                int.TryParse(parts[3], out f);
            }

            seconds = h * 3600 + m * 60 + s + f / PreviewFps;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Live sources always keep a start of 0. Bad text restores the current start. Otherwise the
    /// start is clamped to at least 0, at most `_duration`, and at most a positive `_trimEnd`: with
    /// a 120 s duration and an end of 90, entering 100 stores 90.
    /// </summary>
    private void ApplyManualStartTime()
    {
        if (IsLiveSourceItem())
        {
            _trimStart = 0;
            _item.TrimStartSeconds = 0;
            StartTextBox.Text = FormatTime(0);
            return;
        }

        if (!TryParseTimecode(StartTextBox.Text, out double newStart))
        {
            StartTextBox.Text = FormatTime(_trimStart);
            return;
        }

        newStart = Math.Max(0, newStart);

        if (_duration > 0 && newStart > _duration)
        {
            newStart = _duration;
        }

        if (_trimEnd > 0 && newStart > _trimEnd)
        {
            newStart = _trimEnd;
        }

        _trimStart = newStart;
        _item.TrimStartSeconds = _trimStart;

        StartTextBox.Text = FormatTime(_trimStart);

        UpdateTrimMarkers();
        ItemSaved?.Invoke(_item);
    }

    /// <summary>
    /// Bad text restores the current end. For live sources the value becomes the new total
    /// duration, and every time label and the slider range are reset. For files the end is capped
    /// at `_duration` and is never placed before `_trimStart`.
    /// </summary>
    private void ApplyManualEndTime()
    {
        if (!TryParseTimecode(EndTextBox.Text, out double newEnd))
        {
            EndTextBox.Text = FormatTime(_trimEnd);
            return;
        }

        if (IsLiveSourceItem())
        {
            // A live end of zero would leave no duration, so 3600 seconds is used, as in
            // `SaveButton_Click`.
            if (newEnd <= 0)
            {
                newEnd = 3600.0;
            }

            _duration = newEnd;
            _remaining = newEnd;
            _trimStart = 0;
            _trimEnd = newEnd;
            _item.DurationSeconds = ToDurationInt(newEnd);
            _item.ManualDurationSeconds = ToDurationInt(newEnd);
            _item.TrimStartSeconds = 0;
            _item.TrimEndSeconds = newEnd;

            // Guards the slider writes so the timeline's value handlers ignore this reset. The
            // slider's range is counted in frames.
            _isLoadingTimeline = true;
            TimelineSlider.Minimum = 0;
            TimelineSlider.Maximum = SecondsToFrame(_duration);
            TimelineSlider.Value = 0;
            _isLoadingTimeline = false;

            StartTextBox.Text = FormatTime(0);
            EndTextBox.Text = FormatTime(_duration);
            ElapsedText.Text = FormatTime(0);
            RemainingText.Text = FormatTime(_duration);
            TotalText.Text = FormatTime(_duration);
            TechDurationText.Text = FormatTime(_duration);
            UpdateTrimMarkers();
            ItemSaved?.Invoke(_item);
            return;
        }

        if (_duration > 0 && newEnd > _duration)
        {
            newEnd = _duration;
        }

        if (newEnd < _trimStart)
        {
            newEnd = _trimStart;
        }

        _trimEnd = newEnd;
        _item.TrimEndSeconds = _trimEnd;

        EndTextBox.Text = FormatTime(_trimEnd);

        UpdateTrimMarkers();
        ItemSaved?.Invoke(_item);
    }

    /// <summary>
    /// Leaving the box commits the typed start, the same as pressing Enter.
    /// </summary>
    private void StartTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        ApplyManualStartTime();
    }

    private void EndTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        ApplyManualEndTime();
    }

    /// <summary>
    /// `ResizePreviewTo16x9` has nullable arguments so it can also be called without an event.
    /// </summary>
    private void PreviewAreaGrid_SizeChanged(object? sender, SizeChangedEventArgs? e)
    {
        ResizePreviewTo16x9();
    }

    // Onizleme cercevesi alana 16:9 olarak sigdirilir; ilk uyumda alan 16:9 genislige
    // yetmiyorsa pencere bir kez genisletilir.
    private void ResizePreviewTo16x9()
    {
        if (PreviewAreaGrid == null || PreviewFrame == null)
        {
            return;
        }

        double areaWidth = PreviewAreaGrid.ActualWidth;
        double areaHeight = PreviewAreaGrid.ActualHeight;

        if (areaWidth <= 0 || areaHeight <= 0)
        {
            return;
        }

        // Fit by width first, then by height if needed. An 800×400 area gives 800×450, which is
        // too tall, so it becomes 711.1×400.
        double targetWidth = areaWidth;
        double targetHeight = targetWidth / (16.0 / 9.0);

        if (targetHeight > areaHeight)
        {
            targetHeight = areaHeight;
            targetWidth = targetHeight * (16.0 / 9.0);
        }

        PreviewFrame.Width = targetWidth;
        PreviewFrame.Height = targetHeight;

        // Tried once, and only in a loaded, normal-state window. The flag is set before the check,
        // so a call that does not widen the window still uses up the attempt.
        if (!_previewWidthFitted &&
            WindowState == WindowState.Normal &&
            IsLoaded)
        {
            _previewWidthFitted = true;
            // Width the area would need for a full-height 16:9 frame. A 600×450 area gives 800 −
            // 600 = 200, so the window grows by 200, capped at the work-area width, and moves left
            // by half that amount without passing the work area's left edge.
            double extraForWidth = areaHeight * (16.0 / 9.0) - areaWidth;

            if (extraForWidth > 1)
            {
                double newWidth = Math.Min(
                    System.Windows.SystemParameters.WorkArea.Width,
                    Width + Math.Ceiling(extraForWidth));
                double addedWidth = newWidth - Width;

                if (addedWidth > 0)
                {
                    Width = newWidth;
                    Left = Math.Max(
                        System.Windows.SystemParameters.WorkArea.Left,
                        Left - addedWidth / 2.0);
                }
            }
        }
    }

    /// <summary>
    /// Enter commits whichever box raised the event; marking it handled stops the key from being
    /// processed further.
    /// </summary>
    private void StartEndTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter)
        {
            return;
        }

        if (sender == StartTextBox)
        {
            ApplyManualStartTime();
        }
        else if (sender == EndTextBox)
        {
            ApplyManualEndTime();
        }

        e.Handled = true;
    }

    private void TimelineGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateTrimMarkers();
    }

    /// <summary>
    /// Maps seconds onto a track that starts 6 px in and spans the grid width minus one handle
    /// width. The ratio is clamped to 0 through 1, so half of `_duration` lands at 6 plus half the
    /// track.
    /// </summary>
    private double TimelineSecondsToX(double seconds)
    {
        double minLeft = 6;

        if (TimelineGrid == null || _duration <= 0)
        {
            return minLeft;
        }

        double trackWidth = Math.Max(0, TimelineGrid.ActualWidth - TimelineHandleWidth);
        double ratio = Math.Max(0, Math.Min(1, seconds / _duration));

        return minLeft + ratio * trackWidth;
    }

    /// <summary>
    /// The inverse of `TimelineSecondsToX`, using the same 6 px inset and clamp. It gives 0 when
    /// there is no duration or no track width.
    /// </summary>
    private double TimelineXToSeconds(double x)
    {
        if (TimelineGrid == null || _duration <= 0)
        {
            return 0;
        }

        double trackWidth = TimelineGrid.ActualWidth - TimelineHandleWidth;

        if (trackWidth <= 0)
        {
            return 0;
        }

        double ratio = (x - 6) / trackWidth;
        ratio = Math.Max(0, Math.Min(1, ratio));

        return ratio * _duration;
    }

    /// <summary>
    /// Does nothing until the grid has a width and a duration is known. Each marker's left margin
    /// is its x minus the 6 px inset, and the top and bottom margins are kept.
    /// </summary>
    private void UpdateTrimMarkers()
    {
        const double left = 6;

        if (TimelineGrid == null ||
            StartTrimMarker == null ||
            EndTrimMarker == null)
        {
            return;
        }

        if (TimelineGrid.ActualWidth <= 0 || _duration <= 0)
        {
            return;
        }

        double startX = TimelineSecondsToX(_trimStart);
        double endX = TimelineSecondsToX(_trimEnd);

        // The end is never drawn left of the start, so the range strip's width cannot go below
        // zero.
        if (endX < startX)
        {
            endX = startX;
        }

        var startMargin = StartTrimMarker.Margin;
        StartTrimMarker.Margin = new Thickness(startX - left, startMargin.Top, 0, startMargin.Bottom);

        var endMargin = EndTrimMarker.Margin;
        EndTrimMarker.Margin = new Thickness(endX - left, endMargin.Top, 0, endMargin.Bottom);

        // Secili aralik seridi
        if (TrimSelectionRange != null)
        {
            var rangeMargin = TrimSelectionRange.Margin;
            TrimSelectionRange.Margin = new Thickness(startX, rangeMargin.Top, 0, rangeMargin.Bottom);
            TrimSelectionRange.Width = Math.Max(0, endX - startX);
        }
    }

    // Baslangic/Bitis cubugu tasima (fare ile).
    private void TrimMarker_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Live sources, unknown duration and a disabled timeline all block trim dragging.
        if (IsLiveSourceItem() || _duration <= 0 || !TimelineSlider.IsEnabled)
        {
            return;
        }

        var marker = sender as FrameworkElement;

        if (marker == null || TimelineGrid == null)
        {
            return;
        }

        // The grab offset keeps the marker at the same distance from the pointer, so it does not
        // jump when the drag starts.
        double mouseX = e.GetPosition(TimelineGrid).X;
        double startX = TimelineSecondsToX(_trimStart);
        double endX = TimelineSecondsToX(_trimEnd);

        _trimDragStartMouseX = mouseX;

        // Isaretler ust uste ise hangisinin tasinacagi surukleme yonune gore belirlenir
        if (Math.Abs(endX - startX) < TimelineHandleWidth)
        {
            // The offset of 0 is only a placeholder; `TrimMarker_MouseMove` sets the real one once
            // the drag direction is known.
            _trimDragTarget = TrimDragTarget.Undecided;
            _trimDragGrabOffset = 0;
        }
        else if (sender == StartTrimMarker)
        {
            _trimDragTarget = TrimDragTarget.Start;
            _trimDragGrabOffset = mouseX - startX;
        }
        else
        {
            _trimDragTarget = TrimDragTarget.End;
            _trimDragGrabOffset = mouseX - endX;
        }

        _isDraggingTimeline = true;
        // Capture keeps move and up events coming to this marker even when the pointer leaves it.
        marker.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// An undecided drag stays idle until the pointer has moved 2 px. The pointer position minus
    /// the grab offset is turned into seconds and snapped to the nearest preview frame, and the
    /// playhead follows the dragged marker.
    /// </summary>
    private void TrimMarker_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_trimDragTarget == TrimDragTarget.None)
        {
            return;
        }

        var marker = sender as FrameworkElement;

        if (marker == null || !marker.IsMouseCaptured || TimelineGrid == null)
        {
            return;
        }

        double mouseX = e.GetPosition(TimelineGrid).X;

        if (_trimDragTarget == TrimDragTarget.Undecided)
        {
            double deltaX = mouseX - _trimDragStartMouseX;

            if (Math.Abs(deltaX) < 2)
            {
                return;
            }

            // Sola surukleme baslangici, saga surukleme bitisi tasir.
            _trimDragTarget = deltaX < 0 ? TrimDragTarget.Start : TrimDragTarget.End;

            double anchorX = _trimDragTarget == TrimDragTarget.Start
                ? TimelineSecondsToX(_trimStart)
                : TimelineSecondsToX(_trimEnd);
            // The offset is measured from the press position to the chosen marker, so the motion
            // already made is applied at once.
            _trimDragGrabOffset = _trimDragStartMouseX - anchorX;
        }

        double seconds = TimelineXToSeconds(mouseX - _trimDragGrabOffset);
        seconds = FrameToSeconds(Math.Round(seconds * PreviewFps));

        if (_trimDragTarget == TrimDragTarget.Start)
        {
            ApplyTrimStartSeconds(seconds);
            MoveTimelinePlayheadTo(_trimStart);
        }
        else
        {
            ApplyTrimEndSeconds(seconds);
            MoveTimelinePlayheadTo(_trimEnd);
        }
    }

    /// <summary>
    /// The target is cleared before the capture is released, so the `LostMouseCapture` raised by
    /// that release finds `None` and returns. A press that never passed the 2 px dead zone counts
    /// as a click and does not seek.
    /// </summary>
    private async void TrimMarker_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_trimDragTarget == TrimDragTarget.None)
        {
            return;
        }

        var marker = sender as FrameworkElement;
        bool wasDrag = _trimDragTarget != TrimDragTarget.Undecided;

        _trimDragTarget = TrimDragTarget.None;

        if (marker != null && marker.IsMouseCaptured)
        {
            marker.ReleaseMouseCapture();
        }

        _isDraggingTimeline = false;
        e.Handled = true;

        if (wasDrag)
        {
            // Surukleme bitince onizleme playhead konumuna gider.
            await SeekPreviewAsync(FrameToSeconds(TimelineSlider.Value));
        }
    }

    /// <summary>
    /// Handles capture lost without a button release: it resets the drag state and skips the
    /// preview seek.
    /// </summary>
    private void TrimMarker_LostMouseCapture(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_trimDragTarget == TrimDragTarget.None)
        {
            return;
        }

        _trimDragTarget = TrimDragTarget.None;
        _isDraggingTimeline = false;
    }
}
