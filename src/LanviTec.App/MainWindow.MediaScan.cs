/*
 * Handles the media browser panel of the main window: breadcrumb navigation, search and sort
 * controls, double-click navigation, a one-off folder scan, and the full refresh that reconciles
 * saved media root folders with the database. Navigation handlers change _currentMediaFolder (and
 * sometimes _mediaRootFolder) and then call BuildMediaBrowser, which redraws the list from that
 * state. RefreshSavedMediaRootsAsync scans each saved root, compares the files on disk with
 * database records by a normalized path key, then deletes missing records and adds new files.
 * _isMediaRefreshing stops a second refresh from starting while one runs. Path keys from
 * NormalizeMediaPathKey are the shared currency between the disk scan, the database map and the
 * root matching.
 */
using LanviTec.App.Core.Dil;
using LanviTec.App.Core.Logging;
using LanviTec.App.Helpers;
using LanviTec.App.Models;
using LanviTec.App.Services;
using LanviTec.App.Views;
using LanviTec.App.Views.Common;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using Velopack;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace LanviTec.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Rebuilds the breadcrumb from _currentMediaFolder: a single top-level crumb when no
        /// folder is open, otherwise the matching root followed by one crumb per subfolder down to
        /// the current folder.
        /// </summary>
        private void BuildBreadcrumb()
        {
            if (MediaBreadcrumbItemsControl == null)
                return;

            var items = new List<BreadcrumbItem>();

            // At the top level the only crumb has an empty FullPath.
            // BreadcrumbItem_MouseLeftButtonDown treats an empty path as "go back to the top
            // level".
            if (string.IsNullOrWhiteSpace(_currentMediaFolder))
            {
                items.Add(new BreadcrumbItem { Name = "Medya", FullPath = "" });
                SetBreadcrumbItems(items);
                return;
            }

            // The first saved root that contains the current folder is used. If no root contains
            // it, the breadcrumb is left empty rather than showing a partial trail.
            var rootFolder = _mediaRootFolders.FirstOrDefault(r => IsPathInsideRoot(_currentMediaFolder, r));
            if (string.IsNullOrWhiteSpace(rootFolder))
            {
                SetBreadcrumbItems(items);
                return;
            }

            // Both paths are made full and stripped of trailing separators, so "D:\Media\" and
            // "D:\Media" compare equal and the relative split has no empty part. A drive root
            // keeps its separator ("D:\", not the drive-relative "D:") and is named by itself.
            var normalizedRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootFolder));
            var normalizedCurrent = Path.GetFullPath(_currentMediaFolder).TrimEnd('\\', '/');

            // Path.GetFileName gives an empty string for a drive root, so in that case the crumb
            // shows the root path itself. For example, "D:\Media" shows "Media", and "D:\" shows
            // "D:\".
            items.Add(new BreadcrumbItem { Name = Path.GetFileName(normalizedRoot) is { Length: > 0 } name ? name : normalizedRoot, FullPath = normalizedRoot });

            // When the current folder is the root itself, only the root crumb is shown. Otherwise
            // each relative part becomes a crumb.
            if (!PathsEqual(normalizedRoot, normalizedCurrent))
            {
                // Example: root D:\Media and current D:\Media\News\Clips give the relative path
                // "News\Clips". That produces the crumbs News (D:\Media\News) and Clips
                // (D:\Media\News\Clips).
                var relative = Path.GetRelativePath(normalizedRoot, normalizedCurrent);

                var parts = relative.Split(new[]
                {
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar
                }, StringSplitOptions.RemoveEmptyEntries);

                var currentPath = normalizedRoot;

                foreach (var part in parts)
                {
                    currentPath = Path.Combine(currentPath, part);
                    items.Add(new BreadcrumbItem { Name = part, FullPath = currentPath });
                }
            }

            SetBreadcrumbItems(items);
        }

        /// <summary>
        /// Every path through BuildBreadcrumb that has a control ends here. The last crumb is
        /// flagged so the template can style it differently.
        /// </summary>
        private void SetBreadcrumbItems(List<BreadcrumbItem> items)
        {
            if (items.Count > 0)
                items[items.Count - 1].IsLast = true;

            MediaBreadcrumbItemsControl.ItemsSource = items;
            // The scroll is queued at Loaded priority so it runs after layout has measured the new
            // items. Scrolling at once would use the old ScrollableWidth, and the newest crumb
            // could end up off screen.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                MediaBreadcrumbScrollViewer?.ScrollToRightEnd();
            }));
        }

        /// <summary>
        /// Turns the vertical mouse wheel into horizontal scrolling of the breadcrumb strip, and
        /// only when the strip overflows.
        /// </summary>
        private void MediaBreadcrumbScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var sv = sender as ScrollViewer;
            if (sv == null || sv.ScrollableWidth <= 0)
                return;

            // Half the wheel delta is used. A standard notch of 120 moves 60 units, and rolling
            // the wheel up (positive delta) scrolls toward the left.
            sv.ScrollToHorizontalOffset(sv.HorizontalOffset - (e.Delta / 2.0));
            // Marking the event handled stops the wheel from also scrolling a parent container.
            e.Handled = true;
        }

        private void MediaSearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Trimmed, so a query made only of spaces counts as empty.
            var text = MediaSearchTextBox.Text.Trim();

            UpdateMediaSearchVisualState();

            // The list is rebuilt only for an empty query or one of at least three characters.
            // Typing "a" and "ab" leaves the list as it is, "abc" filters it, and deleting back to
            // nothing restores the full list.
            if (text.Length == 0 || text.Length >= 3)
                BuildMediaBrowser();
        }

        private void UpdateMediaSearchVisualState()
        {
            // Returns early while any of these controls is still null, such as when TextChanged
            // fires before the window has finished loading.
            if (MediaSearchTextBox == null || MediaSearchIcon == null || MediaSearchPlaceholder == null)
                return;

            var hasText = !string.IsNullOrWhiteSpace(MediaSearchTextBox.Text);
            MediaSearchPlaceholder.Visibility = hasText ? Visibility.Collapsed : Visibility.Visible;

            // Chrome-like behavior:
            // empty -> search icon, non-empty -> clear icon
            MediaSearchIcon.Text = hasText ? "\uE711" : "\uE721";
            // The icon colour switches with the icon, so the clear state stands out from the idle
            // search state.
            MediaSearchIcon.Foreground = hasText
                ? new SolidColorBrush(Color.FromRgb(216, 149, 73))
                : new SolidColorBrush(Color.FromRgb(57, 57, 57));
        }

        /// <summary>
        /// Clicking the icon does something only in the clear state. With an empty box the click is
        /// ignored.
        /// </summary>
        private void MediaSearchIcon_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(MediaSearchTextBox.Text))
            {
                // Clearing the text also raises TextChanged. That handler sees an empty query and
                // rebuilds as well.
                MediaSearchTextBox.Text = "";
                MediaSearchTextBox.Focus();
                BuildMediaBrowser();
            }
        }

        /// <summary>
        /// Flips between the two sort orders used by BuildMediaBrowser, recolours the toggle to
        /// show the active one, and redraws the list.
        /// </summary>
        private void MediaSortToggleButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _mediaSortByDuration = !_mediaSortByDuration;

            if (_mediaSortByDuration)
                MediaSortToggleButton.Foreground = new SolidColorBrush(Color.FromRgb(77, 189, 232));
            else
                MediaSortToggleButton.Foreground = new SolidColorBrush(Color.FromRgb(110, 116, 123));

            BuildMediaBrowser();
        }

        private async void MediaRefreshButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Handled is set first, so the click never bubbles up, even when a refresh is already
            // running.
            e.Handled = true;

            // Skips a click while a refresh is in progress. RefreshSavedMediaRootsAsync checks the
            // same flag again.
            if (_isMediaRefreshing)
                return;

            await RefreshSavedMediaRootsAsync();
        }

        /// <summary>
        /// Goes up one folder. It drops back to the top level when the current folder is a root
        /// itself, lies outside every saved root, or has no parent.
        /// </summary>
        private void MediaBackButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_currentMediaFolder))
                return;

            var rootFolder = _mediaRootFolders.FirstOrDefault(root => IsPathInsideRoot(_currentMediaFolder, root));
            if (string.IsNullOrWhiteSpace(rootFolder))
            {
                _currentMediaFolder = null;
                _mediaRootFolder = null;
                BuildMediaBrowser();
                return;
            }

            if (PathsEqual(rootFolder, _currentMediaFolder))
            {
                _currentMediaFolder = null;
                _mediaRootFolder = null;
                BuildMediaBrowser();
                return;
            }

            // Directory.GetParent returns null for a drive root such as "D:\". In that case the
            // view returns to the top level instead of failing.
            var parentDir = Directory.GetParent(_currentMediaFolder);
            if (parentDir == null)
            {
                _currentMediaFolder = null;
                _mediaRootFolder = null;
            }
            else
            {
                _currentMediaFolder = parentDir.FullName;
            }

            BuildMediaBrowser();
            ScrollMediaListToTop();
        }

        /// <summary>
        /// Handles a click on a breadcrumb crumb. The target path comes from the TextBlock's Tag.
        /// </summary>
        private void BreadcrumbItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var tb = sender as TextBlock;
            if (tb == null) return;

            var fullPath = tb.Tag as string;
            // A Tag that is not a string is ignored. An empty or whitespace string means the
            // top-level crumb.
            if (fullPath == null) return;

            if (string.IsNullOrWhiteSpace(fullPath))
            {
                _currentMediaFolder = null;
                _mediaRootFolder = null;
                BuildMediaBrowser();
                ScrollMediaListToTop();
                return;
            }

            // A crumb whose folder has since disappeared from disk is ignored, and the current
            // view is kept.
            if (!Directory.Exists(fullPath))
                return;

            _currentMediaFolder = fullPath;
            BuildMediaBrowser();
            ScrollMediaListToTop();
        }

        /// <summary>
        /// Compares two paths as full paths with trailing separators removed and case ignored. For
        /// example, "d:\media\" and "D:\Media" are equal.
        /// </summary>
        private bool PathsEqual(string a, string b)
        {
            var na = Path.GetFullPath(a).TrimEnd('\\', '/');
            var nb = Path.GetFullPath(b).TrimEnd('\\', '/');
            return string.Equals(na, nb, StringComparison.OrdinalIgnoreCase);
        }

        private void MediaListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // ContainerFromElement walks up from the clicked element to its ListBoxItem.
            // Double-clicks on empty space or the scrollbar give null and are ignored.
            var item = ItemsControl.ContainerFromElement(MediaListBox, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (item == null) return;

            var selected = item.DataContext as MediaBrowserItem;
            if (selected == null) return;

            // Double-clicking a folder opens it and clears the search, so the new folder is shown
            // unfiltered.
            if (selected.IsFolder)
            {
                _currentMediaFolder = selected.FullPath;
                MediaSearchTextBox.Text = "";
                BuildMediaBrowser();
                ScrollMediaListToTop();
                return;
            }

            // A media file opens its info window only on the left button. Handled stops the
            // ListBox from processing the double-click any further.
            if (selected.Media != null && e.ChangedButton == MouseButton.Left)
            {
                e.Handled = true;
                ShowMediaInfoWindow(selected.Media);
            }
        }

        /// <summary>
        /// Keeps at most one info window open: any earlier one is closed before the new one is
        /// created. The window's callback runs the same handler as the add button, with
        /// MediaAddButton as the sender.
        /// </summary>
        private void ShowMediaInfoWindow(MediaFile media)
        {
            try
            {
                _mediaInfoWindow?.Close();

                var window = new MediaInfoWindow(media, () =>
                {
                    AddFromSourcePanelButton_Click(MediaAddButton, new RoutedEventArgs());
                })
                {
                    Owner = this
                };

                // The field is cleared only when it still refers to this window. A window closed
                // after being replaced must not null out the reference to its successor.
                window.Closed += (_, _) =>
                {
                    if (ReferenceEquals(_mediaInfoWindow, window))
                        _mediaInfoWindow = null;
                };

                _mediaInfoWindow = window;
                window.Show();
            }
            catch (Exception ex)
            {
                // Any failure while building or showing the window is reported to the user instead
                // of escaping the handler.
                AppMessageBox.Show(
                    "Medya bilgileri açılamadı:\n\n" + ex.Message,
                    "Medya Bilgileri",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Matches on the extension including its dot, using whatever comparer
        /// SupportedVideoExtensions was built with.
        /// </summary>
        private bool IsSupportedVideoFile(string filePath)
        {
            var ext = Path.GetExtension(filePath);
            return SupportedVideoExtensions.Contains(ext);
        }

        /// <summary>
        /// Scans a folder the user picks, analyses every matching video in it and its subfolders,
        /// and inserts or updates each one in the database. A count of successes and failures is
        /// shown at the end.
        /// </summary>
        private async void ScanFolderButton_Click(object sender, RoutedEventArgs e)
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = Ceviri.T("Medya klasörünü seçin"),
                UseDescriptionForTitle = true,
                ShowNewFolderButton = false
            };

            // Cancelling the dialog ends the scan with no changes.
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            var folderPath = dialog.SelectedPath;

            // Matching below lowercases each extension first, so ".MP4" is accepted too.
            var allowedExtensions = new[]
            {
                ".mp4", ".mov", ".mxf", ".avi", ".mkv", ".ts", ".mpg", ".mpeg"
            };

            // Folders that cannot be read (a drive root's System Volume Information) are skipped,
            // and the walk runs off the UI thread.
            var files = await Task.Run(() => Directory.EnumerateFiles(folderPath, "*.*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 })
                .Where(file => allowedExtensions.Contains(Path.GetExtension(file).ToLowerInvariant()))
                .ToArray());

            int success = 0;
            int failed = 0;

            // Files are processed one at a time. A failure in analysis or saving is counted and
            // the loop moves on to the next file.
            foreach (var file in files)
            {
                try
                {
                    var info = await _ffprobe.AnalyzeAsync(file);
                    info.EngineName = BuildEngineName(folderPath, file);
                    await _database.InsertOrUpdateMediaFileAsync(info);
                    success++;
                }
                catch
                {
                    failed++;
                }
            }

            // The list is reloaded once, after every file has been handled.
            await LoadMediaListAsync();

            AppMessageBox.Show(
                $"Tarama tamamlandı.\n\nBaşarılı: {success}\nHatalı: {failed}",
                "Klasör Tarama");
        }

        /// <summary>
        /// Builds the engine name from the file's full path with the extension removed and
        /// backslashes turned into forward slashes. For example, "D:\Media\News\clip.mp4" becomes
        /// "D:/Media/News/clip". An empty or whitespace path gives "".
        /// </summary>
        internal static string BuildEngineName(string mediaRoot, string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return "";

            var normalizedPath = Path.GetFullPath(filePath).Trim();
            var directoryPath = Path.GetDirectoryName(normalizedPath);
            var fileName = Path.GetFileNameWithoutExtension(normalizedPath);

            // Used when the full path has no directory part; the name is then just the file name
            // without its extension.
            if (string.IsNullOrWhiteSpace(directoryPath))
                return fileName.Replace("\\", "/");

            var combined = Path.Combine(directoryPath, fileName);
            return combined.Replace("\\", "/");
        }

        // ============================================================
        // MEDYA YENİLE - Kayıtlı kök klasörleri tekrar tarar.
        // Diskten silinen videoları veritabanından kaldırır,
        // yeni eklenen videoları otomatik ekler.
        // Özel veri üretilen gerçek dosyalara kesinlikle dokunmaz.
        // ============================================================
        private async Task<string> RefreshSavedMediaRootsAsync(bool silent = false)
        {
            // Returns null at once if a refresh is already running. This guard and the reset in
            // finally are what keep two refreshes from overlapping.
            if (_isMediaRefreshing)
                return null;

            _isMediaRefreshing = true;

            // In silent mode there is no wait cursor, busy overlay or message box. The results go
            // to the log and to alarms, and the summary string is returned.
            if (!silent)
                Mouse.OverrideCursor = Cursors.Wait;

            int added = 0;
            int deleted = 0;
            int failed = 0;
            int skippedRoots = 0;

            try
            {
                if (!silent)
                    ShowGlobalBusy("Medya klasörleri yenileniyor", "Ayarlar ve veritabanı okunuyor...", 0);

                // A short pause lets the busy overlay render before the work starts.
                await Task.Delay(50);

                // Settings are reloaded so the roots scanned are the ones saved most recently.
                _appSettings = await _settingsService.LoadAsync();

                // Blank entries are removed, and roots that differ only in case are merged.
                var roots = GetMediaRootFoldersFromSettings()
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // With no saved roots there is nothing to compare. The silent run only logs this,
                // and the interactive run hides the overlay and explains what the user needs to
                // set up.
                if (roots.Count == 0)
                {
                    if (silent)
                    {
                        AppLog.Info("Otomatik medya taraması: kayıtlı ana klasör yok.");
                        return null;
                    }

                    HideGlobalBusy();
                    AppMessageBox.Show(
                        "Kayıtlı medya ana klasörü bulunamadı.\n\nÖnce Ayarlar > Medya Klasörü bölümünden ana klasör eklemelisiniz.",
                        "Medya Yenile",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return null;
                }

                ReportRefreshProgress("Veritabanındaki medya kayıtları okunuyor...", 5);

                var allDbFiles = await _database.GetMediaFilesAsync();

                // Only database records inside one of the roots take part, so records elsewhere
                // are never considered for deletion.
                var databaseFilesUnderRoots = allDbFiles
                    .Where(media => IsMediaUnderRoots(media, roots))
                    .ToList();

                // Database records are keyed by normalized path. When two records share a key, the
                // first one stands for both.
                var databaseFileMap = databaseFilesUnderRoots
                    .Where(media => !string.IsNullOrWhiteSpace(media.FilePath))
                    .GroupBy(media => NormalizeMediaPathKey(media.FilePath), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(
                        group => group.Key,
                        group => group.First(),
                        StringComparer.OrdinalIgnoreCase);

                var allCategories = await _database.GetCategoriesAsync();

                ReportRefreshProgress("Klasörler taranıyor...", 10);

                var physicalFileMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                var rootIndex = 0;
                var fullyScannedRoots = new List<string>();   // sadece tamamlanabilen kökler silinebilir

                foreach (var root in roots)
                {
                    rootIndex++;
                    // Scanning takes 10 to 30 percent, split evenly between roots. With two roots,
                    // the first reports 20 and the second 30.
                    ReportRefreshProgress($"Klasör taranıyor ({rootIndex}/{roots.Count}): {root}", 10 + (rootIndex * 20.0 / Math.Max(1, roots.Count)));

                    // The walk of each root runs off the UI thread. A null result means the root
                    // could not be scanned at all.
                    var filesInRoot = await Task.Run(() => ScanMediaRoot(root));

                    if (filesInRoot == null)
                    {
                        // Kök hiç taranamadı (sürücü erişilemez)
                        skippedRoots++;
                        continue;
                    }

                    fullyScannedRoots.Add(root);

                    foreach (var file in filesInRoot)
                    {
                        var key = NormalizeMediaPathKey(file);

                        // When roots overlap, a file seen under an earlier root keeps its first
                        // path.
                        if (!physicalFileMap.ContainsKey(key))
                            physicalFileMap.Add(key, file);
                    }
                }

                // New files are the disk keys that have no database record. Both maps use the same
                // normalized key, so differences in case or separators do not count as new files.
                var newFiles = physicalFileMap
                    .Where(x => !databaseFileMap.ContainsKey(x.Key))
                    .Select(x => x.Value)
                    .ToList();

                // Silme yalnızca tamamen taranabilen kökler için düşünülür.
                // Karar katmanı: Core/Media/MediaLibraryDiff.
                var deletedDbFiles = LanviTec.App.Core.Media.MediaLibraryDiff.FindDeleted(
                    databaseFilesUnderRoots,
                    h => h.FilePath,
                    physicalFileMap.Keys,
                    fullyScannedRoots,
                    roots,
                    NormalizeMediaPathKey,
                    IsPathInsideRoot);
                // The number of database records inside fully scanned roots. It is the baseline
                // for the "more than half missing" test below.
                var databaseInScope = databaseFilesUnderRoots
                    .Count(h => fullyScannedRoots.Any(r => IsPathInsideRoot(h.FilePath!, r)));
                // Toplu silme kullanıcı onayı olmadan yapılmaz;
                // otomatik taramada silme iptal edilir.
                if (deletedDbFiles.Count > 20 && deletedDbFiles.Count * 2 > databaseInScope && silent)
                {
                    AppLog.Warn($"Otomatik medya taraması: {deletedDbFiles.Count} kayıt diskte bulunamadı (yarıdan fazlası); " +
                                $"ağ sürücüsü tam bağlı olmayabilir, hiçbir kayıt silinmedi.");
                    ShowAlarm($"Otomatik medya taraması {deletedDbFiles.Count} kaydı bulamadı; güvenlik için silinmedi. Medya sürücüsünü kontrol edin.", AlarmLevel.Warning);
                    deletedDbFiles.Clear();
                }
                else if (deletedDbFiles.Count > 20 && deletedDbFiles.Count * 2 > databaseInScope)
                {
                    var onay = AppMessageBox.Show(
                        $"Medya yenileme {deletedDbFiles.Count} kaydı (taranan kayıtların yarısından fazlası) " +
                        $"diskte bulamadı.\n\n" +
                        $"Bu genellikle ağ sürücüsünün tam bağlanmamış olmasından kaynaklanır.\n\n" +
                        $"Bu kayıtlar veritabanından silinsin mi?\n\n" +
                        $"Hayır derseniz yalnızca yeni dosyalar eklenir, hiçbir kayıt silinmez.",
                        "Toplu Silme Onayı",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning,
                        MessageBoxResult.No);

                    if (onay != MessageBoxResult.Yes)
                    {
                        AppLog.Warn($"Medya yenileme: {deletedDbFiles.Count} kaydın silinmesi kullanıcı tarafından iptal edildi.");
                        deletedDbFiles.Clear();
                    }
                }

                // Deletion progress runs from 35 to 50 percent and adding from 50 to 90.
                ReportRefreshProgress("Karşılaştırma tamamlandı. Yeni: " + newFiles.Count + ", Silinen: " + deletedDbFiles.Count, 35);

                var deleteTotal = deletedDbFiles.Count;

                for (int i = 0; i < deleteTotal; i++)
                {
                    var dbFile = deletedDbFiles[i];

                    try
                    {
                        // Example: with 4 deletions, the first reports 35 + 15/4 = 38.75 percent
                        // and the last reports 50.
                        var percent = 35 + ((i + 1) * 15.0 / Math.Max(1, deleteTotal));
                        ReportRefreshProgress($"Silinen kayıtlar temizleniyor ({i + 1}/{deleteTotal})...", percent);

                        var removedRows = await _database.DeleteMediaFileByPathAsync(dbFile.FilePath!);

                        // Counted only when a row was actually removed. A path that no longer had
                        // a record is neither deleted nor failed.
                        if (removedRows > 0)
                            deleted++;
                    }
                    catch (Exception ex)
                    {
                        // One failed deletion is logged and counted, and the remaining deletions
                        // still run.
                        failed++;
                        AppLog.Warn(ex, $"Medya yenileme: kayıt silinemedi: {dbFile.FilePath}");
                    }
                }

                var addTotal = newFiles.Count;

                for (int i = 0; i < addTotal; i++)
                {
                    var file = newFiles[i];

                    try
                    {
                        var percent = 50 + ((i + 1) * 40.0 / Math.Max(1, addTotal));
                        ReportRefreshProgress($"Yeni videolar ekleniyor ({i + 1}/{addTotal})...\n{Path.GetFileName(file)}", percent);

                        // A new file lying in no root is skipped without being counted as added or
                        // failed.
                        var matchedRoot = FindBestMediaRootForFile(file, roots);

                        if (string.IsNullOrWhiteSpace(matchedRoot))
                            continue;

                        var dbFile = await _ffprobe.AnalyzeAsync(file);
                        // The root that matched is passed on, but the engine name comes from the
                        // file's own full path.
                        dbFile.EngineName = BuildEngineName(matchedRoot!, file);

                        var expectedThumbnailPath = AppPaths.GetThumbnailPathForVideo(file);

                        // Daha önce aynı DETERMİNİSTİK adla üretilmiş bir küçük resim varsa kullan.
                        if (File.Exists(expectedThumbnailPath))
                        {
                            dbFile.ThumbnailPath = expectedThumbnailPath;
                        }
                        else
                        {
                            // The path from thumbnail creation is used when it is non-empty.
                            // Otherwise the expected path is stored anyway.
                            var thumbPath = await _ffmpeg.CreateThumbnailAsync(file);
                            dbFile.ThumbnailPath = !string.IsNullOrWhiteSpace(thumbPath)
                                ? thumbPath
                                : expectedThumbnailPath;
                        }

                        // The list passed here grows as files are added below, so a file added
                        // later in this loop can also draw on records added earlier in it.
                        ApplyBestCategoryToMedia(dbFile, file, databaseFilesUnderRoots, allCategories);

                        // Records left without a category colour get a fixed default, so every
                        // added record has one.
                        if (string.IsNullOrWhiteSpace(dbFile.CategoryColor))
                            dbFile.CategoryColor = "#4DBDE8";

                        await _database.InsertOrUpdateMediaFileAsync(dbFile);

                        var key = NormalizeMediaPathKey(file);
                        // Both maps are updated so the rest of the run sees the new record as
                        // already in the database.
                        databaseFileMap[key] = dbFile;
                        databaseFilesUnderRoots.Add(dbFile);

                        added++;
                    }
                    catch (Exception ex)
                    {
                        // A failure on one file is logged and counted, and the loop continues with
                        // the next file.
                        failed++;
                        AppLog.Warn($"Medya yenileme: dosya eklenemedi: {file} — {ex.Message}");
                    }
                }

                ReportRefreshProgress("Medya listesi yeniden yükleniyor...", 94);

                await LoadMediaListAsync();

                ReportRefreshProgress("Arayüz güncelleniyor...", 97);

                // The list is reloaded before playlist colours and the browser are redrawn, so
                // both use the refreshed records.
                RefreshPlaylistColorsFromMediaList();
                BuildMediaBrowser();

                ReportRefreshProgress("Medya yenileme tamamlandı.", 100);

                if (deleted > 0)
                {
                    // deletedDbFiles holds every path that was attempted, including ones that
                    // failed or matched no row. The log is capped at 500 paths.
                    AppLog.Info("Medya yenileme: diskten silindiği için veritabanından kaldırılanlar:\n" +
                                string.Join("\n", deletedDbFiles.Select(x => x.FilePath).Take(500)));
                }

                var summary =
                    $"{added} yeni, " +
                    $"{deleted} silinen, " +
                    $"{failed} hatalı" +
                    (skippedRoots > 0 ? $", {skippedRoots} klasöre erişilemedi" : "");

                if (silent)
                {
                    AppLog.Info("Otomatik medya taraması tamamlandı: " + summary);

                    // The silent run raises an alarm only when something changed or went wrong. It
                    // is a warning when any file failed or any root was skipped, and info
                    // otherwise.
                    if (added > 0 || deleted > 0 || failed > 0 || skippedRoots > 0)
                        ShowAlarm("Otomatik medya taraması: " + summary,
                                  (failed > 0 || skippedRoots > 0) ? AlarmLevel.Warning : AlarmLevel.Info);

                    return summary;
                }

                // The short wait keeps the 100 percent step visible before the overlay closes.
                await Task.Delay(250);
                HideGlobalBusy();

                // "Mevcut DB kaydı" is the in-scope record count including the files just added,
                // because they were appended to the list during the add loop.
                AppMessageBox.Show($"Medya yenileme tamamlandı.\n\n" +
                    $"Toplam bulunan video: {physicalFileMap.Count}\n" +
                    $"Mevcut DB kaydı: {databaseFilesUnderRoots.Count}\n" +
                    $"Eklenen yeni video: {added}\n" +
                    $"Veritabanından silinen video: {deleted}\n" +
                    $"Hatalı işlem: {failed}\n" +
                    $"Atlanan ana klasör: {skippedRoots}",
                    "Medya Yenile",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return summary;
            }
            catch (Exception ex)
            {
                // An unexpected error ends the whole refresh. Silent runs log it and raise an
                // alarm, and interactive runs hide the overlay and show the error.
                if (silent)
                {
                    AppLog.Error(ex, "Otomatik medya taraması hata verdi.");
                    ShowAlarm("Otomatik medya taraması tamamlanamadı: " + ex.Message, AlarmLevel.Warning);
                    return null;
                }

                HideGlobalBusy();
                AppMessageBox.Show(
                    "Medya yenileme sırasında hata oluştu:\n\n" + ex.Message,
                    "Medya Yenileme Hatası",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return null;
            }
            finally
            {
                // Runs on every exit, including the early returns, so the cursor and the
                // in-progress flag are always restored.
                Mouse.OverrideCursor = null;
                _isMediaRefreshing = false;
            }
        }

        /// <summary>
        /// Builds the key used to match disk paths with database paths: the full path, trailing
        /// separators removed, forward slashes turned into backslashes, and uppercased. For
        /// example, "d:/media/clip.mp4" becomes "D:\MEDIA\CLIP.MP4". A null or blank path gives "".
        /// </summary>
        private string NormalizeMediaPathKey(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return "";

            try
            {
                return Path.GetFullPath(path)
                    .TrimEnd('\\', '/')
                    .Replace('/', '\\')
                    .ToUpperInvariant();
            }
            catch
            {
                // When GetFullPath throws, such as on invalid path characters, the raw trimmed
                // path is normalized the same way instead.
                return path.Trim()
                    .TrimEnd('\\', '/')
                    .Replace('/', '\\')
                    .ToUpperInvariant();
            }
        }

        /// <summary>
        /// Picks the most specific root holding the file, by the longest normalized root. Example:
        /// with roots D:\Media and D:\Media\News, the file D:\Media\News\a.mp4 matches
        /// D:\Media\News.
        /// </summary>
        private string? FindBestMediaRootForFile(string filePath, List<string> roots)
        {
            if (string.IsNullOrWhiteSpace(filePath) || roots == null || roots.Count == 0)
                return null;

            return roots
                .Where(root => !string.IsNullOrWhiteSpace(root) && IsPathInsideRoot(filePath, root))
                .OrderByDescending(root => NormalizeMediaPathKey(root).Length)
                .FirstOrDefault();
        }

        /// <summary>
        /// Finds the first database record in the same folder as filePath that has a category name,
        /// leaving out the record for the file itself. Folders are compared by normalized key, and
        /// null is returned when there is no such record or the path has no folder.
        /// </summary>
        private MediaFile? FindSameFolderCategorySampleForFile(string filePath, List<MediaFile> databaseFilesUnderRoots)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return null;

            var fileFolder = Path.GetDirectoryName(filePath);
            if (string.IsNullOrWhiteSpace(fileFolder))
                return null;

            var normalizedFolder = NormalizeMediaPathKey(fileFolder);
            var normalizedFile = NormalizeMediaPathKey(filePath);

            return databaseFilesUnderRoots
                .Where(x =>
                    !string.IsNullOrWhiteSpace(x.FilePath) &&
                    !string.IsNullOrWhiteSpace(x.CategoryName) &&
                    !string.Equals(NormalizeMediaPathKey(x.FilePath), normalizedFile, StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault(x =>
                {
                    var sampleFolder = Path.GetDirectoryName(x.FilePath);
                    if (string.IsNullOrWhiteSpace(sampleFolder))
                        return false;

                    return string.Equals(NormalizeMediaPathKey(sampleFolder), normalizedFolder, StringComparison.OrdinalIgnoreCase);
                });
        }
    }
}
