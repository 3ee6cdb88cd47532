using System;

namespace LanviTec.App.Core.Playout;

/// <summary>Kayıt dilimlerini saat başına hizalamak için saf hesap.</summary>
public static class RtukSchedule
{
    /// <summary>Bir sonraki dilim sınırına (en geç gece yarısı) kalan süre; 5 sn'den azsa bir dilim daha eklenir.
    /// segmentMinutes 0 ya da negatifse 60 alınır.</summary>
    public static TimeSpan GetDelayToNextBoundary(DateTime now, int segmentMinutes)
    {
        if (segmentMinutes <= 0) segmentMinutes = 60;
        double segmentSeconds = segmentMinutes * 60.0;
        double t = now.TimeOfDay.TotalSeconds;
        // The boundary is clamped to midnight, so an uneven segment still ends the day: with
        // 50-minute segments at 23:35 the delay is 25 min, not the 40 min to 00:15.
        double d = Math.Min((Math.Floor(t / segmentSeconds) + 1.0) * segmentSeconds, 86400.0) - t;
        // Example: at 12:59:57 with 60 min, 3 s would be left, so the delay becomes 3603 s and the
        // next boundary is skipped.
        if (d < 5.0) d += segmentSeconds;
        return TimeSpan.FromSeconds(d);
    }
}
