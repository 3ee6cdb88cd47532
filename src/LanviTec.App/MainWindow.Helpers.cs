/*
 * Holds helpers used by the main window's other parts: engine commands for program play and pause,
 * outputs, streams and multi-recording, dock-panel visibility tracking, the busy overlay, window
 * placement, subtitles, as-run closing, timeline data, preview-time smoothing and main/backup
 * redundancy. Most engine work is a text command such as "PLAY 1-10" or "ADD 1-port STREAM" sent
 * through _engine.SendAsync, whose reply is checked with IsEngineSuccess. Pause state is shared:
 * _elapsedBeforePause and _currentPlayStartTime feed GetCurrentElapsed, which pause, resume,
 * outage handling, the timeline and preview smoothing all use. Channel 6, the clean program feed,
 * is opened on demand and cleared only when CleanFeedInUse reports no remaining user.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using AvalonDock.Layout;
using LanviTec.App.Controls;
using LanviTec.App.Core.Engine;
using LanviTec.App.Core.Logging;
using LanviTec.App.Core.Playout;
using LanviTec.App.Helpers;
using LanviTec.App.Models;
using LanviTec.App.Services;
using LanviTec.App.Views.Common;

namespace LanviTec.App;

// Ana pencerenin diğer parçalarda çağrılıp hiçbirinde yazılmamış yardımcıları.
public partial class MainWindow
{
    // ---------------- Sabitler ----------------
    private const int KjPreviewActionSafeLayer = EngineLayers.ActionSafePreview, KjUserLayerStart = EngineLayers.UserKjStart;
    private const double KjVideoFps = 25, KjVideoPreviewFps = 25, KjVideoEndMarginSeconds = 0.2;
    /// <summary>8. kanalda yeniden algılama katmanı (8-24).</summary>
    private const int RedetectLayer = 24;
    /// <summary>Canlı kaynak deneme katmanı (8-48).</summary>
    private const int LiveProbeLayer = 48;
    /// <summary>Web girişinin 7. kanaldaki katmanı (7-20).</summary>
    private const int WebInputLayer = 20;
    /// <summary>YouTube ısıtma havuzunun ilk katmanı.</summary>
    private const int YouTubeWarmLayer = 200;
    private const int UnwarmedLayer = -1, StreamStallSeconds = 15, DubLayer = 75, FrostedGlassKjPoolStart = 630;
    /// <summary>
    /// Consumer port numbers on engine channels. MulticorderPort is used as the same port on every
    /// recorded channel (1-1200, 6-1200 and so on), so stopping needs one REMOVE per recorded
    /// channel.
    /// </summary>
    private const int PreviewScreenPort = 900, DetachedScreenPort = 901, VirtualCameraPort = 902, OmtOutputPort = 903, LivePreviewConsumer = 904, PlanKayitPortTaban = 1100, MulticorderPort = 1200;
    private const int ProgramMediaAccessCheckIntervalMs = 1000, PromoCacheVideoWidth = 1920, PromoCacheVideoHeight = 1080;
    /// <summary>
    /// 2 × 1024 × 1024 = 2,097,152 bytes.
    /// </summary>
    private const long MaxLogBytesToShow = 2 * 1024 * 1024;
    private const double PreparedSwitchLeadSeconds = 0.1, RedundancyStartLag = 0.3, SabitBaslangicOncuSn = 1;
    private const double TopRowDefaultHeight = 317, TopRowMinHeight = 200, TimelineDefaultHeight = 170, TimelineMinHeight = 100;
    private const string OmtPrefix = "omt:", NdiCategoryColor = "#3A78B8", DecklinkCategoryColor = "#8E44AD", DecklinkPlaceholder = "Kart seçin";
    private const string PromoTypeRepeatStart = "repeat_start", PromoTypeRepeatEnd = "repeat_end", PromoTypeUpNext = "up_next", PromoTypeInVideo = "in_video";
    /// <summary>
    /// Built again on every read from AppPaths.LogsDirectory; InitializeSystemPanel passes it to
    /// AsRunLog.
    /// </summary>
    private static string AsRunDirectory => Path.Combine(AppPaths.LogsDirectory, "yayin-kaydi");

    /// <summary>
    /// Ticks every 5 seconds. The tick handler is attached only when at least one extra stream
    /// target was started, and StopExtraStreamTargetsAsync stops it.
    /// </summary>
    private readonly DispatcherTimer _extraStreamTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// As-run state for the item currently open in the log: CloseAsRunItem uses the open time and
    /// the loudness sum and count for the finished record, then resets all four for the next item.
    /// </summary>
    private PlaylistItem? _asRunOpenItem;
    private DateTime _asRunOpenedAt;
    private double _asRunLufsSum;
    private int _asRunLufsCount;
    /// <summary>
    /// _subCuesFor is the item whose cues are loaded; clearing it makes the next ProcessSubtitles
    /// call reload the cues even for the same item.
    /// </summary>
    private PlaylistItem? _subCuesFor;
    /// <summary>
    /// The last text sent to the subtitle layer. Repeating the same text, or sending null twice in
    /// a row, does not reach the engine again.
    /// </summary>
    private string? _subShownText;
    /// <summary>
    /// The item the timeline last saw as current and when it started; when the current item
    /// changes, these two values become a past clip ending at that moment.
    /// </summary>
    private PlaylistItem? _timelineLastItem;
    private DateTime _timelineLastStart;

    [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr hWnd, out NativeRect rect);
    [DllImport("user32.dll")] private static extern bool PrintWindow(IntPtr hWnd, IntPtr hdc, uint flags);

    /// <summary>
    /// A null reply is passed on as an empty string, so engine calls that return no text can be
    /// checked without a separate null test.
    /// </summary>
    private static bool IsEngineSuccess(string? reply) => Amcp.IsSuccess(reply ?? "");

    /// <summary>
    /// Freezing makes the brush immutable, which lets WPF share it across threads and skip change
    /// tracking.
    /// </summary>
    private static SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Only the trial-ended licence status removes full access; every other status counts as full
    /// access.
    /// </summary>
    private bool HasFullAccess() => Core.Lisanslama.Lisans.Durum != Selvabex.Lisanslama.LisansDurumu.DenemeBitti;

    /// <summary>
    /// Searches depth-first: each child is tested and then its whole subtree before the next
    /// sibling, and the first match wins. The result is null when nothing in the tree has type T.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T found) return found;
            if (FindVisualChild<T>(child) is { } deeper) return deeper;
        }
        return null;
    }

    /// <summary>
    /// Uses the selected ComboBoxItem's content when there is one, and otherwise the editable Text.
    /// Whitespace-only text gives the fallback, and any other result is trimmed.
    /// </summary>
    private static string GetComboBoxText(ComboBox box, string fallback)
    {
        var text = (box.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? box.Text;
        return string.IsNullOrWhiteSpace(text) ? fallback : text.Trim();
    }

    /// <summary>
    /// The match ignores case. When no item matches, a new item is appended and selected, so a
    /// later call with the same text reuses that item instead of adding another.
    /// </summary>
    private static void SelectComboBoxText(ComboBox box, string text)
    {
        var item = box.Items.OfType<ComboBoxItem>().FirstOrDefault(i => string.Equals(i.Content?.ToString(), text, StringComparison.OrdinalIgnoreCase));
        if (item == null) box.Items.Add(item = new ComboBoxItem { Content = text });
        box.SelectedItem = item;
    }

    // ---------------- Meşgul göstergesi ----------------
    private void ShowGlobalBusy(string title, string message, double percent)
    {
        GlobalBusyTitleText.Text = title;
        GlobalBusyOverlay.Visibility = Visibility.Visible;
        UpdateGlobalBusy(message, percent);
    }

    private void UpdateGlobalBusy(string message, double percent)
    {
        // Calls from other threads are queued with BeginInvoke and return at once without waiting
        // for the UI update.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => UpdateGlobalBusy(message, percent));
            return;
        }
        // Sabit bir başlık iletisi varsa adım iletisi onun altında gösterilir.
        GlobalBusyMessageText.Text = _globalBusyFixedMessage == null || _globalBusyFixedMessage == message ? message : _globalBusyFixedMessage + "\n" + message;
        // Out-of-range values are clamped, so 120 shows as 100 and -5 as 0.
        GlobalBusyProgressBar.Value = Math.Clamp(percent, 0, 100);
    }

    private void HideGlobalBusy()
    {
        // The fixed message is cleared here so the next ShowGlobalBusy call starts with plain step
        // messages.
        _globalBusyFixedMessage = null;
        GlobalBusyOverlay.Visibility = Visibility.Collapsed;
    }

    private void ReportRefreshProgress(string message, double percent)
    {
        // Updates the overlay only while it is visible, so background refresh progress never opens
        // it.
        if (GlobalBusyOverlay.Visibility == Visibility.Visible) UpdateGlobalBusy(message, percent);
    }

    // ---------------- Pencere yerleşimi ve arayüz ayarları ----------------
    private static string WindowPlacementFile => Path.Combine(AppPaths.DataRoot, "pencere-konumu.json");

    private void RestoreWindowPlacement()
    {
        try
        {
            if (!File.Exists(WindowPlacementFile)) return;
            var p = JsonSerializer.Deserialize<double[]>(File.ReadAllText(WindowPlacementFile));
            // The file must hold exactly [left, top, width, height, maximized]; anything else, or
            // a width or height under 200, leaves the current placement unchanged. For example,
            // [100, 50, 1280, 720, 1] places the window and then maximizes it.
            if (p is not { Length: 5 } || p[2] < 200 || p[3] < 200) return;
            (Left, Top, Width, Height) = (p[0], p[1], p[2], p[3]);
            if (p[4] == 1) WindowState = WindowState.Maximized;
        }
        catch (Exception ex) { AppLog.Debug("Pencere konumu okunamadı: " + ex.Message); }
    }

    private void SaveWindowPlacement()
    {
        try
        {
            // RestoreBounds keeps the normal-state size while the window is maximized; the current
            // Left, Top, Width and Height are used only when it is empty. The fifth value is 1
            // when maximized and 0 otherwise.
            var r = RestoreBounds.IsEmpty ? new Rect(Left, Top, Width, Height) : RestoreBounds;
            Core.IO.AtomicFile.WriteAllText(WindowPlacementFile,
                JsonSerializer.Serialize(new[] { r.Left, r.Top, r.Width, r.Height, WindowState == WindowState.Maximized ? 1 : 0 }));
        }
        catch (Exception ex) { AppLog.Debug("Pencere konumu kaydedilemedi: " + ex.Message); }
    }

    private void NormalizeUiCustomizationSettings()
    {
        // Creates the settings object when it is missing, then passes each value to ClampDouble
        // with its range: font scale 0.8–1.4, card scale 0.5–2, row height 24–120.
        var ui = _appSettings.UiCustomization ??= new UiCustomizationSettings();
        ui.MainFontScale = ClampDouble(ui.MainFontScale, 0.8, 1.4);
        ui.MediaCardScale = ClampDouble(ui.MediaCardScale, 0.5, 2);
        ui.PlaylistRowHeight = ClampDouble(ui.PlaylistRowHeight, 24, 120);
    }

    private void ApplyUiCustomizationSettings()
    {
        // Reads UiCustomization without a null check, so NormalizeUiCustomizationSettings has to
        // run before this to create it.
        var ui = _appSettings.UiCustomization;
        _showMillisecondsInCounters = ui.ShowMilliseconds;
        _mediaCardScale = ui.MediaCardScale;
        _playlistRowHeight = ui.PlaylistRowHeight;
        PlaylistDataGrid.RowHeight = _playlistRowHeight;
        _mainFontScale = ui.MainFontScale;
        ApplyFontScaleRecursive(this, _mainFontScale);
    }

    private void EnsureSmartSymbolFiles() =>
        SmartSymbols.EnsureDefaultFiles(Path.Combine(AppContext.BaseDirectory, "assets", SmartSymbols.DefaultFolderName),
            SmartSymbols.DefaultFolder(AppPaths.ProgramDataRoot));

    // ---------------- Panel düzeni ----------------
    private IEnumerable<LayoutAnchorable> AllPanels() =>
        MainDockingManager.Layout?.Descendents().OfType<LayoutAnchorable>() ?? Enumerable.Empty<LayoutAnchorable>();

    private LayoutAnchorable? FindPanel(string id) => AllPanels().FirstOrDefault(a => a.ContentId == id);

    private void Select(string id)
    {
        // A hidden panel is not selected, so this never reveals a panel the user closed.
        if (FindPanel(id) is { IsHidden: false } panel) panel.IsSelected = true;
    }

    /// <summary>
    /// Maps a panel id to the source mode its add button uses; any panel without a source list
    /// gives null, and then the mode is left unchanged.
    /// </summary>
    private static LeftPanelMode? ModeForPanel(string? id) => id switch
    {
        "medya" => LeftPanelMode.Media,
        "kamera" => LeftPanelMode.Camera,
        "ndi" => LeftPanelMode.Ndi,
        "playlistler" => LeftPanelMode.Playlist,
        "web" => LeftPanelMode.Web,
        _ => null
    };

    /// <summary>Panel gizli değil ve bölmesinde seçili sekme ise görünürdür. Kaldırılan "web" paneli artık
    /// GİRİŞLER panelinin Web sekmesidir.</summary>
    private bool IsPanelShown(string id)
    {
        // The web entry has no panel of its own: it counts as shown when the inputs tab is Web and
        // the "ndi" panel is shown, which is a single level of recursion.
        if (id == "web") return _inputsTab == InputsTab.Web && IsPanelShown("ndi");
        return FindPanel(id) is { IsHidden: false, IsSelected: true };
    }

    private bool IsKjPanelShown() => IsPanelShown("kj");

    // Otomatik gizleme kenarları bu yerleşimde yok (AvalonDock yerine geçen düzen yalnız bölmeleri gösterir).
    private void ApplyAutoHideSizes() { }
    private void AttachAutoHideWatcher() { }

    private void AttachPanelEvents()
    {
        var root = MainDockingManager.Layout;
        if (root == null) return;
        // Removing the handler before adding it keeps repeated calls from subscribing twice. Panes
        // created after this runs are hooked only when it is called again.
        root.Updated -= DockLayout_Changed;
        root.Updated += DockLayout_Changed;
        foreach (var pane in root.Descendents().OfType<LayoutAnchorablePane>())
        {
            pane.PropertyChanged -= DockLayout_Changed;
            pane.PropertyChanged += DockLayout_Changed;
        }
        // The forced first pass records the initial shown state of every required panel.
        DockLayout_Changed(null, EventArgs.Empty);
    }

    /// <summary>Bir panel görünür ya da görünmez olunca kaynak kipini, ekleme hedefini ve önizlemeleri günceller.</summary>
    private async void DockLayout_Changed(object? sender, EventArgs e)
    {
        // Only changes recorded in _panelShownState trigger work. An id seen for the first time
        // counts as a change, and a panel that just became hidden only has its new state stored.
        foreach (var id in RequiredPanelIds)
        {
            bool shown = IsPanelShown(id);
            if (_panelShownState.TryGetValue(id, out var was) && was == shown) continue;
            _panelShownState[id] = shown;
            if (!shown) continue;
            // When the inputs panel appears while its Web tab is active, the mode becomes Web
            // rather than NDI.
            if (ModeForPanel(id) is { } mode) _leftPanelMode = mode == LeftPanelMode.Ndi && _inputsTab == InputsTab.Web ? LeftPanelMode.Web : mode;
            if (id is "liste-yap" or "yayin-listesi") UpdatePlaylistAddTarget(id);
            if (id == "playlistler") LoadSavedPlaylists();
            try
            {
                // Preview screens 2 (inputs) and 3 (camera) are reopened when their panel becomes
                // visible; a failure is logged at debug level and the loop goes on to the next
                // panel.
                if (id == "ndi" && IsPreviewScreenSuspended(2)) await ResumePreviewScreenAsync(2);
                if (id == "kamera" && IsPreviewScreenSuspended(3)) await ResumePreviewScreenAsync(3);
            }
            catch (Exception ex) { AppLog.Debug("Önizleme açılamadı: " + ex.Message); }
        }
        UpdatePlaylistAddTarget(null);
        // Hidden previews are suspended only with a live engine connection and not during startup.
        if (_engine.IsConnected && !_isAppInitializing) await SuspendHiddenPreviewScreensAsync();
        ScheduleDockLayoutSave();
    }

    private static GridLength? GetDockHeight(ILayoutElement row) => (row as ILayoutPositionableElement)?.DockHeight;

    private static void SetDockHeight(ILayoutElement row, GridLength height)
    {
        if (row is ILayoutPositionableElement p) p.DockHeight = height;
    }

    private static void SetDockMinHeight(ILayoutElement row, double height)
    {
        if (row is ILayoutPositionableElement p) p.DockMinHeight = height;
    }

    private static bool IsUnlimitedRow(ILayoutElement row) => GetLimitedRowKind(row) == null;

    /// <summary>Kök panel ızgarasında satırın şu anki yüksekliği (satırlar arasında ayırıcılar vardır).</summary>
    private double GetCurrentRowHeight(ILayoutElement row)
    {
        var grid = MainDockingManager.LayoutRootPanel;
        var rows = MainDockingManager.Layout?.RootPanel?.Children.Where(IsRowVisible).ToList();
        int index = rows?.IndexOf(row) ?? -1;
        // Splitters sit between the root rows, so visible row i is grid row i × 2; the third
        // visible row (index 2) reads RowDefinitions[4]. The height is 0 when there is no grid,
        // the row is not visible or the index is out of range.
        return grid != null && index >= 0 && index * 2 < grid.RowDefinitions.Count ? grid.RowDefinitions[index * 2].ActualHeight : 0;
    }

    /// <summary>Kaynak listelerinde boş alana tıklamak seçimi kaldırır.</summary>
    private void InitializeSelectionCleanup()
    {
        foreach (var list in new Selector[] { MediaListBox, SavedPlaylistListBox, PlaylistBuilderDataGrid })
        {
            list.PreviewMouseDown += (_, e) =>
            {
                // Only clicks that land outside every list item, data grid row and scrollbar clear
                // the selection.
                if (FindVisualAncestor<ListBoxItem>(e.OriginalSource as DependencyObject) == null
                    && FindVisualAncestor<DataGridRow>(e.OriginalSource as DependencyObject) == null
                    && FindVisualAncestor<ScrollBar>(e.OriginalSource as DependencyObject) == null)
                {
                    // The data grid is a MultiSelector and is handled first; list boxes are
                    // cleared through their own UnselectAll.
                    if (list is MultiSelector m) m.UnselectAll(); else if (list is ListBox l) l.UnselectAll();
                }
            };
        }
    }

    private void ClearSelectionsAfterAdd()
    {
        MediaListBox.UnselectAll();
        SavedPlaylistListBox.UnselectAll();
    }

    private void ScrollBuilderTo(PlaylistItem item)
    {
        // ReferenceEquals finds the row for this exact instance, so an equal-looking copy
        // elsewhere in the builder is not scrolled to.
        var row = _builderRows.FirstOrDefault(r => ReferenceEquals(r.Item, item));
        if (row != null) PlaylistBuilderDataGrid.ScrollIntoView(row);
    }

    // ---------------- Kaynak panelleri ----------------
    /// <summary>Kaynak panellerinin "Listeye Ekle" / "Aç" düğmeleri: kipi düğmenin paneline göre seçip
    /// yayın listesine ya da hazırlanan listeye ekler.</summary>
    private async void AddFromSourcePanelButton_Click(object sender, RoutedEventArgs e)
    {
        // The mode is chosen by which button raised the click: camera, inputs (Web or NDI by tab),
        // saved-playlist open, and anything else means media. The added items go to the playlist
        // builder when that is the target, otherwise to the on-air playlist.
        _leftPanelMode = sender == CameraAddButton ? LeftPanelMode.Camera
            : sender == InputsAddButton ? (_inputsTab == InputsTab.Web ? LeftPanelMode.Web : LeftPanelMode.Ndi)
            : sender == PlaylistOpenButton ? LeftPanelMode.Playlist
            : LeftPanelMode.Media;
        if (IsPlaylistBuilderTarget())
            await AddSelectedSourceToPlaylistBuilderAsync();
        else
            AddSelectedMediaToPlaylistButton_Click(sender, e);
    }

    private async Task SwitchInputsTabAsync(InputsTab tab)
    {
        // The tab is stored and saved, the visuals updated and the mode set before any preview
        // work, so the awaited preview calls already see the new tab.
        _inputsTab = tab;
        SaveInputsTab();
        ApplyInputsTabVisual();
        _leftPanelMode = tab == InputsTab.Web ? LeftPanelMode.Web : LeftPanelMode.Ndi;
        if (tab == InputsTab.Web)
            await ShowWebPreviewAsync();
        else
        {
            await HideWebPreviewAsync();
            // Leaving Web refills the source combo and keeps the source that was selected before,
            // when it still exists.
            PopulateLiveSourceCombo((NdiSourceComboBox.SelectedItem as NdiSourceItem)?.EngineUri);
        }
    }

    private void ApplyInputsTabVisual()
    {
        _applyingInputsTab = true;
        try
        {
            foreach (var rb in new[] { InputsTabNdi, InputsTabOmt, InputsTabNetwork, InputsTabWeb })
                rb.IsChecked = Equals(rb.Tag, _inputsTab.ToString());
            // NDI and OMT share one combo box; PopulateLiveSourceCombo filters its contents by
            // tab.
            NdiSourceComboBox.Visibility = _inputsTab is InputsTab.Ndi or InputsTab.Omt ? Visibility.Visible : Visibility.Collapsed;
            InputsNetworkPanel.Visibility = _inputsTab == InputsTab.Network ? Visibility.Visible : Visibility.Collapsed;
            InputsWebPanel.Visibility = _inputsTab == InputsTab.Web ? Visibility.Visible : Visibility.Collapsed;
            InputsDurationTextBox.Visibility = IsLiveSourceTab(_inputsTab) ? Visibility.Visible : Visibility.Collapsed;
        }
        finally
        {
            _applyingInputsTab = false;
        }
    }

    /// <summary>NDI ya da OMT sekmesine göre kaynak listesini doldurur, önceki seçimi korur.</summary>
    private void PopulateLiveSourceCombo(string? selectedUri)
    {
        // The OMT tab lists only OMT entries from the cache and every other tab lists only the
        // rest. The previous URI stays selected when present, otherwise the first entry is
        // selected, and the placeholder shows when the list is empty.
        var list = _liveSourceCache.Where(s => s.IsOmt == (_inputsTab == InputsTab.Omt)).ToList();
        NdiSourceComboBox.ItemsSource = list;
        NdiSourceComboBox.SelectedItem = list.FirstOrDefault(s => s.EngineUri == selectedUri) ?? list.FirstOrDefault();
        NdiPreviewPlaceholderText.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task<List<NdiSourceItem>> GetNdiSourcesFromEngineAsync()
    {
        // The reply to "NDI LIST" is parsed first, then the OMT sources are appended, so callers
        // get both kinds in one list.
        var list = ParseNdiListResponse(await _engine.SendAsync("NDI LIST"));
        list.AddRange(await GetOmtSourcesFromEngineAsync());
        return list;
    }

    /// <summary>
    /// An OMT source is ours when its name equals OmtOutputName. An NDI source must match both this
    /// machine's name and the configured output name, which falls back to a fixed default when
    /// there are no NDI output settings. All comparisons ignore case.
    /// </summary>
    private bool IsOwnNdiOutput(NdiSourceItem s) => s.IsOmt
        ? string.Equals(s.OmtName, OmtOutputName, StringComparison.OrdinalIgnoreCase)
        : string.Equals(s.ComputerName, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
          && string.Equals(s.SourceName, _appSettings.NdiOutput?.Name ?? "selvabexTV Onair", StringComparison.OrdinalIgnoreCase);

    private int GetSelectedDecklinkDeviceNumber() => DeviceNumberOf(DecklinkSourceComboBox.SelectedItem);

    private string GetSelectedDecklinkFormat() => (DecklinkFormatComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";

    /// <summary>
    /// Joins every digit in the text and parses the result, so "Device 2" gives 2 and "A1B2" gives
    /// 12. No digits, a zero, or a number too long for int all give 1.
    /// </summary>
    internal static int ParseDecklinkDeviceNumber(string? source) =>
        int.TryParse(new string((source ?? "").Where(char.IsDigit).ToArray()), out var n) && n > 0 ? n : 1;

    /// <summary>
    /// The embed is tried only when the preview is not already in place.
    /// </summary>
    private bool TryEmbedNdiPreviewScreen(bool showMessage) =>
        IsNdiPreviewScreenReady() || TryEmbedChannelScreen(2, NdiPreviewHostPanel, ref _embeddedNdiPreviewWindowInfo, showMessage);

    private bool TryEmbedDecklinkPreviewScreen(bool showMessage) =>
        IsDecklinkPreviewScreenReady() || TryEmbedChannelScreen(3, DecklinkPreviewHostPanel, ref _embeddedDecklinkPreviewWindowInfo, showMessage);

    private static bool TryEmbedChannelScreen(int channel, System.Windows.Forms.Panel host, ref EmbeddedWindowInfo? info, bool showMessage)
    {
        try
        {
            // info is cleared first so a failed attempt leaves no stale window. The channel lookup
            // comes first, and the three title prefixes are tried in order only while no handle
            // has been found.
            info = null;
            IntPtr handle = WindowEmbedder.FindPreviewWindowByChannel(channel);
            foreach (var title in new[] { $"Screen consumer [{channel}", $"Screen Consumer [{channel}", $"consumer [{channel}" })
                if (handle == IntPtr.Zero) handle = WindowEmbedder.FindEngineScreenWindowByTitle(title);
            if (handle == IntPtr.Zero)
            {
                if (showMessage) AppMessageBox.Show($"Önizleme penceresi bulunamadı (kanal {channel}).", "Önizleme");
                return false;
            }
            info = WindowEmbedder.EmbedWindow(handle, host);
            return true;
        }
        catch (Exception ex)
        {
            if (showMessage) AppMessageBox.Show("Önizleme ekranı yerleştirilemedi:\n" + ex.Message, "Önizleme");
            return false;
        }
    }

    /// <summary>Kapatılmış bir önizleme ekranını yeniden açar ve panele yerleştirir.</summary>
    private async Task ResumePreviewScreenAsync(int channel)
    {
        // Only suspendable channels with a live engine connection are handled. The gate serializes
        // this with other preview-screen changes, and the suspended set is checked again inside
        // it.
        if (!IsSuspendablePreviewChannel(channel) || !_engine.IsConnected) return;
        await _previewScreenGate.WaitAsync();
        try
        {
            if (!_suspendedPreviewScreens.Contains(channel)) return;
            string response = await AddPreviewConsumerAsync(channel);
            // On failure the channel stays in the suspended set so a later call can try again. A
            // return inside the try leaves after the finally releases the gate, so no embed is
            // attempted.
            if (!IsEngineSuccess(response))
            {
                AppLog.Warn($"Önizleme ekranı açılamadı (kanal {channel}): {response.Trim()}");
                return;
            }
            _suspendedPreviewScreens.Remove(channel);
        }
        finally
        {
            _previewScreenGate.Release();
        }
        // The embed search runs 300 ms after the consumer is added, outside the gate. Channels
        // other than 2 and 3 go to the media-settings preview.
        await Task.Delay(300);
        _ = channel switch { 2 => TryEmbedNdiPreviewScreen(false), 3 => TryEmbedDecklinkPreviewScreen(false), _ => TryEmbedMediaSettingsPreviewScreen(false) };
    }

    // ---------------- Medya ve listeler ----------------
    private static string GetPlaylistFolder()
    {
        // CreateDirectory does nothing when the folder exists, so callers always get an existing
        // folder.
        Directory.CreateDirectory(AppPaths.PlaylistsDirectory);
        return AppPaths.PlaylistsDirectory;
    }

    private void LoadSavedPlaylists()
    {
        // The list is rebuilt from disk, sorted by path with the current culture and ignoring
        // case. The previously selected file is reselected by full path, and the selection becomes
        // null if that file is gone.
        var selected = (SavedPlaylistListBox.SelectedItem as PlaylistFileItem)?.FullPath;
        _savedPlaylists.Clear();
        foreach (var file in Directory.GetFiles(GetPlaylistFolder(), "*.json").OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase))
            _savedPlaylists.Add(new PlaylistFileItem { FileName = Path.GetFileNameWithoutExtension(file), FullPath = file });
        SavedPlaylistListBox.ItemsSource = _savedPlaylists;
        SavedPlaylistListBox.SelectedItem = _savedPlaylists.FirstOrDefault(p => p.FullPath == selected);
    }

    /// <summary>Seçili kayıtlı listeyi yayın listesine, seçili satırın arkasına ekler.</summary>
    private async void ImportSelectedSavedPlaylist()
    {
        if (SavedPlaylistListBox.SelectedItem is not PlaylistFileItem file) return;
        try
        {
            var document = JsonSerializer.Deserialize<SavedPlaylistDocument>(await File.ReadAllTextAsync(file.FullPath));
            // Items are cloned so the playlist never shares instances with the deserialized
            // document; a null document or a null item list inserts nothing but still refreshes
            // and saves.
            var added = (document?.Items ?? new List<PlaylistItem>()).Select(ClonePlaylistItem).ToList();
            // The insert index is capped at the list length, and it is incremented after each
            // insert so the imported items keep their saved order.
            int index = Math.Min(GetPlaylistInsertIndex(), _playlistItems.Count);
            foreach (var item in added) _playlistItems.Insert(index++, item);
            RefreshPlaylistAfterEdit();
            ClearSelectionsAfterAdd();
            SavePlayoutSessionState();
            // Availability checks run only after the session is saved, and only on the items just
            // added.
            await CheckAddedItemsAsync(added);
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Kayıtlı liste açılamadı.");
            AppMessageBox.Show("Liste açılamadı:\n" + ex.Message, "Hata");
        }
    }

    /// <summary>Listeyi kayıtlı listeler klasörüne adıyla yazar; iptalde ya da hatada null döner.</summary>
    private async Task<string?> SavePlaylistWithNameAsync(List<PlaylistItem> items, string defaultName)
    {
        // Cancelling the dialog returns null before anything is written. The returned name is the
        // chosen file name without its extension.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            InitialDirectory = GetPlaylistFolder(),
            FileName = defaultName,
            DefaultExt = ".json",
            Filter = "Yayın listesi (*.json)|*.json"
        };
        if (dialog.ShowDialog(this) != true) return null;
        var name = Path.GetFileNameWithoutExtension(dialog.FileName);
        try
        {
            var document = new SavedPlaylistDocument { Name = name, Items = items.Select(ClonePlaylistItem).ToList() };
            var json = JsonSerializer.Serialize(document, new JsonSerializerOptions { WriteIndented = true });
            // The JSON is written with AtomicFile on a worker thread, so the UI thread does not
            // block on disk I/O.
            await Task.Run(() => Core.IO.AtomicFile.WriteAllText(dialog.FileName, json, true));
            LoadSavedPlaylists();
            AppLog.Info($"Yayın listesi kaydedildi: {dialog.FileName} ({items.Count} öğe)");
            return name;
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Yayın listesi kaydedilemedi.");
            AppMessageBox.Show("Liste kaydedilemedi:\n" + ex.Message, "Hata");
            return null;
        }
    }

    private void ShowMissingPlaylistFilesDialog(List<MissingPlaylistMediaInfo> missing)
    {
        // Guard against stacking dialogs: a report that arrives while one dialog is open is
        // dropped, and the flag is reset in finally.
        if (_playlistMissingFilesDialogOpen) return;
        _playlistMissingFilesDialogOpen = true;
        try
        {
            // At most 20 paths are listed. With 25 missing files the text shows 20 paths and then
            // a line saying 5 more.
            AppMessageBox.Show("Yayın listesinde erişilemeyen dosyalar var:\n\n" +
                string.Join("\n", missing.Take(20).Select(m => m.MissingPath)) + (missing.Count > 20 ? $"\n… ({missing.Count - 20} dosya daha)" : ""),
                "Eksik Dosyalar", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _playlistMissingFilesDialogOpen = false;
        }
    }

    // ---------------- Yayın (transport) ----------------
    /// <summary>Yayındaki öğenin dosyadaki konumu: duraklatılmışsa sabit, oynuyorsa başlangıçtan bu yana geçen süre eklenir.</summary>
    private TimeSpan GetCurrentElapsed() =>
        _isPaused || _currentPlayStartTime == null ? _elapsedBeforePause : _elapsedBeforePause + (DateTime.Now - _currentPlayStartTime.Value);

    /// <summary>
    /// A non-blank group title is joined with " - ", so group "News" and title "Part 1" give "News
    /// - Part 1"; a null item gives "".
    /// </summary>
    private static string GetPlaylistItemFullDisplayName(PlaylistItem? item) =>
        item == null ? "" : string.IsNullOrWhiteSpace(item.DisplayGroupTitle) ? item.DisplayTitle : item.DisplayGroupTitle + " - " + item.DisplayTitle;

    /// <summary>
    /// Live sources have no file, so they give "" like a missing path; other paths are trimmed.
    /// </summary>
    private string GetPlaylistItemFileSystemPath(PlaylistItem? item) =>
        item == null || IsLiveSourceItem(item) ? "" : (item.FilePath ?? "").Trim();

    private bool CanCheckMediaPath(PlaylistItem? item)
    {
        var path = GetPlaylistItemFileSystemPath(item);
        // Only rooted paths can be checked; relative or empty paths are treated as not checkable.
        return path.Length > 0 && Path.IsPathRooted(path);
    }

    /// <summary>Dosyanın varlığı ayrı iş parçacığında ve süre sınırıyla denetlenir; kopan ağ sürücüsü beklemez.</summary>
    private async Task<bool> IsPlaylistItemMediaAvailableAsync(PlaylistItem? item, int timeoutMs)
    {
        var path = GetPlaylistItemFileSystemPath(item);
        if (path.Length == 0) return false;
        var check = Task.Run(() => File.Exists(path));
        // File.Exists runs on a worker and races a delay. If the delay wins, the result is false
        // even though the check may still finish later in the background, so an unreachable
        // network path costs at most timeoutMs.
        return await Task.WhenAny(check, Task.Delay(timeoutMs)) == check && check.Result;
    }

    private async Task<bool> WaitForMediaConnectionWithDialogAsync(PlaylistItem item, string message)
    {
        while (true)
        {
            var answer = AppMessageBox.Show(message + "\n\n" + GetPlaylistItemFileSystemPath(item) + "\n\nBağlantıyı kontrol edip tekrar denensin mi?",
                "Medyaya Erişilemiyor", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (answer != MessageBoxResult.Yes) return false;
            // The loop asks again until the user answers No (false) or the file is reachable
            // within 3 s (true). A path that cannot be checked returns true after the first Yes.
            if (!CanCheckMediaPath(item) || await IsPlaylistItemMediaAvailableAsync(item, 3000)) return true;
        }
    }

    /// <summary>
    /// The current file position in seconds is passed as the point to resume from after the outage.
    /// </summary>
    private Task HandleNetworkPlaybackFaultAsync(PlaylistItem item, string reason) =>
        EnterMediaOutageAsync(item, GetCurrentElapsed().TotalSeconds, reason);

    /// <summary>Canlı kaynağın program katmanına PLAY komutu.</summary>
    private string BuildProgramPlayCommand(PlaylistItem item)
    {
        // Every live source goes to channel 1 layer 10. Capture-card items use their engine name
        // or a DEVICE/FORMAT spec, web items route channel 8's layer from WebLayerFor, and
        // everything else goes through LiveSourcePlayArgs.
        if (IsDecklinkPlaylistItem(item))
            return "PLAY 1-10 " + (string.IsNullOrWhiteSpace(item.EngineName) ? $"DECKLINK DEVICE {item.SourceName} FORMAT {NormalizeDecklinkFormat(item.SourceFormat)}" : item.EngineName);
        if (IsWebSourceItem(item))
            return "PLAY 1-10 route://8-" + WebLayerFor(item);
        return "PLAY 1-10 " + LiveSourcePlayArgs(string.IsNullOrWhiteSpace(item.EngineName) ? item.SourceName : item.EngineName);
    }

    private Task<string> PlayOnProgramAsync(PlaylistItem item) => _engine.SendAsync(BuildProgramPlayCommand(item));

    private async Task PauseProgramCoreAsync()
    {
        await _engine.SendAsync("PAUSE 1-10");
        // The elapsed time has to be frozen before the start time is cleared, because
        // GetCurrentElapsed needs the start time. For example, 30 s stored plus 12 s since the
        // start freezes 42 s. If the engine call throws, none of this state changes.
        _elapsedBeforePause = GetCurrentElapsed();
        _currentPlayStartTime = null;
        _isPaused = true;
        SetPauseResumeButton(true);
        SavePlayoutSessionState();
    }

    private async Task ResumeProgramCoreAsync()
    {
        await _engine.SendAsync("RESUME 1-10");
        _currentPlayStartTime = DateTime.Now;
        // The actual start is back-dated by the frozen elapsed time: with 42 s elapsed it becomes
        // 42 s before now, which keeps the timeline's on-air clip aligned.
        _currentActualStartTime = DateTime.Now - _elapsedBeforePause;
        _isPaused = false;
        SetPauseResumeButton(false);
        SavePlayoutSessionState();
    }

    private void SetPauseResumeButton(bool paused) => PauseResumeButton.Content = paused ? "DEVAM" : "DURAKLAT";

    private async void PauseResumeButton_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens when no item is on air or while filler is playing.
        if (_currentPlayingItem == null || _fillerActive) return;
        try
        {
            if (_isPaused) await RunTransportAsync("Devam", ResumeProgramCoreAsync);
            else await RunTransportAsync("Duraklat", PauseProgramCoreAsync);
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Duraklat / devam işlemi hata verdi.");
            ShowAlarm("Duraklat / devam yapılamadı: " + ex.Message, AlarmLevel.Error);
        }
    }

    private void UpdateProgramInfo(PlaylistItem? item)
    {
        ProgramTitleText.Text = item?.DisplayTitle ?? "";
        ProgramFolderNameText.Text = item?.DisplayGroupTitle ?? "";
        // The window title follows the on-air item's full display name, or a bare base title when
        // nothing is on air.
        Title = item == null ? "lanviTec" : "lanviTec — " + GetPlaylistItemFullDisplayName(item);
    }

    /// <summary>Temiz program beslemesi (kanal 6): yalnız program videosu, grafiksiz.</summary>
    private async Task<bool> EnsureCleanProgramFeedAsync()
    {
        if (!_engine.IsConnected) return false;
        // When LayerTimeAsync reports a value for channel 6's program video layer, the feed is
        // taken as already running; otherwise channel 1 layer 10 is routed into 6-10.
        if (await LayerTimeAsync(6, EngineLayers.ProgramVideo) != null) return true;
        return IsEngineSuccess(await _engine.SendAsync("PLAY 6-10 route://1-10"));
    }

    // ---------------- Çıkışlar ----------------
    private async Task CloseExternalExtraPortsAsync()
    {
        // Channel 6 is cleared only when the external ports used it before this call and no other
        // user remains afterwards.
        bool cleanUsed = CleanFeedUsedByExternal;
        // A snapshot is iterated; each failed removal is logged and the loop continues, and the
        // list is cleared even when some removals failed.
        foreach (var (channel, device) in _openedExternalExtraPorts.ToList())
        {
            try { await _engine.SendAsync($"REMOVE {channel} DECKLINK {device}"); }
            catch (Exception ex) { AppLog.Warn(ex, $"Ek çıkış portu {device} kapatılamadı."); }
        }
        _openedExternalExtraPorts.Clear();
        if (cleanUsed && !CleanFeedInUse)
            await _engine.SendQuietAsync("CLEAR 6");
    }

    /// <summary>Temiz program beslemesini (kanal 6) kullanan biri kaldı mı: çoklu kayıt, ek dış port,
    /// konuşma servisi ya da temiz bir plan kaydı.</summary>
    private bool CleanFeedInUse =>
        _multicorderActive || CleanFeedUsedByExternal || _speechOn || _planKayitlari.Values.Any(x => x.Temiz);

    private async Task OpenFullscreenOutputAsync(int monitor)
    {
        // Monitor numbers below 1 become 1. A failed reply throws, with the engine's text in the
        // message.
        var response = await _engine.SendAsync($"ADD 1 SCREEN {Math.Max(1, monitor)} FULLSCREEN");
        if (!IsEngineSuccess(response)) throw new Exception("Tam ekran çıkışı açılamadı: " + response.Trim());
    }

    private async Task CloseFullscreenOutputAsync()
    {
        // Does nothing when no monitor was recorded, and leaves _openedFullscreenMonitor
        // unchanged.
        if (_openedFullscreenMonitor is { } monitor)
            await _engine.SendAsync($"REMOVE 1 SCREEN {Math.Max(1, monitor)}");
    }

    private static bool IsSupportedStreamUrl(string? url) =>
        !string.IsNullOrWhiteSpace(url) && new[] { "rtmp://", "rtmps://", "srt://" }.Any(p => url.Trim().StartsWith(p, StringComparison.OrdinalIgnoreCase));

    /// <summary>Program kanalından bir yayın hedefine STREAM tüketicisi ekleyen komut.</summary>
    private string BuildStreamCommand(int port, string url, string? codec, string? resolution, int? bitrateKbps)
    {
        string c = VideoEncoders.Resolve(codec ?? StreamCfg.Codec);
        // The bitrate is the argument when positive, else the configured value when positive, else
        // 2000 kbps.
        int kbps = bitrateKbps is > 0 ? bitrateKbps.Value : StreamCfg.BitrateKbps > 0 ? StreamCfg.BitrateKbps : 2000;
        // A size such as "1280x720" becomes "scale=1280:720"; anything else, for example "720p",
        // uses the configured resolution filter.
        string scale = resolution != null && System.Text.RegularExpressions.Regex.IsMatch(resolution.Trim(), @"^\d{2,5}x\d{2,5}$")
            ? "scale=" + resolution.Trim().Replace('x', ':') : GetStreamResolutionFilter();
        // Encoders that VideoEncoders.IsNvenc accepts get their arguments from NvencStreamArgs.
        // Others use a buffer of twice the bitrate (4000 kbps gives 8000k) and a GOP of 50 at 25
        // fps, which is one keyframe every 2 s.
        string video = VideoEncoders.IsNvenc(c)
            ? VideoEncoders.NvencStreamArgs(c, kbps, 25, scale)
            : $"-codec:v {c} -preset:v veryfast -tune:v zerolatency -b:v {kbps}k -maxrate:v {kbps}k -bufsize:v {kbps * 2}k -g:v 50 -filter:v fps=25,{scale},format=yuv420p ";
        // SRT targets carry MPEG-TS and every other accepted target carries FLV. Audio is always
        // AAC at 128 kbps and 48 kHz, panned to stereo.
        string format = url.StartsWith("srt://", StringComparison.OrdinalIgnoreCase) ? "mpegts" : "flv";
        return $"ADD 1-{port} STREAM {Amcp.Quote(url)} {video}-codec:a aac -b:a 128k -ar:a 48000 -filter:a \"pan=stereo|c0=c0|c1=c1\" -format {format}";
    }

    /// <summary>Ayarlardaki ek yayın hedeflerini 9002'den başlayan portlarda açar ve denetimi başlatır.</summary>
    private async Task StartExtraStreamTargetsAsync()
    {
        // Existing extra streams are stopped first, so calling this again replaces them rather
        // than adding to them.
        await StopExtraStreamTargetsAsync();
        int port = 9002;
        // Ports are assigned in order to enabled targets with a supported URL only; three targets
        // with the second disabled get ports 9002 and 9003.
        foreach (var target in StreamCfg.ExtraTargets.Where(t => t.Enabled && IsSupportedStreamUrl(t.Url)))
        {
            var s = new ExtraStreamState { Port = port++, Target = target };
            _extraStreams.Add(s);
            await StartExtraStreamAsync(s);
        }
        if (_extraStreams.Count == 0) return;
        // Removing the handler before adding it keeps a restart from attaching it twice. When no
        // target started, the method returned above and the timer stays stopped.
        _extraStreamTimer.Tick -= ExtraStreamTimer_Tick;
        _extraStreamTimer.Tick += ExtraStreamTimer_Tick;
        _extraStreamTimer.Start();
    }

    private async Task StartExtraStreamAsync(ExtraStreamState s)
    {
        var url = (s.Target.Url ?? "").Trim();
        if (!string.IsNullOrWhiteSpace(s.Target.StreamKey)) url = url.TrimEnd('/') + "/" + s.Target.StreamKey.Trim();
        var command = BuildStreamCommand(s.Port, url, string.IsNullOrWhiteSpace(s.Target.Codec) ? null : s.Target.Codec, s.Target.Resolution, s.Target.BitrateKbps);
        var response = await _engine.SendAsync(command);
        // The stall-tracking state is reset whether or not the engine accepted the stream.
        s.LastFrame = null;
        s.Stalls = 0;
        // A failure is only logged, and secrets in the command are masked first.
        if (!IsEngineSuccess(response))
            AppLog.Warn($"Ek yayın hedefi açılamadı ({s.Target.DisplayName}): {response.Trim()} | {Amcp.MaskSecrets(command)}");
    }

    private async Task StopExtraStreamTargetsAsync()
    {
        _extraStreamGeneration++;
        _extraStreamTimer.Stop();
        // Removal errors are ignored so every port gets a REMOVE attempt; the list is cleared
        // afterwards.
        foreach (var s in _extraStreams.ToList())
        {
            try { await _engine.SendAsync($"REMOVE 1-{s.Port}"); } catch { }
        }
        _extraStreams.Clear();
    }

    private async void MulticorderButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_multicorderActive) await StopMulticorderAsync();
            else await StartMulticorderAsync();
        }
        catch (Exception ex)
        {
            AppMessageBox.Show("Çoklu kayıt aç/kapat hatası:\n" + ex.Message, "Hata");
        }
    }

    /// <summary>Çoklu kayıt: ayarlarda seçili her kaynağı (program 1, temiz program 6, kamera 3, NDI 2)
    /// seçili klasörde ayrı bir dosyaya, ayarların codec / bit hızıyla kaydeder.</summary>
    private async Task StartMulticorderAsync()
    {
        var m = _appSettings.Multicorder;
        // Durum önce kapalıya çekilir; klasör hatasında (toparlanmadan yeniden kurulurken de) düğme açık kalmaz.
        _multicorderChannels.Clear();
        _multicorderActive = false;
        SetTopButtonState(MulticorderButton, false);
        if (string.IsNullOrWhiteSpace(m.OutputFolder)) throw new Exception("Çoklu kayıt klasörü seçilmemiş.");
        Directory.CreateDirectory(m.OutputFolder);
        // Kanalın kare hızı; yarım kare hızında bunun yarısı.
        int fps = Math.Max(1, (int)Math.Round(_programChannelFps) / (m.HalfFrameRate ? 2 : 1));
        var hatalar = new List<string>();
        // Sources are tried in the order program, clean program, camera, NDI. Each records on the
        // same port of its own channel to a file named like Program_20240101_120000.mp4.
        foreach (var (kanal, ad, secili) in new[] { (1, "Program", m.RecordProgram), (6, "TemizProgram", m.RecordCleanProgram), (3, "Kamera", m.RecordCamera), (2, "NDI", m.RecordNdi) })
        {
            if (!secili) continue;
            // The clean program needs channel 6 running; if it cannot be started, it is added to
            // the error list and the next source is tried.
            if (kanal == 6 && !await EnsureCleanProgramFeedAsync()) { hatalar.Add(ad); continue; }
            string yol = Path.Combine(m.OutputFolder, $"{ad}_{DateTime.Now:yyyyMMdd_HHmmss}.mp4");
            string cevap = await _engine.SendAsync(BuildRecordFileCommand($"{kanal}-{MulticorderPort}", yol, m.Codec, m.BitrateKbps, fps));
            if (IsEngineSuccess(cevap)) _multicorderChannels.Add(kanal);
            else hatalar.Add($"{ad} ({cevap.Trim()})");
        }
        // The button shows active when any one channel started. When none started, the method
        // throws with the failures, or with a no-source message when nothing was selected. Partial
        // success raises only a warning alarm.
        _multicorderActive = _multicorderChannels.Count > 0;
        SetTopButtonState(MulticorderButton, _multicorderActive);
        if (!_multicorderActive) throw new Exception("Hiçbir kaynak kaydedilemedi: " + (hatalar.Count > 0 ? string.Join(", ", hatalar) : "ayarlarda kaynak seçilmemiş."));
        if (hatalar.Count > 0) ShowAlarm("Çoklu kayıt: kaydedilemeyen kaynak: " + string.Join(", ", hatalar), AlarmLevel.Warning);
        AppLog.Info($"Çoklu kayıt başladı: kanal {string.Join(", ", _multicorderChannels)} → {m.OutputFolder}");
    }

    private async Task StopMulticorderAsync()
    {
        foreach (var kanal in _multicorderChannels.ToList())
        {
            try { await _engine.SendAsync($"REMOVE {kanal}-{MulticorderPort}"); } catch { }
        }
        // The active flag is cleared before CleanFeedInUse is read, because the flag itself counts
        // as a clean-feed user. Channel 6 is cleared only if it was recorded and nothing else
        // still needs it.
        bool temiz = _multicorderChannels.Contains(6);
        _multicorderChannels.Clear();
        _multicorderActive = false;
        if (temiz && !CleanFeedInUse) await _engine.SendQuietAsync("CLEAR 6");
        SetTopButtonState(MulticorderButton, false);
    }

    // Motor yeniden başlayınca eski FILE tüketicileri gitmiştir; açık olan çoklu kayıt yeni dosyalarla yeniden kurulur.
    private Task RestartMulticorderAfterRecoveryAsync() => _multicorderActive ? StartMulticorderAsync() : Task.CompletedTask;

    // ---------------- Dış süreçler ----------------
    private async Task<double> GetPromoBaseMovDurationSecondsAsync()
    {
        var path = _promoOverlaySettings?.BaseMovPath;
        // Gives 0 when no base file is set, when the file is missing, or when probing returns no
        // duration.
        return string.IsNullOrWhiteSpace(path) || !File.Exists(path) ? 0 : await Core.Media.YouTubeLive.ProbeDurationAsync(path) ?? 0;
    }

    private static async Task<bool> RunProcessWithTimeoutAsync(string exe, string arguments, int timeoutSeconds)
    {
        try
        {
            // Runs without a shell or console window. A start failure is caught below, logged and
            // returns false.
            using var process = Process.Start(new ProcessStartInfo(exe, arguments) { UseShellExecute = false, CreateNoWindow = true })!;
            var exited = process.WaitForExitAsync();
            // Exit and timeout race. On timeout the whole process tree is killed, with kill errors
            // ignored, and the result is false.
            if (await Task.WhenAny(exited, Task.Delay(TimeSpan.FromSeconds(timeoutSeconds))) != exited)
            {
                try { process.Kill(entireProcessTree: true); } catch { }
                return false;
            }
            // Success means exit code 0.
            return process.ExitCode == 0;
        }
        catch (Exception ex)
        {
            AppLog.Warn(ex, "Süreç çalıştırılamadı: " + exe);
            return false;
        }
    }

    // ---------------- Alarm, sistem paneli, VU ----------------
    private void InitializeSystemPanel()
    {
        AsRunLog.Directory = AsRunDirectory;
        // Removing the handler before adding it keeps repeated initialization from doubling the
        // ticks.
        _systemPanelTimer.Tick -= SystemPanelTimer_Tick;
        _systemPanelTimer.Tick += SystemPanelTimer_Tick;
        _systemPanelTimer.Start();
        UpdateSystemPanelChrome();
    }

    private void StopSystemPanel() => _systemPanelTimer.Stop();

    /// <summary>
    /// The level callback can arrive off the UI thread, so the update is queued to the dispatcher.
    /// The time of the last signal drives VuDecayTimer_Tick.
    /// </summary>
    private void OscVuMeterService_LevelsChanged(double left, double right) => Dispatcher.BeginInvoke(() =>
    {
        _lastVuSignalTime = DateTime.UtcNow;
        VuLeftProgressBar.Value = left;
        VuRightProgressBar.Value = right;
    });

    /// <summary>Sinyal gelmiyorsa VU çubukları yavaşça sıfıra iner.</summary>
    private void VuDecayTimer_Tick(object? sender, EventArgs e)
    {
        // Bars hold for 300 ms after the last level and then lose 20% per tick: 50 becomes 40,
        // then 32.
        if ((DateTime.UtcNow - _lastVuSignalTime).TotalMilliseconds < 300) return;
        VuLeftProgressBar.Value *= 0.8;
        VuRightProgressBar.Value *= 0.8;
    }

    // ---------------- As-run: öğe kapanışı, ses ortalaması, erişilebilirlik ----------------
    private void AccumulateAsRunLoudness(double momentaryLufs)
    {
        // Loudness is not accumulated when no item is open, for samples at or below -70 LUFS, or
        // for non-finite values.
        if (_asRunOpenItem == null || momentaryLufs <= -70 || !double.IsFinite(momentaryLufs)) return;
        _asRunLufsSum += momentaryLufs;
        _asRunLufsCount++;
    }

    /// <summary>Açık öğeyi kapatır (BİTTİ kaydı ve erişilebilirlik kaydı) ve varsa yeni öğeyi açar.</summary>
    private void CloseAsRunItem(PlaylistItem? next)
    {
        if (_asRunOpenItem is { } prev)
        {
            var now = DateTime.Now;
            var name = GetPlaylistItemFullDisplayName(prev);
            // Duration is the time since the item was opened. The average is sum divided by count
            // with one decimal in invariant culture, so -23 and -25 give "-24.0"; with no samples
            // the note is omitted.
            LogAsRun("BİTTİ", name, prev.CategoryName, (now - _asRunOpenedAt).TotalSeconds, prev.FilePath,
                _asRunLufsCount > 0 ? "Ortalama ses " + (_asRunLufsSum / _asRunLufsCount).ToString("0.0", CultureInfo.InvariantCulture) + " LUFS" : null);
            var mode = SubtitleModeOf(prev);
            // An item counts as subtitled when its mode is not "kapali" and it has an explicit
            // subtitle file or one Subtitles.FindFor finds.
            bool subtitled = mode != "kapali" && (!string.IsNullOrWhiteSpace(prev.SubtitlePath) || Subtitles.FindFor(prev.FilePath) != null);
            // A failed accessibility write is logged and does not stop the next item from being
            // opened.
            try
            {
                AccessibilityLog.Append(AppPaths.LogsDirectory, new AccessibilityRecord(_asRunOpenedAt, now, name, subtitled, mode,
                    prev.SignLanguage, prev.AudioDescription, prev.AgeRating, string.Join(", ", prev.ContentWarnings)));
            }
            catch (Exception ex) { AppLog.Warn(ex, "Erişilebilirlik kaydı yazılamadı."); }
        }
        // The next item is opened even when null, which leaves no item open; the loudness totals
        // start again from zero.
        _asRunOpenItem = next;
        _asRunOpenedAt = DateTime.Now;
        _asRunLufsSum = 0;
        _asRunLufsCount = 0;
    }

    // ---------------- Altyazı ----------------
    /// <summary>Öğenin altyazı kipi; öğede yoksa ayarlardaki kip, o da yoksa "kapali".</summary>
    private string SubtitleModeOf(PlaylistItem item) =>
        string.IsNullOrWhiteSpace(item.SubtitleMode) ? _appSettings.Subtitles?.Mode ?? "kapali" : item.SubtitleMode;

    /// <summary>Canlı altyazıyı gösterir (null kaldırır); süre dolunca dosya altyazısı geri gelir.</summary>
    private void SetLiveCaption(string? text, double seconds, bool fromSpeech = true)
    {
        // Blank text ends the hold at once. Otherwise the hold lasts the given seconds clamped to
        // 1–600, so 0.5 holds 1 s and 900 holds 600 s. The engine update is not awaited.
        _liveCaptionUntil = string.IsNullOrWhiteSpace(text) ? DateTime.MinValue : DateTime.UtcNow.AddSeconds(Math.Clamp(seconds, 1, 600));
        if (!fromSpeech) _captionFromSpeech = false;
        _ = ShowSubtitleTextAsync(text);
    }

    /// <summary>Yayındaki öğenin altyazı dosyasından o anki satırı altyazı katmanına yazar.</summary>
    private void ProcessSubtitles(double elapsedSeconds)
    {
        // File subtitles are suppressed while a live caption hold is active.
        if (DateTime.UtcNow < _liveCaptionUntil) return;
        var item = _currentPlayingItem;
        // Cues are reloaded only when the on-air instance changes or _subCuesFor was cleared. The
        // list is reset first, so a failed load leaves no cues.
        if (!ReferenceEquals(item, _subCuesFor))
        {
            _subCuesFor = item;
            _subCues = new List<SubtitleCue>();
            _subMode = item == null ? "kapali" : SubtitleModeOf(item);
            // A file is looked up only in mode "acik" or "ikisi": an explicit path wins, otherwise
            // the automatic search runs unless AutoFind is explicitly false (a null setting counts
            // as on).
            var path = item == null || _subMode is not ("acik" or "ikisi") ? null
                : !string.IsNullOrWhiteSpace(item.SubtitlePath) ? item.SubtitlePath
                : _appSettings.Subtitles?.AutoFind != false ? Subtitles.FindFor(item.FilePath) : null;
            try { if (path != null && File.Exists(path)) _subCues = Subtitles.Load(path); }
            catch (Exception ex) { AppLog.Warn(ex, "Altyazı okunamadı: " + path); }
        }
        // With no cues, or no cue at this time, null is sent, which clears the subtitle layer.
        var cue = _subCues.Count == 0 ? null : Subtitles.CueAt(_subCues, elapsedSeconds);
        _ = ShowSubtitleTextAsync(cue?.Text);
    }

    private async Task ShowSubtitleTextAsync(string? text)
    {
        text = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        if (text == _subShownText || !_engine.IsConnected) return;
        // The text is recorded before the engine call, so a send that fails is not retried for the
        // same text.
        _subShownText = text;
        _subShown = text != null;
        try
        {
            if (text == null)
            {
                await _engine.SendQuietAsync($"CLEAR 1-{EngineLayers.Subtitle}");
                return;
            }
            var cfg = _appSettings.Subtitles ?? new SubtitleSettings();
            // Position and size come from the settings: the text is centred, lifted BottomPercent
            // from the bottom and drawn at FontSize px. It is HTML-encoded, so markup in a cue is
            // shown as plain text.
            var html = "<html><body style=\"margin:0;background:transparent\"><div style=\"position:absolute;left:0;right:0;bottom:" + cfg.BottomPercent +
                "%;text-align:center\"><span style=\"font:" + cfg.FontSize + "px Arial;color:#fff;background:rgba(0,0,0,.6);padding:4px 12px;white-space:pre-line\">" +
                WebUtility.HtmlEncode(text) + "</span></div></body></html>";
            var file = Path.Combine(AppPaths.DataRoot, "altyazi.html");
            // The same file under DataRoot is overwritten for every new line and then played on
            // the subtitle layer through its file URI.
            await File.WriteAllTextAsync(file, html, Encoding.UTF8);
            await _engine.SendAsync($"PLAY 1-{EngineLayers.Subtitle} [HTML] {Amcp.Quote(new Uri(file).AbsoluteUri)}");
        }
        catch (Exception ex) { AppLog.Debug("Altyazı gösterilemedi: " + ex.Message); }
    }

    // ---------------- Zaman çizelgesi ----------------
    private void InitializeTimeline()
    {
        _timelineTimer.Interval = TimeSpan.FromSeconds(1);
        // Unlike InitializeSystemPanel, this adds the tick handler without removing it first, so
        // each call adds one more refresh per tick.
        _timelineTimer.Tick += (_, _) => RefreshTimeline();
        _timelineTimer.Start();
    }

    /// <summary>Oynamış, yayındaki ve sıradaki öğeleri çizelgeye verir.</summary>
    private void RefreshTimeline()
    {
        // Filler counts as no current item, so the filler stretch is not shown as a clip.
        var current = _fillerActive ? null : _currentPlayingItem;
        if (!ReferenceEquals(current, _timelineLastItem))
        {
            if (_timelineLastItem != null)
                _timelineHistory.Add(new TimelineClip { Key = RuntimeHelpersHash(_timelineLastItem), Title = _timelineLastItem.DisplayTitle, Group = _timelineLastItem.DisplayGroupTitle, Start = _timelineLastStart, End = DateTime.Now, IsPast = true, Tag = _timelineLastItem });
            // The previous item becomes a past clip that ends now. History is capped at 200 clips
            // by dropping the oldest.
            if (_timelineHistory.Count > 200) _timelineHistory.RemoveRange(0, _timelineHistory.Count - 200);
            _timelineLastItem = current;
            // The new clip starts at the back-dated actual start when known, so a resumed item
            // keeps its original start.
            _timelineLastStart = _currentActualStartTime ?? DateTime.Now;
        }
        var clips = new List<TimelineClip>(_timelineHistory);
        // With no current item, or one that is no longer in the list (IndexOf -1), the whole
        // playlist is shown from the top.
        int start = current == null ? 0 : _playlistItems.IndexOf(current);
        for (int i = Math.Max(0, start); i < _playlistItems.Count; i++)
        {
            var item = _playlistItems[i];
            // The on-air clip starts at its recorded start, and the others at their scheduled
            // StartTime or now; each ends its playable seconds later.
            var begin = ReferenceEquals(item, current) ? _timelineLastStart : item.StartTime ?? DateTime.Now;
            clips.Add(new TimelineClip
            {
                Key = RuntimeHelpersHash(item), Title = item.DisplayTitle, Group = item.DisplayGroupTitle, ThumbnailPath = item.ThumbnailPath,
                Start = begin, End = begin.AddSeconds(GetPlaylistItemPlayableSeconds(item)), IsCurrent = ReferenceEquals(item, current),
                IsLive = IsLiveSourceItem(item), IsPaused = ReferenceEquals(item, current) && _isPaused, Tag = item
            });
        }
        PlayoutTimelineControl.SetData(clips, _timelineMarkers);
    }

    /// <summary>
    /// Keys come from object identity rather than content, so two equal items still get different
    /// keys; identity hash codes are not guaranteed unique.
    /// </summary>
    private static string RuntimeHelpersHash(PlaylistItem item) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(item).ToString(CultureInfo.InvariantCulture);

    private void AddTimelineMarker(string evt, string? title)
    {
        // Events "ARIZA" and "ATLANDI" are drawn in indian red, "DOLGU" in orange and every other
        // event in steel blue; the title is appended after a colon when present.
        _timelineMarkers.Add(new TimelineMarker
        {
            Time = DateTime.Now,
            Label = string.IsNullOrWhiteSpace(title) ? evt : evt + ": " + title,
            Color = evt is "ARIZA" or "ATLANDI" ? Colors.IndianRed : evt == "DOLGU" ? Colors.Orange : Colors.SteelBlue
        });
        // Markers are capped at 200 by dropping the oldest.
        if (_timelineMarkers.Count > 200) _timelineMarkers.RemoveAt(0);
    }

    private void OnTimelineClipClicked(TimelineClip clip)
    {
        // Clicks on past clips whose item was removed from the playlist are ignored.
        if (clip.Tag is not PlaylistItem item || !_playlistItems.Contains(item)) return;
        PlaylistDataGrid.SelectedItem = item;
        PlaylistDataGrid.ScrollIntoView(item);
    }

    // Zaman çizelgesinin bu görünümde ayrı bir araç çubuğu yok; görünüm değişince yenilenecek bir şey kalmaz.
    private void UpdateTimelineToolbar() { }

    // ---------------- KJ ----------------
    private void SetKjVideoPauseButton(bool playing)
    {
        // Null-checked, so a call made before the button exists does nothing.
        if (KjVideoPauseResumeButton != null) KjVideoPauseResumeButton.Content = playing ? "Duraklat" : "Oynat";
    }

    /// <summary>Döngüsüz KJ videosu bitince yayından kaldırılır.</summary>
    private async Task HandleKjVideoFinishedAsync(KjItem item)
    {
        // The layer is stopped before the item is marked off air, logged, the UI refreshed and the
        // list saved.
        await _engine.SendAsync($"STOP 1-{item.Layer}");
        item.IsOnAir = false;
        LogAsRun("GRAFİK KALDIRILDI", item.Name, KjTypeDisplayName(item.Type), null, item.Source);
        SyncTopKjButtonStates();
        KjItemsListBox.Items.Refresh();
        await SaveKjItemsAsync();
    }

    private void AccessibilityDialog(PlaylistItem item)
    {
        var window = new Views.Playlist.AccessibilityWindow(GetPlaylistItemFullDisplayName(item), item.FilePath, item.SubtitlePath,
            item.SubtitleMode, item.AgeRating, item.ContentWarnings, item.SignLanguage, item.AudioDescription) { Owner = this };
        // Cancelling leaves the item unchanged; a validation error comes back as a warning alarm
        // rather than a dialog.
        if (window.ShowDialog() != true) return;
        var error = SetItemAccessibility(item, window.SubtitlePath, window.SubtitleMode, window.AgeRating, window.ContentWarnings, window.SignLanguage, window.AudioDescription);
        if (error != null) ShowAlarm(error, AlarmLevel.Warning);
    }

    private string? SetItemAccessibility(PlaylistItem item, string subtitlePath, string subtitleMode, string ageRating,
        List<string> warnings, bool signLanguage, bool audioDescription)
    {
        subtitlePath = (subtitlePath ?? "").Trim();
        // The lowercased extension must be in Subtitles.Extensions. On rejection nothing on the
        // item changes. An empty path is allowed and means an automatic search.
        if (subtitlePath.Length > 0 && !Subtitles.Extensions.Contains(Path.GetExtension(subtitlePath).ToLowerInvariant()))
            return "Altyazı dosyası .srt, .vtt ya da .stl olmalı.";
        item.SubtitlePath = subtitlePath;
        item.SubtitleMode = (subtitleMode ?? "").Trim();
        item.AgeRating = (ageRating ?? "").Trim();
        // Warnings are trimmed, blanks dropped and exact duplicates removed (a case-sensitive
        // comparison), keeping first-seen order.
        item.ContentWarnings = warnings.Where(w => !string.IsNullOrWhiteSpace(w)).Select(w => w.Trim()).Distinct().ToList();
        item.SignLanguage = signLanguage;
        item.AudioDescription = audioDescription;
        // Clearing the cue cache makes ProcessSubtitles reload this item's subtitles on its next
        // call.
        if (ReferenceEquals(item, _subCuesFor)) _subCuesFor = null;
        AppLog.Info($"Erişilebilirlik: {GetPlaylistItemFullDisplayName(item)} → altyazı {(subtitlePath.Length == 0 ? "otomatik" : subtitlePath)}, kip {item.SubtitleMode}, yaş {item.AgeRating}");
        RecalculatePlaylist();
        PlaylistDataGrid.Items.Refresh();
        SavePlayoutSessionState();
        // Null means the settings were applied.
        return null;
    }

    // ---------------- Yumuşatılmış önizleme zamanı ----------------
    private static double GetRawPreviewPlayerTimeSeconds(MediaElementControl player, double hostOffsetSeconds) =>
        Math.Max(0, player.Position.TotalSeconds + hostOffsetSeconds);

    /// <summary>
    /// With nothing on air the target is 0, which StepPreviewSmoothTimeSeconds treats as no target
    /// and follows the raw player time instead.
    /// </summary>
    private double ReadPreviewTargetTimeSeconds() => _currentPlayingItem == null ? 0 : GetCurrentElapsed().TotalSeconds;

    private void ResetPreviewSmoothState(bool syncTarget, double rawSeconds, double targetSeconds, double seedSeconds)
    {
        // The smoothed time starts from seedSeconds only when syncing to a positive target,
        // otherwise from the raw time; velocity is zeroed and the stopwatch restarted.
        _previewSmoothTimeSeconds = syncTarget && targetSeconds > 0 ? seedSeconds : rawSeconds;
        _previewSmoothVelocitySeconds = 0;
        _previewSmoothLastActualSeconds = rawSeconds;
        _previewSmoothLastTargetSeconds = targetSeconds;
        _previewSmoothInitialized = true;
        _previewSmoothStopwatch.Restart();
    }

    /// <summary>Zamanı bir adım ilerletir ve hedefe (yoksa ham zamana) yavaşça yaklaştırır; büyük sapmada atlar.</summary>
    private double StepPreviewSmoothTimeSeconds(double deltaSeconds, double rawSeconds, double targetSeconds)
    {
        double goal = targetSeconds > 0 ? targetSeconds : rawSeconds;
        _previewSmoothTimeSeconds += deltaSeconds;
        double error = goal - _previewSmoothTimeSeconds;
        // Beyond the drift limit, at least 0.25 s, the time jumps to the goal; otherwise it closes
        // 10% of the gap per step. With goal 10 and a smoothed value of 9.8 after the delta, the
        // result is 9.82; at 9.5 with a 0.25 limit it jumps to 10.
        if (Math.Abs(error) > Math.Max(0.25, _previewSmoothMaxDriftSeconds)) _previewSmoothTimeSeconds = goal;
        else _previewSmoothTimeSeconds += error * 0.1;
        _previewSmoothLastActualSeconds = rawSeconds;
        _previewSmoothLastTargetSeconds = targetSeconds;
        // The result is floored at 0 for display, while the stored value can stay negative.
        return Math.Max(0, _previewSmoothTimeSeconds);
    }

    // ---------------- Ana / yedek ----------------
    /// <summary>Ana bilgisayarda bir yedeğin bağlantısını karşılar: el sıkışma, sonra sıradaki iletileri yazar.</summary>
    private async Task ServeBackupAsync(TcpClient client, string key, CancellationToken ct)
    {
        // The connection carries newline-delimited JSON. The main sends a nonce first, and the
        // backup has to answer with a proof over the shared key, role "yedek" and that nonce. The
        // main then proves itself over the backup's nonce, and after that it only forwards queued
        // messages.
        RedundancyPeer? peer = null;
        try
        {
            client.NoDelay = true;
            var stream = client.GetStream();
            // UTF-8 without a byte-order mark, so the first line starts directly with JSON.
            var reader = new StreamReader(stream, new UTF8Encoding(false));
            var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n" };
            var nonce = Redundancy.NewNonce();
            await writer.WriteLineAsync(new JsonObject { ["t"] = "merhaba", ["nonce"] = nonce, ["ad"] = Environment.MachineName, ["surum"] = Redundancy.ProtocolVersion }.ToJsonString());
            await writer.FlushAsync();
            // A closed connection yields "{}", which fails the type check and is rejected like a
            // bad proof; malformed JSON throws JsonException and ends the session quietly.
            var giris = JsonNode.Parse(await reader.ReadLineAsync(ct) ?? "{}") as JsonObject;
            if (giris?["t"]?.GetValue<string>() != "giris" || !Redundancy.ProofOk(key, "yedek", nonce, giris["hmac"]?.GetValue<string>()))
            {
                await writer.WriteLineAsync(new JsonObject { ["t"] = "red", ["mesaj"] = "yedeğin kimliği doğrulanamadı" }.ToJsonString());
                await writer.FlushAsync();
                return;
            }
            // A missing backup nonce is proved as an empty string rather than failing.
            await writer.WriteLineAsync(new JsonObject { ["t"] = "tamam", ["hmac"] = Redundancy.Proof(key, "ana", giris["nonce"]?.GetValue<string>() ?? "") }.ToJsonString());
            await writer.FlushAsync();
            peer = new RedundancyPeer
            {
                Client = client,
                Name = giris["ad"]?.GetValue<string>() ?? "yedek",
                Ip = (client.Client.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? ""
            };
            // Peers are added and removed under a lock because RedundancyTickAsync snapshots the
            // same list from the dispatcher.
            lock (_redPeers) _redPeers.Add(peer);
            var name = peer.Name;
            _ = Dispatcher.InvokeAsync(() => ShowAlarm("Yedek bilgisayar bağlandı (" + name + ").", AlarmLevel.Info));
            await foreach (var message in peer.Queue.Reader.ReadAllAsync(ct))
            {
                // Pending is decremented as each message is taken, which lets the tick skip peers
                // whose backlog reaches 50.
                Interlocked.Decrement(ref peer.Pending);
                await writer.WriteLineAsync(message);
                await writer.FlushAsync();
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or JsonException or ObjectDisposedException or InvalidOperationException)
        {
        }
        finally
        {
            // The peer is removed however the session ended. The departure alarm is skipped when
            // the token was cancelled, and the socket is closed in every case.
            if (peer != null)
            {
                lock (_redPeers) _redPeers.Remove(peer);
                var name = peer.Name;
                if (!ct.IsCancellationRequested) _ = Dispatcher.InvokeAsync(() => ShowAlarm("Yedek bilgisayar ayrıldı (" + name + ").", AlarmLevel.Warning));
            }
            try { client.Close(); } catch { }
        }
    }

    /// <summary>Ana: yedeklere liste (değiştiyse) ve durumu gönderir. Yedek: ana sustuysa yayını devralır.</summary>
    private Task RedundancyTickAsync()
    {
        if (_redRole == "ana")
        {
            List<RedundancyPeer> peers;
            // The peer list is copied under the lock so sending does not hold it.
            lock (_redPeers) peers = _redPeers.ToList();
            long version = Interlocked.Read(ref _playlistVersion);
            string? list = null;
            string status = Redundancy.StatusJson(CurrentRedundancyStatus()).ToJsonString();
            // Peers with 50 or more unsent messages get neither list nor status this tick.
            foreach (var peer in peers.Where(p => p.Pending < 50))
            {
                if (peer.NeedList || version != _redSentListVersion)
                {
                    // The list message is built at most once per tick and only if some peer needs
                    // it; the peer's NeedList flag is cleared after the send.
                    peer.Send(list ??= RedundancyListMessage(version));
                    peer.NeedList = false;
                }
                peer.Send(status);
            }
            // The sent version advances whenever at least one peer is connected, even if some were
            // skipped.
            if (peers.Count > 0) _redSentListVersion = version;
        }
        else if (_redRole == "yedek" && _redFollowing && !_redConnected
                 && (DateTime.UtcNow - _redLastMessage).TotalSeconds > Math.Max(1, RedundancyConfig.TakeoverSeconds))
        {
            // Takeover needs silence longer than TakeoverSeconds, with a floor of 1 s, so a
            // setting of 0 acts as 1 s. Clearing _redFollowing makes it fire only once.
            _redFollowing = false;
            _redTookOver = true;
            ShowAlarm("Ana yayın bilgisayarından (" + _redMainName + ") haber alınamıyor; yayını yedek sürdürüyor.", AlarmLevel.Error);
            LogAsRun("YEDEK DEVRALDI", _redMainName, null, null, null, "Ana / yedek");
        }
        return Task.CompletedTask;
    }
}
