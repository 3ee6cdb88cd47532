namespace LanviTec.Server.Yedek;

public sealed class YedekAyarlari
{
    // "gunluk" | "haftalik" | "aylik"
    public string Periyot { get; set; } = "gunluk";
    /// <summary>
    /// Hour of day at which the scheduled backup runs; the default is 3.
    /// </summary>
    public int Saat { get; set; } = 3;
    public int HaftaGunu { get; set; } = 1;   // 1=Pazartesi … 7=Pazar
    public int AyGunu { get; set; } = 1;      // 1-31
    /// <summary>
    /// Number of backups to keep; older ones are deleted from the oldest first.
    /// </summary>
    public int Saklanacak { get; set; } = 14; // kaç yedek kalsın (en eskiden sil)
    public string? Klasor { get; set; }       // null = otomatik (<veri>/yedekler)
    public bool KucukResimler { get; set; }
    /// <summary>
    /// A null or empty password means the backup is written unencrypted.
    /// </summary>
    public string? Parola { get; set; }       // null/boş = şifresiz

    // Ek hedef
    public string EkHedef { get; set; } = "yok"; // "yok" | "ftp" | "selvabex"
    public string? EkKlasor { get; set; }     // ek hedef = yerel/ağ klasörü
    public string? FtpAdres { get; set; }     // host veya host:port
    public string? FtpKullanici { get; set; }
    public string? FtpSifre { get; set; }
    public bool FtpSsl { get; set; } = true;

    // Durum
    public DateTime? SonYedek { get; set; }
    /// <summary>
    /// SonDeneme records the last attempt whatever its outcome, while SonYedek records the last
    /// successful backup.
    /// </summary>
    public DateTime? SonDeneme { get; set; }
    public string? SonDurum { get; set; }
}

/// <summary>Bir yedek kaydı.</summary>
public sealed record YedekDosyasi(string Ad, long Boyut, DateTime Tarih, bool Otomatik);
