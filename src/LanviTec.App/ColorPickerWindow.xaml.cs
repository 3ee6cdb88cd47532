/*
 * A modal color picker keeps the current color as hue, saturation, value and alpha fields, and
 * every input writes into those fields. Input comes from mouse drags on the saturation/value
 * square and the hue strip, from the alpha slider, or from a parsed hex string. RefreshUi then
 * repaints the hue base, the preview, the hex box, the slider and the markers from those fields,
 * and rebuilds SelectedHex. The _internalUpdate flag stops the slider and text box handlers from
 * reacting to values RefreshUi itself writes. OK copies a valid typed hex into SelectedHex and
 * closes with a true dialog result.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LanviTec.App;

/// <summary>
/// Lightweight Photoshop-style color picker with hand-written HSV math.
/// </summary>
public partial class ColorPickerWindow : Window
{
    /// <summary>Final hex string in #aarrggbb form (e.g. "#ffff0000").</summary>
    public string SelectedHex { get; private set; } = "#ff27a5e9";

    /// <summary>Shows or hides the alpha controls; when off the color is fully opaque.</summary>
    public bool AllowAlpha
    {
        set
        {
            // Turning alpha off hides its controls, shows the six-digit format hint and forces the
            // alpha to 255, so the built hex always carries "ff" alpha.
            System.Windows.Visibility vis = value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            AlphaLabel.Visibility  = vis;
            AlphaSlider.Visibility = vis;
            HexFormatText.Text     = value ? "#AARRGGBB" : "#RRGGBB";
            _allowAlpha            = value;
            if (!value) _a = 255;
            RefreshUi();
        }
    }

    /// <summary>
    /// Starts true so slider and text events raised before Loaded are ignored;
    /// ColorPickerWindow_Loaded clears it.
    /// </summary>
    private bool _internalUpdate = true;

    private double _h = 201;   // Hue   (0 – 359.999)
    private double _s = 0.74;  // Saturation (0 – 1)
    private double _v = 0.91;  // Value (Brightness) (0 – 1)
    private byte   _a = 255;   // Alpha   (0 – 255)
    private bool   _allowAlpha = true;

    /// <summary>
    /// The drag flags are set on button down and cleared on button up; mouse moves update the color
    /// only while one is set.
    /// </summary>
    private bool _dragSv;
    private bool _dragHue;

    public ColorPickerWindow(string? initialHex = null)
    {
        InitializeComponent();
        if (!string.IsNullOrWhiteSpace(initialHex))
        {
            LoadFromHex(initialHex);
        }
        // The first repaint waits for Loaded, when the named elements exist and the areas have
        // real sizes.
        Loaded += ColorPickerWindow_Loaded;
    }

    private void ColorPickerWindow_Loaded(object sender, RoutedEventArgs e)
    {
        _internalUpdate = false;
        RefreshUi();
    }

    /// <summary>
    /// Every handler and refresh checks this because events can fire before all named elements are
    /// assigned.
    /// </summary>
    private bool IsUiReady()
    {
        return HueBaseRect != null && SvArea != null && HueArea != null &&
               SvMarker != null && HueMarker != null && PreviewBorder != null &&
               HexTextBox != null && AlphaSlider != null;
    }

    /// <summary>
    /// Input that does not parse leaves the current or default color unchanged.
    /// </summary>
    private void LoadFromHex(string hex)
    {
        if (TryParseHex(hex, out byte a, out byte r, out byte g, out byte b))
        {
            _a = a;
            RgbToHsv(r, g, b, out _h, out _s, out _v);
        }
    }

    private void RefreshUi()
    {
        if (!IsUiReady()) return;

        // Setting AlphaSlider.Value and HexTextBox.Text below raises their change events; the flag
        // makes those handlers return instead of re-parsing, and the finally resets it even if a
        // step throws.
        _internalUpdate = true;
        try
        {
            // 1. Update Hue background base color (Hue=H, S=1, V=1)
            System.Windows.Media.Color fullHueColor = HsvToColor(_h, 1.0, 1.0, 255);
            HueBaseRect.Fill = new SolidColorBrush(fullHueColor);

            // 2. Update Preview box color
            System.Windows.Media.Color currentColor = HsvToColor(_h, _s, _v, _a);
            PreviewBorder.Background = new SolidColorBrush(currentColor);
            // Each channel is formatted as two lowercase hex digits, so opaque pure red becomes
            // "#ffff0000".
            SelectedHex = "#" + currentColor.A.ToString("x2", CultureInfo.InvariantCulture) +
                                 currentColor.R.ToString("x2", CultureInfo.InvariantCulture) +
                                 currentColor.G.ToString("x2", CultureInfo.InvariantCulture) +
                                 currentColor.B.ToString("x2", CultureInfo.InvariantCulture);

            // 3. Update visible Text Box (#RRGGBB format if alpha is disabled)
            HexTextBox.Text = _allowAlpha ? SelectedHex : "#" + SelectedHex.Substring(3).ToUpperInvariant();
            AlphaSlider.Value = _a;

            // 4. Update markers
            UpdateMarkers();
        }
        finally
        {
            _internalUpdate = false;
        }
    }

    private void UpdateMarkers()
    {
        if (!IsUiReady()) return;

        // Square marker position (Saturation and Value)
        double svWidth  = SvArea.ActualWidth  > 0 ? SvArea.ActualWidth  : 230;
        double svHeight = SvArea.ActualHeight > 0 ? SvArea.ActualHeight : 220;

        // Saturation runs left to right and value runs top to bottom inverted; 230x220 is the
        // fallback before layout. For example, s=0.5 and v=0.25 on 230x220 give x=115 and y=165.
        double markerX = _s * svWidth;
        double markerY = (1.0 - _v) * svHeight;

        // Subtracting half the marker size centers the marker on the point.
        Canvas.SetLeft(SvMarker, markerX - SvMarker.Width  / 2.0);
        Canvas.SetTop(SvMarker,  markerY - SvMarker.Height / 2.0);

        // Hue slider position
        double hueHeight = HueArea.ActualHeight > 0 ? HueArea.ActualHeight : 220;
        // Hue runs from 0 at the top to 360 at the bottom, so hue 180 on a 220-pixel strip gives
        // y=110.
        double hueY = (_h / 360.0) * hueHeight;
        Canvas.SetTop(HueMarker, hueY - HueMarker.Height / 2.0);
    }

    // ----------------------------------------------------
    // Interaction: Saturation & Value Square Area
    // ----------------------------------------------------
    private void SvArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _dragSv = true;
        // Capturing the mouse keeps move and up events arriving when the pointer leaves the square
        // mid-drag.
        SvArea.CaptureMouse();
        UpdateSv(e.GetPosition(SvArea));
    }

    private void SvArea_MouseMove(object sender, MouseEventArgs e)
    {
        if (_dragSv) UpdateSv(e.GetPosition(SvArea));
    }

    private void SvArea_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _dragSv = false;
        SvArea.ReleaseMouseCapture();
    }

    private void UpdateSv(Point p)
    {
        double w = SvArea.ActualWidth  > 0 ? SvArea.ActualWidth  : 230;
        double h = SvArea.ActualHeight > 0 ? SvArea.ActualHeight : 220;

        // Clamping keeps s and v within 0 to 1. For example, (-10, 55) on 230x220 gives s=0 and
        // v=0.75.
        double clampedX = Math.Max(0, Math.Min(w, p.X));
        double clampedY = Math.Max(0, Math.Min(h, p.Y));

        _s = clampedX / w;
        _v = 1.0 - (clampedY / h);

        RefreshUi();
    }

    // ----------------------------------------------------
    // Interaction: Hue Vertical Slider
    // ----------------------------------------------------
    private void HueArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _dragHue = true;
        HueArea.CaptureMouse();
        UpdateHue(e.GetPosition(HueArea));
    }

    private void HueArea_MouseMove(object sender, MouseEventArgs e)
    {
        if (_dragHue) UpdateHue(e.GetPosition(HueArea));
    }

    private void HueArea_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _dragHue = false;
        HueArea.ReleaseMouseCapture();
    }

    private void UpdateHue(Point p)
    {
        double h = HueArea.ActualHeight > 0 ? HueArea.ActualHeight : 220;
        double clampedY = Math.Max(0, Math.Min(h, p.Y));

        // Hue spectrum range: 0 -> 360. Clamp to 359.999 so the bottom edge doesn't wrap back to red.
        _h = (clampedY / h) * 360.0;
        // A click at the very bottom gives exactly 360. HsvToColor would still treat that as red,
        // so it is held at 359.999.
        if (_h >= 360.0) _h = 359.999;

        RefreshUi();
    }

    private void AlphaSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_internalUpdate || !IsUiReady()) return;
        // The value is rounded and clamped to 0..255 before the byte cast, so the cast cannot
        // wrap.
        _a = (byte)Math.Max(0, Math.Min(255, Math.Round(AlphaSlider.Value)));
        RefreshUi();
    }

    private void HexTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_internalUpdate || !IsUiReady()) return;
        // Partial text while typing fails to parse and is ignored; once it parses, RefreshUi
        // rewrites the box in the normalized form.
        if (TryParseHex(HexTextBox.Text, out byte a, out byte r, out byte g, out byte b))
        {
            _a = a;
            RgbToHsv(r, g, b, out _h, out _s, out _v);
            RefreshUi();
        }
    }

    // ====================================================
    // HSV <-> RGB <-> AARRGGBB hex parser code
    // ====================================================
    private static bool TryParseHex(string? input, out byte a, out byte r, out byte g, out byte b)
    {
        // Outputs default to opaque black; a six-digit string keeps a=255 through the "ff" prefix.
        a = 255; r = 0; g = 0; b = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var clean = input.Trim();
        if (clean.StartsWith("#")) clean = clean[1..];
        // "#27A5E9" becomes "ff27A5E9", and then each two-digit pair is parsed in ARGB order.
        if (clean.Length == 6) clean = "ff" + clean;
        if (clean.Length != 8) return false;
        return byte.TryParse(clean.AsSpan(0, 2), System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture, out a) &&
               byte.TryParse(clean.AsSpan(2, 2), System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture, out r) &&
               byte.TryParse(clean.AsSpan(4, 2), System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture, out g) &&
               byte.TryParse(clean.AsSpan(6, 2), System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b);
    }

    /// <summary>
    /// Uses chroma c=v*s, the second component x, and the offset m. The 60-degree sector of h picks
    /// which channel gets c, x or 0. For example, (201, 0.74, 0.91) falls in 180–240 and yields
    /// R=60, G=172, B=232.
    /// </summary>
    private static System.Windows.Media.Color HsvToColor(double h, double s, double v, byte a)
    {
        double c = v * s;
        double x = c * (1 - Math.Abs((h / 60.0) % 2 - 1));
        double m = v - c;

        double r = 0, g = 0, b = 0;
        if      (h < 60)  { r = c; g = x; b = 0; }
        else if (h < 120) { r = x; g = c; b = 0; }
        else if (h < 180) { r = 0; g = c; b = x; }
        else if (h < 240) { r = 0; g = x; b = c; }
        else if (h < 300) { r = x; g = 0; b = c; }
        else              { r = c; g = 0; b = x; }

        byte R = (byte)Math.Round((r + m) * 255.0);
        byte G = (byte)Math.Round((g + m) * 255.0);
        byte B = (byte)Math.Round((b + m) * 255.0);

        return System.Windows.Media.Color.FromArgb(a, R, G, B);
    }

    /// <summary>
    /// The hue comes from whichever channel is largest, and saturation is the spread divided by the
    /// maximum.
    /// </summary>
    private static void RgbToHsv(byte r, byte g, byte b, out double h, out double s, out double v)
    {
        double rf = r / 255.0, gf = g / 255.0, bf = b / 255.0;
        double max = Math.Max(rf, Math.Max(gf, bf));
        double min = Math.Min(rf, Math.Min(gf, bf));
        double diff = max - min;

        h = 0;
        if (diff != 0)
        {
            // With red as the maximum, the remainder can be negative. For example, r=255, g=0,
            // b=128 gives about -30.1, which the next step turns into about 329.9.
            if      (max == rf) h = 60.0 * ((gf - bf) / diff % 6);
            else if (max == gf) h = 60.0 * ((bf - rf) / diff + 2);
            else                h = 60.0 * ((rf - gf) / diff + 4);
        }
        if (h < 0) h += 360.0;

        // Black gives saturation 0, and any grey (diff 0) keeps hue 0.
        s = (max == 0) ? 0 : (diff / max);
        v = max;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // HexTextBox.Text is never null here because TryParseHex returned true, which rejects
        // null.
        if (TryParseHex(HexTextBox.Text, out _, out _, out _, out _)) SelectedHex = HexTextBox.Text!.Trim();
        // The dialog result comes from the text box as typed when it parses; otherwise SelectedHex
        // as RefreshUi built it is kept.
        if (!SelectedHex.StartsWith("#")) SelectedHex = "#" + SelectedHex;
        
        // Expand 7-digit #RRGGBB to 9-digit #FFRRGGBB (AARRGGBB)
        if (SelectedHex.Length == 7) SelectedHex = "#ff" + SelectedHex[1..];
        // A typed string is kept as typed except for the "#" prefix, the alpha expansion and
        // lower-casing.
        SelectedHex = SelectedHex.ToLowerInvariant();

        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // SelectedHex still holds the last refreshed color, so only a true dialog result marks it
        // as the chosen one.
        DialogResult = false;
        Close();
    }
}
