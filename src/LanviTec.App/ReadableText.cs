using System;
using System.Windows.Media;

namespace LanviTec.App;

/// <summary>
/// Readability math. All WCAG contrast reasoning lives here so the
/// converters stay glue. Pure functions only — no WPF application state.
/// </summary>
public static class ReadableText
{
    // Near-black / near-white rather than pure, which keeps the result
    // aesthetically in-family.
    public static readonly Color DarkText = Color.FromRgb(0x11, 0x11, 0x11);
    public static readonly Color LightText = Color.FromRgb(0xF2, 0xF2, 0xF2);
    public static readonly Color DarkDimText = Color.FromRgb(0x33, 0x33, 0x33);
    public static readonly Color LightDimText = Color.FromRgb(0xB4, 0xB4, 0xB4);

    /// <summary>
    /// Cached once because the text colours never change; IsLight compares against these on every
    /// call.
    /// </summary>
    private static readonly double DarkTextLuminance = Luminance(DarkText);
    private static readonly double LightTextLuminance = Luminance(LightText);

    // Brighter siblings of each signal color, for dark backgrounds.
    private static readonly Color[] AccentsForDark =
    {
        Color.FromRgb(0xFF, 0xC8, 0x3D), // amber (light-on on dark)
        Color.FromRgb(0x5F, 0xE0, 0xFF), // cyan (preview)
        Color.FromRgb(0x9C, 0xFF, 0x57), // green (success / position ok)
    };

    // Deepened siblings of each signal color, for light backgrounds.
    private static readonly Color[] AccentsForLight =
    {
        Color.FromRgb(0x70, 0x00, 0x00), // amber (light-on on light)
        Color.FromRgb(0x0A, 0x2A, 0x80), // cyan (preview)
        Color.FromRgb(0x0B, 0x4D, 0x1E), // green (success / position ok)
    };

    public static bool IsLight(Color background)
    {
        double lum = Luminance(background);
        // Same comparison WCAG's contrast formulas reduce to: pick whichever
        // text role actually contrasts more against this background.
        double asDark = (lum + 0.05) / (DarkTextLuminance + 0.05);
        double asLight = (LightTextLuminance + 0.05) / (lum + 0.05);
        // Ties go to dark text. A background luminance of about 0.18 is roughly where the two
        // ratios meet.
        return asDark >= asLight;
    }

    public static Color AccentFor(Color background)
    {
        Color[] candidates = IsLight(background) ? AccentsForLight : AccentsForDark;
        // If no candidate clears 4:1, the first one stays the fallback unless a later one scores
        // strictly higher.
        Color best = candidates[0];
        double bestScore = 0;
        foreach (Color candidate in candidates)
        {
            double score = Contrast(candidate, background);
            // Returns the first candidate in array order that reaches 4:1, not the
            // highest-contrast one, so order sets priority.
            if (score >= 4.0) return candidate;
            if (score > bestScore)
            {
                best = candidate;
                bestScore = score;
            }
        }

        // No candidate clears 4:1 (a mid-tone background) — fall back to
        // whichever candidate contrasts most, so the label stays legible
        // rather than going blank.
        return best;
    }

    public static Color ForegroundFor(Color background) =>
        IsLight(background) ? DarkText : LightText;

    public static Color DimForegroundFor(Color background) =>
        IsLight(background) ? DarkDimText : LightDimText;

    public static double Contrast(Color a, Color b)
    {
        double la = Luminance(a), lb = Luminance(b);
        // Ordering the two luminances makes the ratio symmetric in a and b and always at least 1.
        // For example, black on white gives (1 + 0.05) / (0 + 0.05) = 21.
        double lighter = Math.Max(la, lb), darker = Math.Min(la, lb);
        return (lighter + 0.05) / (darker + 0.05);
    }

    /// <summary>
    /// WCAG relative luminance of an 8-bit sRGB color.
    /// </summary>
    public static double Luminance(Color c)
    {
        static double Channel(byte v)
        {
            double s = v / 255.0;
            // This is the piecewise sRGB linearisation. Values at or below the threshold are on
            // the linear segment, so channel 0 gives 0 and channel 255 gives 1.
            return s <= 0.03928
                ? s / 12.92
                : Math.Pow((s + 0.055) / 1.055, 2.4);
        }

        // The result lies between 0 and 1 because the weights sum to 1.
        return (0.2126 * Channel(c.R)) + (0.7152 * Channel(c.G)) + (0.0722 * Channel(c.B));
    }

    /// <summary>
    /// Accepts either a <see cref="Color"/> directly or a brush/hex
    /// string. Returns null if the value is neither — <see cref="ReadableForegroundConverter"/>
    /// falls back to light so a binding hiccup never produces an unreadable
    /// all-dark result.
    /// </summary>
    public static Color? TryGetColor(object? value)
    {
        // Strings that are null, empty or whitespace, and any other type, give null rather than an
        // exception.
        return value switch
        {
            Color c => c,
            SolidColorBrush brush => brush.Color,
            string s when !string.IsNullOrWhiteSpace(s) => TryParseColor(s),
            _ => null,
        };
    }

    private static Color? TryParseColor(string s)
    {
        try
        {
            // ColorConverter throws on unparseable text, and the catch turns that into null so the
            // converter never throws during a binding update.
            return (Color)ColorConverter.ConvertFromString(s.Trim());
        }
        catch
        {
            return null;
        }
    }
}
