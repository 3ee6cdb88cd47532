/*
 * Chooses a category for media files from folder structure and database samples, opens and manages
 * the single media settings window for playlist and builder items, and handles side jobs tied to
 * it. ApplyBestCategoryToMedia tries three sources in turn: a same-folder sample, then a category
 * named like a folder in the file's path, then a sample from an ancestor folder. Opening the
 * settings window applies category defaults, snapshots the item's KJ list, warms web or YouTube
 * sources and picks a preview target. It then wires save, send-to-air and close handlers, which
 * share window-level state such as _openMediaSettingsWindow and _pinnedWarm. Live color changes
 * and session saves are debounced through dispatcher timers, and a send to air from the window
 * resynchronizes the playback clock, the progress display and the as-run log, while thumbnail
 * repair runs in the background under a cancellable token and extra external output ports are
 * opened per device with failures gathered into one alarm.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using LanviTec.App.Core.Logging;
using LanviTec.App.Core.Media;
using LanviTec.App.Helpers;
using LanviTec.App.Models;
using LanviTec.App.Services;
using LanviTec.App.Views.Common;

namespace LanviTec.App;

public partial class MainWindow
{
    /// <summary>
    /// Walks upward from the folder above the file's own folder. At each ancestor it returns the
    /// first database file, other than the file itself and having a category name, that sits
    /// directly in that ancestor; list order decides among several. Returns null for a blank path,
    /// a path without a directory, or when no ancestor up to the root has such a file. Example: for
    /// D:\A\B\c.mp4 it checks files directly in D:\A, then files directly in D:\.
    /// </summary>
    private MediaFile? FindParentFolderCategorySampleForFile(string? filePath, List<MediaFile> databaseFilesUnderRoots)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return null;

        var directory = Path.GetDirectoryName(filePath);

        if (string.IsNullOrWhiteSpace(directory))
            return null;

        var currentFolder = new DirectoryInfo(directory);
        var parentFolder = currentFolder.Parent;
        // Both sides go through NormalizeMediaPathKey and are compared ignoring case, so the
        // file's own database entry is not picked as its own sample.
        var normalizedFile = NormalizeMediaPathKey(filePath);

        while (parentFolder != null)
        {
            var parentDir = NormalizeMediaPathKey(parentFolder.FullName);

            var siblingWithCategory = databaseFilesUnderRoots
                .Where(x =>
                    !string.IsNullOrWhiteSpace(x.FilePath) &&
                    !string.IsNullOrWhiteSpace(x.CategoryName) &&
                    !string.Equals(
                        NormalizeMediaPathKey(x.FilePath),
                        normalizedFile,
                        StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault(x =>
                {
                    // Only a sample's direct folder is compared, so files in subfolders of the
                    // ancestor are not taken at this level.
                    var xParent = Path.GetDirectoryName(x.FilePath);
                    if (string.IsNullOrWhiteSpace(xParent))
                        return false;

                    return string.Equals(
                        NormalizeMediaPathKey(xParent),
                        parentDir,
                        StringComparison.OrdinalIgnoreCase);
                });

            if (siblingWithCategory != null)
                return siblingWithCategory;

            // Moves to the next ancestor; the loop ends after the root, whose Parent is null.
            parentFolder = parentFolder.Parent;
        }

        return null;
    }

    /// <summary>
    /// The first step that yields a category name wins. A null media is ignored, and if no step
    /// matches, the media keeps the category name it already had.
    /// </summary>
    private void ApplyBestCategoryToMedia(
    MediaFile media,
    string filePath,
    List<MediaFile> databaseFilesUnderRoots,
    List<MediaCategory> allCategories)
    {
        if (media == null)
            return;

        // 1. En doğru kural: aynı klasörde veritabanındaki diğer dosyalar
        var sibling = FindSameFolderCategorySampleForFile(
            filePath,
            databaseFilesUnderRoots);

        if (sibling != null)
        {
            ApplyCategoryFromSample(media, sibling);

            // A sample with a blank category name copies no name, so the search falls through to
            // the folder-name rule instead of stopping here.
            if (!string.IsNullOrWhiteSpace(media.CategoryName))
                return;
        }

        // 2. Kategori klasörlerinin tam dosya yoluyla eşleştir
        var folderCategory = FindCategoryByFolderPath(
            filePath,
            allCategories);

        if (folderCategory != null)
        {
            media.CategoryName = folderCategory.Name;
            // A category without its own color gets a fixed default color, so the media carries a
            // color whenever this rule matches.
            media.CategoryColor = string.IsNullOrWhiteSpace(folderCategory.Color)
                ? "#4DBDE8"
                : folderCategory.Color;

            return;
        }

        // 3. Üst klasör örneğini son çare olarak dene
        var parentSample = FindParentFolderCategorySampleForFile(
            filePath,
            databaseFilesUnderRoots);

        // Last resort; if this also finds nothing, the media's category name is left as it was.
        if (parentSample != null)
            ApplyCategoryFromSample(media, parentSample);
    }

    /// <summary>
    /// Matches folder names along the file's directory against category names, deepest folder
    /// first, so the closest folder named like a category wins. Example:
    /// D:\Media\Haber\_Spor\clip.mp4 splits into D:, Media, Haber and _Spor. _Spor is tried first
    /// and matches a category named Spor, because leading underscores are ignored. Returns null for
    /// a blank path, a null or empty category list, or no match.
    /// </summary>
    private MediaCategory? FindCategoryByFolderPath(
        string filePath,
        List<MediaCategory> allCategories)
    {
        if (string.IsNullOrWhiteSpace(filePath) ||
            allCategories == null ||
            allCategories.Count == 0)
        {
            return null;
        }

        var directory = Path.GetDirectoryName(filePath);

        if (string.IsNullOrWhiteSpace(directory))
            return null;

        // Forward slashes become backslashes so mixed separators split the same way, and empty or
        // whitespace segments are dropped. A drive part such as D: stays in the list and is
        // compared like any folder.
        var parts = directory
            .Replace('/', '\\')
            .Split('\\', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList();

        // Sondan başa doğru git
        for (var i = parts.Count - 1; i >= 0; i--)
        {
            var folderPart = parts[i];

            // Within one folder level, the first matching category in list order is taken.
            var category = allCategories.FirstOrDefault(c =>
                !string.IsNullOrWhiteSpace(c.Name) &&
                AreCategoryNamesSame(c.Name, folderPart));

            if (category != null)
                return category;
        }

        return null;
    }

    /// <summary>
    /// Both names go through the same normalization and are then compared ignoring case, so
    /// surrounding spaces, leading underscores and Turkish letter case do not prevent a match.
    /// </summary>
    private bool AreCategoryNamesSame(string a, string b)
    {
        var normalizedA = NormalizeCategoryNameForCompare(a);
        var normalizedB = NormalizeCategoryNameForCompare(b);

        return string.Equals(
            normalizedA,
            normalizedB,
            StringComparison.OrdinalIgnoreCase);
    }

    private string NormalizeCategoryNameForCompare(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "";

        return text
            .Trim()
            .TrimStart('_')
            .Trim()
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
    /// Copies only a non-blank category name and color from the sample, so a blank value on the
    /// sample does not clear what the media already has. If either argument is null, nothing
    /// happens.
    /// </summary>
    private void ApplyCategoryFromSample(MediaFile media, MediaFile sample)
    {
        if (media == null || sample == null)
            return;

        if (!string.IsNullOrWhiteSpace(sample.CategoryName))
            media.CategoryName = sample.CategoryName;

        if (!string.IsNullOrWhiteSpace(sample.CategoryColor))
            media.CategoryColor = sample.CategoryColor;
    }

    // Yayındaki öğe Medya Ayarları'nda düzenlenirken renk ayarları kısa bir gecikmeyle
    // 1-10 katmanına canlı uygulanır.
    private void ScheduleLiveColorForOnAirItem(LanviTec.App.Models.PlaylistItem item)
    {
        // Calls for any item other than the one currently on air are ignored, as are calls for a
        // live source item or while filler is active.
        if (!ReferenceEquals(item, _currentPlayingItem) || IsLiveSourceItem(item) || _fillerActive)
            return;
        // Only the latest item is kept; ApplyLiveColorAsync reads it when the timer fires.
        _liveColorItem = item;
        if (_liveColorTimer == null)
        {
            _liveColorTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(120)
            };
            // The handler is attached once, when the timer is created. It stops the timer first,
            // so each countdown applies colors only once.
            _liveColorTimer.Tick += async (_, _) =>
            {
                _liveColorTimer.Stop();
                await ApplyLiveColorAsync();
            };
        }
        // Stop followed by Start restarts the 120 ms countdown, so a burst of edits leads to a
        // single apply shortly after the last one.
        _liveColorTimer.Stop();
        _liveColorTimer.Start();
    }

    /// <summary>
    /// Sends the remembered item's color settings to layer 1-10 as engine commands. The item is
    /// checked again because it may have gone off air during the timer delay. If a previous apply
    /// is still running, this call is dropped rather than queued, and nothing is sent while the
    /// engine is disconnected.
    /// </summary>
    private async Task ApplyLiveColorAsync()
    {
        var item = _liveColorItem;
        if (item == null || _liveColorBusy || !_engine.IsConnected || !ReferenceEquals(item, _currentPlayingItem))
            return;
        _liveColorBusy = true;
        try
        {
            // The commands are awaited one after another, so an exception from any send skips the
            // remaining ones and is only logged.
            await _engine.SendAsync("MIXER 1-10 BRIGHTNESS " + FormatEngineColorValue((int)item.VideoRed));
            await _engine.SendAsync("MIXER 1-10 CONTRAST " + FormatEngineColorValue((int)item.VideoGreen));
            await _engine.SendAsync("MIXER 1-10 SATURATION " + FormatEngineColorValue((int)item.VideoSaturation));
            await _engine.SendAsync($"MIXER 1-10 LEVELS 0 1 {FormatEngineColorValue((int)item.VideoBlue)} 0 1");
            await SendColorGradeCommandsAsync("1-10", ColorExtras.From(item));
        }
        catch (Exception ex)
        {
            AppLog.Warn(ex, "Yayındaki öğeye renk uygulanamadı.");
        }
        finally
        {
            // Cleared in finally, so a failed apply does not block later ones.
            _liveColorBusy = false;
        }
    }

    // Medya Ayarları'nda kaydedilen değişiklikler 1 sn gecikmeyle, tek seferde
    // oturum durumuna yazılır.
    private void ScheduleSessionSaveAfterMediaSettingsChange()
    {
        // A single one-second timer is created on first use and restarted on each call, so several
        // saves within a second end in one SavePlayoutSessionState call. The window's Closed
        // handler flushes a pending save early.
        if (_mediaSettingsSaveDebounceTimer == null)
        {
            _mediaSettingsSaveDebounceTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };

            _mediaSettingsSaveDebounceTimer.Tick += (_, _) =>
            {
                _mediaSettingsSaveDebounceTimer!.Stop();
                SavePlayoutSessionState();
            };
        }

        _mediaSettingsSaveDebounceTimer.Stop();
        _mediaSettingsSaveDebounceTimer.Start();
    }

    /// <summary>
    /// This is an async void event handler, so exceptions are caught here and shown instead of
    /// reaching the dispatcher. The clicked row's DataContext supplies the playlist item, and any
    /// other sender is ignored.
    /// </summary>
    private async void PlaylistItemSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is not FrameworkElement element || element.DataContext is not PlaylistItem item)
                return;

            await OpenMediaSettingsForItemAsync(item, builderItem: false);
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Liste medya ayarları düğmesi çalışmadı.");
            AppMessageBox.Show("Medya Ayarları açılırken hata oluştu:\n" + ex.Message, "Liste");
        }
    }

    /// <summary>
    /// Same as the playlist button, but opens the item in builder mode. In that mode sending to air
    /// from the window is disabled and a save refreshes the builder grid.
    /// </summary>
    private async void PlaylistBuilderItemSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is not FrameworkElement element || element.DataContext is not PlaylistItem item)
                return;

            await OpenMediaSettingsForItemAsync(item, builderItem: true);
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Hazırlık medya ayarları düğmesi çalışmadı.");
            AppMessageBox.Show("Hazırlık öğesi için Medya Ayarları açılırken hata oluştu:\n" + ex.Message, "Hazırlık");
        }
    }

    /// <summary>
    /// Opens the media settings window for an item and manages its lifetime. Category defaults are
    /// applied before the KJ snapshot is taken, and source warming and the preview target are set
    /// up before the window is built. Handlers are attached before Show. Any exception is logged
    /// and shown, and it clears the open-window reference so a new attempt is possible.
    /// </summary>
    private async Task OpenMediaSettingsForItemAsync(
        PlaylistItem item,
        bool builderItem,
        bool addToPlaylistMode = false)
    {
        try
        {
            // Aynı anda tek bir Medya Ayarları penceresi açık olabilir.
            if (_openMediaSettingsWindow != null)
            {
                AppMessageBox.Show(
                    "Medya Ayarları penceresi zaten açık.\n\nBaşka bir öğeyi düzenlemek için önce açık pencereyi kapatın.",
                    "Medya Ayarları",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                _openMediaSettingsWindow.Activate();
                return;
            }
            // Guards the gap while category defaults are awaited; _openMediaSettingsWindow is
            // still null at that point, so a second click would otherwise start a second opening.
            if (_openingMediaSettingsWindow)
                return;
            _openingMediaSettingsWindow = true;
            // The finally block resets both the flag and the cursor even if preparation throws.
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.AppStarting;
            try
            {
                // Öğeye kategori/varsayılan ayarlar uygulanır; bu sırada imleç meşgul gösterilir.
                await ApplyCategoryDefaultsToPlaylistItemAsync(item, false);
            }
            finally
            {
                _openingMediaSettingsWindow = false;
                System.Windows.Input.Mouse.OverrideCursor = null;
            }

            // Pencere kaydedilmeden kapatılırsa KJ listesi bu kopyadan geri yüklenir.
            var kjBeforeOpen = System.Text.Json.JsonSerializer.Serialize(
                item.MediaKjItems ?? new List<MediaKjItem>());
            // Set by a save, or up front in add mode. If it is still false when the window closes,
            // the KJ list is restored from the JSON snapshot, which acts as a deep copy that later
            // edits to the list objects cannot change.
            var changedInWindow = false;

            // Runs after the snapshot, so any KJ entries it creates are undone if the window
            // closes without a save.
            EnsureMediaKjItemsForPlaylistItem(item);

            var webItem = IsWebSourceItem(item);
            // YouTube kaynağı: pencere açılmadan önce çözüm ve ısınma beklenir. Pencere açıkken
            // kaynağın önbellekteki ısınma kaydı sabitlenir.
            string? openYoutubeWatch = LanviTec.App.Core.Media.YouTubeLive.WatchUrlOf(item.EngineName);
            var openVodItem = LanviTec.App.Core.Media.YouTubeLive.IsVodItem(item.EngineName);
            // A VOD that is currently on air is warmed but gets no separate preview start here or
            // preview stop on close.
            var openVodOnAir = openVodItem && ReferenceEquals(item, _currentPlayingItem);
            // The pin key is the YouTube watch URL if there is one, otherwise the web warm key for
            // a web item outside add mode; the Closed handler removes it again.
            var pinKey = openYoutubeWatch
                ?? (webItem && !addToPlaylistMode ? WebWarmKey(item) : null);
            if (pinKey != null) _pinnedWarm.Add(pinKey);
            if (openYoutubeWatch != null && openVodItem)
            {
            await EnsureYouTubeWarmAsync(openYoutubeWatch, waitForFrames: false, vod: true);
                if (!openVodOnAir)
                    await PreviewVodAsync(openYoutubeWatch, true);
            }
            else if (openYoutubeWatch != null)
                await EnsureYouTubeWarmAsync(openYoutubeWatch, waitForFrames: false);
            // Reset to false when the window closes.
            _openMediaSettingsAddMode = addToPlaylistMode;

            // Web girdisi: önizleme hedefi web katmanıdır ve önizleme ekranına bağlanır.
            string webTarget = $"7-{WebInputLayer}";
            // In add mode the target stays the default web input target. Otherwise the item is
            // warmed and its own web layer is used, or an edit copy layer when the item is on air,
            // so editing happens on a separate layer. A null result from OpenWebEditCopyAsync
            // keeps the item's own layer.
            var webEditCopy = false;
            if (webItem)
            {
                if (!addToPlaylistMode)
                {
                    await EnsureWebItemWarmAsync(item, false);

                    webTarget = $"8-{WebLayerFor(item)}";
                    // Öğe o an yayındaysa düzenleme ayrı bir kopya katmanında yapılır.
                    if (ReferenceEquals(item, _currentPlayingItem))
                    {
                        var editCopyLayer = await OpenWebEditCopyAsync(item);
                        if (editCopyLayer != null)
                        {
                            webTarget = $"8-{editCopyLayer.Value}";
                            webEditCopy = true;
                        }
                    }
                }
                _largeWebTarget = webTarget;
                AttachWebInputToPreview(5, true);
            }
            // Önizleme hedefi: gizli panele gömülü önizleme penceresi ya da motorun önizleme penceresi
            var hostHandle = !IsPreviewScreenSuspended(5) && _embeddedMediaSettingsPreviewWindowInfo != null
                ? _embeddedMediaSettingsPreviewWindowInfo.WindowHandle
                : IntPtr.Zero;
            // When the engine preview window is enabled, it replaces the embedded handle, and a
            // suspended preview screen 5 is resumed without awaiting.
            if (EnginePreviewWindow.Enabled)
            {
                hostHandle = LanviTec.App.Services.EnginePreviewWindow.ForChannel(5).Handle;
                if (IsPreviewScreenSuspended(5))
                    ResumePreviewScreenAsync(5);
            }

            MediaSettingsWindow? window;
            // Sending to air is allowed only for playlist items outside add mode. The route source
            // points the window at the web target chosen above.
            window = new MediaSettingsWindow(_engine, item, hostHandle)
            {
                Owner = this,
                AllowSendToAir = !builderItem && !addToPlaylistMode,
                AddToPlaylistMode = addToPlaylistMode,
                WebRouteSource = "route://" + webTarget
            };
            // Web ve canlı YouTube kaynaklarında pencereden web komutları gönderilebilir.
            var isWebLive = LanviTec.App.Core.Media.YouTubeLive.WatchUrlOf(item.EngineName) != null;
            if (webItem || isWebLive)
            {
                // Web interaction starts from the main window's current setting.
                window.WebInteractionInitial = WebInteractionEnabled;
                window.WebCommand = HandleWebCommandFromSettingsAsync;
            }
            // Only an edit copy gets a commit callback.
            if (webEditCopy)
                window.WebEditCommit = CommitWebEditAsync;
            if (addToPlaylistMode)
            {
                // Listeye ekleme modunda eklemeler pencereden gelen istekle yapılır; KJ listesi
                // kapanışta geri alınmaz.
                changedInWindow = true;
                window.AddToPlaylistRequested += added => AddPlaylistItemFromSourcePanel(added);
            }
            // Set before Show, so the single-window check at the top applies from here on; the
            // Closed handler clears it.
            _openMediaSettingsWindow = window;

            // Pencere içinde Kaydet'e basılırsa:
            // - Builder öğesinde sadece builder grid'i yenilenir
            // - Yayın listesi öğesinde kayıtlı PlaylistItem AYNI referans olduğu için doğrudan liste yenilenir
            window.ItemSaved += (_) => changedInWindow = true;
            window.ItemSaved += updatedItem =>
            {
                if (builderItem)
                    RefreshPlaylistBuilder(true);
                else
                {
                    // Tam yeniden kurulum yerine liste yeniden hesaplanır; oynatma kesilmez.
                    RecalculatePlaylist();
                    PlaylistDataGrid.Items.Refresh();
                    ScheduleSessionSaveAfterMediaSettingsChange();
                    ScheduleLiveColorForOnAirItem(updatedItem); // renk ayarı yayındaki öğeye canlı uygulansın
                }
            };

            // Pencere içinden "Yayına Gönder" tetiklenirse:
            // - builder öğesi otomatik gönderilmez (builder kendi butonu ile gönderir)
            // - yayın listesi öğesinde oynatma durumu geçen süreyle eşitlenir
            window.ItemSentToAir += async (updatedItem, elapsedSeconds) =>
            {
                if (builderItem)
                    return;
                // The async lambda runs as a fire-and-forget event handler, so errors are caught
                // here and raised as a warning alarm rather than lost.
                try
                {
                    await SyncProgramStateAfterMediaSettingsSendToAirAsync(updatedItem, elapsedSeconds);
                }
                catch (Exception ex)
                {
                    AppLog.Error(ex, "Medya ayarlarından yayına gönderme sonrası durum eşitlenemedi.");
                    ShowAlarm("Yayına gönderme sonrası durum eşitlenemedi: " + ex.Message, AlarmLevel.Warning);
                }
            };

            // Cleanup mirrors the opening steps. It unpins the warm key, detaches the web input,
            // discards an edit copy and stops preview listening. It stops the VOD preview only if
            // the item is still off air, restores KJ if nothing was saved, and then suspends the
            // preview screen.
            window.Closed += (_, _) =>
            {
                _openMediaSettingsWindow = null;
                _openMediaSettingsAddMode = false;
                if (pinKey != null)
                    _pinnedWarm.Remove(pinKey); // web pini: zamanlı ısınma yeniden yönetebilsin

                if (webItem)
                    AttachWebInputToPreview(5, false);
                if (webEditCopy)
                    _ = DiscardWebEditAsync();
                SetPreviewListenAsync(5, false);
                // YouTube VOD önizlemesi açılışta başlatıldıysa kapatılır
                if (openYoutubeWatch != null && openVodItem && !ReferenceEquals(item, _currentPlayingItem))
                    _ = PreviewVodAsync(openYoutubeWatch, false);

                // Kaydedilmeden kapatılırsa KJ listesi açılıştaki hâline döndürülür.
                if (!changedInWindow)
                {
                    try
                    {
                        // Replacing the list with a freshly deserialized copy drops every KJ edit
                        // made in the window; a null result becomes an empty list.
                        item.MediaKjItems = System.Text.Json.JsonSerializer.Deserialize<List<MediaKjItem>>(kjBeforeOpen)
                            ?? new List<MediaKjItem>();
                        if (builderItem)
                            RefreshPlaylistBuilder(true);
                        else
                            PlaylistDataGrid.Items.Refresh();
                    }
                    catch (Exception ex)
                    {
                        AppLog.Warn(ex, "Medya Ayarları: değişmeyen öğenin KJ listesi geri alınamadı.");
                    }
                }

                SuspendPreviewScreenAsync(5);

                // A save still waiting on the debounce timer is written now instead of later.
                if (_mediaSettingsSaveDebounceTimer?.IsEnabled == true)
                {
                    _mediaSettingsSaveDebounceTimer.Stop();
                    SavePlayoutSessionState();
                }

                // Pencere önizlemesi gizli panele geri gömülür
                try
                {
                    // The window's preview handle is moved back into the hidden panel and stored
                    // in _embeddedMediaSettingsPreviewWindowInfo, which the next opening uses as
                    // its host handle.
                    if (window.PreviewWindowHandle != IntPtr.Zero)
                    {
                        _embeddedMediaSettingsPreviewWindowInfo = WindowEmbedder.EmbedWindow(
                            window.PreviewWindowHandle,
                            MediaSettingsHiddenPreviewPanel);
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Warn(ex, "Medya ayarları önizlemesi gizli alana geri alınamadı.");
                }
            };
            window.Show();
            // Hazır bir önizleme hedefi yoksa pencere gösterildikten sonra önizleme handle'ı alınır.
            if (hostHandle == IntPtr.Zero)
            {
                // Reached only when neither the embedded panel nor the engine preview window
                // supplied a handle. The window can close while this awaits, hence the reference
                // check.
                var snapshotHandle = await GetMediaSettingsPreviewHandleAsync();

                // Pencere bu sırada kapandıysa bayat handle göndermeyelim
                if (ReferenceEquals(_openMediaSettingsWindow, window))
                    window.SetPreviewWindowHandle(snapshotHandle);
                else
                    SuspendPreviewScreenAsync(5);
            }
        }
        catch (Exception ex)
        {
            // Cleared so the single-window check does not block the next attempt after a failed
            // opening.
            _openMediaSettingsWindow = null;
            AppLog.Error(ex, "Medya Ayarları penceresi açılamadı.");
            AppMessageBox.Show(
                "Medya Ayarları penceresi açılamadı:\n" + ex.Message,
                "Medya Ayarları");
        }
    }

    /// <summary>
    /// Makes the item sent from the settings window the current program item, as if it had already
    /// been playing for elapsedSeconds. The playback timer is stopped while the clocks and UI are
    /// rewritten and started again afterwards. The session is saved at the end.
    /// </summary>
    private async Task SyncProgramStateAfterMediaSettingsSendToAirAsync(PlaylistItem item, double elapsedSeconds)
        {
            if (item == null)
                return;

            // A negative offset is treated as zero.
            if (elapsedSeconds < 0)
                elapsedSeconds = 0;

            // Geçen süre öğenin bitiş süresiyle (yoksa kaynak ya da elle girilen süre) sınırlanır.
            var endSeconds = GetPlaylistItemEndSeconds(item);
            if (endSeconds <= 0)
                endSeconds = item.DurationSeconds;
            // Example: end 0, DurationSeconds 0, ManualDurationSeconds 90 and elapsed 120 give an
            // end of 90 and an elapsed time of 90. If all three are zero, elapsed is not capped
            // and the total shows zero.
            if (endSeconds <= 0 && item.ManualDurationSeconds > 0)
                endSeconds = item.ManualDurationSeconds;
            if (endSeconds > 0 && elapsedSeconds > endSeconds)
                elapsedSeconds = endSeconds;

            _playbackTimer.Stop();

            MoveItemToTopAndRemovePrevious(item);

            _currentPlayingItem = item;

            _elapsedBeforePause = TimeSpan.FromSeconds(elapsedSeconds);
            _currentPlayStartTime = DateTime.Now;
            // The actual start is backdated by the offset, so an offset of 30 seconds makes the
            // item appear to have started 30 seconds ago.
            _currentActualStartTime = DateTime.Now - TimeSpan.FromSeconds(elapsedSeconds);

            _isPaused = false;
            _isAutoAdvancing = false;

            SetPauseResumeButton(false);
            UpdateProgramInfo(item);

            var elapsedTime = TimeSpan.FromSeconds(elapsedSeconds);
            var totalTime = TimeSpan.FromSeconds(endSeconds);
            var remainingTime = totalTime - elapsedTime;
            // With no known end the total is zero and remaining would be negative, so it is
            // clamped to zero.
            if (remainingTime < TimeSpan.Zero)
                remainingTime = TimeSpan.Zero;

            VideoElapsedTimeText.Text = ToClockText(elapsedTime);
            VideoRemainingTimeText.Text = ToClockText(remainingTime);
            VideoTotalTimeText.Text = ToClockText(totalTime);

            // Elapsed over total as a percentage, capped at 100; for example, 30 of 120 seconds
            // gives 25.
            if (totalTime.TotalSeconds > 0)
                VideoProgressBar.Value = Math.Min(100, elapsedTime.TotalSeconds / totalTime.TotalSeconds * 100);
            else
                VideoProgressBar.Value = 0;

            PlaylistDataGrid.SelectedItem = item;
            PlaylistDataGrid.ScrollIntoView(item);
            RecalculatePlaylist();

            try
            {
                // Failures here are swallowed so the playback timer below is still restarted.
                await ApplyVideoSpecialSettingsAsync(item);
            }
            catch
            {
            }

            _playbackTimer.Start();
            PlaylistDataGrid.Items.Refresh();

            // Medya Ayarları'ndan yayına gönderilen öğe de as-run kaydına yazılır.
            var durText = elapsedSeconds > 0.5
                ? $"Medya Ayarlarından yayına gönderildi ({TimeSpan.FromSeconds(elapsedSeconds):hh\\:mm\\:ss})"
                : "Medya Ayarlarından yayına gönderildi";
            // The note carries the start offset as hh:mm:ss only when more than half a second had
            // elapsed.
            WriteAsRun("YAYINA ÇIKTI", item, durText);

            SavePlayoutSessionState();
        }

    /// <summary>
    /// Starts a background thumbnail repair after the given delay. It cancels any repair already
    /// scheduled or running, so only the latest one proceeds. The media list is copied first, so
    /// later changes to _allMediaFiles do not affect this run. Cancellation ends quietly, and other
    /// errors are only logged.
    /// </summary>
    private void StartThumbnailRepair(TimeSpan delay)
    {
        _thumbnailRepairCts?.Cancel();
        var cts = new CancellationTokenSource();
        _thumbnailRepairCts = cts;

        // Liste arkaplanda FFmpeg ile çalışır; UI hiç beklemez
        var snapshot = _allMediaFiles.ToList();
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(delay, cts.Token);
                await RepairThumbnailsAsync(snapshot, cts.Token);
            }
            catch (OperationCanceledException)
            {
                // yeni onarım başladı — bu onarım iptal
            }
            catch (Exception ex)
            {
                AppLog.Warn(ex, "Küçük resim onarımı yarıda kaldı.");
            }
        });
    }

    /// <summary>
    /// Works in two passes over the snapshot. The first fixes database paths for thumbnails already
    /// on disk and collects missing ones; the second generates the missing thumbnails one by one.
    /// The counters feed one summary log, written only if any is non-zero. Cancellation throws out
    /// of either pass, and app shutdown returns early without the summary.
    /// </summary>
    private async Task RepairThumbnailsAsync(List<MediaFile> mediaFiles, CancellationToken cancel)
    {
        var created = 0;
        var pathFixed = 0;
        var missingVideo = 0;
        var failed = 0;
        var sw = System.Diagnostics.Stopwatch.StartNew();

        var toCreate = new List<(MediaFile Media, string Path)>();
        foreach (var media in mediaFiles)
        {
            cancel.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(media.FilePath))
                continue;

            // This is the expected thumbnail location for the video. Whether a file exists there
            // decides whether the media is queued for generation.
            var path = AppPaths.GetThumbnailPathForVideo(media.FilePath);

            // 0 byte'lık yarı yazılmış dosya küçük resim değildir
            if (File.Exists(path) && new FileInfo(path).Length == 0)
            {
                // Deletion errors are ignored. A file that could not be deleted still exists and
                // is then handled as a present thumbnail below.
                try { File.Delete(path); } catch { }
            }

            // Diskteki dosya otorite: veritabanındaki yol farklıysa güncellenir.
            if (File.Exists(path))
            {
                var dbPointsElsewhere = !string.Equals(
                    media.ThumbnailPath,
                    path,
                    StringComparison.OrdinalIgnoreCase);

                // Counted only when the database write succeeds; a stored path that already
                // matches needs no write.
                if (dbPointsElsewhere && await TryUpdateThumbnailPathAsync(media, path))
                    pathFixed++;

                continue;
            }

            toCreate.Add((media, path));
        }

        if (toCreate.Count > 0)
            AppLog.Info($"Küçük resim onarımı: {toCreate.Count} videonun küçük resmi yok, üretiliyor.");

        foreach (var (media, _) in toCreate)
        {
            cancel.ThrowIfCancellationRequested();
            // Uygulama kapanışı başladıysa araca dokunma
            if (_isClosingApp)
                return;

            // Videos missing from disk are counted and skipped rather than handed to FFmpeg.
            if (!File.Exists(media.FilePath))
            {
                missingVideo++;
                continue;
            }

            // The returned path may differ from the expected one, so the stored path is compared
            // against what was actually produced.
            var thumbnailPath = await _ffmpeg.CreateThumbnailAsync(media.FilePath);
            if (string.IsNullOrWhiteSpace(thumbnailPath) || !File.Exists(thumbnailPath))
            {
                failed++;
                continue;
            }

            created++;

            if (!string.Equals(media.ThumbnailPath, thumbnailPath, StringComparison.OrdinalIgnoreCase))
                await TryUpdateThumbnailPathAsync(media, thumbnailPath);

            // CPU paylaşımı: üretimler arası kısa nefes, oynatma kaynakları ezilmesin
            await Task.Delay(150, cancel);
        }

        if (created + pathFixed + missingVideo + failed > 0)
            AppLog.Info($"Küçük resim onarımı bitti ({sw.Elapsed.TotalSeconds:0} sn): " +
                        $"{created} üretildi, {pathFixed} yol düzeltildi, {missingVideo} videosu bulunamadı, {failed} üretilemedi.");
    }

    /// <summary>
    /// Writes the database first and changes the in-memory ThumbnailPath only after that succeeds;
    /// on failure it logs and returns false. FilePath is non-blank here because both callers skip
    /// blank paths.
    /// </summary>
    private async Task<bool> TryUpdateThumbnailPathAsync(MediaFile media, string thumbnailPath)
    {
        try
        {
            await _database.UpdateMediaThumbnailPathAsync(media.FilePath!, thumbnailPath);
            media.ThumbnailPath = thumbnailPath;
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Warn(ex, "Küçük resim yolu veritabanına yazılamadı: " + media.FilePath);
            return false;
        }
    }

    // Temiz besleme kanalı (6) açık bir ek dış çıkış portunca kullanılıyor mu?
    private bool CleanFeedUsedByExternal =>
        _openedExternalExtraPorts.Any(p => p.Channel == 6);

    // Ek dış çıkış portu komutu: dış çıkış ekleme komutu verilen kanala yönlendirilir.
    private string ExternalPortCommand(int channel, int device) =>
        ExternalAddCommand(device).Replace("ADD 1 DECKLINK", $"ADD {channel} DECKLINK");

    /// <summary>
    /// Opens the configured extra external output ports and records each success in
    /// _openedExternalExtraPorts, which is cleared first. Ports with a device of 0 or below, or on
    /// the device in _openedExternalDevice, are skipped, and duplicates keep the first entry per
    /// device. Example: devices 2, 2, 3 and 0 with _openedExternalDevice 1 leave 2 and 3. Returns
    /// null when all succeed, otherwise the alarm message listing the failed ports.
    /// </summary>
    private async Task<string?> OpenExternalExtraPortsAsync()
    {
        // Her port kendi cihazında açılır: program portu kanal 1'den, 'temiz' portu
        // temiz program beslemesinden (kanal 6) beslenir.
        var ports = (_appSettings.External?.ExtraPorts ?? new List<ExternalExtraPort>())
            .Where(p => p.Device > 0 && p.Device != _openedExternalDevice)
            .GroupBy(p => p.Device).Select(g => g.First()).ToList();
        var hatalar = new List<string>();
        _openedExternalExtraPorts.Clear();
        foreach (var port in ports)
        {
            // The source "temiz", in any letter case, selects channel 6 and first requires the
            // clean program feed; any other source uses channel 1.
            var temiz = string.Equals(port.Source, "temiz", StringComparison.OrdinalIgnoreCase);
            var channel = temiz ? 6 : 1;
            try
            {
                if (temiz && !await EnsureCleanProgramFeedAsync())
                {
                    hatalar.Add($"{port.Device}. port (temiz program)");
                    continue;
                }
                // ExternalPortCommand rewrites "ADD 1 DECKLINK" in the standard add command to the
                // chosen channel, for example "ADD 6 DECKLINK" for a clean port; a command without
                // that text is sent unchanged.
                var cevap = await _engine.SendAsync(ExternalPortCommand(channel, port.Device));
                if (!IsEngineSuccess(cevap))
                {
                    AppLog.Warn($"Ek çıkış portu {port.Device} açılamadı: {cevap.Trim()}");
                    hatalar.Add($"{port.Device}. port");
                    continue;
                }
                // Stored as (channel, device); CleanFeedUsedByExternal looks in this list for
                // channel 6.
                _openedExternalExtraPorts.Add((channel, port.Device));
                AppLog.Info($"Ek çıkış portu açıldı: DeckLink {port.Device} ← {(temiz ? "temiz program" : "program")}");
            }
            catch (Exception ex)
            {
                AppLog.Warn(ex, $"Ek çıkış portu {port.Device} açılamadı.");
                hatalar.Add($"{port.Device}. port");
            }
        }
        if (hatalar.Count == 0) return null;
        var msg = "Ek çıkış portu açılamadı: " + string.Join(", ", hatalar)
            + ". Kart takılı ve başka programca kullanılmıyor olmalı.";
        ShowAlarm(msg, AlarmLevel.Warning);
        return msg;
    }
}
