// Placeholders (branch i12): bare declarations of types and members owned by other helpers,
// only so the settings windows compile. The lead deletes this file when merging.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LanviTec.App.Models;

namespace LanviTec.App
{
    // i11: MainWindow's members the settings windows call.
    public partial class MainWindow : System.Windows.Window
    {
        internal static string NormalizeWebUrl(string text) => throw new NotImplementedException();
        internal static int ParseDecklinkDeviceNumber(string? source) => throw new NotImplementedException();
        internal static string LiveSourcePlayArgs(string? uri) => throw new NotImplementedException();
        internal static MediaKjItem CreateMediaKjItemFromKjItem(KjItem source, bool isEnabled) => throw new NotImplementedException();
        internal static string MediaKjTemplateDataForEngine(MediaKjItem item) => throw new NotImplementedException();
        internal Task<List<string>> ListAudioInputDevicesAsync() => throw new NotImplementedException();
    }
}

namespace LanviTec.App.Services
{
    // i13
    public static class EngineServerService
    {
        public static string? GetTemplateVideoMode() => throw new NotImplementedException();
    }

    // i11t
    public class FfprobeService
    {
        public class MediaAnalysisResult : MediaFile { }
        public Task<MediaAnalysisResult> AnalyzeAsync(string filePath) => throw new NotImplementedException();
    }
}

namespace LanviTec.App.Core.Devices
{
    // i11t
    public static class DeckLinkScanner
    {
        public static List<OutputCardInfo> ScanOutputs() => throw new NotImplementedException();
    }
}

namespace LanviTec.App.Core.Media
{
    // i11t
    public static class YouTubeLive
    {
        public static string? WatchUrlOf(string? engineName) => throw new NotImplementedException();
        public static bool IsYouTubeItem(string? engineName) => throw new NotImplementedException();
        public static bool IsVodItem(string? engineName) => throw new NotImplementedException();
        public static bool IsHls(string? url) => throw new NotImplementedException();
    }

    // i11t
    public sealed class ColorExtras
    {
        public static ColorExtras From(PlaylistItem item) => throw new NotImplementedException();
        public static ColorExtras From(MediaKjItem item) => throw new NotImplementedException();
    }

    // i11t
    public static class MediaScanSchedule
    {
        public static string? NormalizeTime(string? text) => throw new NotImplementedException();
    }

    // i11t: ColorGrade's missing member.
    public static class TempColorGradePlaceholderI12
    {
        extension(ColorGrade)
        {
            public static IEnumerable<string> Commands(string channelLayer, ColorExtras extras) => throw new NotImplementedException();
        }
    }
}

namespace LanviTec.App.Helpers
{
    // i11t: AppPaths' missing members that MainWindow uses too.
    public static class TempAppPathsPlaceholderI12
    {
        extension(AppPaths)
        {
            public static string AppLogDirectory => throw new NotImplementedException();
            public static string KjDirectory => throw new NotImplementedException();
            public static string KjHtmlDirectory => throw new NotImplementedException();
            public static string KjActionSafeGuidesHtmlFile => throw new NotImplementedException();
        }
    }
}
