/*
 * Renders clips as boxes on a horizontal time axis with vertical marker lines, and maps
 * left-button releases back to the clip under the pointer. SetData replaces both lists and
 * requests a redraw. Rendering and hit-testing each recompute the same time-to-pixel scale from
 * the current clips and ActualWidth, so hit rectangles match the drawn boxes. Clips are drawn in
 * list order, then markers over them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace LanviTec.App.Controls;

/// <summary>A clip to render on the timeline strip.</summary>
public sealed class TimelineClip
{
    public string Key { get; set; } = "";
    public string Title { get; set; } = "";
    public string Group { get; set; } = "";
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public Color Color { get; set; } = Color.FromRgb(45, 110, 142);
    public string? ThumbnailPath { get; set; }
    public bool IsCurrent { get; set; }
    public bool IsPast { get; set; }
    public bool IsLive { get; set; }
    public bool IsFiller { get; set; }
    public bool IsPaused { get; set; }
    public object? Tag { get; set; }
}

/// <summary>A labelled marker at a point in time.</summary>
public sealed class TimelineMarker
{
    public DateTime Time { get; set; }
    public string Label { get; set; } = "";
    public Color Color { get; set; } = Colors.Orange;
}

/// <summary>
/// Draws the clips on a time axis from the earliest start to the latest end, with the markers as
/// lines; a click on a clip raises ClipClicked.
/// </summary>
public sealed class TimelineStrip : System.Windows.FrameworkElement
{
    /// <summary>
    /// Kept as passed to SetData, not copied; starts empty so Scale and OnRender work before any
    /// data arrives.
    /// </summary>
    private IReadOnlyList<TimelineClip> _clips = Array.Empty<TimelineClip>();
    private IReadOnlyList<TimelineMarker> _markers = Array.Empty<TimelineMarker>();

    public event Action<TimelineClip>? ClipClicked;
    public event Action? ViewChanged;

    public void SetData(IReadOnlyList<TimelineClip> clips, IReadOnlyList<TimelineMarker> markers)
    {
        _clips = clips;
        _markers = markers;
        InvalidateVisual();
        ViewChanged?.Invoke();
    }

    /// <summary>
    /// The axis spans the earliest Start to the latest End, or one hour from now when empty.
    /// Example: a 2-hour span (7200 s) over 720 px gives 10 s per pixel; both terms are floored at
    /// 1 to avoid dividing by zero.
    /// </summary>
    private (DateTime from, double secondsPerPixel) Scale()
    {
        var from = _clips.Count == 0 ? DateTime.Now : _clips.Min(c => c.Start);
        var to = _clips.Count == 0 ? from.AddHours(1) : _clips.Max(c => c.End);
        return (from, Math.Max(1, (to - from).TotalSeconds) / Math.Max(1, ActualWidth));
    }

    /// <summary>
    /// X is seconds past the axis start over seconds-per-pixel; a 4 px inset top and bottom, with
    /// width floored at 2 and height at 4 so even tiny clips stay visible and clickable.
    /// </summary>
    private System.Windows.Rect ClipRect(TimelineClip c, DateTime from, double spp) =>
        new((c.Start - from).TotalSeconds / spp, 4, Math.Max(2, (c.End - c.Start).TotalSeconds / spp), Math.Max(4, ActualHeight - 8));

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(24, 24, 24)), null, new System.Windows.Rect(RenderSize));
        var (from, spp) = Scale();
        foreach (var c in _clips)
        {
            var r = ClipRect(c, from, spp);
            // Past clips keep their hue at alpha 110 of 255, so they look dimmed against the dark
            // background.
            var fill = new SolidColorBrush(c.IsPast ? Color.FromArgb(110, c.Color.R, c.Color.G, c.Color.B) : c.Color);
            dc.DrawRectangle(fill, c.IsCurrent ? new Pen(Brushes.White, 2) : new Pen(Brushes.Black, 1), r);
            var text = new FormattedText(c.Title, System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 11, Brushes.White, 1.0) { MaxTextWidth = Math.Max(1, r.Width - 6), MaxLineCount = 1, Trimming = System.Windows.TextTrimming.CharacterEllipsis };
            dc.DrawText(text, new System.Windows.Point(r.X + 3, r.Y + 3));
        }
        foreach (var m in _markers)
        {
            // Uses the clip scale, so a marker outside the clip span lands off the strip.
            var x = (m.Time - from).TotalSeconds / spp;
            dc.DrawLine(new Pen(new SolidColorBrush(m.Color), 1), new System.Windows.Point(x, 0), new System.Windows.Point(x, ActualHeight));
        }
    }

    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonUp(e);
        var (from, spp) = Scale();
        var p = e.GetPosition(this);
        // Last match wins because later clips are painted over earlier ones where they overlap.
        var hit = _clips.LastOrDefault(c => ClipRect(c, from, spp).Contains(p));
        if (hit != null) ClipClicked?.Invoke(hit);
    }
}
