using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace LanviTec.App;

/// <summary>
/// Binds a text element's Foreground to whatever Color it is currently being
/// laid out against, instead of hard-coding a resource name that had to be
/// pre-chosen for "dark" or "light" at author time.
/// </summary>
public class ReadableForegroundConverter : IValueConverter
{
    private static SolidColorBrush Freeze(Color c)
    {
        // Frozen brushes are read-only and can be shared across threads and elements, which lets
        // these four static instances serve every binding.
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    private static readonly SolidColorBrush Dark = Freeze(ReadableText.DarkText);
    private static readonly SolidColorBrush Light = Freeze(ReadableText.LightText);
    private static readonly SolidColorBrush DarkDim = Freeze(ReadableText.DarkDimText);
    private static readonly SolidColorBrush LightDim = Freeze(ReadableText.LightDimText);

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only the string "dim" (in any case) selects the dim pair. A missing or different
        // parameter gives the normal pair.
        bool dim = string.Equals(parameter as string, "dim", StringComparison.OrdinalIgnoreCase);

        var bg = ReadableText.TryGetColor(value);
        // An unreadable or missing background counts as dark, so the result falls back to light
        // text.
        bool lightBg = bg.HasValue && ReadableText.IsLight(bg.Value);

        if (dim)
        {
            return lightBg ? DarkDim : LightDim;
        }

        return lightBg ? Dark : Light;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
