/*
 * Sets up the main window. The constructor builds the UI, binds the media and playlist lists,
 * restores the window placement and wires a set of DispatcherTimers; some timers start at once and
 * others only get Tick handlers. The many fields hold window-wide state shared by those timers and
 * handlers, including service clients, caches, gates and timestamps. The Kj action-safe guide code
 * revolves around one mode string. A combo box selection updates it, SaveKjActionSafeMode writes
 * it to a text file, and ApplyKjActionSafeOverlayAsync turns it into an HTML page played on the
 * engine at 4-KjPreviewActionSafeLayer. LoadSavedKjActionSafeMode reads the file back and accepts
 * only known modes.
 */
using AvalonDock.Layout;
using AvalonDock.Layout.Serialization;
using LanviTec.App.Controls;
using LanviTec.App.Core.Engine;
using LanviTec.App.Core.Playout;
using LanviTec.App.Core.Streaming;
using LanviTec.App.Helpers;
using LanviTec.App.Models;
using LanviTec.App.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace LanviTec.App
{
    /// <summary>
    /// Ana pencere.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each service is created together with the window and lives as long as the window does;
        /// none is passed in from outside.
        /// </summary>
        private readonly EngineClient _engine = new();
        private readonly EngineServerService _engineServer = new();
        private readonly DatabaseService _database = new();
        private readonly MariaDbServerService _mariaDbServer = new();
        private readonly FfmpegService _ffmpeg = new();
        private readonly FfprobeService _ffprobe = new();
        private readonly NdiWebcamInputService _ndiWebcamInputService = new NdiWebcamInputService();
        private int _nextVirtualSourceId = -1;
        private readonly AppSettingsService _settingsService = new();
        private AppSettings _appSettings = new();
        /// <summary>
        /// Current action-safe mode, where "off" means no guide overlay. The combo box handler sets
        /// it from the selected item's Tag, and ApplyKjActionSafeOverlayAsync reads it.
        /// </summary>
        private string _selectedKjActionSafeMode = "off";
        /// <summary>
        /// Starts true, so selection changes that fire while it stays true only record the mode;
        /// they do not save it or send anything to the engine.
        /// </summary>
        private bool _isLoadingKjActionSafeMode = true;
        private readonly ObservableCollection<KjItem> _kjItems = new();
        private DispatcherTimer _kjPreviewDebounceTimer = new DispatcherTimer();
        private readonly HashSet<int> _activeKjPreviewLayers = new();
        private readonly HashSet<int> _kjPreviewHiddenLayers = new();
        private readonly Dictionary<string, int> _templateLayerGeneration = new();

        /// <summary>
        /// Uses the default string comparer, so keys here are case-sensitive, unlike the
        /// OrdinalIgnoreCase sets and caches further down.
        /// </summary>
        private readonly Dictionary<string, double> _kjVideoFpsCache = new();

        // KJ timed video looping support
        private readonly DispatcherTimer _kjVideoTimelineTimer = new();
        private readonly Dictionary<string, double> _kjVideoDurationCache = new();
        private readonly Dictionary<KjItem, DateTime> _kjVideoEndWatch = new();
        private readonly HashSet<int> _activeMediaKjProgramLayers = new();
        private readonly Dictionary<int, int> _mediaKjLayerGeneration = new();
        private readonly Dictionary<int, string> _activeMediaKjTemplateLayers = new();

        private readonly List<TimedKj> _timedKjs = new();

        private readonly DispatcherTimer _mediaAutoScanTimer = new();
        /// <summary>
        /// Starts at DateTime.MaxValue, a time no clock reading reaches, so a "now is past this"
        /// test stays false until a real time is stored.
        /// </summary>
        private DateTime _mediaAutoScanNotBefore = DateTime.MaxValue;
        private readonly ObservableCollection<MediaBrowserItem> _mediaBrowserItems = new();
        private List<MediaFile> _allMediaFiles = new();
        private List<string> _mediaRootFolders = new();
        private readonly List<(int Channel, int Device)> _openedExternalExtraPorts = new();
        private IntPtr _fullscreenWindow = IntPtr.Zero;

        private readonly HashSet<int> _multicorderChannels = new();

        private readonly List<ExtraStreamState> _extraStreams = new();

        private readonly HashSet<int> _suspendedPreviewScreens = new();

        /// <summary>
        /// A SemaphoreSlim with one slot admits a single holder at a time, so it works as an
        /// awaitable lock around preview screen changes.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _previewScreenGate = new(1, 1);

        private readonly Dictionary<int, DateTime> _previewConsumerAddedAt = new();

        private readonly DispatcherTimer _recordScheduleTimer = new() { Interval = TimeSpan.FromSeconds(5) };
        /// <summary>
        /// Seeded 50 minutes in the past at construction, so an elapsed-time check against it
        /// already sees 50 minutes gone at startup.
        /// </summary>
        private DateTime _lastRetentionRun = DateTime.Now.AddMinutes(-50);
        private DateTime _lastAlwaysOnTry = DateTime.MinValue;
        private readonly Dictionary<string, AcikPlanKaydi> _planKayitlari = new();
        private readonly DispatcherTimer _rtukSegmentTimer = new();
        private int _currentRtukConsumerPort = 1000;
        private IntPtr _detachedProgramWindow = IntPtr.Zero;
        private readonly DispatcherTimer _streamWatchTimer = new() { Interval = TimeSpan.FromSeconds(5) };
        /// <summary>
        /// -1 sits below any real frame count, so the first frame value read always differs from
        /// it.
        /// </summary>
        private long _streamLastFrame = -1;
        private readonly HlsFreshnessTracker _streamHls = new();
        private AutoBannerOverlaySettings _autoBannerSettings = new();
        private readonly DispatcherTimer _autoBannerOverlayTimer = new();
        private DateTime _lastAutoBannerOverlayTime = DateTime.MinValue;
        private string _lastAutoBannerOverlayPath = "";
        private string _autoBannerCurrentPlaylistItemId = "";
        private double _frostedGlassLeadSeconds = 1;
        private readonly Dictionary<int, FrostedGlassSession> _frostedGlassByTemplateLayer = new();
        /// <summary>
        /// Keys are compared ordinally, so template keys that differ only in case are kept apart.
        /// </summary>
        private readonly Dictionary<string, (DateTime, bool, double)> _frostedGlassTemplateCache = new(StringComparer.Ordinal);
        private bool _autoLogoEnabled = true;
        private readonly System.Threading.SemaphoreSlim _logoSwapGate = new(1, 1);
        private PromoOverlaySettings _promoOverlaySettings = new();
        private readonly DispatcherTimer _promoOverlayTimer = new();
        private DateTime _lastInVideoPromoTime = DateTime.MinValue;
        private string _promoCurrentPlaylistItemId = "";
        private DateTime _promoDayResetDate = DateTime.MinValue;
        /// <summary>
        /// OrdinalIgnoreCase makes promo keys that differ only in letter case count as the same
        /// key, both here and in the daily set below.
        /// </summary>
        private readonly HashSet<string> _playedPromoKeysForCurrentItem = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _playedPromoKeysToday = new(StringComparer.OrdinalIgnoreCase);
        private DateTime _lastPromoOverlayFailedTime = DateTime.MinValue;
        private readonly List<PlaylistItem> _builderItems = new();
        private readonly ObservableCollection<PlaylistBuilderRow> _builderRows = new();
        private string _builderName = "";
        private string _playlistAddTargetId = "yayin-listesi";
        private readonly ObservableCollection<PlaylistItem> _playlistItems = new();
        private readonly List<PlaylistItem> _playlistClipboard = new();
        private readonly ObservableCollection<PlaylistFileItem> _savedPlaylists = new();
        private string _accSubMode = "";
        private DateTime _symUntil = DateTime.MinValue;
        private readonly DispatcherTimer _audioCheckTimer = new() { Interval = TimeSpan.FromSeconds(30) };
        private readonly ConcurrentDictionary<string, double> _healthValues = new();
        private DateTime _healthLastUpdateUtc = DateTime.MinValue;
        private readonly Dictionary<string, string> _colorCommandCache = new(StringComparer.Ordinal);
        private readonly DispatcherTimer _liveFailoverTimer = new() { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// NaN compares unequal to every value, itself included, so the first progress reading
        /// never matches this stored value.
        /// </summary>
        private double _liveLastProgress = double.NaN;
        private double _liveProbeLastProgress = double.NaN;
        private string _liveSourceLayer = "1-10";
        private double _loudnessGain = 1;
        private DateTime _loudnessLastPrefetchUtc = DateTime.MinValue;
        private DateTime _lastProgramMediaAccessCheckTime = DateTime.MinValue;
        private readonly DispatcherTimer _playlistMediaAvailabilityTimer = new();
        private string _lastMissingPlaylistFilesSignature = "";
        private DateTime _lastMissingPlaylistFilesWarningTime = DateTime.MinValue;
        private readonly Dictionary<string, DeepProbeResult> _deepProbeCache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts at count zero with no practical upper limit. A WaitAsync on it waits until a
        /// Release adds a count, and each Release lets one waiter through.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _deepProbeSignal = new(0, int.MaxValue);
        private readonly HashSet<string> _deepProbePriority = new(StringComparer.OrdinalIgnoreCase);
        private string _mediaOutageRoot = "";
        private double _programChannelFps = 50;
        private DateTime _lastEnginePositionSyncUtc = DateTime.MinValue;
        private readonly DispatcherTimer _clockTimer = new();
        private readonly DispatcherTimer _playbackTimer = new();
        private DateTime _lastPositionSave = DateTime.MinValue;
        private readonly DispatcherTimer _engineWatchdogTimer = new();
        private int _recoveryBackoffSeconds = 5;
        private DateTime _nextRecoveryAttemptUtc = DateTime.MinValue;
        private readonly List<string> _startupWarnings = new();
        private readonly List<string> _alarmHistory = new();
        private readonly ObservableCollection<string> _alarmHistoryItems = new();
        private double _programVolume = 1;
        private double _programVolumeBeforeMute = 1;
        private readonly DispatcherTimer _programVolumeLockTimer = new() { Interval = TimeSpan.FromSeconds(10) };
        private readonly List<RedundancyPeer> _redPeers = new();
        private readonly DispatcherTimer _redTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
        private long _redSentListVersion = -1;
        private string _redRole = "bagimsiz";
        private DateTime _redLastMessage = DateTime.MinValue;
        private DateTime _redLastResync = DateTime.MinValue;
        private DateTime _redStatusReceived = DateTime.MinValue;
        private string _redMainName = "";
        private DateTime _redLastUnlinkedWarning = DateTime.MinValue;
        private string _redAppliedConfig = "";
        /// <summary>
        /// At 100 ms this timer ticks ten times a second, which is the shortest interval among the
        /// timers declared with an interval here.
        /// </summary>
        private readonly DispatcherTimer _scheduleTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
        private DateTime _lastSessionAutoSave = DateTime.MinValue;
        private readonly Queue<(string, double)> _dubQueue = new();
        private DateTime _dubPlayingUntil = DateTime.MinValue;
        private DateTime _lastAsrSpeech = DateTime.MinValue;
        private DateTime _captionKeepUntil = DateTime.MinValue;
        private List<SubtitleCue> _subCues = new();
        private string _subMode = "kapali";
        private DateTime _liveCaptionUntil = DateTime.MinValue;
        private readonly DispatcherTimer _timelineTimer = new();
        private readonly List<TimelineClip> _timelineHistory = new();
        private readonly List<TimelineMarker> _timelineMarkers = new();
        private string _fillerTitle = "";
        private TimeSpan _elapsedBeforePause = TimeSpan.Zero;
        private readonly DispatcherTimer _weeklyScheduleTimer = new() { Interval = TimeSpan.FromSeconds(15) };
        private DateTime _livePreviewKeepAlive = DateTime.MinValue;
        private readonly Dictionary<string, DateTime> _lastRemoteKjColorAsRun = new();
        private DateTime _lastSnapshotTime = DateTime.MinValue;
        private readonly DispatcherTimer _webServerWatchTimer = new() { Interval = TimeSpan.FromSeconds(10) };
        private readonly List<DateTime> _webServerRestarts = new();
        private readonly DispatcherTimer _updateCheckTimer = new();
        private List<NdiSourceItem> _liveSourceCache = new();
        private readonly ObservableCollection<string> _decklinkSources = new();
        private readonly ObservableCollection<string> _ndiSources = new();
        private readonly HashSet<string> _pinnedWarm = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _webIdlePaused = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _webWarmUrl = new(StringComparer.Ordinal);
        private int _watchLayer = -1;
        private double _watchLastTime = -1;
        private DateTime _watchLastProgress = DateTime.UtcNow;
        private DateTime _watchNextRetry = DateTime.MinValue;
        private string _webWatchKey = "";
        /// <summary>
        /// Both "since" fields start at DateTime.MaxValue, so elapsed time measured from them stays
        /// negative until a real start time is recorded.
        /// </summary>
        private DateTime _webWaitingSince = DateTime.MaxValue;
        private DateTime _webPausedSince = DateTime.MaxValue;
        private DateTime _webLastFix = DateTime.MinValue;
        private readonly System.Threading.SemaphoreSlim _ytWarmLock = new(1, 1);
        private readonly Dictionary<string, DateTime> _ytWarmStartedAt = new(StringComparer.OrdinalIgnoreCase);
        private readonly DispatcherTimer _sourceRefreshTimer = new() { Interval = TimeSpan.FromSeconds(5) };
        private readonly DispatcherTimer _playlistWatcherDebounce = new() { Interval = TimeSpan.FromMilliseconds(700) };
        private DateTime _ndiNewSourceToastAfter = DateTime.MaxValue;
        private string _largeWebTarget = "7-20";
        private bool _webInteractionOn = true;
        private readonly HashSet<int> _previewListen = new();
        private readonly DispatcherTimer _remoteScheduleSyncTimer = new();
        private string _lastRemoteScheduleSignature = "";
        private DateTime _lastRemoteScheduleSuccess = DateTime.MinValue;
        private string _defaultLayoutXml = "";
        private readonly Dictionary<string, bool> _panelShownState = new();
        private double _desiredTopRowHeight = TopRowDefaultHeight;
        private double _desiredTimelineHeight = TimelineDefaultHeight;
        private readonly DispatcherTimer _systemPanelTimer = new() { Interval = TimeSpan.FromSeconds(5) };
        private string _systemLoadedSignature = "";
        private List<SystemLogLine> _systemLogLines = new();
        private List<AsRunRow> _systemAsRunRows = new();
        private DateTime _topBarPopupClosedAt = DateTime.MinValue;
        private string _activeOutputsSignature = "";
        private bool _showMillisecondsInCounters = true;
        private double _mainFontScale = 1;
        private double _mediaCardScale = 1;
        private double _playlistRowHeight = 48;
        /// <summary>
        /// Keyed by the element itself, so each DependencyObject keeps its own base font size for
        /// scaling.
        /// </summary>
        private readonly Dictionary<DependencyObject, double> _baseFontSizes = new();
        private readonly OscVuMeterService _oscVuMeterService = new();
        private readonly DispatcherTimer _vuDecayTimer = new();
        private DateTime _lastVuSignalTime = DateTime.MinValue;

        public MainWindow()
        {
            // Must run first, because the named controls used below (MediaListBox,
            // PlaylistDataGrid and the title bar buttons) are null until it completes.
            InitializeComponent();
            SetApplicationVersionTitle();
            AppPaths.EnsureDefaultFolders();
            EnsureSmartSymbolFiles();
            WindowChromeHelper.Attach(this, CustomTitleBar, TitleMinimizeButton, TitleMaximizeButton, TitleCloseButton);
            RestoreWindowPlacement();

            // Binding to ObservableCollections lets later adds and removes show up in the lists
            // without resetting ItemsSource.
            MediaListBox.ItemsSource = _mediaBrowserItems;
            PlaylistDataGrid.ItemsSource = _playlistItems;

            // Work that needs a loaded window is left to MainWindow_Loaded; the timers below are
            // wired during construction.
            Loaded += MainWindow_Loaded;

            // The clock timer is started here, so it ticks once a second from construction on.
            _clockTimer.Interval = TimeSpan.FromSeconds(1);
            _clockTimer.Tick += ClockTimer_Tick;
            _clockTimer.Start();

            _playlistMediaAvailabilityTimer.Interval = TimeSpan.FromSeconds(30);
            _playlistMediaAvailabilityTimer.Tick += PlaylistMediaAvailabilityTimer_Tick;
            _playlistMediaAvailabilityTimer.Start();

            // Started during construction, before the window has loaded.
            StartMediaDeepCheckWorker();

            // A 40 ms interval gives 25 ticks per second. This timer is only configured here and
            // is not started.
            _playbackTimer.Interval = TimeSpan.FromMilliseconds(40);
            _playbackTimer.Tick += PlaybackTimer_Tick;

            InitializeScheduleUi();
            StartWeeklySchedule();
            StartLiveFailoverWatch();
            StartRecordSchedule();
            StartAudioProcessing();

            // The auto-banner and promo timers below both tick once a second and are started
            // immediately.
            _autoBannerOverlayTimer.Interval = TimeSpan.FromSeconds(1);
            _autoBannerOverlayTimer.Tick += AutoBannerOverlayTimer_Tick;
            _autoBannerOverlayTimer.Start();

            _promoOverlayTimer.Interval = TimeSpan.FromSeconds(1);
            _promoOverlayTimer.Tick += PromoOverlayTimer_Tick;
            _promoOverlayTimer.Start();

            // Given an interval and handler only; this timer is not started in the constructor.
            _remoteScheduleSyncTimer.Interval = TimeSpan.FromSeconds(10);
            _remoteScheduleSyncTimer.Tick += RemoteScheduleSyncTimer_Tick;

            // The volume lock timer gets its 10-second interval from its field initializer; like
            // the segment timer, it only receives a handler here and is not started.
            _programVolumeLockTimer.Tick += ProgramVolumeLockTimer_Tick;
            _rtukSegmentTimer.Tick += RtukSegmentTimer_Tick;

            _oscVuMeterService.LevelsChanged += OscVuMeterService_LevelsChanged;
            _vuDecayTimer.Interval = TimeSpan.FromMilliseconds(80);
            _vuDecayTimer.Tick += VuDecayTimer_Tick;
            _vuDecayTimer.Start();

            // 350 ms debounce for the Kj preview.
            _kjPreviewDebounceTimer.Interval = TimeSpan.FromMilliseconds(350);
            _kjPreviewDebounceTimer.Tick += async (s, e) =>
            {
                // Stopping first makes each start of the timer produce at most one preview. For
                // example, starting it and then seeing no restart for 350 ms runs
                // PreviewKjItemAsync once.
                _kjPreviewDebounceTimer.Stop();

                if (_selectedKjItem != null)
                    await PreviewKjItemAsync(_selectedKjItem);
            };

            // Ticks every 100 ms once started; the constructor only wires its handler.
            _kjVideoTimelineTimer.Interval = TimeSpan.FromMilliseconds(100);
            _kjVideoTimelineTimer.Tick += KjVideoTimelineTimer_Tick;

            UpdateKjPreviewDetachButtonText();
            InitializePlayoutSafety();
            InitializeTimeline();

            Closing += MainWindow_Closing;
        }

        /// <summary>
        /// Selects the combo box item whose Tag matches the mode, comparing text
        /// case-insensitively, so "SMPTE_EBU" matches a "smpte_ebu" tag. A mode that matches no
        /// item falls back to the first item.
        /// </summary>
        private void SelectKjActionSafeComboBoxValue(string mode)
        {
            // Returns without change when the combo box is not there.
            if (KjActionSafeComboBox == null) return;

            foreach (ComboBoxItem item in KjActionSafeComboBox.Items)
            {
                // A null Tag becomes an empty string, which only matches an empty mode.
                string? tagText = (item.Tag ?? "").ToString();

                if (string.Equals(tagText, mode, StringComparison.OrdinalIgnoreCase))
                {
                    KjActionSafeComboBox.SelectedItem = item;
                    return;
                }
            }

            // Reached only when no Tag matched the mode.
            KjActionSafeComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Records the mode even during loading, so a later overlay apply uses the selection, but
        /// it persists and applies the mode only once both loading flags are clear.
        /// </summary>
        private async void KjActionSafeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores a selection that is not a ComboBoxItem, such as a cleared selection.
            if (KjActionSafeComboBox?.SelectedItem is not ComboBoxItem item)
                return;

            // A missing Tag, or a Tag whose ToString returns null, is treated as "off".
            string mode = (item.Tag ?? "off").ToString() ?? "off";

            _selectedKjActionSafeMode = mode;

            if (_isLoadingKjActionSafeMode || _isAppInitializing)
                return;

            // Saves before applying, so the file keeps the new mode even if the engine is not
            // connected or the apply step fails.
            SaveKjActionSafeMode(_selectedKjActionSafeMode);
            await ApplyKjActionSafeOverlayAsync();
        }

        /// <summary>
        /// Shows or hides the guide overlay on channel 4. It does nothing without an engine
        /// connection, and any exception is caught and ignored, so callers never see a failure.
        /// </summary>
        private async Task ApplyKjActionSafeOverlayAsync()
        {
            // Without a connection nothing is sent; the saved mode still stands for a later call.
            if (!_engine.IsConnected)
                return;

            try
            {
                // An "off" or blank mode removes the overlay by stopping its layer instead of
                // playing a page.
                if (string.IsNullOrWhiteSpace(_selectedKjActionSafeMode) || _selectedKjActionSafeMode == "off")
                {
                    await _engine.SendAsync($"STOP 4-{KjPreviewActionSafeLayer}");
                    return;
                }

                string html = BuildKjActionSafeHtml(_selectedKjActionSafeMode);
                string htmlPath = AppPaths.KjActionSafeGuidesHtmlFile;

                // The target folder is created first so that WriteAllText does not fail on a fresh
                // install. The file is overwritten on every call with the HTML for the current
                // mode.
                Directory.CreateDirectory(Path.GetDirectoryName(htmlPath)!);
                File.WriteAllText(htmlPath, html, Encoding.UTF8);

                string uri = new Uri(htmlPath).AbsoluteUri;
                string quotedUri = Amcp.Quote(uri);

                // The page is played first; the two MIXER commands that follow then set the layer
                // to fill the whole frame (0 0 to 1 1) at full opacity.
                await _engine.SendAsync($"PLAY 4-{KjPreviewActionSafeLayer} [HTML] {quotedUri}");
                await _engine.SendAsync($"MIXER 4-{KjPreviewActionSafeLayer} FILL 0 0 1 1");
                await _engine.SendAsync($"MIXER 4-{KjPreviewActionSafeLayer} OPACITY 1");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the path of the mode file inside AppPaths.KjDirectory.
        /// </summary>
        private string GetKjActionSafeSettingsFilePath()
        {
            string dir = AppPaths.KjDirectory;
            // Creates the directory on every call, so both loading and saving find it.
            Directory.CreateDirectory(dir);

            return Path.Combine(dir, "kj_action_safe_mode.txt");
        }

        /// <summary>
        /// Returns one of five known modes, or "off" when the file is missing, empty or unreadable,
        /// or holds any other text.
        /// </summary>
        private string LoadSavedKjActionSafeMode()
        {
            try
            {
                string path = GetKjActionSafeSettingsFilePath();

                if (!File.Exists(path))
                    return "off";

                // Trim strips the surrounding whitespace and newlines that a hand-edited file may
                // carry.
                string value = File.ReadAllText(path).Trim();

                if (string.IsNullOrWhiteSpace(value))
                    return "off";

                // Works as a whitelist. Matching is exact and case-sensitive, so "SMPTE_EBU" or an
                // old or mistyped value loads as "off".
                return value switch
                {
                    "off" => "off",
                    "smpte_ebu" => "smpte_ebu",
                    "smpte_ebu_43" => "smpte_ebu_43",
                    "safe_90_80" => "safe_90_80",
                    "safe_90_80_43" => "safe_90_80_43",
                    _ => "off"
                };
            }
            catch
            {
                // Any read error, including a failure to create the directory, results in "off".
                return "off";
            }
        }

        private void SaveKjActionSafeMode(string mode)
        {
            try
            {
                // Writes the mode as given, with null stored as "off". No check happens here;
                // invalid text is turned into "off" only when LoadSavedKjActionSafeMode reads it
                // back, and any write error is ignored.
                File.WriteAllText(GetKjActionSafeSettingsFilePath(), mode ?? "off");
            }
            catch
            {
            }
        }
    }
}
