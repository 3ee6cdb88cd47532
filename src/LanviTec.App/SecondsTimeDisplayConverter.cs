/*
 * Formats a bound number of seconds as hours:minutes:seconds, with an optional frame field. It
 * accepts a double, an int, or any value whose text parses as an invariant-culture number, and
 * falls back to 0 for anything else.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace LanviTec.App
{
    /// <summary>
    /// Geri sayım/başlangıç zamanı/düzenleme zamanı gibi konumlar double saniye taşır.
    /// Bunları HH:MM:SS ya da HH:MM:SS:FF (frame) formatında göstermek için kullanılır.
    /// </summary>
    public class SecondsTimeDisplayConverter : IValueConverter
    {
        public static bool ShowMilliseconds { get; set; } = true;
        public static double Fps { get; set; } = 50.0;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double seconds = 0;

            if (value is double)
            {
                seconds = (double)value;
            }
            else if (value is int)
            {
                seconds = (int)value;
            }
            else if (value != null)
            {
                // A failed parse leaves seconds at 0. "1.5" parses to 1.5, but "1,5" fails under
                // the invariant culture.
                double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out seconds);
            }

            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0)
                seconds = 0;

            // 359999 s is 99:59:59, the largest value with two hour digits.
            if (seconds > 359999.0)
                seconds = 359999.0;

            TimeSpan ts = TimeSpan.FromSeconds(seconds);

            if (!ShowMilliseconds)
            {
                return string.Format("{0:00}:{1:00}:{2:00}",
                    (int)ts.TotalHours,
                    ts.Minutes,
                    ts.Seconds);
            }

            // Example: 3725.5 s at 50 fps gives "01:02:05:25".
            int ff = (int)Math.Floor((seconds - Math.Floor(seconds)) * Fps);

            if (ff < 0) ff = 0;
            // Keeps the frame below Fps; with a fractional rate such as 29.97 the cap is 28.
            if (ff >= Fps) ff = (int)Fps - 1;

            return string.Format("{0:00}:{1:00}:{2:00}:{3:00}",
                (int)ts.TotalHours,
                ts.Minutes,
                ts.Seconds,
                ff);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }
}
