/*
 * One-way WPF converter that shows KJ type codes through MediaKjTypeNames.Display. A non-string
 * value is passed as null and displays as "-", and ConvertBack never writes anything back to the
 * source.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace LanviTec.App;

public sealed class MediaKjTypeNameConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return MediaKjTypeNames.Display(value as string);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
