namespace LanviTec.App.Core.Runtime;

/// <summary>
/// Çalışan örnek için varsayılanların yerine ortam değişkenlerinden okunan değerler.
/// <para>
/// Test örneğinin kurulu örnekle yan yana çalışabilmesi için portlar, veri kökü, güncelleme
/// adresi ve web sunucusu ayrıca verilebilir. Bu dosya yalnız <b>okur</b>.
/// </para>
/// </summary>
public static class RuntimeEnvironment
{
    public const int DefaultAmcpPort = 5250;
    public const int DefaultOscPort = 6250;
    public const int DefaultDbPort = 3307;

    /// <summary>Veri kökünün yerine kullanılan yol; verilmişse örnek test örneğidir.</summary>
    public static string? DataRootOverride => ReadString("SELVABEX_DATA_ROOT");

    public static int AmcpPort => ReadPort("SELVABEX_AMCP_PORT", DefaultAmcpPort);
    public static int OscPort => ReadPort("SELVABEX_OSC_PORT", DefaultOscPort);

    /// <summary>MySQL için tercih edilen port.</summary>
    public static int PreferredDbPort => ReadPort("SELVABEX_DB_PORT", DefaultDbPort);

    /// <summary>
    /// Any non-blank data-root override marks the process as a test instance.
    /// </summary>
    public static bool IsTestInstance => DataRootOverride != null;

    /// <summary>Güncelleme manifestinin yerine kullanılan adres.</summary>
    public static string? UpdateUrlOverride => ReadString("SELVABEX_UPDATE_URL");

    /// <summary>Web sunucusu için kullanılacak port; verilmemiş ya da geçersizse <c>null</c>.</summary>
    public static int? WebPortOverride
    {
        get
        {
            var raw = ReadString("SELVABEX_WEB_PORT");
            // This range starts at 2, while ReadPort accepts 1; port 1 here gives null.
            return raw != null && int.TryParse(raw, out var p) && p > 1 && p < 65536 ? p : null;
        }
    }

    /// <summary>Başlatılan web sunucusu programının yerine kullanılan yol.</summary>
    public static string? WebServerExeOverride => ReadString("SELVABEX_WEB_SERVER_EXE");

    /// <summary>Başlatılan yayın motoru programının yerine kullanılan yol (ör. stubs/Motor).</summary>
    public static string? EngineExeOverride => ReadString("SELVABEX_ENGINE_EXE");

    static string? ReadString(string name)
    {
        var v = Environment.GetEnvironmentVariable(name);
        // Blank or whitespace-only values count as unset; set values are trimmed.
        return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
    }

    static int ReadPort(string name, int fallback)
    {
        var raw = ReadString(name);
        // Non-numeric or out-of-range values fall back silently to the default.
        return raw != null && int.TryParse(raw, out var p) && p is > 0 and < 65536 ? p : fallback;
    }

    /// <summary>
    /// Etkin DB portu. Başlangıçta tercih edilen porttur; bağlantı cümleleri bu değeri okur.
    /// </summary>
    public static int ActiveDbPort { get; set; } = PreferredDbPort;
}
