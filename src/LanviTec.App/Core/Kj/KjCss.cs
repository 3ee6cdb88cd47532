/*
 * Turns user-entered colour and font values into CSS value text. Colours that are blank or do not
 * match the accepted forms become transparent. A #AARRGGBB value is turned into rgba(). Font names
 * lose their quotes and unsafe characters, and three Nunito weights map to a family plus a
 * font-weight declaration.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace LanviTec.App.Core.Kj;

public static partial class KjCss
{
    public static string Color(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "transparent";
        value = value.Trim();
        if (!value.StartsWith("#", StringComparison.Ordinal))
            return NamedColor().IsMatch(value) || RgbColor().IsMatch(value) ? value : "transparent";
        if (!HexColor().IsMatch(value))
            return "transparent";
        // Nine characters means the leading byte is alpha: #80FF0000 gives alpha 128, and 128/255
        // rounds to 0.502, so the result is rgba(255,0,0,0.502).
        if (value.Length == 9)
        {
            try
            {
                var alpha = Convert.ToInt32(value[1..3], 16);
                var r = Convert.ToInt32(value[3..5], 16);
                var g = Convert.ToInt32(value[5..7], 16);
                var b = Convert.ToInt32(value[7..9], 16);
                var a = alpha / 255.0;
                return $"rgba({r},{g},{b},{a.ToString("0.###", CultureInfo.InvariantCulture)})";
            }
            catch { return "transparent"; }
        }
        // Other hex forms the pattern allows, such as #F00 or #FF0000, are returned as written.
        return value;
    }

    public static string FontFamily(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "Arial, sans-serif";
        // Quotes are removed before the name is wrapped in single quotes, and the pattern also
        // deletes ; { } < > and backslash.
        value = FontUnsafe().Replace(value.Replace("'", "").Replace("\"", ""), "").Trim();
        if (value.Length == 0) return "Arial, sans-serif";
        // The Nunito cases return a second declaration after "; font-weight:", so their result
        // only fits where it ends a font-family declaration.
        return value switch
        {
            "Nunito Bold" => "'Nunito', Arial, sans-serif; font-weight:700",
            "Nunito ExtraBold" => "'Nunito', Arial, sans-serif; font-weight:800",
            "Nunito Black" => "'Nunito', Arial, sans-serif; font-weight:900",
            _ => "'" + value + "', Arial, sans-serif"
        };
    }

    [GeneratedRegex("^[A-Za-z]{3,30}$", RegexOptions.Compiled)]
    private static partial Regex NamedColor();

    [GeneratedRegex(@"^rgba?\(\s*[\d.\s,%]+\)$", RegexOptions.Compiled | RegexOptions.IgnoreCase)]
    private static partial Regex RgbColor();

    [GeneratedRegex("^#[0-9A-Fa-f]{3,8}$", RegexOptions.Compiled)]
    private static partial Regex HexColor();

    [GeneratedRegex(@"[;{}<>\\]", RegexOptions.Compiled)]
    private static partial Regex FontUnsafe();
}
