/*
 * Builds and edits the prepared playlist that sits beside the on-air list, and turns selected
 * media files, live inputs and saved lists into playlist items. Items are built from the left
 * panel by mode and inserted into _builderItems after the last selected grid row. Every edit then
 * calls RefreshPlaylistBuilder, which rebuilds the grid rows from _builderItems and by default
 * saves the draft file. Timing helpers give each item's playable seconds, and live sources ignore
 * trimming. Live inputs get negative ids from a counter that only moves downward.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using LanviTec.App.Core.Logging;
using LanviTec.App.Helpers;
using LanviTec.App.Models;
using LanviTec.App.Views.Common;
using Serilog;

namespace LanviTec.App;

public partial class MainWindow
{
    /// <summary>
    /// Returns null after showing a warning when the input is not usable, so callers must check for
    /// null. The Network tab builds a URL-based item and never reads the source combo box.
    /// </summary>
    private PlaylistItem CreateNdiPlaylistItem()
    {
        if (_inputsTab == InputsTab.Network)
        {
            var url = (NetworkSourceUrlTextBox.Text ?? string.Empty).Trim();
            if (!IsNetworkSourceUrl(url))
            {
                AppMessageBox.Show("Ağ akışı adresi srt://, rtmp://, udp://, rtsp:// ile başlamalı ya da .m3u8 içermeli.", "Uyarı");
                return null;
            }
            var networkItem = CreateNetworkSourcePlaylistItem(url);

            ApplyCustomSourceName(networkItem, InputsCustomNameTextBox);
            return networkItem;
        }

        // Only the NDI and OMT tabs reach this point. The combo box supplies the source for both,
        // and only the warning text depends on the tab.
        if (NdiSourceComboBox.SelectedItem is not NdiSourceItem source)
        {
            AppMessageBox.Show(_inputsTab == InputsTab.Omt ? "Geçerli bir OMT kaynağı seçilmedi." : "Geçerli bir NDI kaynağı seçilmedi.", "Uyarı");
            return null;
        }

        var title = source.DisplayName;
        // An empty or unparsable duration box gives 3600 seconds, and that value is also used as
        // the item's full length and trim end.
        var duration = ParseDurationToSeconds(InputsDurationTextBox.Text, 3600);
        // The thumbnail is used only if the file exists, otherwise it is left null.
        var thumbnail = Path.Combine(AppContext.BaseDirectory, "assets", "thumbnails", "ndi.png");

        var ndiItem = new PlaylistItem
        {
            Id = GetNextVirtualSourceId(),
            SourceType = "ndi",
            SourceName = source.EngineUri,
            SourceFormat = string.Empty,
            ManualDurationSeconds = duration,
            FilePath = string.Empty,
            FileName = title,
            EngineName = source.EngineUri,
            Title = title,
            MediaType = "ndi",
            DurationSeconds = duration,
            TrimStartSeconds = 0,
            TrimEndSeconds = duration,
            ThumbnailPath = File.Exists(thumbnail) ? thumbnail : null,
            CategoryName = "NDI",
            CategoryColor = NdiCategoryColor,
            VideoLiveLogoEnabled = InputsLiveLogoCheckBox.IsChecked == true,
            VideoNewsTickerEnabled = InputsNewsTickerCheckBox.IsChecked == true,
            VideoLogoMode = "normal",
            VideoKjNote = string.Empty,
            VideoVolume = 1.0,
            Note = string.Empty,
            KjText = "▭"
        };

        ApplyCustomSourceName(ndiItem, InputsCustomNameTextBox);
        return ndiItem;
    }

    /// <summary>
    /// The text is parsed with TimeSpan.TryParse, so "01:30:00" gives 5400 seconds. A bare number
    /// is read as days, so "2" gives 172800. The fractional part is dropped, so "00:00:00.5" gives
    /// 0, which fails the positive check and returns the fallback.
    /// </summary>
    private int ParseDurationToSeconds(string text, int fallback)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return fallback;
        }

        if (TimeSpan.TryParse(text, out var duration))
        {
            var seconds = (int)duration.TotalSeconds;
            if (seconds > 0)
            {
                return seconds;
            }
        }

        return fallback;
    }

    /// <summary>
    /// Post-decrement hands out the current value and then moves the counter down. Starting from
    /// -1, the calls return -1, -2, -3 and so on, so these ids cannot clash with positive media
    /// ids.
    /// </summary>
    private int GetNextVirtualSourceId()
    {
        return _nextVirtualSourceId--;
    }

    /// <summary>
    /// Resets the counter to one below the smallest negative id found in _playlistItems. With ids
    /// -1 and -4 present, the next id is -5. When no negative id exists, the counter becomes -1.
    /// </summary>
    private void NormalizeVirtualSourceIdCounter()
    {
        var currentMinId = _playlistItems.Where(x => x.Id < 0).Select(x => x.Id).DefaultIfEmpty(0).Min();
        _nextVirtualSourceId = currentMinId <= -1 ? currentMinId - 1 : -1;
    }

    /// <summary>
    /// An item counts as live when its SourceType or MediaType matches "decklink" or "ndi",
    /// ignoring case, or when IsWebSourceItem accepts it. Live items skip trimming in the timing
    /// helpers below.
    /// </summary>
    private bool IsLiveSourceItem(PlaylistItem item)
    {
        return string.Equals(item.SourceType, "decklink", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(item.SourceType, "ndi", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(item.MediaType, "decklink", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(item.MediaType, "ndi", StringComparison.OrdinalIgnoreCase) ||
               IsWebSourceItem(item);
    }

    /// <summary>
    /// Live items always start at 0. For other items a negative trim start is clamped to 0.
    /// </summary>
    private double GetPlaylistItemStartSeconds(PlaylistItem item)
    {
        if (IsLiveSourceItem(item))
        {
            return 0;
        }

        return Math.Max(0, item.TrimStartSeconds);
    }

    /// <summary>
    /// Takes the probed duration and falls back to the manual duration when that is not positive.
    /// If neither is positive, the end is 0 and the item plays for no time. Live items play their
    /// full length.
    /// </summary>
    private double GetPlaylistItemEndSeconds(PlaylistItem item)
    {
        var mediaDuration = item.DurationSeconds;
        if (mediaDuration <= 0 && item.ManualDurationSeconds > 0)
        {
            mediaDuration = item.ManualDurationSeconds;
        }

        if (mediaDuration <= 0)
        {
            return 0;
        }

        if (IsLiveSourceItem(item))
        {
            return mediaDuration;
        }

        // A trim end that is unset or beyond the media length is replaced by the length. With a
        // duration of 120, a trim end of 150 or 0 gives 120, and a trim end of 80 stays 80.
        var end = item.TrimEndSeconds;
        if (end <= 0 || end > mediaDuration)
        {
            end = mediaDuration;
        }

        return end;
    }

    /// <summary>
    /// Start 10 and end 100 give 90 seconds. When the trim start is at or past the end, the result
    /// is 0 rather than a negative number.
    /// </summary>
    private double GetPlaylistItemPlayableSeconds(PlaylistItem item)
    {
        var start = GetPlaylistItemStartSeconds(item);
        var end = GetPlaylistItemEndSeconds(item);
        var playable = end - start;
        return playable > 0 ? playable : 0;
    }

    /// <summary>
    /// Copies the media's metadata and starts with no trimming (0 to full duration) and full
    /// volume. Category defaults are applied next and overwrite the logo and overlay flags. The KJ
    /// defaults file is applied last, so it can change what the category set.
    /// </summary>
    private async Task<PlaylistItem> CreatePlaylistItemFromMediaAsync(MediaFile media)
    {
        var item = new PlaylistItem
        {
            Id = media.Id,
            FilePath = media.FilePath,
            FileName = media.FileName,
            EngineName = media.EngineName,
            Title = media.Title,
            MediaType = media.MediaType,
            DurationSeconds = media.DurationSeconds,
            Width = media.Width,
            Height = media.Height,
            Fps = media.Fps,
            VideoCodec = media.VideoCodec,
            AudioCodec = media.AudioCodec,
            ThumbnailPath = media.ThumbnailPath,
            CategoryName = media.CategoryName,
            CategoryColor = media.CategoryColor,
            Note = string.Empty,
            KjText = "▭",
            TrimStartSeconds = 0,
            TrimEndSeconds = media.DurationSeconds,
            VideoVolume = 1.0,
            VideoKjNote = string.Empty
        };

        await ApplyCategoryDefaultsToPlaylistItemAsync(item, true);

        // If the defaults file is missing or fails to load, the item is still returned with only
        // the category defaults.
        try
        {
            var kjDefaultsPath = Path.Combine(AppPaths.DataRoot, "medya-kj-varsayilan.json");
            Core.Media.MediaKjDefaults.ApplyToNewPlaylistItem(item, kjDefaultsPath);
        }
        catch
        {
            // ignore defaults load errors
        }

        return item;
    }

    /// <summary>
    /// Returns quietly without any change when the item has no category name, when the database
    /// read throws, or when no category matches. Category names are matched ignoring case.
    /// </summary>
    private async Task ApplyCategoryDefaultsToPlaylistItemAsync(PlaylistItem item, bool overwriteUserValues)
    {
        if (item == null)
        {
            return;
        }

        var categoryName = item.SafeCategoryName;
        if (string.IsNullOrWhiteSpace(categoryName))
        {
            return;
        }

        MediaCategory? category;
        try
        {
            var categories = await _database.GetCategoriesAsync();
            category = categories.FirstOrDefault(c => string.Equals(c.Name, categoryName, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return;
        }

        if (category == null)
        {
            return;
        }

        // An empty logo type becomes "normal". Any other value is trimmed and lowercased before it
        // is stored.
        var logoMode = string.IsNullOrWhiteSpace(category.LogoType)
            ? "normal"
            : category.LogoType.Trim().ToLowerInvariant();

        // When overwriteUserValues is false, the category is looked up but nothing is written to
        // the item.
        if (overwriteUserValues)
        {
            item.VideoLogoMode = logoMode;
            item.VideoLiveLogoEnabled = category.LiveLogoEnabled;
            item.VideoNewsTickerEnabled = category.NewsTickerEnabled;
        }
    }

    // ------------------------------ Hazırlanan Liste ------------------------------

    private static string PlaylistBuilderDraftFile => Path.Combine(AppPaths.SessionDirectory, "yayin-listesi-taslak.json");

    /// <summary>
    /// Binds the grid to _builderRows before loading the draft so the refresh can fill the visible
    /// rows. saveDraft is false here so the draft that was just loaded is not written back straight
    /// away.
    /// </summary>
    private void InitializePlaylistBuilder()
    {
        PlaylistBuilderDataGrid.ItemsSource = _builderRows;
        LoadPlaylistBuilderDraft();
        RefreshPlaylistBuilder(saveDraft: false);
    }

    private bool IsPlaylistBuilderTarget()
    {
        // The prepared list receives new items only when it is the chosen target and its panel is
        // shown. In every other case, adds go to the on-air list.
        return _playlistAddTargetId == "liste-yap" && IsPanelShown("liste-yap");
    }

    /// <summary>
    /// A non-null id replaces the stored target. The target then moves to the other list if its own
    /// panel is hidden. It moves to "liste-yap" only when the "yayin-listesi" panel is hidden and
    /// the builder panel is shown. Both hidden keeps "yayin-listesi".
    /// </summary>
    private void UpdatePlaylistAddTarget(string? activatedId)
    {
        var builderShown = IsPanelShown("liste-yap");
        var onAirShown = IsPanelShown("yayin-listesi");
        if (activatedId != null)
        {
            _playlistAddTargetId = activatedId;
        }

        if (_playlistAddTargetId == "liste-yap" && !builderShown)
        {
            _playlistAddTargetId = "yayin-listesi";
        }
        else if (_playlistAddTargetId == "yayin-listesi" && !onAirShown && builderShown)
        {
            _playlistAddTargetId = "liste-yap";
        }

        var toBuilder = IsPlaylistBuilderTarget();
        var addText = toBuilder ? "Hazırlanan Listeye Ekle" : "Listeye Ekle";
        var addToolTip = toBuilder
            ? "\"Yayın Listesi Yap\" sekmesindeki listeye ekler (yayın etkilenmez)"
            : "Yayın listesine ekler";
        // The buttons are checked for null because this method may run before all controls exist.
        foreach (var button in new Button[] { MediaAddButton, CameraAddButton, InputsAddButton })
        {
            if (button != null)
            {
                button.Content = addText;
                button.ToolTip = addToolTip;
            }
        }

        if (PlaylistOpenButton != null)
        {
            PlaylistOpenButton.Content = toBuilder ? "Hazırlanan Listeye Aç" : "Seçili Playlist'i Aç";
            PlaylistOpenButton.ToolTip = toBuilder
                ? "Seçili kayıtlı listeyi düzenlemek için \"Yayın Listesi Yap\" sekmesine alır"
                : "Seçili kayıtlı listeyi yayın listesine ekler";
        }
    }

    /// <summary>
    /// Collects new items for the current left-panel mode, then inserts them as a block, in order,
    /// at a single position. Any exception is logged and shown, and the builder keeps whatever was
    /// inserted before the failure.
    /// </summary>
    private async Task AddSelectedSourceToPlaylistBuilderAsync()
    {
        try
        {
            var added = new List<PlaylistItem>();
            switch (_leftPanelMode)
            {
                case LeftPanelMode.Media:
                    // Folder rows and rows without media are skipped. Items are created one after
                    // another with await, so they keep the order of the selection.
                    foreach (var row in MediaListBox.SelectedItems.OfType<MediaBrowserItem>().Where(x => x.IsFolder == false && x.Media != null).ToList())
                    {
                        added.Add(await CreatePlaylistItemFromMediaAsync(row.Media!));
                    }
                    break;
                case LeftPanelMode.Camera:
                    var decklinkItem = CreateDecklinkPlaylistItem();
                    if (decklinkItem != null)
                    {
                        added.Add(decklinkItem);
                    }
                    break;
                case LeftPanelMode.Ndi:
                    var ndiItem = CreateNdiPlaylistItem();
                    if (ndiItem != null)
                    {
                        added.Add(ndiItem);
                    }
                    break;
                case LeftPanelMode.Web:
                    var webItem = CreateWebPlaylistItem();
                    if (webItem != null)
                    {
                        added.Add(webItem);
                    }
                    break;
                case LeftPanelMode.Playlist:
                    added.AddRange(await LoadSelectedSavedPlaylistForBuilderAsync());
                    break;
            }

            // Nothing is refreshed or cleared when no item was produced, for example after a
            // validation warning.
            if (added.Count == 0)
            {
                return;
            }

            // The grid is refreshed before scrolling and checking because the grid rows only exist
            // after RefreshPlaylistBuilder runs.
            var insertIndex = GetBuilderInsertIndex();
            foreach (var item in added)
            {
                _builderItems.Insert(insertIndex++, item);
            }

            RefreshPlaylistBuilder();
            ClearSelectionsAfterAdd();
            ScrollBuilderTo(added[0]);
            await CheckAddedItemsAsync(added);
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Hazırlanan listeye ekleme yapılamadı.");
            AppMessageBox.Show("Listeye eklenemedi:\n" + ex.Message, "Hata");
        }
    }

    /// <summary>
    /// Returns an empty list when nothing is selected or the file has no items. Read and parse
    /// errors are not caught here and are handled by the caller's catch.
    /// </summary>
    private async Task<List<PlaylistItem>> LoadSelectedSavedPlaylistForBuilderAsync()
    {
        if (SavedPlaylistListBox.SelectedItem is not PlaylistFileItem file)
        {
            return new List<PlaylistItem>();
        }

        var json = await File.ReadAllTextAsync(file.FullPath);
        var document = System.Text.Json.JsonSerializer.Deserialize<SavedPlaylistDocument>(json);
        if (document == null || document.Items.Count == 0)
        {
            return new List<PlaylistItem>();
        }

        // The saved list's name, or the file name when the list has no name, is adopted only when
        // the builder is empty. Adding to an existing list keeps its name.
        if (_builderItems.Count == 0)
        {
            _builderName = string.IsNullOrWhiteSpace(document.Name)
                ? Path.GetFileNameWithoutExtension(file.FullPath)
                : document.Name;
        }

        return document.Items.Select(ClonePlaylistItem).ToList();
    }

    /// <summary>
    /// Inserts after the lowest selected row, meaning the highest index. With rows 2 and 5
    /// (0-based) selected, the result is 6. With no selection, items go to the end.
    /// </summary>
    private int GetBuilderInsertIndex()
    {
        var lastSelected = PlaylistBuilderDataGrid.SelectedItems.OfType<PlaylistBuilderRow>()
            .Select(r => _builderItems.IndexOf(r.Item))
            .DefaultIfEmpty(-1)
            .Max();
        return lastSelected >= 0 ? lastSelected + 1 : _builderItems.Count;
    }

    /// <summary>
    /// Drops rows whose item is no longer in the list and sorts the rest by list position. The move
    /// buttons depend on this ascending order.
    /// </summary>
    private List<PlaylistItem> SelectedBuilderItems()
    {
        return PlaylistBuilderDataGrid.SelectedItems.OfType<PlaylistBuilderRow>()
            .Select(r => r.Item)
            .Where(_builderItems.Contains)
            .OrderBy(_builderItems.IndexOf)
            .ToList();
    }

    /// <summary>
    /// Blocked when the topmost selected item is already first. Processing in ascending order lets
    /// each item take the slot above it. With [A,B,C,D] and B and D selected, the list becomes
    /// [B,A,D,C].
    /// </summary>
    private void PlaylistBuilderMoveUpButton_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedBuilderItems();
        if (selected.Count == 0 || _builderItems.IndexOf(selected[0]) <= 0)
        {
            return;
        }

        foreach (var item in selected)
        {
            var index = _builderItems.IndexOf(item);
            _builderItems.RemoveAt(index);
            _builderItems.Insert(index - 1, item);
        }

        RefreshPlaylistBuilder();
        // The selection is applied again because the refresh rebuilt every grid row.
        SelectBuilderItems(selected);
    }

    /// <summary>
    /// The mirror of moving up. Items are processed from last to first so each moves down without
    /// jumping over another selected item.
    /// </summary>
    private void PlaylistBuilderMoveDownButton_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedBuilderItems();
        if (selected.Count == 0 || _builderItems.IndexOf(selected[selected.Count - 1]) >= _builderItems.Count - 1)
        {
            return;
        }

        for (var i = selected.Count - 1; i >= 0; i--)
        {
            var index = _builderItems.IndexOf(selected[i]);
            _builderItems.RemoveAt(index);
            _builderItems.Insert(index + 1, selected[i]);
        }

        RefreshPlaylistBuilder();
        SelectBuilderItems(selected);
    }

    private void PlaylistBuilderDeleteButton_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedBuilderItems();
        if (selected.Count == 0)
        {
            return;
        }

        // After deleting, the item that now sits at the old first index is selected, clamped to
        // the end of the list. With 5 items and indices 3 and 4 deleted, index 2 is selected.
        var firstIndex = _builderItems.IndexOf(selected[0]);
        foreach (var item in selected)
        {
            _builderItems.Remove(item);
        }

        RefreshPlaylistBuilder();
        if (_builderItems.Count > 0)
        {
            SelectBuilderItems(new[] { _builderItems[Math.Min(firstIndex, _builderItems.Count - 1)] });
        }
    }

    /// <summary>
    /// Compares items by the duplicate key of the first selected item only. All matching items are
    /// selected before the prompt, so the user sees what will be removed. The count shown includes
    /// the selected item itself.
    /// </summary>
    private void PlaylistBuilderDeleteSameItemsButton_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedBuilderItems();
        if (selected.Count == 0)
        {
            AppMessageBox.Show("Önce hazırlanan listeden bir öğe seçmelisiniz.", "Olanları Sil", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var key = GetPlaylistDuplicateKey(selected[0]);
        if (string.IsNullOrWhiteSpace(key))
        {
            AppMessageBox.Show("Seçilen öğe için karşılaştırma bilgisi bulunamadı.", "Olanları Sil", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var duplicates = _builderItems.Where(i => GetPlaylistDuplicateKey(i) == key).ToList();
        SelectBuilderItems(duplicates);

        var title = string.IsNullOrWhiteSpace(selected[0].DisplayTitle) ? selected[0].FileName ?? "Seçili öğe" : selected[0].DisplayTitle.Trim();
        var confirm = AppMessageBox.Show(
            $"Hazırlanan listede '{title}' ile aynı olan {duplicates.Count} öğe bulundu.\n\nTümü silinsin mi?",
            "Olanları Sil",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        foreach (var item in duplicates)
        {
            _builderItems.Remove(item);
        }

        RefreshPlaylistBuilder();
    }

    /// <summary>
    /// Cut keeps the same item instances in the clipboard and removes them from the list, so
    /// pasting puts those same items back.
    /// </summary>
    private void PlaylistBuilderCutButton_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedBuilderItems();
        if (selected.Count == 0)
        {
            return;
        }

        _playlistClipboard.Clear();
        _playlistClipboard.AddRange(selected);
        _clipboardIsCut = true;
        foreach (var item in selected)
        {
            _builderItems.Remove(item);
        }

        RefreshPlaylistBuilder();
    }

    /// <summary>
    /// Copy stores clones taken at copy time. Later edits to the list items do not change what gets
    /// pasted.
    /// </summary>
    private void PlaylistBuilderCopyButton_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedBuilderItems();
        if (selected.Count == 0)
        {
            return;
        }

        _playlistClipboard.Clear();
        _playlistClipboard.AddRange(selected.Select(ClonePlaylistItem));
        _clipboardIsCut = false;
    }

    private void PlaylistBuilderPasteButton_Click(object sender, RoutedEventArgs e)
    {
        if (_playlistClipboard.Count == 0)
        {
            return;
        }

        var insertIndex = GetBuilderInsertIndex();
        // A copy is cloned again on every paste, so pasting it several times gives separate items.
        // A cut pastes its stored items once, and the clipboard is emptied afterwards.
        var itemsToInsert = _clipboardIsCut
            ? _playlistClipboard.ToList()
            : _playlistClipboard.Select(ClonePlaylistItem).ToList();
        foreach (var item in itemsToInsert)
        {
            // Keeps the insert position within the list bounds.
            if (insertIndex > _builderItems.Count)
            {
                insertIndex = _builderItems.Count;
            }

            _builderItems.Insert(insertIndex++, item);
        }

        if (_clipboardIsCut)
        {
            _playlistClipboard.Clear();
            _clipboardIsCut = false;
        }

        RefreshPlaylistBuilder();
        SelectBuilderItems(itemsToInsert);
    }

    /// <summary>
    /// Even an empty list resets the name and refreshes, and the refresh saves the draft.
    /// </summary>
    private void PlaylistBuilderClearButton_Click(object sender, RoutedEventArgs e)
    {
        if (_builderItems.Count == 0)
        {
            _builderName = string.Empty;
            RefreshPlaylistBuilder();
            return;
        }

        var result = AppMessageBox.Show(
            "Hazırlanan listedeki tüm öğeler silinsin mi?\n\n(Kaydedilmiş listeler ve yayın etkilenmez.)",
            "Listeyi Temizle",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        _builderItems.Clear();
        _builderName = string.Empty;
        RefreshPlaylistBuilder();
    }

    /// <summary>
    /// Replaces the builder contents with items from the on-air list passed through
    /// ClonePlaylistItem, and clears the name so the copy is treated as a new list. Confirmation is
    /// asked only when the builder already has items.
    /// </summary>
    private void PlaylistBuilderCopyOnAirButton_Click(object sender, RoutedEventArgs e)
    {
        if (_playlistItems.Count == 0)
        {
            AppMessageBox.Show("Yayın listesi boş.", "Bilgi");
            return;
        }

        if (_builderItems.Count > 0)
        {
            var confirm = AppMessageBox.Show(
                "Hazırlanan listenin yerine yayın listesinin kopyası alınsın mı?",
                "Yayın Listesini Kopyala",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }
        }

        _builderItems.Clear();
        _builderItems.AddRange(_playlistItems.Select(ClonePlaylistItem));
        _builderName = string.Empty;
        RefreshPlaylistBuilder();
    }

    private async void PlaylistBuilderSaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_builderItems.Count == 0)
        {
            AppMessageBox.Show("Kaydedilecek liste boş. Önce Medya panelinden öğe ekleyin.", "Bilgi");
            return;
        }

        // With no name yet, the suggested name is tomorrow's date in yyyy-MM-dd format.
        var defaultName = !string.IsNullOrWhiteSpace(_builderName)
            ? _builderName
            : DateTime.Today.AddDays(1).ToString("yyyy-MM-dd");

        var savedName = await SavePlaylistWithNameAsync(_builderItems, defaultName);
        // The builder takes the new name and refreshes only when a name comes back from the save.
        if (savedName != null)
        {
            _builderName = savedName;
            RefreshPlaylistBuilder();
        }
    }

    /// <summary>
    /// Rebuilds every row from _builderItems. Each row's offset is the sum of the playable seconds
    /// of the rows before it. Durations of 90 and 30 give offsets 00:00:00 and 00:01:30 and a total
    /// of 00:02:00. By default every refresh also writes the draft file.
    /// </summary>
    private void RefreshPlaylistBuilder(bool saveDraft = true)
    {
        _builderRows.Clear();
        double offset = 0;
        for (var i = 0; i < _builderItems.Count; i++)
        {
            var item = _builderItems[i];
            var playable = GetPlaylistItemPlayableSeconds(item);
            _builderRows.Add(new PlaylistBuilderRow
            {
                Index = i + 1,
                Item = item,
                DurationText = BuilderTime(playable),
                OffsetText = BuilderTime(offset)
            });
            offset += playable;
        }

        PlaylistBuilderNameText.Text = string.IsNullOrWhiteSpace(_builderName) ? "Yeni liste (kaydedilmedi)" : "Liste: " + _builderName;
        PlaylistBuilderSummaryText.Text = $"{_builderItems.Count} öğe • Toplam {BuilderTime(offset)}";

        if (saveDraft)
        {
            SavePlaylistBuilderDraft();
        }
    }

    /// <summary>
    /// Negative values show as zero and seconds are rounded. Hours are not wrapped at 24, so 90000
    /// seconds shows as "25:00:00".
    /// </summary>
    private static string BuilderTime(double seconds)
    {
        var ts = TimeSpan.FromSeconds(Math.Round(Math.Max(0, seconds)));
        return $"{(int)ts.TotalHours:00}:{ts.Minutes:00}:{ts.Seconds:00}";
    }

    /// <summary>
    /// Selects each row whose item is in the given set, then scrolls to the first one in row order.
    /// An empty set only clears the selection.
    /// </summary>
    private void SelectBuilderItems(IEnumerable<PlaylistItem> items)
    {
        var set = new HashSet<PlaylistItem>(items);
        PlaylistBuilderDataGrid.SelectedItems.Clear();
        PlaylistBuilderRow? first = null;
        foreach (var row in _builderRows.Where(r => set.Contains(r.Item)))
        {
            PlaylistBuilderDataGrid.SelectedItems.Add(row);
            first ??= row;
        }

        if (first != null)
        {
            PlaylistBuilderDataGrid.ScrollIntoView(first);
        }
    }
}
