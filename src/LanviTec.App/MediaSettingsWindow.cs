/*
 * Drives a settings window for one playlist item. It edits the item's trim range, smart-symbol
 * summary, KJ cards and web-source controls, and it embeds an engine preview window. The
 * constructor only wires controls, timers and events. The Loaded handler loads app settings,
 * normalizes duration and trim from the item, fills the UI and then starts the preview and KJ
 * overlays. Several DispatcherTimers act as debouncers: handlers store the latest requested value
 * in a field, and the timer's tick stops the timer and applies that value. Web items send text
 * commands through the WebCommand delegate that the host supplies.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using LanviTec.App.Core.Playout;
using LanviTec.App.Core.Logging;
using LanviTec.App.Models;
using LanviTec.App.Services;
using System.Windows.Controls;

namespace LanviTec.App
{
    public partial class MediaSettingsWindow : Window
    {
        private const int PreviewChannel = 5;
        private const int PreviewLayer = 10;
        private const double PreviewFps = 50.0;
        private const int MediaKjPreviewActionSafeLayer = EngineLayers.ActionSafePreview;

        /// <summary>
        /// Set by the host, this delegate receives toolbar commands such as "RELOAD" or "URL
        /// &lt;address&gt;". When it is null, SendWebCommandAsync sends nothing.
        /// </summary>
        public Func<string, System.Threading.Tasks.Task> WebCommand { get; set; }
        /// <summary>
        /// ApplyWebLayout reads this to set the initial lock toggle state and its label on generic
        /// web items.
        /// </summary>
        public bool WebInteractionInitial { get; set; } = true;

        private readonly EngineClient _engine;
        private readonly PlaylistItem _item;

        private readonly DispatcherTimer _timer = new DispatcherTimer();
        private readonly DispatcherTimer _seekDebounceTimer = new DispatcherTimer();
        private readonly AppSettingsService _settingsService = new AppSettingsService();

        /// <summary>
        /// Replaced by the loaded settings in MediaSettingsWindow_Loaded. Until then, counters
        /// default to showing milliseconds.
        /// </summary>
        private AppSettings _appSettings = new AppSettings();
        private bool _showMillisecondsInCounters = true;

        private bool _isPreviewLoaded;
        private bool _isPlaying;
        private bool _isDraggingTimeline;
        private bool _isLoadingTimeline;

        /// <summary>
        /// Both values are in seconds. _remaining starts equal to _duration once the item is
        /// loaded.
        /// </summary>
        private double _duration;
        private double _remaining;

        /// <summary>
        /// Trim bounds are in seconds and are normalized in the Loaded handler so that, for file
        /// items, 0 &lt;= start and end &lt;= _duration.
        /// </summary>
        private double _trimStart;
        private double _trimEnd;

        /// <summary>
        /// Written only through the AddToPlaylistMode setter, which also relabels the footer save
        /// button.
        /// </summary>
        private bool _addToPlaylistMode;

        /// <summary>
        /// When this is IntPtr.Zero at construction, a waiting message is shown instead of the
        /// preview.
        /// </summary>
        private IntPtr _previewWindowHandle;
        private System.Windows.Forms.Label _previewWaitLabel;
        /// <summary>
        /// Latest seek target. _seekDebounceTimer reads it at tick time, so only the last value set
        /// within one 80 ms interval is applied.
        /// </summary>
        private double _pendingSeekSeconds;

        private MediaKjItem _selectedMediaKjItem;
        private readonly ObservableCollection<MediaKjItem> _mediaKjItems = new ObservableCollection<MediaKjItem>();
        private readonly DispatcherTimer _mediaKjVideoTimelineTimer = new DispatcherTimer();
        private readonly DispatcherTimer _mediaKjVideoSeekDebounceTimer = new DispatcherTimer();
        private readonly DispatcherTimer _mediaKjPreviewUpdateDebounceTimer = new DispatcherTimer();
        /// <summary>
        /// The KJ preview debounce tick copies this key and clears it before awaiting, so a change
        /// that arrives during the update is kept for the next tick.
        /// </summary>
        private string _pendingMediaKjPreviewChangeKey = "";
        private bool _isLoadingMediaKjUi;
        private bool _isLoadingMediaKjEditor;

        private bool _isMediaKjVideoPreviewLoaded;
        private bool _isMediaKjVideoPreviewPlaying;
        private bool _isDraggingMediaKjVideoTimeline;
        private bool _isLoadingMediaKjVideoTimeline;
        private double _pendingMediaKjVideoSeekSeconds;
        private double _mediaKjVideoPreviewDuration;
        private double _mediaKjVideoPreviewElapsed;

        private const string MainVideoVirtualKjId = "__main_video__";
        private const string MainVideoVirtualKjType = "__main_video__";
        private bool _isLoadingVideoSpecialSettings;
        private bool _previewWidthFitted;
        private const double TimelineHandleWidth = 12.0;
        // Which trim marker a drag moves; Undecided while both markers overlap and no direction is seen yet.
        private enum TrimDragTarget { None, Undecided, Start, End }
        private TrimDragTarget _trimDragTarget;
        private double _trimDragGrabOffset;
        private double _trimDragStartMouseX;
        private string _temporaryPreviewMediaKjItemId;

        /// <summary>
        /// Win32 RedrawWindow import. The flags are passed as a raw uint.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "RedrawWindow")]
        private static extern bool RedrawWindow(IntPtr hWnd, IntPtr rect, IntPtr region, uint flags);

        /// <summary>
        /// GoWebToolbarUrlAsync raises ItemSaved right after a new URL is sent, without waiting for
        /// the footer Save.
        /// </summary>
        public event Action<PlaylistItem> ItemSaved;
        public event Action<PlaylistItem, double> ItemSentToAir;
        public event Action<PlaylistItem> AddToPlaylistRequested;

        public PlaylistItem EditedItem => _item;

        /// <summary>
        /// True whenever YouTubeLive.WatchUrlOf returns a URL for EngineName, so it also covers web
        /// video and other live streams that ApplyWebLayout tells apart.
        /// </summary>
        private bool IsYouTubeLiveItem => LanviTec.App.Core.Media.YouTubeLive.WatchUrlOf(_item.EngineName) != null;

        /// <summary>
        /// Only non-live items with a file path qualify, and a null SourceType counts as "file".
        /// Example: SourceType "FILE" with a path qualifies, while "url" does not.
        /// </summary>
        private bool SmartSymbolsEditable
            => !IsLiveSourceItem() && !string.IsNullOrWhiteSpace(_item.FilePath)
               && string.Equals(_item.SourceType ?? "file", "file", StringComparison.OrdinalIgnoreCase);

        private void SmartSymbolSummaryText_Loaded(object sender, RoutedEventArgs e) => RefreshSmartSymbolSummary();

        private void RefreshSmartSymbolSummary()
        {
            // Can run from the summary text's Loaded event, so every control is null-checked
            // before use.
            if (SmartSymbolSummaryText == null) return;
            bool editable = SmartSymbolsEditable;
            if (OpenSmartSymbolsButton != null) OpenSmartSymbolsButton.IsEnabled = editable;
            // The note is hidden first and shown again only at the end if the item itself carries
            // symbols.
            if (SmartSymbolItemNoteText != null) SmartSymbolItemNoteText.Visibility = Visibility.Collapsed;
            if (!editable)
            {
                SmartSymbolSummaryText.Text = "Yalnızca dosya medyalarında ayarlanır.";
                return;
            }

            LanviTec.App.Core.Media.MediaSymbolSettings s = null;
            try
            {
                // Reads per-file symbol defaults from the JSON file under DataRoot. Any exception
                // leaves s null.
                s = LanviTec.App.Core.Media.MediaKjDefaults.SymbolsFor(
                    System.IO.Path.Combine(LanviTec.App.Helpers.AppPaths.DataRoot, "medya-kj-varsayilan.json"), _item.FilePath);
            }
            catch { }

            SmartSymbolSummaryText.Inlines.Clear();
            bool first = true;
            // A null result falls back to a default MediaSymbolSettings, so the summary still
            // lists its default parts.
            foreach (var part in (s ?? new LanviTec.App.Core.Media.MediaSymbolSettings()).SummaryParts())
            {
                // Places a separator between parts and never before the first. Example: parts A,
                // B, C give "A • B • C".
                if (!first) SmartSymbolSummaryText.Inlines.Add(new System.Windows.Documents.Run(" • "));
                SmartSymbolSummaryText.Inlines.Add(new System.Windows.Documents.Run(part));
                first = false;
            }

            // The note becomes visible only when the item's own age rating or content warnings
            // produce at least one smart symbol.
            if (SmartSymbolItemNoteText != null
                && LanviTec.App.Core.Playout.SmartSymbols.Symbols(_item.AgeRating, _item.ContentWarnings).Count > 0)
                SmartSymbolItemNoteText.Visibility = Visibility.Visible;
        }

        private void OpenSmartSymbolsButton_Click(object sender, RoutedEventArgs e)
        {
            // Applies the same rule that enables the button, checked again at click time.
            if (!SmartSymbolsEditable) return;
            // The display title is preferred; otherwise the file name is used, or an empty string.
            string title = !string.IsNullOrWhiteSpace(_item.DisplayTitle) ? _item.DisplayTitle.Trim() : (_item.FileName ?? "");
            // The summary is rebuilt only when the editor reports a change by returning true.
            if (MediaSymbolWindow.Edit(this, _item.FilePath, title, _appSettings?.SmartSymbols?.Folder))
                RefreshSmartSymbolSummary();
        }

        private void ApplyWebLayout()
        {
            // For stream items: a red header, no navigation or URL controls, and only reload and
            // listen remain useful. Generic web inputs take the later branch.
            if (IsYouTubeLiveItem)
            {
                var headerColor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0x5A, 0x5A));
                bool isYouTubeLive = LanviTec.App.Core.Media.YouTubeLive.IsYouTubeItem(_item.EngineName);
                bool isWebVideo = LanviTec.App.Core.Media.YouTubeLive.IsVodItem(_item.EngineName);
                // A YouTube item takes the first label and a VOD item the second; any other stream
                // gets the generic live label.
                string header = isYouTubeLive ? "YOUTUBE CANLI" : (isWebVideo ? "WEB VİDEO" : "CANLI YAYIN");
                string windowTitle = isYouTubeLive ? "YouTube Canlı Ayarları" : (isWebVideo ? "Web Video Ayarları" : "Canlı Yayın Ayarları");
                Title = windowTitle;
                WindowTitleText.Text = windowTitle;
                WindowTitleText.Foreground = headerColor;
                TitleText.Text = header + "  ·  " + _item.DisplayTitle;
                TitleText.Foreground = headerColor;
                WebToolbarLabel.Text = header;
                WebToolbarLabel.Foreground = headerColor;
                WebToolbarPanel.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x26, 0x10, 0x10));
                WebToolbarPanel.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x7A, 0x2A, 0x2A));
                foreach (UIElement el in new UIElement[] { WebToolbarBack, WebToolbarForward, WebToolbarLock, WebToolbarUrl, WebToolbarGo })
                {
                    el.Visibility = Visibility.Collapsed;
                }
                WebToolbarReload.ToolTip = "Yayını yeniden al (görüntü gelmezse / donarsa)";
                WebToolbarHint.Text = isWebVideo
                    ? "Video sayfasız ve tam kalitede gelir; süresi videodan alındı, yayına baştan çıkar. Sesi Dinle ile kontrol edin; konum, kırpma ve renk ayarları sağda (KJ Ayarları > Ana Video). Bitince Listeye Ekle / Kaydet."
                    : "Yayın sayfasız ve tam kalitede gelir. Sesi Dinle ile kontrol edin; konum, kırpma ve renk ayarları sağda (KJ Ayarları > Ana Video). Bitince Listeye Ekle / Kaydet.";
                WebToolbarHint.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE0, 0xA0, 0xA0));
                WebToolbarPanel.Visibility = Visibility.Visible;
                // Hidden keeps the counters' and timeline's layout space, while Collapsed removes
                // the start-time and transport panels completely.
                MediaCountersGrid.Visibility = Visibility.Hidden;
                TimelineGrid.Visibility = Visibility.Hidden;
                StartTimePanel.Visibility = Visibility.Collapsed;
                TransportButtonsPanel.Visibility = Visibility.Collapsed;
                EndTimeLabel.Text = "Yayın Süresi";
                return;
            }

            // For a generic web input: a green header, with the URL box and interaction lock
            // shown.
            Title = "WEB Girişi Ayarları";
            WindowTitleText.Text = "WEB Girişi Ayarları";
            WindowTitleText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x3C, 0xC4, 0x7C));
            // When the display title is blank, the engine name is shown instead.
            TitleText.Text = "WEB GİRİŞİ  ·  " + (string.IsNullOrWhiteSpace(_item.DisplayTitle) ? (_item.EngineName ?? "") : _item.DisplayTitle);
            TitleText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x3C, 0xC4, 0x7C));
            WebToolbarPanel.Visibility = Visibility.Visible;
            MediaCountersGrid.Visibility = Visibility.Hidden;
            TimelineGrid.Visibility = Visibility.Hidden;
            StartTimePanel.Visibility = Visibility.Collapsed;
            TransportButtonsPanel.Visibility = Visibility.Collapsed;
            EndTimeLabel.Text = "Yayın Süresi";
            // Falls back from EngineName to SourceName to an empty string.
            WebToolbarUrl.Text = _item.EngineName ?? _item.SourceName ?? "";
            WebToolbarLock.IsChecked = WebInteractionInitial;
            WebToolbarLockText.Text = WebInteractionInitial ? "Etkileşim Açık" : "Etkileşim Kilitli";
        }

        private async Task SendWebCommandAsync(string command)
        {
            // Failures are logged instead of thrown, so they never escape the async void click
            // handlers.
            try { if (WebCommand != null) await WebCommand(command); }
            catch (Exception ex) { AppLog.Warn(ex, "WEB komutu gönderilemedi: " + command); }
        }

        private async void WebToolbarBack_Click(object sender, RoutedEventArgs e) => await SendWebCommandAsync("BACK");
        private async void WebToolbarForward_Click(object sender, RoutedEventArgs e) => await SendWebCommandAsync("FORWARD");
        private async void WebToolbarReload_Click(object sender, RoutedEventArgs e) => await SendWebCommandAsync("RELOAD");
        private async void WebToolbarListen_Click(object sender, RoutedEventArgs e)
        {
            // The toggle state is read after WPF has flipped it, so the label and command match
            // the new state.
            bool on = WebToolbarListen.IsChecked == true;
            WebToolbarListenText.Text = on ? "Dinleniyor" : "Sesi Dinle";
            await SendWebCommandAsync(on ? "LISTEN 1" : "LISTEN 0");
        }

        private async void WebToolbarLock_Click(object sender, RoutedEventArgs e)
        {
            // A checked toggle means interaction is allowed, so it sends "LOCK 0"; unchecked sends
            // "LOCK 1".
            bool locked = WebToolbarLock.IsChecked == true;
            WebToolbarLockText.Text = locked ? "Etkileşim Açık" : "Etkileşim Kilitli";
            await SendWebCommandAsync(locked ? "LOCK 0" : "LOCK 1");
        }
        private async void WebToolbarGo_Click(object sender, RoutedEventArgs e) => await GoWebToolbarUrlAsync();
        private async void WebToolbarUrl_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Marking Enter handled stops it from reaching other key handling before the URL is
            // applied.
            if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; await GoWebToolbarUrlAsync(); }
        }
        private async Task GoWebToolbarUrlAsync()
        {
            // Input that NormalizeWebUrl rejects (null) is ignored, and the text box keeps what
            // was typed.
            string normalized = MainWindow.NormalizeWebUrl(WebToolbarUrl.Text);
            if (normalized == null) return;
            WebToolbarUrl.Text = normalized;
            // Both EngineName and SourceName take the normalized URL, so whichever one a reader
            // uses stays consistent.
            _item.EngineName = normalized;
            _item.SourceName = normalized;
            await SendWebCommandAsync("URL " + normalized);
            ItemSaved?.Invoke(_item);
        }

        /// <summary>
        /// Write-only. The null check tolerates a button that does not exist.
        /// </summary>
        public bool AddToPlaylistMode
        {
            set
            {
                _addToPlaylistMode = value;
                if (SaveFooterButton != null)
                {
                    SaveFooterButton.Content = value ? "Listeye Ekle" : "Kaydet";
                }
            }
        }

        /// <summary>
        /// Write-only. It shows or collapses the send-to-air footer button.
        /// </summary>
        public bool AllowSendToAir
        {
            set
            {
                if (SendToAirFooterButton != null)
                {
                    SendToAirFooterButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        public IntPtr PreviewWindowHandle => _previewWindowHandle;

        /// <summary>
        /// Not read anywhere in this window's shown code. The default is kept as given.
        /// </summary>
        public string WebRouteSource { get; set; } = "route://7-20";

        /// <summary>
        /// InitializeComponent must run first because every named control used below is created by
        /// it. Data loading is deferred to the Loaded event.
        /// </summary>
        public MediaSettingsWindow(EngineClient engine, PlaylistItem item, IntPtr previewWindowHandle)
        {
            InitializeComponent();
            LanviTec.App.Helpers.PencereHafizasi.Bagla(this, "medya-ayarlari");
            if (MediaKjCardsListBox != null)
            {
                MediaKjCardsListBox.ItemsSource = _mediaKjItems;
            }
            if (MediaKjColorGradePanel != null)
            {
                MediaKjColorGradePanel.ValuesChanged += MediaKjColorGradePanel_ValuesChanged;
            }
            LanviTec.App.Helpers.WindowChromeHelper.Attach(this, CustomTitleBar, TitleMinimizeButton, TitleMaximizeButton, TitleCloseButton);

            _engine = engine;
            _item = item;
            _previewWindowHandle = previewWindowHandle;
            // With no preview window yet, a waiting message fills the preview area.
            if (previewWindowHandle == IntPtr.Zero)
                ShowPreviewWaiting("Önizleme hazırlanıyor…");

            _timer.Interval = TimeSpan.FromMilliseconds(100);
            _timer.Tick += Timer_Tick;
            _mediaKjPreviewUpdateDebounceTimer.Interval = TimeSpan.FromMilliseconds(180);
            // Debounced KJ preview refresh. The handler stops the timer so each start yields at
            // most one update.
            _mediaKjPreviewUpdateDebounceTimer.Tick += async (_, __) =>
            {
                _mediaKjPreviewUpdateDebounceTimer.Stop();
                string pendingKey = _pendingMediaKjPreviewChangeKey;
                _pendingMediaKjPreviewChangeKey = "";
                await ApplyPendingMediaKjPreviewUpdateAsync(pendingKey);
            };

            Loaded += MediaSettingsWindow_Loaded;
            Closed += MediaSettingsWindow_Closed;

            _seekDebounceTimer.Interval = TimeSpan.FromMilliseconds(80);
            // Seek debounce: the timer is stopped first, then the preview seeks to whatever
            // _pendingSeekSeconds holds at tick time.
            _seekDebounceTimer.Tick += async (s, e) =>
            {
                _seekDebounceTimer.Stop();
                await SeekPreviewAsync(_pendingSeekSeconds);
            };

            _mediaKjVideoTimelineTimer.Interval = TimeSpan.FromMilliseconds(100);
            _mediaKjVideoTimelineTimer.Tick += MediaKjVideoTimelineTimer_Tick;

            _mediaKjVideoSeekDebounceTimer.Interval = TimeSpan.FromMilliseconds(60);
            // The KJ video seek uses a shorter 60 ms debounce with the same stop-then-apply
            // pattern.
            _mediaKjVideoSeekDebounceTimer.Tick += async (s, e) =>
            {
                _mediaKjVideoSeekDebounceTimer.Stop();
                await SeekSelectedMediaKjVideoAsync(_pendingMediaKjVideoSeekSeconds);
            };
        }

        /// <summary>
        /// Runs once the window is shown. Settings are loaded first so that the milliseconds
        /// preference is in place before any FormatTime call below.
        /// </summary>
        private async void MediaSettingsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            _appSettings = await _settingsService.LoadAsync();
            // A missing UiCustomization section is replaced with defaults so the property read
            // below cannot hit null.
            if (_appSettings.UiCustomization == null) _appSettings.UiCustomization = new UiCustomizationSettings();
            _showMillisecondsInCounters = _appSettings.UiCustomization.ShowMilliseconds;
            ScheduleFullRedraw();

            // Builds the title as "group - title" when a group exists. Example: group "News" and
            // title "Intro" give "News - Intro"; with no group, only "Intro".
            string group = string.IsNullOrWhiteSpace(_item.DisplayGroupTitle)
                ? ""
                : _item.DisplayGroupTitle.Trim();

            string title = !string.IsNullOrWhiteSpace(_item.DisplayTitle)
                ? _item.DisplayTitle.Trim()
                : (_item.FileName ?? "Video");

            TitleText.Text = string.IsNullOrWhiteSpace(group)
                ? title
                : group + " - " + title;

            FileNameText.Text = _item.FileName ?? "";
            FilePathText.Text = _item.FilePath ?? "";
            // Runs after the generic title is set, so ApplyWebLayout's header replaces it for web
            // and stream items.
            if (IsWebItem || IsYouTubeLiveItem)
            {
                FilePathText.Text = LanviTec.App.Core.Media.YouTubeLive.WatchUrlOf(_item.EngineName) ?? _item.EngineName ?? "";
                ApplyWebLayout();
            }

            // Live sources have no real media length. A manual duration wins, then
            // DurationSeconds, then one hour, and the trim always spans the full range.
            if (IsLiveSourceItem())
            {
                _duration = _item.ManualDurationSeconds > 0
                    ? _item.ManualDurationSeconds
                    : _item.DurationSeconds;

                if (_duration <= 0)
                {
                    // Example: ManualDurationSeconds 0 and DurationSeconds 0 give 3600, so the
                    // trim becomes 0 to 3600.
                    _duration = 3600;
                }

                _trimStart = 0;
                _trimEnd = _duration;

                // The normalized duration and trim are written back to the item here, before any
                // save.
                _item.DurationSeconds = ToDurationInt(_duration);
                _item.ManualDurationSeconds = ToDurationInt(_duration);
                _item.TrimStartSeconds = 0;
                _item.TrimEndSeconds = _duration;
            }
            else
            {
                // For files, a negative duration becomes 0 and a negative start becomes 0.
                _duration = _item.DurationSeconds;

                if (_duration < 0)
                {
                    _duration = 0;
                }

                _trimStart = _item.TrimStartSeconds;

                if (_trimStart < 0)
                {
                    _trimStart = 0;
                }

                _trimEnd = _item.TrimEndSeconds;

                // An end that is unset (<= 0) or past the media is reset to the full length.
                // Example: duration 120 and TrimEndSeconds 150 give an end of 120.
                if (_trimEnd <= 0 || _trimEnd > _duration)
                {
                    _trimEnd = _duration;
                }

                // An inverted range resets the end. Example: start 100 and end 80 give an end of
                // 120 with a duration of 120.
                if (_trimEnd < _trimStart)
                {
                    _trimEnd = _duration;
                }
            }

            _remaining = _duration;

            LoadTechnicalDetails();
            LoadVideoSpecialSettings();

            // The KJ list is filled first, and the fixed items are then synced from the video
            // special settings loaded just above.
            LoadMediaKjItemsToUi();
            SyncFixedMediaKjItemsFromVideoSpecialSettings();
            ShowMediaSettingsTab();

            // The flag is held true only while the slider's range and value are set here in code.
            _isLoadingTimeline = true;
            TimelineSlider.Minimum = 0;
            TimelineSlider.Maximum = SecondsToFrame(_duration);
            TimelineSlider.Value = 0;
            _isLoadingTimeline = false;

            // Counters start at zero elapsed with the full duration remaining.
            ElapsedText.Text = FormatTime(0);
            RemainingText.Text = FormatTime(_duration);
            TotalText.Text = FormatTime(_duration);

            // The trim text boxes show the normalized values, not the raw item values.
            StartTextBox.Text = FormatTime(_trimStart);
            EndTextBox.Text = FormatTime(_trimEnd);

            PlayPauseButton.Content = "▶";

            // The preview screen is embedded before the trim markers and the 16:9 sizing are
            // applied, and the live-source UI state is applied after that.
            TryEmbedPreviewScreen();

            UpdateTrimMarkers();
            ResizePreviewTo16x9();
            ApplyLiveSourceUiState();

            // These run in sequence: the preview loads first, then the enabled KJ previews, then
            // the action-safe overlay on its own layer.
            await LoadPreviewAsync();
            await RefreshEnabledMediaKjPreviewAsync();
            await ApplyMediaKjActionSafeOverlayAsync();
        }
    }
}
