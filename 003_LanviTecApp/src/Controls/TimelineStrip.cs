using System;
using System.Windows.Media;

namespace LanviTec.App.Controls;

/// <summary>A clip to render on the timeline strip.</summary>
public sealed class TimelineClip
{
    public string Key { get; set; } = "";
    public string Title { get; set; } = "";
    public string Group { get; set; } = "";
    public DateTime Start { get; set; }
    /// <summary>
    /// End is read independently of Start; the type itself does not enforce that End follows Start.
    /// </summary>
    public DateTime End { get; set; }
    public Color Color { get; set; } = Color.FromRgb(45, 110, 142);
    public string? ThumbnailPath { get; set; }
    /// <summary>
    /// The state flags are independent booleans; nothing here keeps them mutually exclusive.
    /// </summary>
    public bool IsCurrent { get; set; }
    public bool IsPast { get; set; }
    public bool IsLive { get; set; }
    public bool IsFiller { get; set; }
    public bool IsPaused { get; set; }
    /// <summary>
    /// Opaque per-caller payload carried alongside the clip.
    /// </summary>
    public object? Tag { get; set; }
}

/// <summary>A labelled marker at a point in time.</summary>
public sealed class TimelineMarker
{
    public DateTime Time { get; set; }
    public string Label { get; set; } = "";
    public Color Color { get; set; } = Colors.Orange;
}
