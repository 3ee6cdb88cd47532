using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LanviTec.App;

/// <summary>
/// Converts a meter's level into the left Margin of its bar mask.
/// Negative, NaN and infinite levels map to zero.
/// </summary>
public class VuMaskMarginConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        double level = 0;
        // Non-double values, including boxed ints or floats, are treated as zero, like NaN and
        // infinities.
        if (value is double d && !double.IsNaN(d) && !double.IsInfinity(d))
        {
            level = d;
        }

        // No upper clamp is applied, so the level passes through as a device-independent pixel
        // offset. For example, 120.5 gives Margin(120.5, 0, 0, 0).
        if (level < 0) level = 0;
        return new Thickness(level, 0, 0, 0);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
