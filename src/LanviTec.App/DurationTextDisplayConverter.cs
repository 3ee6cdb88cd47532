/*
 * Turns any bound value's text into a zero-padded, colon-separated duration. The static
 * ShowMilliseconds decides whether the last field is kept when there are three or four fields.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace LanviTec.App
{
    public class DurationTextDisplayConverter : IValueConverter
    {
        /// <summary>
        /// Static, so one setting applies to every instance of the converter.
        /// </summary>
        public static bool ShowMilliseconds { get; set; } = true;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return "";

            string text = value.ToString() ?? "";

            if (string.IsNullOrWhiteSpace(text))
                return "";

            return NormalizeDurationText(text, ShowMilliseconds);
        }

        /// <summary>
        /// One-way: the value is returned unchanged.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }

        private string NormalizeDurationText(string text, bool showMilliseconds)
        {
            text = text.Trim();

            if (string.IsNullOrWhiteSpace(text))
                return "";

            // Empty entries are dropped, so "10::05" splits into two parts.
            string[] parts = text.Split(':', StringSplitOptions.RemoveEmptyEntries);

            // "1:2:3:4" gives "01:02:03:04", or "01:02:03" when ShowMilliseconds is false.
            if (parts.Length == 4)
            {
                string hh = Pad2(parts[0]);
                string mm = Pad2(parts[1]);
                string ss = Pad2(parts[2]);
                string ff = Pad2(parts[3]);

                if (!showMilliseconds)
                    return hh + ":" + mm + ":" + ss;

                return hh + ":" + mm + ":" + ss + ":" + ff;
            }

            // Three parts fill from minutes: "5:30:12" gives "00:05:30:12".
            if (parts.Length == 3)
            {
                string hh = "00";
                string mm = Pad2(parts[0]);
                string ss = Pad2(parts[1]);
                string ff = Pad2(parts[2]);

                if (!showMilliseconds)
                    return hh + ":" + mm + ":" + ss;

                return hh + ":" + mm + ":" + ss + ":" + ff;
            }

            // Two parts always give three fields, whatever ShowMilliseconds says: "5:7" gives
            // "00:05:07".
            if (parts.Length == 2)
            {
                // mm:ff olarak kabul et
                string hh = "00";
                string mm = Pad2(parts[0]);
                string ff = Pad2(parts[1]);

                return hh + ":" + mm + ":" + ff;
            }

            // One part, or more than four, is returned trimmed but otherwise unchanged.
            return text;
        }

        private string Pad2(string value)
        {
            value = (value ?? "").Trim();

            int number;
            // Numbers get at least two digits: "7" gives "07", "123" stays "123", and "-3" gives
            // "-03". A single non-numeric character gets a leading zero.
            if (int.TryParse(value, out number))
                return number.ToString("00");

            if (value.Length == 1)
                return "0" + value;

            return value;
        }
    }
}
