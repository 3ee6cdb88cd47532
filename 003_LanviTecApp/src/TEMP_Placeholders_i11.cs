// Placeholders (i11): bare declarations of types and members owned by other helpers (i11t, i12, i13),
// so MainWindow compiles. The lead deletes this file on merging.
using System.Windows;
using LanviTec.App.Core.Devices;
using LanviTec.App.Core.Streaming;
using LanviTec.App.Helpers;
using LanviTec.App.Models;
using LanviTec.App.Services;
using LanviTec.App.Views.Common;

namespace LanviTec.App.Core.Media
{
    public sealed class ColorExtras
    {
        public static ColorExtras From(object? item) => throw new NotImplementedException();
        public bool HasSpatialEffects => throw new NotImplementedException();
    }

    public static class AlphaClipOptimizer
    {
        public sealed class Clip { public string Path => throw new NotImplementedException(); public string PlaceArgs => throw new NotImplementedException(); }
        public static Task<Clip?> EnsureAsync(string source) => throw new NotImplementedException();
        public static (string Source, string Place, bool Optimized) ResolveForPlay(string source) => throw new NotImplementedException();
    }

    public static class YouTubeLive
    {
        public static string? WatchUrlOf(string? engineName) => throw new NotImplementedException();
        public static bool IsVodItem(string? engineName) => throw new NotImplementedException();
        public static bool IsYouTubeItem(string? engineName) => throw new NotImplementedException();
        public static bool IsYouTubeUrl(string? url) => throw new NotImplementedException();
        public static string? PageOf(string? sourceFormat) => throw new NotImplementedException();
        public static Task<bool> IsUrlAliveAsync(string url) => throw new NotImplementedException();
        public static Task<string?> PickPageMediaAsync(List<string> urls) => throw new NotImplementedException();
        public static Task<(string? StreamUrl, string? Title, string? Error)> PrepareAsync(string url, bool reopen) => throw new NotImplementedException();
        public static Task<double?> ProbeDurationAsync(string url) => throw new NotImplementedException();
    }

    public static class MediaScanSchedule
    {
        public static bool IsDue(DateTime now, string autoScanTime, DateTime? lastScan, TimeSpan catchUp) => throw new NotImplementedException();
    }

    public static class MediaLibraryDiff
    {
        public static List<T> FindDeleted<T>(IEnumerable<T> records, Func<T, string?> pathOf, IEnumerable<string> physicalKeys,
            IEnumerable<string> fullyScannedRoots, IEnumerable<string> roots, Func<string?, string> normalize, Func<string, string, bool> isInside)
            => throw new NotImplementedException();
    }

    public static class PlaceholderMediaExtensions
    {
        extension(ColorGrade)
        {
            public static IEnumerable<string> Commands(string channelLayer, ColorExtras? extras) => throw new NotImplementedException();
        }
    }
}

namespace LanviTec.App
{
    public enum LeftPanelMode { Playlist, Media, Camera, Ndi, Web }
    public enum AlarmLevel { Info, Warning, Error }
    public enum SystemHealth { Ok, Warning, Error }
    public enum InputsTab { Ndi, Omt, Network, Web }
    public enum SystemPanelView { AlarmHistory, AppLog, AsRun }

    public sealed class HlsFreshnessTracker { public void Reset() => throw new NotImplementedException(); }
    public class MediaElementControl { public TimeSpan Position => throw new NotImplementedException(); }
    public struct NativeRect { public int Left, Top, Right, Bottom; }

    public class EffectsPanel : System.Windows.Controls.UserControl
    {
        public event EventHandler? ValuesChanged;
        public void SetValues(EffectValues values) => throw new NotImplementedException();
        public EffectValues GetValues() => throw new NotImplementedException();
    }

    public sealed class EngineServerService
    {
        public int AmcpPort => throw new NotImplementedException();
        public string? ChannelVideoMode { get; set; }
        public int MonitorAudioDelayMs { get; set; }
        public Task StartAsync() => throw new NotImplementedException();
        public Task StopAsync() => throw new NotImplementedException();
        public Task CleanupBeforeStartAsync() => throw new NotImplementedException();
        public void ForceKillRuntimeEngineProcesses() => throw new NotImplementedException();
        public bool IsServerListening() => throw new NotImplementedException();
        public void ShowConsoleWindow() => throw new NotImplementedException();
        public void HideConsoleWindow() => throw new NotImplementedException();
        public static string? GetTemplateVideoMode() => throw new NotImplementedException();
    }

    public sealed class MariaDbServerService
    {
        public event Action<int>? UnexpectedExit;
        public Task StartAsync() => throw new NotImplementedException();
        public Task StopAsync() => throw new NotImplementedException();
    }

    public sealed class FfmpegService
    {
        public Task<string?> CreateThumbnailAsync(string path) => throw new NotImplementedException();
    }

    public sealed class FfprobeService
    {
        public sealed class MediaAnalysisResult : MediaFile { }
        public Task<MediaAnalysisResult> AnalyzeAsync(string path) => throw new NotImplementedException();
    }

    public class MediaSettingsWindow : Window
    {
        public MediaSettingsWindow(EngineClient engine, PlaylistItem item, IntPtr previewWindowHandle) => throw new NotImplementedException();
        public Func<string, Task>? WebCommand { get; set; }
        public Func<bool, Task>? WebEditCommit { get; set; }
        public bool WebInteractionInitial { get; set; }
        public string WebRouteSource { get; set; } = "";
        public event Action<PlaylistItem>? ItemSaved;
        public event Action<PlaylistItem, double>? ItemSentToAir;
        public event Action<PlaylistItem>? AddToPlaylistRequested;
        public PlaylistItem EditedItem => throw new NotImplementedException();
        public bool AddToPlaylistMode { get; set; }
        public bool AllowSendToAir { get; set; }
        public IntPtr PreviewWindowHandle => throw new NotImplementedException();
        public void SetPreviewWindowHandle(IntPtr handle) => throw new NotImplementedException();
    }

    public class GlobalSettingsWindow : Window
    {
        public GlobalSettingsWindow(DatabaseService database, string? mediaRootFolder) => throw new NotImplementedException();
        public event Func<Task>? RemoteScheduleSendNowRequested;
        public event EventHandler? InstallPendingUpdateRequested;
        public bool WroteToDisk => throw new NotImplementedException();
        public bool ChannelVideoModeChanged => throw new NotImplementedException();
    }

    public class FixedStartWindow : Window
    {
        public FixedStartWindow(string title, string startMode, DateTime? fixedStart, DateTime? startTime) => throw new NotImplementedException();
        public string StartMode => throw new NotImplementedException();
        public DateTime? FixedStart => throw new NotImplementedException();
    }

    public static class DeckLinkScanner
    {
        public static CaptureScanResult Scan() => throw new NotImplementedException();
        public static IReadOnlyList<string> FallbackFormats => throw new NotImplementedException();
    }

    public static class LoudnessAnalyzer
    {
        public sealed class Result { public double Integrated => throw new NotImplementedException(); }
        public static double GainFor(string path, double targetLufs, double maxTruePeak, out Result? result) => throw new NotImplementedException();
        public static Task EnsureAsync(string path) => throw new NotImplementedException();
    }

    public static class NetworkGuard
    {
        public static bool EnsureTrustedLanConnection() => throw new NotImplementedException();
    }

    public static class SelvabexVirtualCamera
    {
        public static bool IsSupported => throw new NotImplementedException();
        public static bool IsRegistered() => throw new NotImplementedException();
        public static Task<bool> RegisterAsync() => throw new NotImplementedException();
        public static Task<int> StartAsync() => throw new NotImplementedException();
        public static Task StopAsync() => throw new NotImplementedException();
    }

    public partial class App
    {
        public static void DisableCrashRestart() => throw new NotImplementedException();
    }

    public static class PlaceholderExtensions
    {
        extension(AppPaths)
        {
            public static string AppLogDirectory => throw new NotImplementedException();
            public static string EngineMediaDirectory => throw new NotImplementedException();
            public static string EngineTemplateDirectory => throw new NotImplementedException();
            public static string KjActionSafeGuidesHtmlFile => throw new NotImplementedException();
            public static string KjDirectory => throw new NotImplementedException();
            public static string KjHtmlDirectory => throw new NotImplementedException();
            public static string LastPlayoutSessionFile => throw new NotImplementedException();
            public static string PlaylistsDirectory => throw new NotImplementedException();
            public static string SessionDirectory => throw new NotImplementedException();
            public static string ThumbnailsDirectory => throw new NotImplementedException();
            public static string GetThumbnailPathForVideo(string videoPath) => throw new NotImplementedException();
        }

        extension(StreamHealth)
        {
            public static long? ParseConsumerFrame(string info, int port) => throw new NotImplementedException();
            public static Task<(bool Ok, string? Reason)> ProbeAsync(string ffmpegPath, string url, HlsFreshnessTracker hls, int a, int b) => throw new NotImplementedException();
        }
    }
}

namespace LanviTec.App.Controls
{
    public class TimelineStrip : System.Windows.FrameworkElement
    {
        public event Action<TimelineClip>? ClipClicked;
        public event Action? ViewChanged;
        public void SetData(IReadOnlyList<TimelineClip> clips, IReadOnlyList<TimelineMarker> markers) => throw new NotImplementedException();
    }
}
