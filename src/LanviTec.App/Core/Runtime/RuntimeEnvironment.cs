namespace LanviTec.App.Core.Runtime;

/// <summary>
/// Paralel sürüm test ortamı için çalışma zamanı ayarları. Hiçbiri
/// ayarlanmadan varsayılan değerler kullanılır.
/// </summary>
public static class RuntimeEnvironment
{
    public const int DefaultAmcpPort = 5250;
    public const int DefaultOscPort = 6250;
    public const int DefaultDbPort = 3307;

    /// <summary>Veri kökü override'ı. Ayarlı değilse null.</summary>
    public static string? DataRootOverride => ReadString("SELVABEX_DATA_ROOT");

    /// <summary>
    /// A missing, non-numeric or out-of-range value (outside 1 to 65535) falls back to the default.
    /// </summary>
    public static int AmcpPort => ReadPort("SELVABEX_AMCP_PORT", DefaultAmcpPort);
    public static int OscPort => ReadPort("SELVABEX_OSC_PORT", DefaultOscPort);
    public static int PreferredDbPort => ReadPort("SELVABEX_DB_PORT", DefaultDbPort);

    /// <summary>Çalışma anında veritabanının dinlediği port.</summary>
    public static int ActiveDbPort { get; set; } = PreferredDbPort;

    /// <summary>
    /// Any non-blank data root override marks this process as a test instance.
    /// </summary>
    public static bool IsTestInstance => DataRootOverride != null;

    /// <summary>Güncelleme URL'si override'ı.</summary>
    public static string? UpdateUrlOverride => ReadString("SELVABEX_UPDATE_URL");

    /// <summary>
    /// Web sunucu portu override'ı.
    /// </summary>
    public static int? WebPortOverride
    {
        get
        {
            var raw = ReadString("SELVABEX_WEB_PORT");
            // Unlike ReadPort, port 1 is rejected here too, and an invalid value yields null
            // rather than a default.
            return int.TryParse(raw, out var port) && port is > 1 and < 65536 ? port : null;
        }
    }

    /// <summary>Web exe yolu override'ı.</summary>
    public static string? WebServerExeOverride => ReadString("SELVABEX_WEB_SERVER_EXE");

    static string? ReadString(string name)
    {
        var value = Environment.GetEnvironmentVariable(name);
        // Whitespace-only values count as unset, and set values are trimmed.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    static int ReadPort(string name, int fallback)
    {
        var raw = ReadString(name);
        return int.TryParse(raw, out var port) && port is > 0 and < 65536 ? port : fallback;
    }
}
