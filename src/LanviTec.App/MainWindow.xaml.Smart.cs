/*
 * Holds the state for smoothed preview time, shared by GetSmoothedPreviewPlaybackTimeSeconds and
 * the reset and step helpers it calls.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using LanviTec.App.Models;
using LanviTec.App.Services;
using LanviTec.App.Views.Common;
using LanviTec.App.Core.Logging;






using WpfApplication = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfListBox = System.Windows.Controls.ListBox;
using WpfListBoxItem = System.Windows.Controls.ListBoxItem;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfToolTipService = System.Windows.Controls.ToolTipService;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MediaBrush = System.Windows.Media.Brush;
using MediaColor = System.Windows.Media.Color;
using MediaColors = System.Windows.Media.Colors;
using MediaImage = System.Windows.Controls.Image;
using MediaMatrixTransform = System.Windows.Media.MatrixTransform;
using MediaSolidColorBrush = System.Windows.Media.SolidColorBrush;
using DrawingColor = System.Drawing.Color;
using DrawingSolidBrush = System.Drawing.SolidBrush;
using DrawingStringAlignment = System.Drawing.StringAlignment;
using PointApi = System.Windows.Point;
using RectangleApi = System.Windows.Shapes.Rectangle;
using SizeApi = System.Windows.Size;
using UriApi = System.Uri;
using Btn = System.Windows.Controls.Button;
using MediaGeometry = System.Windows.Media.Geometry;
using MediaGeometryDrawing = System.Windows.Media.GeometryDrawing;
using MediaStreamGeometryContext = System.Windows.Media.StreamGeometryContext;
using MediaPen = System.Windows.Media.Pen;
using MediaTransform = System.Windows.Media.Transform;
#nullable enable

namespace LanviTec.App;

public partial class MainWindow
{
	/// <summary>
	/// Measures the time between successive smoothing reads; it is restarted on each step, and a
	/// stopped stopwatch sends the next read down the reset path.
	/// </summary>
	private readonly Stopwatch _previewSmoothStopwatch = new Stopwatch();

	/// <summary>
	/// The smoothed time returned to callers, floored at zero when read.
	/// </summary>
	private double _previewSmoothTimeSeconds;

	private double _previewSmoothVelocitySeconds;

	/// <summary>
	/// When false, the target time is read as 0, and an unstarted smoothed time reports 0.
	/// </summary>
	private bool _previewSmoothTargetIsVisible;

	/// <summary>
	/// When true, every read resets instead of stepping.
	/// </summary>
	private bool _previewSmoothTargetIsAudioOnly;

	/// <summary>
	/// False forces a reset on the next read.
	/// </summary>
	private bool _previewSmoothInitialized;

	/// <summary>
	/// Without a frame, reads keep resetting instead of stepping.
	/// </summary>
	private bool _previewSmoothHasFrame;

	private double _previewSmoothDeadlineSeconds;

	/// <summary>
	/// Raw player time from the previous step; a raw time more than 0.25 s below it is treated as a
	/// seek.
	/// </summary>
	private double _previewSmoothLastActualSeconds;

	/// <summary>
	/// Target time from the previous step; a target more than 0.05 s below it is treated as a seek.
	/// </summary>
	private double _previewSmoothLastTargetSeconds;

	private double _previewSmoothMaxDriftSeconds;
}
