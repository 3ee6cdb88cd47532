using System.Globalization;
using System.Text.RegularExpressions;

namespace LanviTec.App.Core.Media;

/// <summary>Günlük otomatik medya taramasının saati ve zamanı gelip gelmediği.</summary>
public static class MediaScanSchedule
{
    /// <summary>"3:30", "03.30", "0330" ya da "3" gibi yazımları "HH:mm" yapar; saat değilse null.</summary>
    public static string? NormalizeTime(string? text)
    {
        var m = Regex.Match((text ?? "").Trim(), @"^(\d{1,2})(?:[:.]?(\d{2}))?$");
        if (!m.Success) return null;
        int h = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        int min = m.Groups[2].Success ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : 0;
        return h < 24 && min < 60 ? $"{h:00}:{min:00}" : null;
    }

    /// <summary>
    /// Son planlı an (bugünün saati, henüz gelmediyse dünün) geçmişse, ondan beri tarama yapılmadıysa
    /// ve o andan bu yana <paramref name="catchUpWindow"/> dolmadıysa true. Bilgisayar tarama
    /// saatinde kapalıysa açılınca pencere içinde bir kez yetişilir; pencere geçtiyse ertesi güne kalır.
    /// </summary>
    public static bool IsDue(DateTime now, string? time, DateTime? lastScan, TimeSpan catchUpWindow)
    {
        var t = TimeSpan.ParseExact(NormalizeTime(time) ?? "03:30", @"hh\:mm", CultureInfo.InvariantCulture);
        var slot = now.Date + t;
        if (slot > now) slot = slot.AddDays(-1);
        return now - slot <= catchUpWindow && (lastScan == null || lastScan.Value < slot);
    }
}
