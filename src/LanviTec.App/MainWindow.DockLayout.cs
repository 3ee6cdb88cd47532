/*
 * Sends the timed playlist to a remote schedule service, drives the alarm indicator and its
 * history popup, and manages the AvalonDock panel layout. A remote send reloads the sync settings
 * from disk and snapshots the timed items. It computes a signature and skips the send when nothing
 * changed within 30 minutes, then writes the status back through the settings service. Layout
 * start-up keeps the default layout as XML before loading the saved file, and falls back to the
 * default when loading fails. Changes are saved through a 3-second debounce timer. Row heights are
 * enforced later on the dispatcher, and several flags stop that work from re-entering itself.
 */
using AvalonDock;
using AvalonDock.Layout;
using AvalonDock.Controls;
using AvalonDock.Layout.Serialization;
using LanviTec.App.Models;
using LanviTec.App.Controls;
using LanviTec.App.Helpers;
using LanviTec.App.Services;
using LanviTec.App.Core.Playout;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;
using SColor = System.Windows.Media.Color;

namespace LanviTec.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs when sync is enabled or force is set; only a forced call sees a sync failure, which is
    /// rethrown after the status has been saved and logged.
    /// </summary>
    private async Task SendRemoteScheduleNowAsync(bool force = false)
    {
        // Yalnızca web senkron alanını diskteki en güncel ayarlardan çek.
        try
        {
            // A failed load is swallowed, so the send goes on with the sync section already in
            // memory.
            var latestSettings = await _settingsService.LoadAsync();
            // The section is made non-null first, so the assignment below never clears the
            // in-memory sync settings.
            latestSettings.RemoteScheduleSync ??= new RemoteScheduleSyncSettings();
            _appSettings!.RemoteScheduleSync = latestSettings.RemoteScheduleSync;
        }
        catch { }
        if (_appSettings == null) return;
        if (_appSettings.RemoteScheduleSync == null) return;
        if (!_appSettings.RemoteScheduleSync.Enabled && !force) return;
        // The service is created on the first send and reused afterwards.
        if (_remoteScheduleSyncService == null)
            _remoteScheduleSyncService = new RemoteScheduleSyncService();
        // The playlist is recalculated first so the snapshot's start times reflect the current
        // order and durations.
        RecalculatePlaylist();
        // Items without a StartTime are left out; items with equal start times keep their
        // SortOrder order.
        var snapshot = _playlistItems
            .Select(ClonePlaylistItem)
            .Where(x => x.StartTime.HasValue)
            .OrderBy(x => x.StartTime!.Value)
            .ThenBy(x => x.SortOrder)
            .ToList();
        // Each entry's identity is its Id joined by "|" to the first non-null of EngineName,
        // FilePath or SourceName. Start time, playable seconds and title also feed the signature.
        var signature = ScheduleSignature.Compute(snapshot.Select(x => (
            id: (x.Id.ToString() + "|" + (x.EngineName ?? x.FilePath ?? x.SourceName ?? "")),
            startTime: x.StartTime,
            sec: GetPlaylistItemPlayableSeconds(x),
            title: (x.DisplayTitle ?? x.Title ?? "")
        )));
        // Example: the same signature with a last success 10 minutes ago skips the send; the same
        // signature after 31 minutes sends again.
        bool signatureUnchanged = string.Equals(signature, _lastRemoteScheduleSignature, StringComparison.Ordinal)
            && (DateTime.Now - _lastRemoteScheduleSuccess).TotalMinutes < 30;
        // İmza aynıysa ve son başarılı gönderimden bu yana 30 dakika geçmediyse tekrar gönderilmez.
        if (!force && signatureUnchanged)
            return;
        WriteRemoteScheduleDebugLog($"Gönderilecek yayın akışı hazırlandı. Snapshot kayıt sayısı: {snapshot.Count}");
        try
        {
            // The signature and success time are stored only after SyncAsync returns, so a failed
            // send leaves them unchanged and the next call tries again.
            await _remoteScheduleSyncService.SyncAsync(_appSettings.RemoteScheduleSync, snapshot);
            _lastRemoteScheduleSignature = signature;
            _lastRemoteScheduleSuccess = DateTime.Now;
            _appSettings!.RemoteScheduleSync.LastSyncTime = DateTime.Now;
            _appSettings.RemoteScheduleSync.LastError = "";
            // The status is written to disk as well as memory, so it survives a restart.
            await SaveRemoteScheduleStatusAsync(DateTime.Now, "");
            WriteRemoteScheduleDebugLog($"Uzak yayın akışı güncellendi. Kayıt sayısı: {snapshot.Count}");
        }
        catch (Exception ex)
        {
            _appSettings.RemoteScheduleSync.LastError = ex.Message;
            await SaveRemoteScheduleStatusAsync(null, ex.Message);
            WriteRemoteScheduleDebugLog($"Uzak yayın akışı gönderim hatası: {ex.Message}");
            // When not forced, the error stays in LastError and the log only.
            if (force) throw;
        }
    }

    /// <summary>
    /// Web akış senkron durumunu diskteki en güncel ayarlar üzerinde günceller; yalnızca
    /// LastSyncTime/LastError alanları değişir, diğer tüm alanlar korunur.
    /// </summary>
    private async Task SaveRemoteScheduleStatusAsync(DateTime? lastSyncTime, string? lastError)
    {
        // UpdateAsync applies the change to the latest settings on disk. A null lastSyncTime keeps
        // the previous success time while the error is replaced, and a null error is stored as an
        // empty string.
        try
        {
            await _settingsService.UpdateAsync(latest =>
            {
                latest.RemoteScheduleSync ??= new RemoteScheduleSyncSettings();
                if (lastSyncTime.HasValue) latest.RemoteScheduleSync.LastSyncTime = lastSyncTime.Value;
                latest.RemoteScheduleSync.LastError = lastError ?? "";
            });
        }
        catch (Exception ex)
        {
            // A failed status save is only logged; it never changes the outcome of the sync
            // itself.
            Core.Logging.AppLog.Warn(ex, "Web akış senkron durumu kaydedilemedi.");
        }
    }

    /// <summary>
    /// Appends one timestamped line to a per-day file named yyyy-MM-dd.log. Any I/O failure is
    /// swallowed so that logging can never interrupt a sync.
    /// </summary>
    private void WriteRemoteScheduleDebugLog(string message)
    {
        try
        {
            string folder = Path.Combine(AppPaths.LogsDirectory, "web-yayin-akisi");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log");
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " | " + message + Environment.NewLine;
            File.AppendAllText(path, line, Encoding.UTF8);
        }
        catch { }
    }

    /// <summary>
    /// Info alarms do not raise the unread count. The clear timer restarts on every alarm, so the
    /// text stays for the interval of the most recent one.
    /// </summary>
    private void OnAlarmShown(AlarmLevel level)
    {
        if (level != AlarmLevel.Info)
        {
            _unreadAlarmCount++;
            UpdateAlarmListButton();
        }
        // The timer is created once and reused; stopping it before changing Interval drops any
        // countdown left from an earlier alarm.
        _alarmClearTimer ??= CreateAlarmClearTimer();
        _alarmClearTimer.Stop();
        _alarmClearTimer.Interval = level switch
        {
            AlarmLevel.Info => TimeSpan.FromSeconds(15),
            AlarmLevel.Error => TimeSpan.FromMinutes(3),
            _ => TimeSpan.FromSeconds(60)
        };
        _alarmClearTimer.Start();
    }

    /// <summary>
    /// Each tick stops the timer, so the text is cleared once per alarm. Only the visible alarm
    /// text is cleared; the history and the unread count stay as they are.
    /// </summary>
    private DispatcherTimer CreateAlarmClearTimer()
    {
        var timer = new DispatcherTimer();
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (SystemAlarmText != null)
                SystemAlarmText.Text = "";
        };
        return timer;
    }

    /// <summary>
    /// With unread alarms the button shows the count in an orange brush. With none, ClearValue lets
    /// the style or inherited foreground apply again.
    /// </summary>
    private void UpdateAlarmListButton()
    {
        if (AlarmListButton == null)
            return;

        AlarmListButton.Content = _unreadAlarmCount > 0 ? $"UYARILAR ({_unreadAlarmCount})" : "UYARILAR";
        if (_unreadAlarmCount > 0)
        {
            AlarmListButton.Foreground = new SolidColorBrush(
                SColor.FromRgb(216, 149, 73));
        }
        else
        {
            AlarmListButton.ClearValue(System.Windows.Controls.Control.ForegroundProperty);
        }
    }

    /// <summary>
    /// The popup list is bound to the history collection only on first open. Opening the popup
    /// counts every alarm as read.
    /// </summary>
    private void OpenAlarmList()
    {
        if (AlarmListPopup == null)
            return;

        if (AlarmPopupListBox!.ItemsSource == null)
            AlarmPopupListBox.ItemsSource = _alarmHistoryItems;
        AlarmListEmptyText.Visibility = _alarmHistoryItems.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        AlarmListPopup.IsOpen = true;
        _unreadAlarmCount = 0;
        UpdateAlarmListButton();
    }

    /// <summary>
    /// The button toggles the popup: a click while it is open closes it without touching the unread
    /// count.
    /// </summary>
    private void AlarmListButton_Click(object sender, RoutedEventArgs e)
    {
        if (AlarmListPopup.IsOpen)
            AlarmListPopup.IsOpen = false;
        else
            OpenAlarmList();
    }

    /// <summary>
    /// Both history collections are cleared together, so the bound list and _alarmHistory stay in
    /// step.
    /// </summary>
    private void AlarmListClearButton_Click(object sender, RoutedEventArgs e)
    {
        _alarmHistoryItems.Clear();
        _alarmHistory.Clear();
        SystemAlarmText.Text = "";
        SystemAlarmText.ToolTip = "Uyarı yok.";
        AlarmListEmptyText.Visibility = Visibility.Visible;
        _unreadAlarmCount = 0;
        UpdateAlarmListButton();
    }

    // Panel düzenini dosyaya yazma/okuma tek yazma üzerinden yapılır.
    private static string DockLayoutFile => Path.Combine(AppPaths.DataRoot, "panel-duzeni-v2.xml");

    /// <summary>
    /// Runs only once. The default layout XML is captured after ApplyAutoHideSizes and before any
    /// saved layout loads, so reset and fallback return to the layout as built.
    /// </summary>
    private void InitializeDockLayout()
    {
        if (_dockLayoutInitialized)
        {
            return;
        }
        _dockLayoutInitialized = true;
        RestoreInputsTab();

        try
        {
            ApplyAutoHideSizes();
            _defaultLayoutXml = SerializeLayout();
        }
        catch (Exception ex)
        {
            Core.Logging.AppLog.Warn(ex, "Varsayılan panel düzeni saklanamadı.");
        }

        // Files from the older layout format are removed on every start, before the current file
        // is read.
        DeleteOldLayoutFiles();
        bool usedSavedLayout = false;
        try
        {
            // IsCompleteLayoutXml is passed as a validator so the backup can be used when the main
            // file is incomplete; the text is checked again below.
            var saved = Core.IO.AtomicFile.ReadAllTextWithBackup(
                DockLayoutFile, IsCompleteLayoutXml);
            // An empty or incomplete file leaves the built-in layout in place and usedSavedLayout
            // false.
            if (!string.IsNullOrWhiteSpace(saved) && IsCompleteLayoutXml(saved))
            {
                DeserializeLayout(saved);
                usedSavedLayout = true;
                Core.Logging.AppLog.Info("Kayıtlı panel düzeni yüklendi.");
                OpenSourceGroupOnMedia();
            }
        }
        catch (Exception ex)
        {
            Core.Logging.AppLog.Warn(ex, "Kayıtlı panel düzeni yüklenemedi; varsayılan düzen kullanılıyor.");
            // Deserialization may already have changed the layout before it failed, so the
            // captured default is loaded again.
            TryRestoreDefaultLayout();
        }

        // Events and subsystems are wired only after the layout is settled, so they attach to the
        // panels that stay.
        AlarmHistoryListBox.ItemsSource = _alarmHistoryItems;
        PlayoutTimelineControl.ClipClicked += OnTimelineClipClicked;
        PlayoutTimelineControl.ViewChanged += UpdateTimelineToolbar;
        UpdateTimelineToolbar();
        InitializePlaylistBuilder();
        InitializeSelectionCleanup();
        InitializeSystemPanel();
        InitializeSourceRefresh();
        AttachPanelEvents();
        AttachAutoHideWatcher();
        // A saved layout already had its limits applied without reset inside DeserializeLayout;
        // only the built-in layout gets the default heights.
        if (!usedSavedLayout)
        {
            ApplyPanelSizeLimits(resetToDefault: true);
        }
    }

    /// <summary>
    /// When the ndi or kamera tab was restored as selected in the same pane as medya, medya is
    /// selected instead. Nothing happens if medya is hidden, floating or auto-hidden.
    /// </summary>
    private void OpenSourceGroupOnMedia()
    {
        try
        {
            var media = FindPanel("medya");
            if (media == null || media.IsHidden || media.IsFloating || media.IsAutoHidden)
            {
                return;
            }
            foreach (var sourceId in new[] { "ndi", "kamera" })
            {
                var source = FindPanel(sourceId);
                if (source != null && source.IsSelected && !source.IsFloating && !source.IsAutoHidden
                    && ReferenceEquals(source.Parent, media.Parent))
                {
                    media.IsSelected = true;
                    Core.Logging.AppLog.Info("Açılışta " + source.Title + " sekmesi yerine Medya sekmesi açıldı.");
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            Core.Logging.AppLog.Warn(ex, "Açılışta Medya sekmesi seçilemedi.");
        }
    }

    // Panel düzeni değiştikten sonra dosyaya kısa gecikmeyle yazılır.
    private void ScheduleDockLayoutSave()
    {
        // Each call restarts a 3-second timer, so a burst of layout changes is written once, 3
        // seconds after the last change. Calls before start-up or during shutdown are ignored.
        if (!_dockLayoutInitialized || _isClosingApp)
        {
            return;
        }
        if (_dockLayoutSaveDebounce == null)
        {
            _dockLayoutSaveDebounce = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _dockLayoutSaveDebounce.Tick += (_, _) =>
            {
                _dockLayoutSaveDebounce.Stop();
                // Closing is checked again at tick time, because shutdown may have begun after the
                // timer started.
                if (!_isClosingApp)
                {
                    SaveDockLayout();
                }
            };
        }
        _dockLayoutSaveDebounce.Stop();
        _dockLayoutSaveDebounce.Start();
    }

    private void SaveDockLayout()
    {
        try
        {
            if (!_dockLayoutInitialized)
            {
                return;
            }
            // The layout is written atomically with a backup, so ReadAllTextWithBackup has a
            // fallback copy. Failures are only logged.
            Core.IO.AtomicFile.WriteAllText(DockLayoutFile, SerializeLayout(), makeBackup: true);
        }
        catch (Exception ex)
        {
            Core.Logging.AppLog.Warn(ex, "Panel düzeni kaydedilemedi.");
        }
    }

    /// <summary>
    /// Each file is deleted on its own, so one failure does not stop the others from being removed.
    /// </summary>
    private static void DeleteOldLayoutFiles()
    {
        foreach (var name in new[] { "panel-duzeni.xml", "panel-duzeni.xml.bak", "panel-duzeni-calisma-alani.txt" })
        {
            try
            {
                var path = Path.Combine(AppPaths.DataRoot, name);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                Core.Logging.AppLog.Warn(ex, "Eski panel düzeni dosyası silinemedi: " + name);
            }
        }
    }

    /// <summary>
    /// Serializes the current MainDockingManager layout to an XML string held in memory.
    /// </summary>
    private string SerializeLayout()
    {
        var serializer = new XmlLayoutSerializer(MainDockingManager);
        using var writer = new StringWriter();
        serializer.Serialize(writer);
        return writer.ToString();
    }

    // Yüklenen düzen, kodun beklediği tüm panel kimliklerini içermiyorsa kabul edilmez.
    private void DeserializeLayout(string xml)
    {
        // Retired panels are stripped before deserializing, and required ids are checked
        // afterwards. The exception thrown below sends callers into their fallback path.
        var serializer = new XmlLayoutSerializer(MainDockingManager);
        using var reader = new StringReader(RemoveRetiredPanels(xml));
        serializer.Deserialize(reader);
        if (RequiredPanelIds.Any(id => FindPanel(id) == null))
        {
            throw new InvalidOperationException("Kayıtlı düzende bazı paneller eksik.");
        }
        // İçeriği olmayan ya da kaldırılmış kimliğe sahip paneller düzenden çıkarılır.
        var emptyOrRetiredPanels = AllPanels()
            .Where(a => a.Content == null || RetiredPanelIds.Contains(a.ContentId))
            .ToList();
        // Panels without content or with a retired ContentId are removed from their parent; a
        // panel without a parent is only logged.
        foreach (var panel in emptyOrRetiredPanels)
        {
            panel.Parent?.RemoveChild(panel);
            Core.Logging.AppLog.Info("Düzenden içeriksiz panel çıkarıldı: " + panel.ContentId);
        }
        // Panel events and height limits are attached again because deserializing replaces the
        // layout tree they were tied to.
        AttachPanelEvents();
        ApplyPanelSizeLimits(resetToDefault: false);
    }

    // Kaydedilmiş düzendeki kaldırılmış paneller yüklemeden önce silinir; hata olursa düzen olduğu gibi kullanılır.
    private static string RemoveRetiredPanels(string xml)
    {
        try
        {
            return Core.Duzen.PanelDuzeniGocu.KaldirilmisPanelleriSil(xml, RetiredPanelIds, "ndi");
        }
        catch (Exception ex)
        {
            Core.Logging.AppLog.Warn(ex, "Eski panel düzeninden kaldırılmış paneller silinemedi.");
            return xml;
        }
    }

    /// <summary>
    /// This is a text search, not an XML parse. Every required id must appear exactly as
    /// ContentId="id", so an attribute written with single quotes would not match.
    /// </summary>
    private static bool IsCompleteLayoutXml(string xml)
    {
        return RequiredPanelIds.All(id => xml.Contains($"ContentId=\"{id}\"", StringComparison.Ordinal));
    }

    /// <summary>
    /// Does nothing when no default was captured. Errors are logged at error level and not
    /// rethrown, because this is already the last fallback.
    /// </summary>
    private void TryRestoreDefaultLayout()
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(_defaultLayoutXml))
            {
                DeserializeLayout(_defaultLayoutXml!);
                ApplyPanelSizeLimits(resetToDefault: true);
            }
        }
        catch (Exception ex)
        {
            Core.Logging.AppLog.Error(ex, "Varsayılan panel düzeni geri yüklenemedi.");
        }
    }

    private void ResetDockLayoutButton_Click(object sender, RoutedEventArgs e) => ResetDockLayout();

    /// <summary>
    /// After loading the default, medya and then yayin-listesi are selected. The layout is saved at
    /// once, bypassing the debounce; any failure falls back to reloading the default.
    /// </summary>
    private void ResetDockLayout()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_defaultLayoutXml))
            {
                return;
            }
            DeserializeLayout(_defaultLayoutXml!);
            ApplyPanelSizeLimits(resetToDefault: true);
            Select("medya");
            Select("yayin-listesi");
            SaveDockLayout();
            Core.Logging.AppLog.Info("Panel düzeni sıfırlandı.");
        }
        catch (Exception ex)
        {
            Core.Logging.AppLog.Warn(ex, "Panel düzeni sıfırlanamadı.");
            TryRestoreDefaultLayout();
        }
    }

    // Yalnızca içeriği yayın ekranı / kontrol ya da zaman çizelgesi olan satırların
    // yüksekliğini sınırlar.
    private void ApplyPanelSizeLimits(bool resetToDefault = false)
    {
        // The SizeChanged hook is added once. On resize, heights are re-enforced from the desired
        // values without reading them back from the layout.
        if (!_panelHeightsHooked)
        {
            _panelHeightsHooked = true;
            MainDockingManager.SizeChanged += (_, _) =>
            {
                EnforcePanelHeights(deriveFromLayout: false, rawValues: false);
            };
        }
        // Ayırıcı sürüklenip satırın DockHeight değeri değişince sınırlar yeniden uygulanır.
        var root = MainDockingManager.Layout?.RootPanel;
        if (root != null)
        {
            // Removing the handler before adding it keeps a row from getting two handlers when
            // this runs again over the same rows.
            foreach (var child in root.Children)
            {
                if (child is INotifyPropertyChanged notify)
                {
                    notify.PropertyChanged -= RootRow_PropertyChanged;
                    notify.PropertyChanged += RootRow_PropertyChanged;
                }
            }
        }
        // A reset sets the desired heights to defaults and marks the deferred run not to derive
        // heights from the layout.
        if (resetToDefault)
        {
            _desiredTopRowHeight = TopRowDefaultHeight;
            _desiredTimelineHeight = TimelineDefaultHeight;
            _heightPendingReset = true;
        }
        // Calls made before the deferred run are coalesced into one, and a reset asked for in
        // between is still honoured through _heightPendingReset.
        if (_heightEnforcePending)
        {
            return;
        }
        _heightEnforcePending = true;
        // Loaded priority defers the work until layout has run, so ActualHeight holds real values.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
        {
            bool reset = _heightPendingReset;
            _heightEnforcePending = false;
            _heightPendingReset = false;
            EnforcePanelHeights(deriveFromLayout: !reset, rawValues: true);
        }));
    }

    private void RootRow_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Changes this class makes itself are ignored, and only one clamp is queued at a time, at
        // Background priority.
        if (_applyingPanelHeights || e.PropertyName != "DockHeight" || _clampScheduled)
        {
            return;
        }
        _clampScheduled = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
        {
            _clampScheduled = false;
            // After a splitter drag, the desired heights are taken from the rows' rendered
            // heights.
            EnforcePanelHeights(deriveFromLayout: true, rawValues: false);
        }));
    }

    /// <summary>
    /// Computes a pixel target for each visible row and writes every row back as a star value equal
    /// to its pixels. The star proportions then match the intended pixel split.
    /// </summary>
    private void EnforcePanelHeights(bool deriveFromLayout, bool rawValues = false)
    {
        if (_applyingPanelHeights)
        {
            return;
        }
        try
        {
            var root = MainDockingManager.Layout?.RootPanel;
            if (root == null || root.Orientation != Orientation.Vertical)
            {
                return;
            }
            // Pencere minimize edilirken ActualHeight 0'a düşebilir; bu durumda satır
            // yükseklikleri hesaplanmaz.
            double layoutHeight = MainDockingManager.LayoutRootPanel?.ActualHeight ?? 0;
            // A minimized or collapsed window can report a height below the top-row minimum;
            // nothing is changed then, so the desired heights survive.
            if (layoutHeight < TopRowMinHeight)
            {
                return;
            }
            var rows = root.Children.Cast<ILayoutElement>().Where(IsRowVisible).ToList();
            if (rows.Count < 2)
            {
                return;
            }
            // Splitters are subtracted from the height. Example: 900 px, 3 rows and a 6 px
            // splitter leave 888 px for the rows.
            double rowsSpace = layoutHeight - (rows.Count - 1) * MainDockingManager.GridSplitterHeight;
            double fixedHeight = rows
                .Select(GetDockHeight)
                .Where(h => h.HasValue && h!.Value.IsAbsolute)
                .Sum(h => h!.Value.Value);
            double starSum = rows
                .Select(GetDockHeight)
                .Where(h => h.HasValue && h!.Value.IsStar)
                .Sum(h => h!.Value.Value);
            double starSpace = Math.Max(0, rowsSpace - fixedHeight);
            var pixels = new Dictionary<ILayoutElement, double>();
            double limitedTotal = 0;
            foreach (var row in rows)
            {
                var kind = GetLimitedRowKind(row);
                if (kind == null)
                {
                    continue;
                }
                double minHeight = kind == "top" ? TopRowMinHeight : TimelineMinHeight;
                double defaultHeight = kind == "top" ? TopRowDefaultHeight : TimelineDefaultHeight;
                // With rawValues, the stored DockHeight is used and replaced by the default when
                // missing or below the minimum; otherwise the rendered height is used. Either
                // value is clamped into [min, default]. Example: min 150, default 300 and a stored
                // 80 give 300.
                if (deriveFromLayout)
                {
                    var current = GetDockHeight(row);
                    double previousHeight = current?.Value ?? defaultHeight;
                    if (rawValues && previousHeight < minHeight)
                    {
                        previousHeight = defaultHeight;
                    }
                    double derived = Math.Clamp(rawValues ? previousHeight : GetCurrentRowHeight(row), minHeight, defaultHeight);
                    if (kind == "top") _desiredTopRowHeight = derived; else _desiredTimelineHeight = derived;
                }
                // The desired height is clamped again, so a value set elsewhere cannot escape the
                // range, and the row's minimum is set to match.
                double target = Math.Clamp(kind == "top" ? _desiredTopRowHeight : _desiredTimelineHeight, minHeight, defaultHeight);
                pixels[row] = target;
                limitedTotal += target;
                SetDockMinHeight(row, minHeight);
            }
            if (pixels.Count == 0)
            {
                return;
            }
            var unlimited = rows.Where(IsUnlimitedRow).ToList();
            // Space left after the limited rows goes to the unlimited rows, never less than 120
            // px, split by their current heights with at least 30 each. Example: 888 − 500 = 388,
            // and rows at 300 and 100 get 291 and 97.
            double freeHeight = rowsSpace - limitedTotal;
            if (unlimited.Count > 0)
            {
                freeHeight = Math.Max(freeHeight, 120);
                double unlimitedTotal = unlimited.Sum(GetCurrentRowHeight);
                foreach (var row in unlimited)
                {
                    double weight = unlimitedTotal > 0 ? GetCurrentRowHeight(row) / unlimitedTotal : 1.0 / unlimited.Count;
                    pixels[row] = Math.Max(30, freeHeight * weight);
                }
            }
            // The flag is cleared in finally, so an exception while writing cannot leave later
            // enforcements blocked.
            _applyingPanelHeights = true;
            try
            {
                foreach (var row in rows)
                {
                    // Targets are rounded to 0.1, and rows already within 0.5 of their target are
                    // not touched, which avoids needless DockHeight change events.
                    var target = new GridLength(Math.Round(pixels[row], 1), GridUnitType.Star);
                    var current = GetDockHeight(row);
                    if (current != null && current.Value.IsStar && Math.Abs(current.Value.Value - target.Value) <= 0.5)
                    {
                        continue;
                    }
                    SetDockHeight(row, target);
                }
            }
            finally
            {
                _applyingPanelHeights = false;
            }
        }
        catch (Exception ex)
        {
            Core.Logging.AppLog.Warn(ex, "Panel yükseklik sınırları uygulanamadı.");
        }
    }

    /// <summary>
    /// Only visible anchorables count. A row is "top" when all of them are program or kontrol,
    /// "timeline" when all are timeline, and otherwise null.
    /// </summary>
    private static string? GetLimitedRowKind(ILayoutElement element)
    {
        if (element is not ILayoutContainer container)
        {
            return null;
        }
        var ids = container.Descendents().OfType<LayoutAnchorable>()
            .Where(a => !a.IsHidden).Select(a => a.ContentId ?? "").ToList();
        if (ids.Count == 0)
        {
            return null;
        }
        if (ids.All(id => id == "program" || id == "kontrol"))
        {
            return "top";
        }
        return ids.All(id => id == "timeline") ? "timeline" : null;
    }

    // Gizli kalmış satır/sekme boş alan yemesin: yalnız gerçekten görünür satırlar paylaşılır.
    private static bool IsRowVisible(ILayoutElement element)
    {
        // Any element type other than these three counts as not visible and takes no share of the
        // height.
        switch (element)
        {
            case LayoutPanel panel: return panel.IsVisible;
            case LayoutAnchorablePane pane: return pane.IsVisible;
            case LayoutAnchorablePaneGroup group: return group.IsVisible;
            default: return false;
        }
    }
}
