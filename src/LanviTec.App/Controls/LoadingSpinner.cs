using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace LanviTec.App.Controls;

/// <summary>
/// Indeterminate loading spinner — a 270° arc rotating over a faint circular track.
/// Geometry built in code-behind so it follows the control's size.
///
/// Usage: <controls:LoadingSpinner Thickness="5" ArcBrush="{Binding AccentBrush}" Width="28" Height="28"/>
/// Set Visibility="Collapsed" when idle to stop the animation.
/// </summary>
public sealed class LoadingSpinner : Grid
{
    public static readonly DependencyProperty ThicknessProperty = DependencyProperty.Register(
        nameof(Thickness), typeof(double), typeof(LoadingSpinner),
        new PropertyMetadata(5.0, (d, _) => ((LoadingSpinner)d).UpdateGeometry()));

    /// <summary>Stroke thickness of the arc and its track.</summary>
    public double Thickness
    {
        get => (double)GetValue(ThicknessProperty);
        set => SetValue(ThicknessProperty, value);
    }

    /// <summary>Brush of the rotating arc.</summary>
    public static readonly DependencyProperty ArcBrushProperty = DependencyProperty.Register(
        nameof(ArcBrush), typeof(Brush), typeof(LoadingSpinner),
        new PropertyMetadata(new SolidColorBrush(Color.FromRgb(216, 149, 73)),
            (d, e) => ((LoadingSpinner)d)._arc.Stroke = (Brush?)e.NewValue));

    public Brush? ArcBrush
    {
        get => (Brush?)GetValue(ArcBrushProperty);
        set => SetValue(ArcBrushProperty, value);
    }

    private readonly RotateTransform _rotate = new(0);
    private readonly Path _arc = new();
    private readonly Ellipse _track = new();
    private Storyboard? _storyboard;

    public LoadingSpinner()
    {
        _track.Stroke = new SolidColorBrush(Color.FromArgb(85, 255, 255, 255)); // #55FFFFFF
        _arc.Stroke = ArcBrush;
        _arc.StrokeStartLineCap = _arc.StrokeEndLineCap = PenLineCap.Round;
        _arc.RenderTransformOrigin = new Point(0.5, 0.5);
        _arc.RenderTransform = _rotate;

        Children.Add(_track);
        Children.Add(_arc);

        SizeChanged += (_, _) => UpdateGeometry();
        IsVisibleChanged += (_, _) => UpdateAnimation();
        Loaded += (_, _) => { UpdateGeometry(); UpdateAnimation(); };
        // Unloaded stops the storyboard so a removed spinner does not keep animating.
        Unloaded += (_, _) => StopAnimation();
    }

    private void UpdateGeometry()
    {
        var outer = Math.Min(ActualWidth, ActualHeight);
        // Before the first layout pass the actual size is zero, hence the fallback below.
        if (double.IsNaN(outer) || outer <= 0)
        {
            // ActualWidth/Height may be NaN before layout; fall back to settable Width/Height.
            outer = Math.Min(Width, Height);
        }
        // Both sizes may still be NaN (auto) here, in which case drawing waits for a later
        // SizeChanged.
        if (double.IsNaN(outer) || outer <= 0)
            return; // not laid out yet — nothing to draw

        var thickness = Thickness;
        // For outer 28 and thickness 5, r is 11.5, so the stroke's outer edge lands exactly on the
        // box edge.
        var r = (outer - thickness) / 2.0;                  // arc radius, keeping the stroke inside the box
        var center = new Point(outer / 2.0, outer / 2.0);

        _track.StrokeThickness = thickness;
        _track.Width = _track.Height = outer;

        _arc.StrokeThickness = thickness;
        _arc.Width = _arc.Height = outer;

        // Start at top, sweep 270° clockwise (three-quarter arc — one quadrant left open).
        var start = new Point(center.X, center.Y - r);                 // 12 o'clock
        // With the large-arc flag and clockwise sweep, 12 o'clock to 9 o'clock covers three
        // quadrants instead of one.
        var end = new Point(center.X - r, center.Y);                   // 9 o'clock (270° CW)

        var fig = new PathFigure { StartPoint = start, IsClosed = false };
        fig.Segments.Add(new ArcSegment(end, new Size(r, r), 0,
            isLargeArc: true, sweepDirection: SweepDirection.Clockwise, isStroked: true));

        var geo = new PathGeometry();
        geo.Figures.Add(fig);
        // Frozen since the geometry is replaced whole on every resize, never edited.
        geo.Freeze();

        _arc.Data = geo;
        // Reapplied so the arc keeps the current brush after geometry rebuilds.
        _arc.Stroke = ArcBrush;
    }

    private void UpdateAnimation()
    {
        if (IsVisible)
            StartAnimation();
        else
            StopAnimation();
    }

    private void StartAnimation()
    {
        // A running storyboard is kept, so repeated visibility or load events never stack
        // animations.
        if (_storyboard != null)
            return;

        // One full turn every 0.9 seconds, restarting from 0 each cycle.
        var spin = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(0.9)))
        {
            RepeatBehavior = RepeatBehavior.Forever
        };
        Storyboard.SetTarget(spin, _arc);
        Storyboard.SetTargetProperty(spin,
            new PropertyPath("(UIElement.RenderTransform).(RotateTransform.Angle)"));

        _storyboard = new Storyboard();
        _storyboard.Children.Add(spin);
        // Controllable begin is required for the later Stop(this) to take effect.
        _storyboard.Begin(this, isControllable: true);
    }

    private void StopAnimation()
    {
        if (_storyboard == null)
            return;

        _storyboard.Stop(this);
        // Cleared so the next StartAnimation builds a fresh storyboard.
        _storyboard = null;
    }
}
