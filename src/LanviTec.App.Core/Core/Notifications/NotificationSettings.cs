/*
 * Holds notification configuration for a Telegram channel and an SMTP mail channel, each with an
 * on/off flag and its own text settings, plus a map of event keys to on/off flags. Nothing in it
 * validates or uses the values.
 */
namespace LanviTec.App.Core.Notifications;

public sealed class NotificationSettings
{
    public bool TelegramAcik { get; set; }
    public string? TelegramJeton { get; set; }
    public string? TelegramSohbetler { get; set; }

    public bool EpostaAcik { get; set; }
    public string? SmtpSunucu { get; set; }
    /// <summary>
    /// The defaults are port 587 with SSL on, until a caller sets other values.
    /// </summary>
    public int SmtpPort { get; set; } = 587;
    public bool SmtpSsl { get; set; } = true;
    public string? SmtpKullanici { get; set; }
    public string? SmtpSifre { get; set; }
    public string? Gonderen { get; set; }
    public string? Alicilar { get; set; }

    public string? IstasyonAdi { get; set; }

    /// <summary>
    /// Lookups use the dictionary's default ordinal, case-sensitive comparer, so keys must match
    /// these spellings exactly. A key not listed here is absent rather than false.
    /// </summary>
    public Dictionary<string, bool> Olaylar
        { get; set; } = new()
    {
        ["hata"]        = true,
        ["yayin"]       = true,
        ["ag"]          = true,
        ["guncelleme"]  = true,
        ["yedek"]       = true,
        ["medya"]       = false,
        ["durdur"]      = false,
        ["stop"]        = false,
        ["sonraki"]     = false,
        ["rtuk"]        = false
    };

    public int SessizDakika { get; set; } = 10;
}
