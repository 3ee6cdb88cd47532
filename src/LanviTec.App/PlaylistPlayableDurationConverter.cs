/*
 * Computes how long a playlist item will actually play and formats it as hours:minutes:seconds,
 * adding a frame field when ShowMilliseconds is set. GetPlayableSeconds picks the duration and
 * applies trim unless the source or media type marks an endless signal. FormatSeconds clamps the
 * result and formats it using the static Fps.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using LanviTec.App.Models;

namespace LanviTec.App
{
    /// <summary>
    /// Playout listesindeki SÜRE sütunu için playout'ta oynayacak gerçek uzunluğu gösterir.
    /// Trim alanlarını (TrimStart/End dahil) hesaba katar.
    /// </summary>
    public class PlaylistPlayableDurationConverter : IValueConverter
    {
        public static bool ShowMilliseconds { get; set; } = true;
        /// <summary>
        /// Frames per second, used to turn the fractional second into a frame count; shared by
        /// every instance.
        /// </summary>
        public static double Fps { get; set; } = 50.0;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any value that is not a PlaylistItem shows as empty text.
            var item = value as PlaylistItem;

            if (item == null)
                return "";

            return FormatSeconds(GetPlayableSeconds(item));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }

        private static double GetPlayableSeconds(PlaylistItem item)
        {
            // ManualDurationSeconds is used only when DurationSeconds is zero or negative. If both
            // are, the result is 0.
            double duration = item.DurationSeconds;
            if (duration <= 0)
                duration = item.ManualDurationSeconds;

            if (duration <= 0)
                return 0;

            // Play paneliyle aynı kural: sonsuz sinyallerde trim yok.
            bool infinite =
                string.Equals(item.SourceType, "decklink", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(item.SourceType, "ndi", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(item.MediaType, "decklink", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(item.MediaType, "ndi", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(item.SourceType, "web", StringComparison.OrdinalIgnoreCase);

            if (infinite)
                return duration;

            // Example: duration 60, TrimStart 10 and TrimEnd 0 give an end of 60 and 50 playable
            // seconds. A TrimEnd of 70 is clamped to 60. A TrimStart of 65 gives a negative span,
            // reported as 0.
            double trimStart = item.TrimStartSeconds;
            if (trimStart < 0) trimStart = 0;

            double trimEnd = item.TrimEndSeconds;
            if (trimEnd <= 0 || trimEnd > duration)
                trimEnd = duration;

            double playable = trimEnd - trimStart;

            return playable > 0 ? playable : 0;
        }

        private static string FormatSeconds(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0)
                seconds = 0;

            // 359999 s is 99:59:59, the largest value that fits two hour digits.
            if (seconds > 359999.0)
                seconds = 359999.0;

            TimeSpan ts = TimeSpan.FromSeconds(seconds);

            if (!ShowMilliseconds)
                return string.Format("{0:00}:{1:00}:{2:00}", (int)ts.TotalHours, ts.Minutes, ts.Seconds);

            // Example: 12.5 s at 50 fps gives frame 25, so "00:00:12:25".
            int ff = (int)Math.Floor((seconds - Math.Floor(seconds)) * Fps);

            if (ff < 0) ff = 0;
            // Keeps the frame below Fps; with a fractional rate such as 29.97 the cap is 28.
            if (ff >= Fps) ff = (int)Fps - 1;

            return string.Format("{0:00}:{1:00}:{2:00}:{3:00}", (int)ts.TotalHours, ts.Minutes, ts.Seconds, ff);
        }
    }
}
