using LanviTec.App.Core.Playout;
using LanviTec.App.Core.Runtime;

namespace LanviTec.App.Helpers;

/// <summary>Playout'un veri klasörleri. Web sunucusu aynı kökü (--veri) aynı düzenle okur:
/// ayarlar, listeler ve günlükler kökün altındaki <c>data</c> klasöründedir.</summary>
public static class AppPaths
{
    /// <summary>Veri kökü: SELVABEX_DATA_ROOT ya da paylaşılan uygulama verisi altında LanviTec.</summary>
    public static string ProgramDataRoot => RuntimeEnvironment.DataRootOverride ??
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LanviTec");

    public static string DataRoot => Path.Combine(ProgramDataRoot, "data");
    public static string SettingsFile => Path.Combine(DataRoot, "settings.json");
    public static string LogsDirectory => Path.Combine(DataRoot, "logs");
    /// <summary>Playout günlükleri (selvabex-playout-*.log); web sunucusu logs/app altında okur.</summary>
    public static string AppLogDirectory => Path.Combine(LogsDirectory, "app");
    public static string PlaylistsDirectory => Path.Combine(DataRoot, "playlists");
    public static string ThumbnailsDirectory => Path.Combine(DataRoot, "thumbnails");
    public static string KjDirectory => Path.Combine(DataRoot, "kj");
    /// <summary>Motora dosya adresiyle verilen geçici KJ sayfaları.</summary>
    public static string KjHtmlDirectory => Path.Combine(KjDirectory, "html");
    public static string KjActionSafeGuidesHtmlFile => Path.Combine(KjHtmlDirectory, "action-safe-guides.html");
    public static string SessionDirectory => Path.Combine(DataRoot, "session");
    public static string LastPlayoutSessionFile => Path.Combine(SessionDirectory, "last-playout-session.json");
    public static string SmartSymbolsDirectory => SmartSymbols.DefaultFolder(ProgramDataRoot);

    /// <summary>Veri kökü altındaki motor veri klasörü: yalnız casparcg varsa o, yoksa SelvabexEngine. Web sunucusu da bunu kullanır.</summary>
    public static string EngineDataDirectoryUnder(string root) =>
        Directory.Exists(Path.Combine(root, "SelvabexEngine")) || !Directory.Exists(Path.Combine(root, "casparcg"))
            ? Path.Combine(root, "SelvabexEngine")
            : Path.Combine(root, "casparcg");
    static string EngineDataDirectory => EngineDataDirectoryUnder(ProgramDataRoot);
    public static string EngineTemplateDirectory => Path.Combine(EngineDataDirectory, "template");
    public static string EngineMediaDirectory => Path.Combine(EngineDataDirectory, "media");

    /// <summary>Videonun küçük resminin adı: dosya yolunun URL-temiz Base64'ü + ".jpg". Web sunucusu da bu adla arar.</summary>
    public static string ThumbnailFileName(string videoPath) =>
        Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(videoPath ?? ""))
            .Replace("/", "_").Replace("+", "-").Replace("=", "") + ".jpg";

    /// <summary>Videonun küçük resmi: küçük resim klasöründe <see cref="ThumbnailFileName"/>.</summary>
    public static string GetThumbnailPathForVideo(string videoPath) => Path.Combine(ThumbnailsDirectory, ThumbnailFileName(videoPath));

    public static void EnsureDefaultFolders()
    {
        Directory.CreateDirectory(DataRoot);
        Directory.CreateDirectory(LogsDirectory);
    }
}
