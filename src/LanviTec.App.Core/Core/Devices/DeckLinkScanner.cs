namespace LanviTec.App.Core.Devices;

/// <summary>
/// Blackmagic DeckLink kartlarının taraması. Kartlar ve biçimleri Blackmagic sürücüsünden okunur;
/// sürücü bu kaynaklarda yok (stand-in): tarama sürücüyü bulunamamış sayar, ekranlar da genel
/// listeye düşer (giriş 1-8 ve aşağıdaki biçimler, çıkışta elle port).
/// </summary>
public static class DeckLinkScanner
{
    /// <summary>Kartın biçim listesi yokken sunulan biçimler (motorun kısa adlarıyla).</summary>
    public static IReadOnlyList<string> FallbackFormats { get; } = ["1080i5000", "1080p5000", "1080p2500", "720p5000"];

    public static CaptureScanResult Scan() => new() { DriverAvailable = false, Error = "Blackmagic sürücüsü bulunamadı." };

    public static List<OutputCardInfo> ScanOutputs() => [];
}
