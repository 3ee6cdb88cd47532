/*
 * Declares the main window's shared mutable state, grouped by feature: transport, engine health,
 * outputs, overlays, live sources, web input, redundancy, speech, media, KJ, layout and preview
 * players. The helper part of the class reads several of these fields together. Pause timing,
 * clean-feed users, panel mode and redundancy flags are examples, so changing one field's meaning
 * affects several methods at once.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Windows.Threading;
using LanviTec.App.Core.Devices;
using LanviTec.App.Core.IO;
using LanviTec.App.Core.Playout;
using LanviTec.App.Core.Remote;
using LanviTec.App.Models;
using LanviTec.App.Services;
using LanviTec.App.Views.Common;

namespace LanviTec.App;

// Ana pencerenin diğer parçalarda kullanılıp hiçbirinde tanımlanmayan alanları.
public partial class MainWindow
{
    // Yayın (transport) durumu.
    private PlaylistItem? _currentPlayingItem, _transitionFromItem, _scheduleGapFor, _selectedPreviewMedia;
    /// <summary>
    /// While an item plays, GetCurrentElapsed adds the time since _currentPlayStartTime to the
    /// stored pre-pause elapsed time; pausing sets it to null. _currentActualStartTime is
    /// back-dated on resume to now minus elapsed, and the timeline uses it as the on-air clip's
    /// start.
    /// </summary>
    private DateTime? _currentPlayStartTime, _currentActualStartTime;
    /// <summary>
    /// The pause/resume button does nothing while _fillerActive is set, and the timeline shows no
    /// current item during filler.
    /// </summary>
    private bool _isPaused, _fillerActive, _transportBusy, _isAutoAdvancing, _preparingNext;
    private PlaylistItem? _preparedNextItem, _preparedAfterItem;
    private string? _preparedPlayPath;
    private int _preparedStartFrame;
    private string? _fillerQueuedFile;
    private bool _fillerSequenceBusy;
    private int _fillerSequenceIndex;
    private DispatcherTimer? _fillerSequenceTimer;
    /// <summary>
    /// The redundancy tick reads this counter with Interlocked.Read and compares it with the last
    /// version sent; any difference makes every connected backup receive the full list again.
    /// </summary>
    private long _playlistVersion;
    private int _positionWriteRunning, _vodPauseGeneration;
    private bool _enginePositionSyncRunning, _isClosingApp, _isAppInitializing, _startupFailed;
    private bool _allowSessionSave, _sessionLoadedSuccessfully, _allowCloseWithoutQuestion, _isCloseConfirmationOpen, _shutdownEngineCompleted;
    private LatestValueFileWriter? _sessionWriter;
    private bool _networkPlaybackFaultActive;
    private PlaylistItem? _networkFaultItem;
    private double _networkFaultElapsedSeconds;
    private bool _scheduleTickBusy, _scheduleTimerStarted, _weeklyScheduleBusy, _recordScheduleBusy;

    // Motor sağlığı ve kurtarma.
    private int _engineHealthFailures, _programMediaAccessFailures;
    private bool _engineRecoveryInProgress, _watchdogTickRunning, _playoutSafetyStarted, _resumePlaylistAfterRecovery, _isCheckingProgramMediaAccess;
    private bool? _engineSupportsBackdrop;
    private bool _mediaOutageActive, _mediaOutageCheckBusy;
    private PlaylistItem? _mediaOutageItem;
    private double _mediaOutageResumeSeconds;
    private DateTime _mediaOutageStartedAt;
    private DispatcherTimer? _mediaOutageTimer;
    /// <summary>
    /// _playlistMissingFilesDialogOpen is a re-entry guard: a second missing-files report is
    /// dropped while the first dialog is still open.
    /// </summary>
    private bool _isCheckingPlaylistMediaAvailability, _playlistMissingFilesDialogOpen, _deepProbeWorkerStarted;
    private DispatcherTimer? _healthTimer;
    private bool _healthBlackAlarm, _healthFreezeAlarm, _healthSilenceAlarm, _healthConsumerWarned;
    private SystemHealth _systemHealth;
    private string _systemHealthText = "";
    private DispatcherTimer? _alarmClearTimer;
    private int _unreadAlarmCount;
    private bool _watchAlarmShown;
    private string? _lastSnapshot;
    private string? _lastUpdateNotificationKey;
    private bool _updateCheckBusy;

    // Çıkışlar.
    private bool _externalEnabled, _fullscreenEnabled, _ndiOutputEnabled, _omtOutputEnabled, _virtualCameraEnabled, _rtukRecordEnabled;
    /// <summary>
    /// _multicorderActive is true only when at least one channel recording started. It also counts
    /// as a clean-feed user, so channel 6 is not cleared while it is set.
    /// </summary>
    private bool _detachedProgramScreenEnabled, _detachedScreenClosing, _multicorderActive, _isRtukSwitchingSegment;
    private DispatcherTimer? _detachedScreenWatch;
    /// <summary>
    /// When _openedFullscreenMonitor holds a value, closing the fullscreen output removes that
    /// monitor's screen consumer, with monitor numbers below 1 treated as 1.
    /// </summary>
    private int? _openedExternalDevice, _openedFullscreenMonitor;
    private string? _currentRtukRecordPath;
    private bool _streamFault, _streamAwaitingVerify, _streamRemoteEverOk, _streamRemoteWarned, _streamWatchBusy, _streamWatchInitialized, _extraStreamCheckBusy;
    private DateTime _streamLastProgress, _streamNextRemoteCheck, _streamStartedAt;
    private int _streamRemoteFailures, _streamRestartAttempt;
    private bool _liveLogoEnabled, _newsTickerEnabled, _announcerOn, _isTerminalVisible;
    private DispatcherTimer? _topBarTimer;
    /// <summary>
    /// TryEmbedChannelScreen sets the passed info to null before each attempt, so a failed embed
    /// leaves null here rather than an earlier window.
    /// </summary>
    private EmbeddedWindowInfo? _embeddedProgramWindowInfo, _embeddedKjPreviewWindowInfo, _embeddedNdiPreviewWindowInfo,
        _embeddedDecklinkPreviewWindowInfo, _embeddedMediaSettingsPreviewWindowInfo, _embeddedWebPreview;
    private bool _gpuPreviewFallbackRunning;
    private int _livePreviewPort;
    private DispatcherTimer? _livePreviewTimer;
    private bool _programMuted, _isProgramVolumeInitializing, _isProgramVolumeUnlocked;
    private bool _audioCheckBusy, _audioUnsupportedLogged, _loudnessPrefetchRunning;
    private DispatcherTimer? _loudnessUiTimer;

    // Logo, bant, promo.
    private string? _currentAutoLogoPath, _logoOnAirSource;
    private string _currentAutoLogoType = "none";
    private bool _logoOnAirOptimized, _logoLayerWarningLogged;
    private bool _isAutoBannerOverlayChecking, _isAutoBannerOverlayPlaying, _isPromoOverlayChecking, _isPromoOverlayPlaying;
    private int _autoBannerSequentialIndex, _promoOverlayGeneration;
    private bool _timedKjBusy;

    // Canlı kaynaklar.
    private PlaylistItem? _liveColorItem, _liveFailoverItem, _liveWatchItem;
    private bool _liveColorBusy, _liveFailoverBusy, _liveWarmBusy, _liveProbeOpen;
    private DispatcherTimer? _liveColorTimer, _liveWarmTimer;
    private DateTime _liveLastAliveUtc, _liveProbeAliveSinceUtc;
    private CaptureScanResult? _captureScan;
    private bool _captureScanRunning, _isLoadingDecklinkSources, _isLoadingNdiSources, _ndiRefreshRunning;
    private int _cameraLoadingDepth, _ndiLoadingDepth, _sourceRefreshTick;
    /// <summary>
    /// _inputsTab chooses between NDI, OMT, network and web views; the "web" panel counts as shown
    /// only when this is Web and the "ndi" panel itself is shown.
    /// </summary>
    private InputsTab _inputsTab;
    /// <summary>
    /// Set only while ApplyInputsTabVisual changes the tab radio buttons in code, and reset in a
    /// finally block even when that method throws.
    /// </summary>
    private bool _applyingInputsTab;
    /// <summary>
    /// Starts as Media and is rewritten whenever a source panel becomes visible or a source panel's
    /// add button is clicked.
    /// </summary>
    private LeftPanelMode _leftPanelMode = LeftPanelMode.Media;

    // Web girişi.
    private string? _webLoadedUrl;
    private WebEditCopy? _webEdit;
    private bool _webInputHooked, _webLargePreviewActive, _webPreviewShown;

    // Web sunucusu, uzaktan kontrol, ana / yedek.
    private Process? _webServerProcess;
    private bool _webServerGaveUp;
    private ControlPipeServer? _controlPipeServer;
    /// <summary>
    /// On a backup, takeover needs _redFollowing set and _redConnected clear; the takeover then
    /// clears _redFollowing and sets _redTookOver, so it fires only once.
    /// </summary>
    private bool _redApplying, _redConnected, _redFollowing, _redTimerHooked, _redTookOver;
    private TcpClient? _redClient;
    private TcpListener? _redListener;
    private CancellationTokenSource? _redCts;
    private RedundancyStatus? _redLastStatus;
    private JsonObject? _redPendingList;
    private RemoteScheduleSyncService? _remoteScheduleSyncService;
    private bool _remoteScheduleSyncPending, _remoteScheduleSyncRunning;

    // Konuşma, altyazı, dublaj.
    private SpeechClient? _speech;
    private CancellationTokenSource? _speechCts;
    /// <summary>
    /// _speechOn counts as a clean-feed user. _captionFromSpeech is cleared when a caption comes
    /// from elsewhere, and _subShown records whether subtitle text is currently on the engine
    /// layer.
    /// </summary>
    private bool _speechOn, _captionFromSpeech, _subShown, _dubBusy, _dubHold;
    private string? _dubTone, _shownDraft;

    // Medya ve listeler.
    private string? _currentMediaFolder, _mediaRootFolder;
    private bool _isMediaRefreshing, _mediaAutoScanRunning, _mediaSortByDuration, _clipboardIsCut;
    private MediaInfoWindow? _mediaInfoWindow;
    private MediaSettingsWindow? _openMediaSettingsWindow;
    private bool _openMediaSettingsAddMode, _openingMediaSettingsWindow;
    private DispatcherTimer? _mediaSettingsSaveDebounceTimer;
    private FileSystemWatcher? _playlistWatcher;
    private CancellationTokenSource? _thumbnailRepairCts;

    // KJ.
    private KjItem? _selectedKjItem, _pendingKjColorGradeItem;
    private int? _lastKjPreviewLayer;
    private bool _isLoadingKjEditor, _isLoadingKjEffects, _isLoadingKjVideoTimeline, _isMovingKjCard, _isKjPreviewDetached;
    private bool _isApplyingKjColorGrade, _isApplyingKjLiveMixer, _isSyncingKjColorGrade, _kjPreviewDedupRunning;
    private bool _isKjVideoPaused, _isKjVideoPreviewLoaded, _isKjVideoPreviewPlaying, _isDraggingKjVideoTimeline;
    private double _kjVideoPreviewDuration, _kjVideoPreviewRemaining;
    private DispatcherTimer? _kjPreviewDedupTimer, _kjSaveDebounceTimer, _kjVideoEndWatchTimer;
    private ColorGradePanel? _kjColorGradePanel, _kjVideoColorGradePanel;
    private EffectsPanel? _kjEffectsPanel;

    // Sistem paneli ve panel düzeni.
    private SystemPanelView _systemPanelView;
    private bool _systemLoading, _systemDateListUpdating;
    private bool _dockLayoutInitialized, _panelHeightsHooked, _applyingPanelHeights, _clampScheduled, _heightEnforcePending, _heightPendingReset;
    private DispatcherTimer? _dockLayoutSaveDebounce;
    /// <summary>
    /// When set and different from the step message, the busy overlay shows this text on the first
    /// line and the step message under it; HideGlobalBusy clears it.
    /// </summary>
    private string? _globalBusyFixedMessage;

    // Önizleme oynatıcıları (yumuşatılmış önizleme zamanı).
    private MediaElementControl? PreviewVideoZero, PreviewVideoOne, PreviewVideoTwo, _maximizedVideoPlayer;
    private int _previewVersion, _maximizedPreviewVersion;
    /// <summary>
    /// Each offset is added to its player's Position before preview smoothing, and the result is
    /// floored at 0.
    /// </summary>
    private double _previewHostVideoOffsetZero, _previewHostVideoOffsetOne, _previewHostVideoOffsetTwo, _maximizedHostVideoOffsetSeconds;
    private bool _isVideoPlaying, _isPreviewPlaying, _isPreviewPaused;
}
