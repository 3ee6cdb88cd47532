namespace LanviTec.App.Services;

/// <summary>KJ kartı düzenleme düğmelerinin ağ denetimi.</summary>
public static class NetworkGuard
{
    /// <summary>Bağlantı güvenilir yerel ağ sayılırsa true. Kaynaklarda güvenilmeyen ağ için bir kural
    /// (ağ listesi ya da ayar) yok; bu yüzden her zaman izin verilir.</summary>
    public static bool EnsureTrustedLanConnection() => true;
}
