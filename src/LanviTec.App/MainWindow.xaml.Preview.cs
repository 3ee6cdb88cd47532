/*
 * Reports the current playback time of the preview player on screen, choosing either the maximized
 * player or one of three preview players by version number, together with that player's host
 * offset.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using LanviTec.App.Core.Logging;
using LanviTec.App.Models;
using LanviTec.App.Services;
using LanviTec.App.Views.Common;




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
	/// If the maximized view shows the current preview version (and that version is non-zero), its
	/// player and offset are used. Otherwise versions 1, 2 and 0 map to PreviewVideoOne,
	/// PreviewVideoTwo and PreviewVideoZero. Any other version has no player, and the last smoothed
	/// time, floored at zero, is returned instead. The offset is chosen by the same rules and
	/// passed with the player to GetRawPreviewPlayerTimeSeconds.
	/// </summary>
	private double GetPreviewPlaybackTimeSeconds()
	{
		MediaElementControl player = ((_previewVersion == _maximizedPreviewVersion && _maximizedPreviewVersion != 0) ? _maximizedVideoPlayer : (_previewVersion switch
		{
			1 => PreviewVideoOne,
			2 => PreviewVideoTwo,
			_ => (!(_previewVersion == 0)) ? null : PreviewVideoZero,
		}));
		if (player == null)
		{
			return Math.Max(0.0, _previewSmoothTimeSeconds);
		}
		double hostOffsetSeconds = ((_previewVersion == _maximizedPreviewVersion && _maximizedPreviewVersion != 0) ? _maximizedHostVideoOffsetSeconds : (_previewVersion switch
		{
			1 => _previewHostVideoOffsetOne, 
			2 => _previewHostVideoOffsetTwo, 
			_ => (!(_previewVersion == 0)) ? 0.0 : _previewHostVideoOffsetZero, 
		}));
		return GetRawPreviewPlayerTimeSeconds(player, hostOffsetSeconds);
	}
}
