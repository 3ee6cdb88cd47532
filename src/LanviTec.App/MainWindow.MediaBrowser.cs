/*
 * Pushes a media item's mixer values to the playout engine, runs timed graphics against the
 * playing item's position, polls for a due library scan, and builds the browsable media list. The
 * list is rebuilt by BuildMediaBrowser from _allMediaFiles and the configured root folders. It
 * shows either a flat search result, the list of roots, or the subfolders and files of
 * _currentMediaFolder. Timed graphics live in _timedKjs: RegisterTimedKj adds entries,
 * ProcessTimedKjs is fed the elapsed time and switches each entry on and off once, and
 * ResetTimedKjs drops entries bound to other playlist items. Name ordering goes through
 * NaturalTurkishCompare, so digit runs compare as numbers and Turkish casing is folded first.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using AvalonDock.Layout;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;
using WpfControls = System.Windows.Controls;
using System.Windows.Threading;
using LanviTec.App.Core.Logging;
using LanviTec.App.Models;
using LanviTec.App.Services;
using LanviTec.App.Views.Common;

namespace LanviTec.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Sends the item's mixer values to channel 1 at the item's layer, awaiting each command so the
    /// engine receives them in this order; it does nothing while the engine is disconnected.
    /// Opacity and fill go through their own helpers first. Numbers use InvariantCulture with three
    /// decimals, so a rotation of 12.5 is sent as "12.500" with a dot even under a Turkish culture.
    /// Exceptions from SendAsync are not caught here and reach the caller.
    /// </summary>
    private async Task ApplyMediaKjMixerSettingsToProgramAsync(MediaKjItem item)
    {
        if (!_engine.IsConnected)
            return;

        var channelLayer = $"1-{item.Layer}";

        await ApplyMediaKjOpacityToProgramAsync(item);
        await ApplyMediaKjFillToProgramAsync(item);

        await _engine.SendAsync($"MIXER {channelLayer} ROTATION " + item.Rotation.ToString("0.000", CultureInfo.InvariantCulture));
        await _engine.SendAsync($"MIXER {channelLayer} CROP " +
                                item.CropX1.ToString("0.000", CultureInfo.InvariantCulture) + " " +
                                item.CropY1.ToString("0.000", CultureInfo.InvariantCulture) + " " +
                                item.CropX2.ToString("0.000", CultureInfo.InvariantCulture) + " " +
                                item.CropY2.ToString("0.000", CultureInfo.InvariantCulture));

        // Red, Green, Saturation and Blue are each converted by PercentToEngineColorValue before
        // sending; Blue fills only the middle value of LEVELS, and the other four values are fixed
        // at 0 and 1.
        await _engine.SendAsync($"MIXER {channelLayer} BRIGHTNESS " + PercentToEngineColorValue(item.Red).ToString("0.000", CultureInfo.InvariantCulture));
        await _engine.SendAsync($"MIXER {channelLayer} CONTRAST " + PercentToEngineColorValue(item.Green).ToString("0.000", CultureInfo.InvariantCulture));
        await _engine.SendAsync($"MIXER {channelLayer} SATURATION " + PercentToEngineColorValue(item.Saturation).ToString("0.000", CultureInfo.InvariantCulture));
        await _engine.SendAsync($"MIXER {channelLayer} LEVELS 0 1 " + PercentToEngineColorValue(item.Blue).ToString("0.000", CultureInfo.InvariantCulture) + " 0 1");

        // The remaining color-grade values are gathered by ColorExtras.From and sent to the same
        // channel and layer.
        await SendColorGradeCommandsAsync(channelLayer, LanviTec.App.Core.Media.ColorExtras.From(item));
    }

    /// <summary>
    /// Reports whether any mixer value on the media item differs from the source item, returning
    /// true at the first difference. Doubles count as different only beyond 0.0001, so 0.5 against
    /// 0.50005 is equal; Red, Green, Blue and Saturation are compared exactly.
    /// </summary>
    private bool HasFixedMediaKjMixerOverride(MediaKjItem mediaKj, KjItem sourceKj)
    {
        bool Different(double a, double b) => Math.Abs(a - b) > 0.0001;

        // An alpha of zero or below is treated as 255, so items with alpha 0 and alpha 255 compare
        // as equal.
        int NormalizeAlpha(int value) => value <= 0 ? 255 : value;

        if (Different(mediaKj.Opacity, sourceKj.Opacity)) return true;
        if (Different(mediaKj.Zoom, sourceKj.Zoom)) return true;
        if (Different(mediaKj.ZoomX, sourceKj.ZoomX)) return true;
        if (Different(mediaKj.ZoomY, sourceKj.ZoomY)) return true;
        if (Different(mediaKj.PanX, sourceKj.PanX)) return true;
        if (Different(mediaKj.PanY, sourceKj.PanY)) return true;
        if (Different(mediaKj.Rotation, sourceKj.Rotation)) return true;
        if (Different(mediaKj.CropX1, sourceKj.CropX1)) return true;
        if (Different(mediaKj.CropY1, sourceKj.CropY1)) return true;
        if (Different(mediaKj.CropX2, sourceKj.CropX2)) return true;
        if (Different(mediaKj.CropY2, sourceKj.CropY2)) return true;
        if (mediaKj.Red != sourceKj.Red) return true;
        if (mediaKj.Green != sourceKj.Green) return true;
        if (mediaKj.Blue != sourceKj.Blue) return true;
        if (mediaKj.Saturation != sourceKj.Saturation) return true;
        if (NormalizeAlpha(mediaKj.Alpha) != NormalizeAlpha(sourceKj.Alpha)) return true;

        return false;
    }

    /// <summary>
    /// Counts as timed when the entry delay or on-air time is above 0.01 seconds, or when entry is
    /// anchored to the end; EntryFromEnd with a zero delay still counts and enters at the item's
    /// end.
    /// </summary>
    private static bool IsTimedKj(MediaKjItem k) =>
        k.EntrySeconds > 0.01 || k.EntryFromEnd || k.OnAirSeconds > 0.01;

    /// <summary>
    /// Keeps only entries bound to this exact playlist item instance, and passing null clears the
    /// list. Matching is by reference, so an equal but different instance does not keep its
    /// entries.
    /// </summary>
    private void ResetTimedKjs(PlaylistItem? item)
    {
        _timedKjs.RemoveAll(t => item == null || !ReferenceEquals(t.Item, item));
    }

    private void RegisterTimedKj(PlaylistItem item, MediaKjItem kj)
    {
        // An entry is identified by the graphic instance alone, so registering the same graphic
        // again, even for another playlist item, is ignored while the first entry remains.
        if (_timedKjs.Any(t => ReferenceEquals(t.Kj, kj))) return;

        _timedKjs.Add(new TimedKj { Kj = kj, Item = item });
        AppLog.Info($"Zamanlı KJ bekliyor: {kj.Name} → {(kj.EntryFromEnd ? "sondan " : "")}{kj.EntrySeconds:0.##} sn"
                    + (kj.OnAirSeconds > 0 ? $", {kj.OnAirSeconds:0.##} sn ekranda" : ", öğe sonuna kadar"));
    }

    /// <summary>
    /// Computes the on and off times on the scale given by the item's start and end seconds. With
    /// start 10, end 70 and EntrySeconds 5, on is 15, or 65 with EntryFromEnd; negative delays
    /// count as 0. OnAirSeconds 3 then gives off 18 (or 68); without an on-air time, off is
    /// double.MaxValue, so ProcessTimedKjs never switches the graphic off.
    /// </summary>
    private (double On, double Off) TimedKjWindow(PlaylistItem item, MediaKjItem kj)
    {
        var start = GetPlaylistItemStartSeconds(item);
        var end = GetPlaylistItemEndSeconds(item);
        var on = kj.EntryFromEnd ? end - Math.Max(0, kj.EntrySeconds) : start + Math.Max(0, kj.EntrySeconds);
        // Keeps on inside the item, so a delay of 100 from start 10 with end 70 becomes 70.
        // Math.Max covers an end before the start, since Math.Clamp throws when its minimum
        // exceeds its maximum.
        on = Math.Clamp(on, start, Math.Max(start, end));
        var off = kj.OnAirSeconds > 0.01 ? on + kj.OnAirSeconds : double.MaxValue;
        return (on, off);
    }

    /// <summary>
    /// Each entry for the playing item moves once to Girdi and once to Bitti. _timedKjBusy drops
    /// calls that arrive while an earlier call is still awaiting engine commands, so a graphic is
    /// not started twice. Because the method is async void, exceptions are caught and logged here,
    /// since no caller could observe them.
    /// </summary>
    private async void ProcessTimedKjs(TimeSpan elapsed)
    {
        // Without entries, a playing item or a connection, nothing changes; the entries are
        // checked again on a later call.
        if (_timedKjBusy || _timedKjs.Count == 0 || _currentPlayingItem == null || !_engine.IsConnected) return;

        _timedKjBusy = true;
        try
        {
            var position = elapsed.TotalSeconds;
            // Iterates over a copy because the list can change during the awaits below.
            foreach (var t in _timedKjs.ToList())
            {
                if (t.Bitti || !ReferenceEquals(t.Item, _currentPlayingItem)) continue;

                var (on, off) = TimedKjWindow(t.Item, t.Kj);

                if (!t.Girdi && position >= on)
                {
                    t.Girdi = true;
                    // If the whole window has already passed when the entry is first reached, it
                    // is marked finished without being shown; with on 15 and off 18, a first check
                    // at 20 skips it.
                    if (position >= off)
                    {
                        t.Bitti = true;
                    }
                    else
                    {
                        await PlayMediaKjOnProgramAsync(t.Kj);
                        LogAsRun("GRAFİK YAYINDA", t.Kj.Name, null, null, null, "Zamanlı KJ");
                    }
                }
                else if (t.Girdi && !t.Bitti && position >= off)
                {
                    t.Bitti = true;
                    await StopTimedKjAsync(t.Kj);
                    LogAsRun("GRAFİK KALDIRILDI", t.Kj.Name, null, null, null, "Zamanlı KJ süresi doldu");
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn(ex, "Zamanlı KJ işlenemedi.");
        }
        finally
        {
            _timedKjBusy = false;
        }
    }

    /// <summary>
    /// Removes the layer from the active program layers, then stops it. A layer recorded as a
    /// template layer gets the animated template stop with its template name; any other layer gets
    /// a plain STOP on channel 1, and a failure of that STOP is ignored.
    /// </summary>
    private async Task StopTimedKjAsync(MediaKjItem kj)
    {
        var layer = kj.Layer;
        _activeMediaKjProgramLayers.Remove(layer);
        if (_activeMediaKjTemplateLayers.Remove(layer, out var templateName))
            await StopTemplateMediaKjLayerAnimatedAsync(layer, templateName);
        else
        {
            try { await _engine.SendAsync($"STOP 1-{layer}"); } catch { /* best-effort */ }
        }
    }

    private void StartMediaAutoScanScheduler()
    {
        // Saat/ayar ne olursa olsun, bu oturumda en erken 5 dakika sonra ilk tarama
        // denemesi yapılabilir. Böylece elektrik/oynatıcı açılıp açılmadan önce gelen
        // ilk saat kontrolü arka plan taramasını başlatmaz.
        _mediaAutoScanNotBefore = DateTime.Now.AddMinutes(5);
        // The timer only polls, and the schedule itself is checked on each tick. Removing the
        // handler before adding it keeps a single subscription if this method is called again.
        _mediaAutoScanTimer.Interval = TimeSpan.FromMinutes(1);
        _mediaAutoScanTimer.Tick -= MediaAutoScanTimer_Tick;
        _mediaAutoScanTimer.Tick += MediaAutoScanTimer_Tick;
        _mediaAutoScanTimer.Start();
    }

    /// <summary>
    /// Each tick returns early while a scan runs, while the app closes, before the startup delay
    /// has passed, when auto-scan is off, when MediaScanSchedule.IsDue finds no scan due within
    /// MediaAutoScanCatchUpWindow, or during a media refresh or engine recovery.
    /// </summary>
    private async void MediaAutoScanTimer_Tick(object? sender, EventArgs e)
    {
        if (_mediaAutoScanRunning || _isClosingApp || DateTime.Now < _mediaAutoScanNotBefore)
            return;

        var library = _appSettings?.MediaLibrary ?? new MediaLibrarySettings();
        if (!library.AutoScanEnabled)
            return;

        if (!LanviTec.App.Core.Media.MediaScanSchedule.IsDue(DateTime.Now, library.AutoScanTime, library.LastAutoScanLocal, MediaAutoScanCatchUpWindow))
            return;

        if (_isMediaRefreshing || _engineRecoveryInProgress)
            return;

        // The flag is set only after every check and cleared in finally, so a tick that arrives
        // while the awaits below are pending returns at the first check.
        _mediaAutoScanRunning = true;
        try
        {
            // The start time is captured before scanning, so LastAutoScanLocal records when the
            // scan began rather than when it ended.
            var startedAt = DateTime.Now;
            AppLog.Info("Otomatik medya taraması başladı.");
            var summary = await RefreshSavedMediaRootsAsync(silent: true);
            // Persists the time and summary through the settings service and mirrors them on the
            // in-memory _appSettings, which the next tick passes to IsDue; a null summary is
            // stored as the fixed fallback text.
            await _settingsService.UpdateAsync(s =>
            {
                s.MediaLibrary ??= new MediaLibrarySettings();
                s.MediaLibrary.LastAutoScanLocal = startedAt;
                s.MediaLibrary.LastAutoScanSummary = summary ?? "tamamlanamadı";
            });
            if (_appSettings != null)
            {
                _appSettings.MediaLibrary ??= new MediaLibrarySettings();
                _appSettings.MediaLibrary.LastAutoScanLocal = startedAt;
                _appSettings.MediaLibrary.LastAutoScanSummary = summary ?? "tamamlanamadı";
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn(ex, "Otomatik medya taraması yapılamadı.");
        }
        finally
        {
            _mediaAutoScanRunning = false;
        }
    }

    /// <summary>
    /// Lowercases text for comparison, mapping the uppercase Turkish letters explicitly before
    /// ToLower with tr-TR. 'I' becomes dotless 'ı' and 'İ' becomes 'i', so "IŞIK" and "ışık"
    /// normalize alike. Null or whitespace-only text gives an empty string.
    /// </summary>
    private string NormalizeTurkishForSort(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "";

        return text
            .Replace("İ", "i")
            .Replace("I", "ı")
            .Replace("Ğ", "ğ")
            .Replace("Ü", "ü")
            .Replace("Ş", "ş")
            .Replace("Ö", "ö")
            .Replace("Ç", "ç")
            .ToLower(new CultureInfo("tr-TR"));
    }

    /// <summary>
    /// Both strings are normalized, split into alternating runs of digits and non-digits, and
    /// compared run by run. For "bölüm 2" and "bölüm 10" the text runs tie and 2 is less than 10,
    /// so "bölüm 2" comes first, whereas a plain string compare would put "10" first.
    /// </summary>
    private int NaturalTurkishCompare(string? a, string? b)
    {
        var x = NormalizeTurkishForSort(a);
        var y = NormalizeTurkishForSort(b);

        var xParts = System.Text.RegularExpressions.Regex.Matches(x, @"\d+|\D+")
            .Cast<System.Text.RegularExpressions.Match>()
            .Select(m => m.Value)
            .ToList();

        var yParts = System.Text.RegularExpressions.Regex.Matches(y, @"\d+|\D+")
            .Cast<System.Text.RegularExpressions.Match>()
            .Select(m => m.Value)
            .ToList();

        var count = Math.Min(xParts.Count, yParts.Count);

        for (var i = 0; i < count; i++)
        {
            var xp = xParts[i];
            var yp = yParts[i];

            // Digit runs too long for int fail TryParse and fall back to text comparison, and "02"
            // and "2" parse to the same number and compare as equal.
            var xIsNumber = int.TryParse(xp, out var xn);
            var yIsNumber = int.TryParse(yp, out var yn);

            int result;

            if (xIsNumber && yIsNumber)
                result = xn.CompareTo(yn);
            else
                result = string.Compare(xp, yp, new CultureInfo("tr-TR"), CompareOptions.IgnoreCase);

            if (result != 0)
                return result;
        }

        // When all shared runs tie, the string with fewer runs sorts first, so "a" precedes "a1"
        // and an empty string precedes everything.
        return xParts.Count.CompareTo(yParts.Count);
    }

    /// <summary>
    /// Every folded search word must appear somewhere in the folded text built from title, file
    /// name, full path, category and parent folder name, and different words may match different
    /// fields. An empty search, or one that folds to no words, matches every file.
    /// </summary>
    private bool MediaMatchesSearch(MediaFile media, string? search)
    {
        if (string.IsNullOrWhiteSpace(search))
            return true;

        var words = LanviTec.App.Core.Media.SearchFold.FoldLoose(search)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);

        if (words.Length == 0)
            return true;

        // If the path cannot be split, the parent folder name stays empty and the other fields are
        // still searched.
        var subFolderName = "";
        try
        {
            subFolderName = Path.GetFileName(Path.GetDirectoryName(media.FilePath) ?? "");
        }
        catch { }

        var haystack = LanviTec.App.Core.Media.SearchFold.FoldLoose(string.Join(" ", new[]
        {
            media.DisplayTitle,
            media.FileName,
            media.FilePath,
            media.CategoryName,
            subFolderName
        }));

        return words.All(w => haystack.Contains(w, StringComparison.Ordinal));
    }

    private void ScrollMediaListToTop()
    {
        if (MediaListBox == null)
            return;

        // Bazı yüklemelerde liste görsel elementleri henüz tam oluşmamış olabiliyor.
        // Bu yüzden scroll işlemini UI thread'de biraz sonra yapıyoruz.
        MediaListBox.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (MediaListBox.Items.Count > 0)
                MediaListBox.ScrollIntoView(MediaListBox.Items[0]);

            // Resetting the ScrollViewer also clears any horizontal offset, which ScrollIntoView
            // alone would leave in place.
            var scrollViewer = FindVisualChild<ScrollViewer>(MediaListBox);
            if (scrollViewer != null)
            {
                scrollViewer.ScrollToTop();
                scrollViewer.ScrollToLeftEnd();
            }
        }), DispatcherPriority.Background);
    }

    /// <summary>
    /// Reloads all media records from the database and the root folders from settings, then
    /// rebuilds the list. The current folder is cleared when there are no roots or it lies outside
    /// every root, so the root view is shown. A failure is shown in a message box instead of being
    /// thrown.
    /// </summary>
    private async Task LoadMediaListAsync()
    {
        try
        {
            _allMediaFiles = await _database.GetMediaFilesAsync();
            _mediaRootFolders = GetMediaRootFoldersFromSettings();

            if (_mediaRootFolders.Count == 0)
            {
                _mediaRootFolder = null;
                _currentMediaFolder = null;
            }
            else if (!string.IsNullOrWhiteSpace(_currentMediaFolder) &&
                     !_mediaRootFolders.Any(root => IsPathInsideRoot(_currentMediaFolder, root)))
            {
                _mediaRootFolder = null;
                _currentMediaFolder = null;
            }

            BuildMediaBrowser();
        }
        catch (Exception ex)
        {
            AppMessageBox.Show("Medya listesi yüklenemedi:\n" + ex.Message, "Hata");
        }
    }

    /// <summary>
    /// Returns the directory of the first file, or null when the list is empty or the first path is
    /// blank.
    /// </summary>
    private string? GetBestRootFromFiles(List<MediaFile> files)
    {
        if (files.Count == 0)
            return null;

        var firstPath = files[0].FilePath;
        if (string.IsNullOrWhiteSpace(firstPath))
            return null;

        return new FileInfo(firstPath).Directory?.FullName;
    }

    /// <summary>
    /// Merges the root list with the single root setting, removes blanks and case-insensitive
    /// duplicates (keeping the first spelling), and keeps only folders that exist on disk right
    /// now.
    /// </summary>
    private List<string> GetMediaRootFoldersFromSettings()
    {
        var folders = new List<string>();

        if (_appSettings.MediaRootFolders != null)
            folders.AddRange(_appSettings.MediaRootFolders);

        if (!string.IsNullOrWhiteSpace(_appSettings.MediaRootFolder))
            folders.Add(_appSettings.MediaRootFolder);

        return folders
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(Directory.Exists)
            .ToList();
    }

    /// <summary>
    /// Compares full paths with trailing separators trimmed, so "D:\Media\" equals "D:\Media".
    /// Appending a separator before StartsWith stops the root "D:\Media" from matching
    /// "D:\Media2\clip.mp4". Any path that GetFullPath rejects counts as outside.
    /// </summary>
    private bool IsPathInsideRoot(string path, string root)
    {
        try
        {
            var fullPath = Path.GetFullPath(path).TrimEnd('\\', '/');
            var fullRoot = Path.GetFullPath(root).TrimEnd('\\', '/');

            return fullPath.Equals(fullRoot, StringComparison.OrdinalIgnoreCase)
                   || fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                   || fullPath.StartsWith(fullRoot + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Rebuilds _mediaBrowserItems in one of three modes: a flat search when the trimmed search
    /// text has three or more characters, the list of roots when no folder is open, or the
    /// subfolders followed by the files of _currentMediaFolder. An invalid state resets
    /// _currentMediaFolder to null and calls the method again, which lands in the root view.
    /// </summary>
    private void BuildMediaBrowser()
    {
        _mediaBrowserItems.Clear();

        var search = MediaSearchTextBox?.Text?.Trim() ?? "";
        if (search.Length >= 3)
        {
            BuildMediaSearchResults(search);
            BuildBreadcrumb();
            ScrollMediaListToTop();
            return;
        }

        // Roots are read from settings again only when none are cached.
        if (_mediaRootFolders == null || _mediaRootFolders.Count == 0)
            _mediaRootFolders = GetMediaRootFoldersFromSettings();

        var turkishComparer = Comparer<string>.Create(NaturalTurkishCompare);

        if (string.IsNullOrWhiteSpace(_currentMediaFolder))
        {
            var existingRoots = _mediaRootFolders.Where(Directory.Exists).ToList();
            // With exactly one existing root, the root view is skipped and that root is opened
            // directly.
            if (existingRoots.Count == 1)
            {
                _currentMediaFolder = existingRoots[0];
                BuildMediaBrowser();
                return;
            }

            _mediaRootFolder = null;

            foreach (var root in _mediaRootFolders
                         .Where(Directory.Exists)
                         .OrderBy(x => Path.GetFileName(x), turkishComparer))
            {
                _mediaBrowserItems.Add(new MediaBrowserItem
                {
                    Name = Path.GetFileName(root),
                    FullPath = root,
                    IsFolder = true
                });
            }

            BuildBreadcrumb();
            ScrollMediaListToTop();
            return;
        }

        var current = _currentMediaFolder;
        if (!Directory.Exists(current))
        {
            _currentMediaFolder = null;
            BuildMediaBrowser();
            return;
        }

        // Records which root the open folder belongs to, and a folder outside every root is
        // closed.
        _mediaRootFolder = _mediaRootFolders.FirstOrDefault(root => IsPathInsideRoot(current, root));
        if (string.IsNullOrWhiteSpace(_mediaRootFolder))
        {
            _currentMediaFolder = null;
            BuildMediaBrowser();
            return;
        }

        var folderComparer = Comparer<string>.Create((a, b) =>
            NaturalTurkishCompare(Path.GetFileName(a), Path.GetFileName(b)));

        foreach (var folder in Directory.GetDirectories(current).OrderBy(x => x, folderComparer).ToList())
        {
            _mediaBrowserItems.Add(new MediaBrowserItem
            {
                Name = Path.GetFileName(folder),
                FullPath = folder,
                IsFolder = true
            });
        }

        // Only files whose parent directory is exactly the open folder are listed, so files in
        // subfolders appear once that subfolder is opened. Paths that fail to parse are left out.
        var files = _allMediaFiles
            .Where(m =>
            {
                try
                {
                    var directory = Path.GetDirectoryName(m.FilePath);
                    return directory != null && PathsEqual(directory, current);
                }
                catch
                {
                    return false;
                }
            })
            .ToList();

        // Duration order breaks ties by title, while the default is natural title order; folders
        // stay above files either way.
        if (_mediaSortByDuration)
        {
            files = files
                .OrderBy(m => m.DurationSeconds)
                .ThenBy(m => m.DisplayTitle, turkishComparer)
                .ToList();
        }
        else
        {
            files = files
                .OrderBy(m => m.DisplayTitle, turkishComparer)
                .ToList();
        }

        foreach (var media in files)
        {
            _mediaBrowserItems.Add(new MediaBrowserItem
            {
                Name = media.DisplayTitle,
                FullPath = media.FilePath,
                IsFolder = false,
                Media = media
            });
        }

        BuildBreadcrumb();
        ScrollMediaListToTop();
    }

    /// <summary>
    /// Searches all loaded media regardless of the open folder and appends to _mediaBrowserItems,
    /// which the caller has already cleared. Without duration sorting, results are grouped by
    /// parent folder name and then ordered by title.
    /// </summary>
    private void BuildMediaSearchResults(string searchText)
    {
        var turkishComparer = Comparer<string>.Create(NaturalTurkishCompare);

        var results = _allMediaFiles
            .Where(m => MediaMatchesSearch(m, searchText))
            .ToList();

        if (_mediaSortByDuration)
        {
            results = results
                .OrderBy(m => m.DurationSeconds)
                .ThenBy(m => m.DisplayTitle, turkishComparer)
                .ToList();
        }
        else
        {
            results = results
                .OrderBy(m => GetFolderNameForMedia(m), turkishComparer)
                .ThenBy(m => m.DisplayTitle, turkishComparer)
                .ToList();
        }

        foreach (var media in results)
        {
            _mediaBrowserItems.Add(new MediaBrowserItem
            {
                Name = media.DisplayTitle,
                FullPath = media.FilePath,
                IsFolder = false,
                Media = media
            });
        }
    }

    /// <summary>
    /// Gives the name of the file's parent folder, used as a search sort key; an unparseable path
    /// gives an empty name, which sorts first.
    /// </summary>
    private string GetFolderNameForMedia(MediaFile media)
    {
        try
        {
            return Path.GetFileName(Path.GetDirectoryName(media.FilePath) ?? "");
        }
        catch
        {
            return "";
        }
    }
}
