/*
 * Turns the raw preview player time and a target time into a smoothed time for display. It resets
 * instead of stepping whenever playback is stopped, paused, audio-only or without a frame, or when
 * the stopwatch or state is not initialized. Backward jumps are treated as seeks and also reset.
 */
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.IO.Pipes;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Windows.Shapes;
using MySqlConnector;
using Velopack;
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
using LanviTec.App.Core.Logging;
using LanviTec.App.Models;
using LanviTec.App.Services;
using LanviTec.App.Views.Common;
#nullable enable

namespace LanviTec.App;

public partial class MainWindow
{
	/// <summary>
	/// Every reset path syncs the smoothed state to the current raw and target values before
	/// returning. The normal path advances by the clamped time since the previous call.
	/// </summary>
	private double GetSmoothedPreviewPlaybackTimeSeconds()
	{
		double rawPreviewPlaybackTimeSeconds = GetPreviewPlaybackTimeSeconds();
		double targetSeconds = (_previewSmoothTargetIsVisible ? ReadPreviewTargetTimeSeconds() : 0.0);
		if (targetSeconds < 0.0)
		{
			targetSeconds = 0.0;
		}
		// Also resets when neither the target nor the player has moved past zero, so a clip that
		// has not started shows 0.
		if (!(_isVideoPlaying || _isPreviewPlaying) || !_previewSmoothHasFrame || _isPreviewPaused || _previewSmoothTargetIsAudioOnly || (targetSeconds <= 0.0 && rawPreviewPlaybackTimeSeconds <= 0.0))
		{
			ResetPreviewSmoothState(syncTarget: true, rawPreviewPlaybackTimeSeconds, targetSeconds, targetSeconds);
			return (_previewSmoothTargetIsVisible && _previewSmoothTimeSeconds <= 0.0) ? 0.0 : Math.Max(0.0, _previewSmoothTimeSeconds);
		}
		if (!_previewSmoothStopwatch.IsRunning)
		{
			ResetPreviewSmoothState(syncTarget: true, rawPreviewPlaybackTimeSeconds, targetSeconds, targetSeconds);
			return (_previewSmoothTargetIsVisible && _previewSmoothTimeSeconds <= 0.0) ? 0.0 : Math.Max(0.0, _previewSmoothTimeSeconds);
		}
		if (!_previewSmoothInitialized)
		{
			ResetPreviewSmoothState(syncTarget: true, rawPreviewPlaybackTimeSeconds, targetSeconds, targetSeconds);
			return (_previewSmoothTargetIsVisible && _previewSmoothTimeSeconds <= 0.0) ? 0.0 : Math.Max(0.0, _previewSmoothTimeSeconds);
		}
		// With the target hidden and smoothing not yet past zero, 0 is returned without touching
		// the stopwatch.
		if (!_previewSmoothTargetIsVisible && _previewSmoothTimeSeconds <= 0.0)
		{
			return 0.0;
		}
		TimeSpan elapsed = _previewSmoothStopwatch.Elapsed;
		_previewSmoothStopwatch.Restart();
		// Restarting on every call makes each delta the time since the previous call. Clamping to
		// 1/30 s stops a long gap from jumping ahead: a 0.5 s gap still advances at most 0.0333 s.
		double deltaSeconds = Math.Max(0.0, Math.Min(0.0333333333333333, elapsed.TotalSeconds));
		// A raw time more than 0.25 s behind, or a target more than 0.05 s behind, its last seen
		// value counts as a seek. For example, last actual 10.0 and raw 9.7 give 9.95 < 10.0, so
		// the state resets.
		if (rawPreviewPlaybackTimeSeconds + 0.25 < _previewSmoothLastActualSeconds || targetSeconds + 0.05 < _previewSmoothLastTargetSeconds)
		{
			ResetPreviewSmoothState(syncTarget: true, rawPreviewPlaybackTimeSeconds, targetSeconds, targetSeconds);
			return Math.Max(0.0, _previewSmoothTimeSeconds);
		}
		return StepPreviewSmoothTimeSeconds(deltaSeconds, rawPreviewPlaybackTimeSeconds, targetSeconds);
	}
}
