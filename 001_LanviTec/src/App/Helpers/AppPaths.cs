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
    /// <summary>Program günlüğü (selvabex-playout-YYYYMMDD.log); web sunucusu data/logs/app altında okur.</summary>
    public static string AppLogDirectory => Path.Combine(LogsDirectory, "app");
    /// <summary>Akıllı işaret dosyalarının varsayılan klasörü; web sunucusu da aynısını kullanır.</summary>
    public static string SmartSymbolsDirectory => Core.Playout.SmartSymbols.DefaultFolder(ProgramDataRoot);

    public static void EnsureDefaultFolders()
    {
        Directory.CreateDirectory(DataRoot);
        Directory.CreateDirectory(LogsDirectory);
    }
}
