using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanviTec.Server.Veri;

/// <summary>Bir konum.</summary>
public sealed class NamazYeri
{
    public string Ad { get; set; } = "";
    public string KisaAd { get; set; } = "";
    public string Ulke { get; set; } = "TR";
    public string Il { get; set; } = "";
    public string Ilce { get; set; } = "";
    public double Enlem { get; set; }
    /// <summary>
    /// Longitude is positive east; one degree moves times by four minutes.
    /// </summary>
    public double Boylam { get; set; }
    /// <summary>IANA saat dilimi</summary>
    public string Dilim { get; set; } = "";
}

/// <summary>
/// Namaz vakti ayarları.
/// </summary>
public sealed class NamazAyarlari
{
    public NamazYeri Konum { get; set; } = new();
    /// <summary>Yöntem kodu, ya da <c>"otomatik"</c></summary>
    public string Yontem { get; set; } = "diyanet";
    /// <summary>Altı vakit için dakika düzeltmesi</summary>
    public int[] Duzeltme { get; set; } = new int[6];
    public bool Hanefi { get; set; }
    public int HicriKaydirma { get; set; }
    public bool BantIller { get; set; } = true;
    public List<NamazYeri> BantYerleri { get; set; } = new();
}
