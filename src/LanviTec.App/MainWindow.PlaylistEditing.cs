/*
 * Handles edits to the main playout list `_playlistItems`, shown in `PlaylistDataGrid`: moving,
 * deleting, cutting, copying and pasting items. It also saves and loads the separate builder draft
 * as JSON. Most edit handlers run in the same order. They read the selection in list order, change
 * `_playlistItems`, and call `RefreshPlaylistAfterEdit` so start times, totals, media checks and
 * remote sync follow. Then they restore the grid selection and call `SavePlayoutSessionState`.
 * `_currentPlayingItem` gets special handling: moves skip it, cut refuses it, and delete asks for
 * confirmation and then stops the engine. Cut, copy and paste share clipboard state through
 * `_playlistClipboard` and `_clipboardIsCut`.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using LanviTec.App.Core.Logging;
using LanviTec.App.Services;
using LanviTec.App.Views.Common;
using LanviTec.App.Models;

namespace LanviTec.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Serializes the builder name and items with the current time and writes them to
        /// `PlaylistBuilderDraftFile`. Any exception is logged as a warning and swallowed, so a
        /// failed save never interrupts the caller.
        /// </summary>
        private void SavePlaylistBuilderDraft()
        {
            try
            {
                var doc = new SavedPlaylistDocument
                {
                    Name = _builderName,
                    CreatedAt = DateTime.Now,
                    Items = _builderItems
                };
                LanviTec.App.Core.IO.AtomicFile.WriteAllText(PlaylistBuilderDraftFile, JsonSerializer.Serialize(doc), false);
            }
            catch (Exception ex)
            {
                AppLog.Warn(ex, "Hazırlanan liste taslağı kaydedilemedi.");
            }
        }

        /// <summary>
        /// Restores the builder from the draft file. Empty or whitespace text and a null
        /// deserialization result both return early, leaving the current builder name and items as
        /// they are. Parse or read failures are logged and swallowed the same way.
        /// </summary>
        private void LoadPlaylistBuilderDraft()
        {
            try
            {
                var json = LanviTec.App.Core.IO.AtomicFile.ReadAllTextWithBackup(PlaylistBuilderDraftFile);
                if (string.IsNullOrWhiteSpace(json)) return;

                var doc = JsonSerializer.Deserialize<SavedPlaylistDocument>(json);
                if (doc == null) return;

                // Clearing and refilling keeps the same list instance, so any other code holding
                // `_builderItems` sees the loaded items. A draft with null `Items` gives an empty
                // builder, and a null `Name` becomes an empty string.
                _builderItems.Clear();
                _builderItems.AddRange(doc.Items ?? new List<PlaylistItem>());
                _builderName = doc.Name ?? "";
            }
            catch (Exception ex)
            {
                AppLog.Warn(ex, "Hazırlanan liste taslağı okunamadı.");
            }
        }

        /// <summary>
        /// Returns the grid selection filtered to items still in `_playlistItems`, sorted by list
        /// position rather than click order. Selecting row 5 and then row 2 yields [row 2, row 5].
        /// The move handlers depend on this top-to-bottom order.
        /// </summary>
        private List<PlaylistItem> GetSelectedPlaylistItems()
        {
            return PlaylistDataGrid.SelectedItems
                .OfType<PlaylistItem>()
                .Where(item => _playlistItems.Contains(item))
                .OrderBy(item => _playlistItems.IndexOf(item))
                .ToList();
        }

        /// <summary>
        /// Builds a new item by copying the listed properties one by one; any property not listed
        /// keeps its default in the copy. `ContentWarnings` and `MediaKjItems` get new lists, the
        /// latter through `CloneMediaKjItem`, so editing a copy's lists does not touch the source.
        /// `Id` and `IsPlaying` are copied unchanged, so a clone carries the same `Id` as its
        /// source.
        /// </summary>
        private PlaylistItem ClonePlaylistItem(PlaylistItem item)
        {
            return new PlaylistItem
            {
                Id = item.Id,
                SortOrder = item.SortOrder,
                FilePath = item.FilePath,
                FileName = item.FileName,
                EngineName = item.EngineName,
                Title = item.Title,
                MediaType = item.MediaType,
                DurationSeconds = item.DurationSeconds,
                TrimStartSeconds = item.TrimStartSeconds,
                TrimEndSeconds = item.TrimEndSeconds,
                StartMode = item.StartMode,
                FixedStart = item.FixedStart,
                AudioStream = item.AudioStream,
                AudioMap = item.AudioMap,
                SubtitlePath = item.SubtitlePath,
                SubtitleMode = item.SubtitleMode,
                SignLanguage = item.SignLanguage,
                AudioDescription = item.AudioDescription,
                AgeRating = item.AgeRating,
                ContentWarnings = item.ContentWarnings?.ToList() ?? new List<string>(),

                Width = item.Width,
                Height = item.Height,
                Fps = item.Fps,
                VideoCodec = item.VideoCodec,
                AudioCodec = item.AudioCodec,
                ThumbnailPath = item.ThumbnailPath,
                CategoryName = item.CategoryName,
                CategoryColor = item.CategoryColor,

                StartTime = item.StartTime,
                VideoLiveLogoEnabled = item.VideoLiveLogoEnabled,
                VideoNewsTickerEnabled = item.VideoNewsTickerEnabled,
                VideoLogoMode = item.VideoLogoMode,
                VideoKjNote = item.VideoKjNote,

                VideoVolume = item.VideoVolume,
                VideoOpacity = item.VideoOpacity,
                VideoZoom = item.VideoZoom,
                VideoZoomX = item.VideoZoomX,
                VideoZoomY = item.VideoZoomY,
                VideoPanX = item.VideoPanX,
                VideoPanY = item.VideoPanY,
                VideoRotation = item.VideoRotation,
                VideoCropX1 = item.VideoCropX1,
                VideoCropY1 = item.VideoCropY1,
                VideoCropX2 = item.VideoCropX2,
                VideoCropY2 = item.VideoCropY2,
                VideoRed = item.VideoRed,
                VideoGreen = item.VideoGreen,
                VideoBlue = item.VideoBlue,
                VideoSaturation = item.VideoSaturation,
                VideoHue = item.VideoHue,
                VideoTemperature = item.VideoTemperature,
                VideoTint = item.VideoTint,
                VideoLut = item.VideoLut,
                VideoLutStrength = item.VideoLutStrength,
                VideoChromaEnabled = item.VideoChromaEnabled,
                VideoChromaColor = item.VideoChromaColor,
                VideoChromaTolerance = item.VideoChromaTolerance,
                VideoChromaSoftness = item.VideoChromaSoftness,
                VideoChromaSpill = item.VideoChromaSpill,
                VideoAlpha = item.VideoAlpha,

                Note = item.Note,
                KjText = item.KjText,
                MediaKjItems = item.MediaKjItems?.Select(CloneMediaKjItem).ToList() ?? new List<MediaKjItem>(),
                IsPlaying = item.IsPlaying,
                SourceType = item.SourceType,
                SourceName = item.SourceName,
                SourceFormat = item.SourceFormat,
                ManualDurationSeconds = item.ManualDurationSeconds
            };
        }

        /// <summary>
        /// Replaces the grid selection with those given items that are still in the list. It then
        /// scrolls to the first given item.
        /// </summary>
        private void SelectPlaylistItems(IEnumerable<PlaylistItem> items)
        {
            PlaylistDataGrid.SelectedItems.Clear();

            foreach (var item in items)
            {
                if (_playlistItems.Contains(item))
                    PlaylistDataGrid.SelectedItems.Add(item);
            }

            PlaylistDataGrid.Items.Refresh();

            var first = items.FirstOrDefault();
            // Scrolling only happens when the first given item is still present. If that one was
            // removed, nothing scrolls, even if later items remain.
            if (first != null && _playlistItems.Contains(first))
                PlaylistDataGrid.ScrollIntoView(first);
        }

        /// <summary>
        /// Recalculates first so `SortOrder` and `StartTime` are current before the grid refresh
        /// and the remaining-time calculation. The total text is then overwritten with
        /// `CalculatePlaylistRemainingTime`, replacing the plain sum that `RecalculatePlaylist`
        /// shows when nothing is playing.
        /// </summary>
        private void RefreshPlaylistAfterEdit()
        {
            RecalculatePlaylist();
            PlaylistDataGrid.Items.Refresh();

            PlaylistTotalTimeText.Text = ToClockText(CalculatePlaylistRemainingTime());
            PlaylistCountText.Text = $"Listedeki Video Sayısı: {_playlistItems.Count}";

            // The availability check is called without await, so the edit handler does not wait
            // for it.
            CheckPlaylistMediaAvailabilityAsync(false);
            RequestRemoteScheduleSync(true);
        }

        /// <summary>
        /// Walks the selection top-down, swapping each item with the one above unless that
        /// neighbour is selected or on air. With A B C D and C, D selected: C moves above B (A C B
        /// D), then D moves above B (A C D B). A selected block already at the top, or directly
        /// under the on-air item, stays put.
        /// </summary>
        private void PlaylistMoveUpButton_Click(object sender, RoutedEventArgs e)
        {
            var selectedItems = GetSelectedPlaylistItems();
            // The on-air item is taken out of the selection so it never moves itself.
            // `List.Remove` with null or an absent item just returns false.
            selectedItems.Remove(_currentPlayingItem);

            if (selectedItems.Count == 0)
                return;

            foreach (var item in selectedItems)
            {
                int index = _playlistItems.IndexOf(item);
                if (index <= 0)
                    continue;

                var above = _playlistItems[index - 1];

                if (!selectedItems.Contains(above) && above != _currentPlayingItem)
                    _playlistItems.Move(index, index - 1);
            }

            RefreshPlaylistAfterEdit();
            SelectPlaylistItems(selectedItems);
            SavePlayoutSessionState();
        }

        /// <summary>
        /// Walks the selection bottom-up so the lower item moves first and frees the slot for the
        /// one above it. With A B C D and A, B selected: B swaps with C (A C B D), then A swaps
        /// with C (C A B D).
        /// </summary>
        private void PlaylistMoveDownButton_Click(object sender, RoutedEventArgs e)
        {
            var selectedItems = GetSelectedPlaylistItems();
            selectedItems.Remove(_currentPlayingItem);

            if (selectedItems.Count == 0)
                return;

            for (int i = selectedItems.Count - 1; i >= 0; i--)
            {
                var item = selectedItems[i];
                int index = _playlistItems.IndexOf(item);

                // Skips items no longer in the list (index -1) and the last item, which has
                // nothing below it.
                if (index < 0 || index >= _playlistItems.Count - 1)
                    continue;

                var below = _playlistItems[index + 1];

                if (!selectedItems.Contains(below))
                    _playlistItems.Move(index, index + 1);
            }

            RefreshPlaylistAfterEdit();
            SelectPlaylistItems(selectedItems);
            SavePlayoutSessionState();
        }


        /// <summary>
        /// Builds the identity string used by the "delete same items" command. Fields are tried in
        /// priority order: `FilePath`, then source type with `EngineName`, source type with
        /// `SourceName`, then `EngineName`, `FileName` and `Title`. The prefixes keep categories
        /// apart, so a title never equals a path with the same text. For example,
        /// `C:\Media\Clip.mp4` becomes `file|c:/media/clip.mp4`. Null input or no usable field
        /// gives an empty string.
        /// </summary>
        private string GetPlaylistDuplicateKey(PlaylistItem item)
        {
            if (item == null) return "";

            string sourceType = (item.SourceType ?? "").Trim().ToLowerInvariant();

            // Dosya başlığı verilerden gelse bile “Olanları Sil” işlemi için
            // mümkün olan en gerçek kimliği kullanıyoruz.
            if (!string.IsNullOrWhiteSpace(item.FilePath))
                return "file|" + NormalizePlaylistDuplicateText(item.FilePath);

            if (!string.IsNullOrWhiteSpace(sourceType) && !string.IsNullOrWhiteSpace(item.EngineName))
                return sourceType + "|engine|" + NormalizePlaylistDuplicateText(item.EngineName);

            if (!string.IsNullOrWhiteSpace(sourceType) && !string.IsNullOrWhiteSpace(item.SourceName))
                return sourceType + "|source|" + NormalizePlaylistDuplicateText(item.SourceName);

            if (!string.IsNullOrWhiteSpace(item.EngineName))
                return "engine|" + NormalizePlaylistDuplicateText(item.EngineName);

            if (!string.IsNullOrWhiteSpace(item.FileName))
                return "filename|" + NormalizePlaylistDuplicateText(item.FileName);

            if (!string.IsNullOrWhiteSpace(item.Title))
                return "title|" + NormalizePlaylistDuplicateText(item.Title);

            return "";
        }

        /// <summary>
        /// Trims the text, turns backslashes into slashes, replaces each non-overlapping "//" with
        /// one slash and lowercases invariantly, so case and separator style do not matter. For
        /// example, `\\srv\Share\a.mp4` becomes `//srv/share/a.mp4` after the first replace and
        /// `/srv/share/a.mp4` after the second.
        /// </summary>
        private string NormalizePlaylistDuplicateText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "";

            return text
                .Trim()
                .Replace("\\", "/")
                .Replace("//", "/")
                .ToLowerInvariant();
        }

        /// <summary>
        /// Removes the given items from the list; a null or empty list does nothing. If the on-air
        /// item is included, the operator must confirm (the default button is No). Declining
        /// returns with nothing removed. Confirming logs an as-run entry, stops the engine and
        /// resets all playback state and progress displays before any removal.
        /// </summary>
        private async Task DeletePlaylistItemsAsync(List<PlaylistItem> itemsToDelete)
        {
            if (itemsToDelete == null || itemsToDelete.Count == 0)
                return;

            bool deletingCurrent = _currentPlayingItem != null && itemsToDelete.Contains(_currentPlayingItem);

            if (deletingCurrent)
            {
                var answer = AppMessageBox.Show(
                    "Silmek istediğiniz öğelerden biri ŞU AN YAYINDA.\n\n" +
                    "Silerseniz yayın durdurulur ve ekran kararır.\n\n" +
                    "Yine de silmek istiyor musunuz?",
                    "Yayındaki Öğe",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No
                );

                if (answer != MessageBoxResult.Yes)
                    return;

                WriteAsRun("DURDURULDU", _currentPlayingItem, "Operatör yayındaki öğeyi sildi");
            }

            if (deletingCurrent)
            {
                // Engine errors are ignored so the local state is still reset and the deletion
                // goes ahead.
                try { await _engine.SendAsync("STOP 1-10"); } catch { }

                _playbackTimer.Stop();
                _currentPlayingItem = null;
                _currentPlayStartTime = null;
                _currentActualStartTime = null;
                _elapsedBeforePause = TimeSpan.Zero;
                _isPaused = false;
                _isAutoAdvancing = false;
                SetPauseResumeButton(false);
                VideoProgressBar.Value = 0;
                VideoElapsedTimeText.Text = "00:00:00:00";
                VideoRemainingTimeText.Text = "00:00:00:00";
                VideoTotalTimeText.Text = "00:00:00:00";
            }

            // Removes the highest positions first. Items not in the list have `IndexOf` -1, so
            // they sort last, and the `Contains` check skips them.
            foreach (var item in itemsToDelete.OrderByDescending(item => _playlistItems.IndexOf(item)))
            {
                if (_playlistItems.Contains(item))
                    _playlistItems.Remove(item);
            }

            RefreshPlaylistAfterEdit();
            PlaylistDataGrid.SelectedItems.Clear();
            PlaylistDataGrid.Items.Refresh();
            SavePlayoutSessionState();
        }

        private async void PlaylistDeleteButton_Click(object sender, RoutedEventArgs e)
        {
            var selected = GetSelectedPlaylistItems();
            if (selected.Count == 0) return;
            await DeletePlaylistItemsAsync(selected);
        }

        /// <summary>
        /// Uses the single `SelectedItem`, finds every item sharing its duplicate key and selects
        /// them all so the operator sees them. It asks for confirmation with a count, then
        /// delegates to `DeletePlaylistItemsAsync`. That method asks a second time if the on-air
        /// item is among the matches. If the operator declines, the matching items stay selected.
        /// </summary>
        private async void PlaylistDeleteSameItemsButton_Click(object sender, RoutedEventArgs e)
        {
            var selected = PlaylistDataGrid.SelectedItem as PlaylistItem;

            if (selected == null)
            {
                AppMessageBox.Show("Önce yayın listesinden bir öğe seçmelisiniz.", "Olanları Sil", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string selectedKey = GetPlaylistDuplicateKey(selected);

            if (string.IsNullOrWhiteSpace(selectedKey))
            {
                AppMessageBox.Show("Seçilen öğe için karşılaştırma bilgisi bulunamadı.", "Olanları Sil", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The chosen item matches its own key, so this is only empty when the chosen item is
            // no longer in `_playlistItems`.
            var sameItems = _playlistItems.Where(item => GetPlaylistDuplicateKey(item) == selectedKey).ToList();

            if (sameItems.Count == 0)
                return;

            PlaylistDataGrid.SelectedItems.Clear();
            foreach (var item in sameItems)
                PlaylistDataGrid.SelectedItems.Add(item);

            PlaylistDataGrid.ScrollIntoView(sameItems[0]);

            // Builds the folder part of the confirmation label from the first non-blank of
            // `ParentFolderName`, `DisplayGroupTitle`, or the last directory of `FilePath`.
            string parentName = "";

            // Seçilen öğenin üst klasörünü en güvenli şekilde bul.
            if (!string.IsNullOrWhiteSpace(selected.ParentFolderName))
            {
                parentName = selected.ParentFolderName.Trim();
            }
            else if (!string.IsNullOrWhiteSpace(selected.DisplayGroupTitle))
            {
                parentName = selected.DisplayGroupTitle.Trim();
            }
            else if (!string.IsNullOrWhiteSpace(selected.FilePath))
            {
                try
                {
                    // `D:\Shows\News\clip.mp4` gives directory `D:\Shows\News` and folder `News`.
                    // A file at a drive root gives an empty name. Any exception from path parsing
                    // also falls back to no folder name.
                    parentName = Path.GetFileName(Path.GetDirectoryName(selected.FilePath) ?? "");
                }
                catch
                {
                    parentName = "";
                }
            }

            // Falls back through `DisplayTitle`, `Title` and `FileName`, and finally uses a fixed
            // placeholder label.
            string itemTitle = "";

            if (!string.IsNullOrWhiteSpace(selected.DisplayTitle))
                itemTitle = selected.DisplayTitle.Trim();
            else if (!string.IsNullOrWhiteSpace(selected.Title))
                itemTitle = selected.Title.Trim();
            else if (!string.IsNullOrWhiteSpace(selected.FileName))
                itemTitle = selected.FileName.Trim();
            else
                itemTitle = "Seçili öğe";

            // With both parts present the label reads like "News - Evening Bulletin". Without a
            // folder name it is just the title.
            string displayText = string.IsNullOrWhiteSpace(parentName)
                ? itemTitle
                : $"{parentName} - {itemTitle}";

            var result = AppMessageBox.Show(
                $"'{displayText}' ile aynı olan {sameItems.Count} öğe bulundu.\n\n" +
                $"{sameItems.Count} benzer öğe silinecek.\n\n" +
                "Tümünü silmek istiyor musunuz?",
                "Olanları Sil",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning
            );

            if (result != MessageBoxResult.Yes)
                return;

            await DeletePlaylistItemsAsync(sameItems);
        }

        /// <summary>
        /// Refuses to cut the on-air item. Otherwise it stores the original instances, not clones,
        /// and removes them from the list, so a later paste reinserts the very same objects.
        /// </summary>
        private void PlaylistCutButton_Click(object sender, RoutedEventArgs e)
        {
            var selected = GetSelectedPlaylistItems();

            if (selected.Count == 0)
                return;

            if (_currentPlayingItem != null && selected.Contains(_currentPlayingItem))
            {
                AppMessageBox.Show(
                    "Oynayan video kesilemez. Önce STOP yapmalısınız.",
                    "Uyarı"
                );
                return;
            }

            _playlistClipboard.Clear();
            _playlistClipboard.AddRange(selected);
            _clipboardIsCut = true;

            foreach (var item in selected.OrderByDescending(item => _playlistItems.IndexOf(item)))
            {
                _playlistItems.Remove(item);
            }

            RefreshPlaylistAfterEdit();
            SavePlayoutSessionState();
        }

        /// <summary>
        /// Stores clones taken at copy time, so later edits to the listed items do not change what
        /// gets pasted. The list itself is not changed.
        /// </summary>
        private void PlaylistCopyButton_Click(object sender, RoutedEventArgs e)
        {
            var selected = GetSelectedPlaylistItems();

            if (selected.Count == 0)
                return;

            _playlistClipboard.Clear();

            foreach (var item in selected)
            {
                _playlistClipboard.Add(ClonePlaylistItem(item));
            }

            _clipboardIsCut = false;
            SavePlayoutSessionState();
        }

        /// <summary>
        /// Inserts the clipboard after the last selected row (in list order), or at the end if
        /// nothing is selected. Items keep clipboard order in consecutive slots. For example, with
        /// 5 items and rows at indexes 1 and 3 selected, two pasted items land at indexes 4 and 5.
        /// </summary>
        private void PlaylistPasteButton_Click(object sender, RoutedEventArgs e)
        {
            if (_playlistClipboard.Count == 0)
                return;

            int insertIndex = _playlistItems.Count;

            var selected = GetSelectedPlaylistItems();

            if (selected.Count > 0)
            {
                var lastSelected = selected.Last();
                int selectedIndex = _playlistItems.IndexOf(lastSelected);

                if (selectedIndex >= 0)
                    insertIndex = selectedIndex + 1;
            }

            List<PlaylistItem> itemsToSelect;

            // Cut items are inserted as themselves. Copied items are cloned again on every paste,
            // so repeated pastes never put the same instance into the list twice.
            if (_clipboardIsCut)
            {
                itemsToSelect = _playlistClipboard.ToList();
            }
            else
            {
                itemsToSelect = _playlistClipboard
                    .Select(ClonePlaylistItem)
                    .ToList();
            }

            foreach (var item in itemsToSelect)
            {
                // Keeps the insert position within bounds for `Insert`.
                if (insertIndex > _playlistItems.Count)
                    insertIndex = _playlistItems.Count;

                _playlistItems.Insert(insertIndex, item);
                insertIndex++;
            }

            // Clearing after a cut-paste makes cut a one-time move. A copy can be pasted any
            // number of times.
            if (_clipboardIsCut)
            {
                _playlistClipboard.Clear();
                _clipboardIsCut = false;
            }

            RefreshPlaylistAfterEdit();
            SelectPlaylistItems(itemsToSelect);
            SavePlayoutSessionState();
        }


        /// <summary>
        /// Only fires the clear when the click lands on the grid itself, such as its empty area
        /// below the rows, not on a row or cell.
        /// </summary>
        private void PlaylistDataGrid_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.OriginalSource == PlaylistDataGrid)
            {
                PlaylistDataGrid.SelectedItems.Clear();
                PlaylistDataGrid.SelectedItem = null;
            }
        }

        /// <summary>
        /// Renumbers `SortOrder` from 1 and recomputes each `StartTime` from now, clamping negative
        /// playable seconds to zero. When the on-air item is in the list, earlier items get no
        /// start time and the on-air item gets its actual start (or now). Scheduling then continues
        /// from now plus its remaining time. Example: end point 600 s, elapsed 150 s, so the next
        /// item starts at now+450 s. If that item plays 300 s, the one after starts at now+750 s,
        /// assuming `ScheduledStartFor` returns the cursor unchanged.
        /// </summary>
        private void RecalculatePlaylist()
        {
            BumpPlaylistVersion();
            DateTime timeCursor = DateTime.Now;

            if (_playlistItems.Count == 0)
            {
                PlaylistTotalTimeText.Text = ToClockText(TimeSpan.Zero);
                PlaylistCountText.Text = "Listedeki Video Sayısı: 0";
                PlaylistDataGrid.Items.Refresh();
                return;
            }

            if (_currentPlayingItem != null && _playlistItems.Contains(_currentPlayingItem))
            {
                int currentIndex = _playlistItems.IndexOf(_currentPlayingItem);

                for (int i = 0; i < _playlistItems.Count; i++)
                {
                    var item = _playlistItems[i];
                    item.SortOrder = i + 1;

                    if (i < currentIndex)
                    {
                        item.StartTime = null;
                        continue;
                    }

                    if (i == currentIndex)
                    {
                        item.StartTime = _currentActualStartTime ?? DateTime.Now;

                        var duration = GetPlaylistItemEndSeconds(item);
                        var elapsed = GetCurrentElapsed().TotalSeconds;
                        // Remaining time is the item's end point minus elapsed time. It is clamped
                        // at zero so an overrun does not pull later start times into the past.
                        var remainingCurrent = duration - elapsed;
                        if (remainingCurrent < 0) remainingCurrent = 0;

                        timeCursor = DateTime.Now.AddSeconds(remainingCurrent);
                        continue;
                    }

                    timeCursor = ScheduledStartFor(item, timeCursor);
                    item.StartTime = timeCursor;

                    var playableSeconds = GetPlaylistItemPlayableSeconds(item);
                    if (playableSeconds < 0) playableSeconds = 0;

                    timeCursor = timeCursor.AddSeconds(playableSeconds);
                }

                PlaylistTotalTimeText.Text = ToClockText(CalculatePlaylistRemainingTime());
            }
            else
            {
                for (int i = 0; i < _playlistItems.Count; i++)
                {
                    var item = _playlistItems[i];
                    item.SortOrder = i + 1;
                    timeCursor = ScheduledStartFor(item, timeCursor);
                    item.StartTime = timeCursor;
                    var playableSeconds = GetPlaylistItemPlayableSeconds(item);
                    if (playableSeconds < 0) playableSeconds = 0;
                    timeCursor = timeCursor.AddSeconds(playableSeconds);
                }

                // The displayed total is the plain sum of playable seconds, computed separately
                // from the `StartTime` values set above.
                TimeSpan total = TimeSpan.FromSeconds(_playlistItems.Sum(GetPlaylistItemPlayableSeconds));
                PlaylistTotalTimeText.Text = ToClockText(total);
            }

            PlaylistCountText.Text = $"Listedeki Video Sayısı: {_playlistItems.Count}";
            PlaylistDataGrid.Items.Refresh();
        }

        /// <summary>
        /// Puts the item first in the list. If absent, it is inserted at index 0. If present, every
        /// item above it is removed, going downward so the remaining indexes stay valid (index 3
        /// removes positions 2, 1, 0). It neither recalculates nor saves, so the caller must.
        /// </summary>
        private void MoveItemToTopAndRemovePrevious(PlaylistItem item)
        {
            int index = _playlistItems.IndexOf(item);

            if (index < 0)
            {
                _playlistItems.Insert(0, item);
                return;
            }

            for (int i = index - 1; i >= 0; i--)
            {
                _playlistItems.RemoveAt(i);
            }
        }

        /// <summary>
        /// Appends the created item at the end. It then calls `RecalculatePlaylist` directly rather
        /// than `RefreshPlaylistAfterEdit`, so no media availability check or remote sync request
        /// is made here.
        /// </summary>
        private async void AddToPlaylist(MediaFile media)
        {
            var item = await CreatePlaylistItemFromMediaAsync(media);
            _playlistItems.Add(item);

            RecalculatePlaylist();
            SavePlayoutSessionState();
        }

        /// <summary>
        /// Remembers the last single selected item for preview. Clearing the selection keeps the
        /// previous value.
        /// </summary>
        private void PlaylistDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (PlaylistDataGrid.SelectedItem is PlaylistItem selected)
                _selectedPreviewMedia = selected;
        }

        /// <summary>
        /// Opens the settings for the double-clicked row unless the click hit a control inside it.
        /// The second argument is false here and true from the builder grid.
        /// </summary>
        private async void PlaylistDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            var source = e.OriginalSource as DependencyObject;
            if (IsInteractiveRowPart(source, PlaylistDataGrid)) return;
            var row = FindVisualAncestor<DataGridRow>(source);
            if (row?.Item is not PlaylistItem item) return;
            e.Handled = true;
            await OpenMediaSettingsForItemAsync(item, false);
        }

        private async void PlaylistBuilderDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            var source = e.OriginalSource as DependencyObject;
            if (IsInteractiveRowPart(source, PlaylistBuilderDataGrid)) return;
            var row = FindVisualAncestor<DataGridRow>(source);
            // Builder rows wrap a `PlaylistItem`; a row with no `Item` is ignored.
            if (row?.Item is not PlaylistBuilderRow builderRow || builderRow.Item == null) return;
            e.Handled = true;
            await OpenMediaSettingsForItemAsync(builderRow.Item, true);
        }

        /// <summary>
        /// Walks up from the clicked element toward `stopAt`. It returns true if a button, text
        /// box, slider, combo box, scroll bar, thumb or password box is met before any
        /// `DataGridRow`. Reaching a row first, `stopAt`, or a null parent returns false.
        /// </summary>
        private static bool IsInteractiveRowPart(DependencyObject? source, DependencyObject stopAt)
        {
            var current = source;
            while (current != null && !ReferenceEquals(current, stopAt))
            {
                if (current is DataGridRow) return false;
                if (current is ButtonBase ||
                    current is TextBoxBase ||
                    current is Slider ||
                    current is ComboBox ||
                    current is ScrollBar ||
                    current is Thumb ||
                    current is PasswordBox)
                {
                    return true;
                }

                // Non-visual elements, such as text runs, are followed through the logical tree
                // because `VisualTreeHelper.GetParent` only accepts `Visual` and `Visual3D`
                // objects.
                current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(current)
                    : LogicalTreeHelper.GetParent(current);
            }
            return false;
        }
    }
}
