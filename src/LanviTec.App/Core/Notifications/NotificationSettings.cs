namespace LanviTec.App.Core.Notifications;

/// <summary>Hata/olay bildirim ayarları: Telegram (bot API) + e-posta (SMTP).</summary>

public sealed class NotificationSettings
{
    public bool TelegramAcik { get; set; }
    public string? TelegramJeton { get; set; }                 // bot token
    public string? TelegramSohbetler { get; set; }             // virgül/;/boşluk ile ayrı chat id'ler
    public bool EpostaAcik { get; set; }
    public string? SmtpSunucu { get; set; }
    /// <summary>
    /// 587 with SSL on is the usual SMTP submission setup with STARTTLS.
    /// </summary>
    public int SmtpPort { get; set; } = 587;
    public bool SmtpSsl { get; set; } = true;
    public string? SmtpKullanici { get; set; }
    public string? SmtpSifre { get; set; }
    public string? Gonderen { get; set; }
    public string? Alicilar { get; set; }                      // virgül/;/boşluk ile ayrı adresler
    public string? IstasyonAdi { get; set; }

    /// <summary>Olay türü → gönderilsin mi.</summary>
    public Dictionary<string, bool> Olaylar { get; set; } = new()
    {
        ["hata"] = true, ["yayin"] = true, ["ag"] = true, ["guncelleme"] = true, ["yedek"] = true,
        ["medya"] = false, ["durdur"] = false, ["stop"] = false, ["sonraki"] = false, ["rtuk"] = false
    };

    /// <summary>Aynı olay için yeniden bildirim arası (dk). 0 = hepsini gönder.</summary>
    public int SessizDakika { get; set; } = 10;
}
