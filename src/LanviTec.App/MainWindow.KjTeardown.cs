/*
 * Provides MainWindow helpers for font scaling, dock row sizing, log filtering, program-window
 * capture, media scanning and delayed KJ teardown. Font scaling walks the visual tree and keeps
 * each element's first-seen size in _baseFontSizes, so scales never stack. The teardown methods
 * wait out an exit transition and then re-check shared state on the Dispatcher: layer generations,
 * active layers, on-air KJ items and frosted-glass sessions. They send STOP or CLEAR to the engine
 * only when nothing newer still uses the layer.
 */
using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using LanviTec.App.Core;
using LanviTec.App.Core.Logging;
using LanviTec.App.Models;
using LanviTec.App.Services;
using Microsoft.Win32;
using System.Linq;
using VS = AvalonDock.Themes.VS2013;
using AvalonDock;
using AvalonDock.Layout;
using AvalonDock.Layout.Serialization;
using Gdi = System.Drawing;
using GdiImaging = System.Drawing.Imaging;

namespace LanviTec.App;

public partial class MainWindow : Window
{
    #region === UI YARDIMCI METODLARI ===

    /// <summary>
    /// Scales depth-first, working from each element's base size rather than its current size. For
    /// example, base 12 at scale 1.5 gives 18, and a later call at scale 1 restores 12 instead of
    /// giving 18.
    /// </summary>
    private void ApplyFontScaleRecursive(DependencyObject parent, double scale)
    {
        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);

            if (child is TextBlock or Control)
            {
                // The base size is recorded only the first time an element is met, so later calls
                // keep the same reference size.
                if (!_baseFontSizes.TryGetValue(child, out var baseSize))
                    _baseFontSizes[child] = baseSize = (double)child.GetValue(TextElement.FontSizeProperty);
                child.SetValue(TextElement.FontSizeProperty, baseSize * scale);
            }
            if (child is FrameworkElement fe)
            {
                // A row that is not loaded yet gets a one-time Loaded handler that re-applies the
                // scale to the row's subtree. The handler reads _mainFontScale when it fires, not
                // the scale passed to this call.
                if (fe is DataGridRow row && !row.IsLoaded)
                {
                    void OnRowLoaded(object s, RoutedEventArgs a)
                    {
                        // The handler detaches itself before re-applying, so each attachment runs
                        // only once.
                        row.Loaded -= OnRowLoaded;
                        ApplyFontScaleRecursive(row, _mainFontScale);
                    }
                    row.Loaded += OnRowLoaded;
                }
            }
            // Every child is visited whatever its type, so text inside scaled controls is reached
            // too.
            ApplyFontScaleRecursive(child, scale);
        }
    }

    /// <summary>Yıldız (*) yükseklikli satırlar kalan alanı oranla paylaşır; yükseklik verilmemişse 1* sayılır.</summary>
    private static double ResolveDockRowHeight(ILayoutElement row, List<ILayoutElement> rows, double rowsSpace, double starSpace, double starSum)
    {
        // Absolute heights return their pixels unchanged. Star heights share starSpace in
        // proportion: with starSpace 600 and rows of 1* and 2* (starSum 3), they get 200 and 400.
        var height = GetDockHeight(row) ?? new GridLength(1d, GridUnitType.Star);
        if (height.IsAbsolute) return height.Value;
        // If starSum is zero, negative or NaN, the row space is split evenly across all rows.
        if (!(starSum > 0d)) return rowsSpace / rows.Count;
        return starSpace * height.Value / starSum;
    }

    private static bool HasNoDockPixels(ILayoutElement row, Dictionary<ILayoutElement, double> pixels) =>
        !pixels.ContainsKey(row);

    /// <summary>
    /// Matches a panel other than the given one that maps to a mode through its ContentId and is
    /// both visible and docked.
    /// </summary>
    private static bool IsOtherDockedModePanel(LayoutAnchorable anchorable, LayoutAnchorable panel) =>
        !ReferenceEquals(anchorable, panel)
        && ModeForPanel(anchorable.ContentId).HasValue
        && !anchorable.IsHidden
        && !anchorable.IsFloating;

    private static bool IsOuterContainer(ILayoutContainer? parent, ILayoutContainer container) =>
        parent != null && !ReferenceEquals(parent, container);

    #endregion UI Yardimci Metodlari

    #region === LOG FİLTRE ===

    /// <summary>Boş filtre her şeyi geçirir; aksi hâlde büyük/küçük harf duyarsız içerme aranır.</summary>
    private static bool MatchesFilter(string filter, string? text)
    {
        // A null text counts as empty, so it fails any non-empty filter. The comparison ignores
        // case under the current culture.
        if (filter.Length != 0)
            return (text ?? "").IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) >= 0;
        return true;
    }

    private static bool MatchesFilter(string filter, SystemLogLine line) => MatchesFilter(filter, line.Text);

    /// <summary>
    /// A row passes if any of its five text fields contains the filter.
    /// </summary>
    private static bool MatchesFilter(string filter, AsRunRow row) =>
        MatchesFilter(filter, row.Title) || MatchesFilter(filter, row.Event) || MatchesFilter(filter, row.Category)
        || MatchesFilter(filter, row.Note) || MatchesFilter(filter, row.File);

    #endregion Log Filtre

    #region === MEDYA & PGM IZLEME ===

    /// <summary>
    /// Program penceresinden 640 px genişlikte JPEG görüntü alır ve Base64 döner.
    /// Önce engine önizleme karesi denenir, olmazsa pencere içeriği çizdirilir.
    /// </summary>
    private static string? CaptureProgramFrameBase64(nint hwnd)
    {
        // Any failure in either capture path is logged at debug level and gives null.
        try
        {
            Gdi.Bitmap bitmap;
            int width, height;
            var preview = EnginePreviewWindow.FromHandle(hwnd);
            // The engine preview frame is used only when the call succeeds and returns a non-null
            // buffer.
            if (preview != null && preview.TryCaptureFrame(out var frame, out var frameWidth, out var frameHeight, 1000) && frame != null)
            {
                width = frameWidth;
                height = frameHeight;
                bitmap = new Gdi.Bitmap(width, height, GdiImaging.PixelFormat.Format32bppRgb);
                var data = bitmap.LockBits(new Gdi.Rectangle(0, 0, width, height), GdiImaging.ImageLockMode.WriteOnly, GdiImaging.PixelFormat.Format32bppRgb);
                try
                {
                    // The frame is copied row by row, 4 bytes per pixel, because the bitmap's
                    // Stride can be wider than width × 4. The source is read as tightly packed
                    // rows.
                    for (var y = 0; y < height; y++)
                        Marshal.Copy(frame, y * width * 4, data.Scan0 + y * data.Stride, width * 4);
                }
                finally
                {
                    bitmap.UnlockBits(data);
                }
            }
            else
            {
                // The fallback renders the window's client area. A failed rect query, or a size
                // under 16 px on either side, gives null.
                if (!GetClientRect(hwnd, out NativeRect rect)) return null;
                width = rect.Right - rect.Left;
                height = rect.Bottom - rect.Top;
                if (width < 16 || height < 16) return null;
                bitmap = new Gdi.Bitmap(width, height, GdiImaging.PixelFormat.Format24bppRgb);
                using (var graphics = Gdi.Graphics.FromImage(bitmap))
                {
                    var hdc = graphics.GetHdc();
                    try
                    {
                        PrintWindow(hwnd, hdc, 3u);
                    }
                    finally
                    {
                        graphics.ReleaseHdc(hdc);
                    }
                }
            }

            // Disposes the source bitmap from whichever branch created it.
            using (bitmap)
            {
                var targetWidth = 640;
                // Keeps the aspect ratio at a width of 640, with at least 1 px of height. For
                // example, 1920×1080 becomes 640×360.
                var targetHeight = Math.Max(1, (int)Math.Round((double)(targetWidth * height) / width));
                using var scaled = new Gdi.Bitmap(targetWidth, targetHeight, GdiImaging.PixelFormat.Format24bppRgb);
                using (var graphics = Gdi.Graphics.FromImage(scaled))
                {
                    graphics.InterpolationMode = Gdi.Drawing2D.InterpolationMode.HighQualityBilinear;
                    graphics.DrawImage(bitmap, 0, 0, targetWidth, targetHeight);
                }
                using var stream = new MemoryStream();
                // With a JPEG encoder found, the image is saved at quality 72; otherwise the
                // default JPEG save is used.
                var jpegCodec = GdiImaging.ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.FormatID == GdiImaging.ImageFormat.Jpeg.Guid);
                if (jpegCodec != null)
                {
                    using var parameters = new GdiImaging.EncoderParameters(1);
                    parameters.Param[0] = new GdiImaging.EncoderParameter(GdiImaging.Encoder.Quality, 72L);
                    scaled.Save(stream, jpegCodec, parameters);
                }
                else
                {
                    scaled.Save(stream, GdiImaging.ImageFormat.Jpeg);
                }
                return Convert.ToBase64String(stream.ToArray());
            }
        }
        catch (Exception ex)
        {
            AppLog.Debug("Program görüntüsü alınamadı: " + ex.Message);
            return null;
        }
    }

    private void ReportLibraryProgress(bool silent, string text, double progress)
    {
        // The silent flag suppresses only the global busy indicator.
        if (!silent)
            UpdateGlobalBusy(text, progress);
    }

    private string GetMediaPathKey(MediaFile media) => NormalizeMediaPathKey(media.FilePath);

    /// <summary>
    /// Media with a blank path never count as inside a root.
    /// </summary>
    private bool IsMediaUnderRoots(MediaFile media, List<string> roots) =>
        !string.IsNullOrWhiteSpace(media.FilePath) && roots.Any(root => IsPathInsideRoot(media.FilePath, root));

    private static bool IsMissingFromDatabase(KeyValuePair<string, string> entry, Dictionary<string, MediaFile> databaseFileMap) =>
        !databaseFileMap.ContainsKey(entry.Key);

    private bool IsInFullyScannedRoot(MediaFile dbFile, List<string> fullyScannedRoots) =>
        fullyScannedRoots.Any(root => IsPathInsideRoot(dbFile.FilePath, root));

    /// <summary>Klasörü alt klasörleriyle tarar; yoksa ya da okunamazsa null döner.</summary>
    private List<string>? ScanMediaRoot(string root)
    {
        try
        {
            // A missing or unreadable root gives null, which differs from an empty list for a
            // folder that exists but holds no supported videos.
            if (!Directory.Exists(root)) return null;
            return Directory.EnumerateFiles(root, "*.*", SearchOption.AllDirectories).Where(IsSupportedVideoFile).ToList();
        }
        catch (Exception ex)
        {
            AppLog.Warn(ex, "Medya klasörü taranamadı: " + root);
            return null;
        }
    }

    #endregion Medya & PGM Izleme

    #region === KJ OYNATMA (CLS / PLAY / ROUT) ===

    /// <summary>Çıkış süresi dolunca, katman hâlâ aynı nesle aitse template katmanını durdurur.</summary>
    private async Task StopTemplateLayerAfterOutAsync(int channel, KjItem item, int generation, int outMs)
    {
        await Task.Delay(outMs);
        // A newer play on the same channel and layer changes the generation, so this stop is
        // skipped and the new content is left running. Send errors are ignored.
        if (!IsTemplateGenerationCurrent(channel, item.Layer, generation)) return;
        try
        {
            await _engine.SendAsync($"STOP {channel}-{item.Layer}");
        }
        catch
        {
        }
    }

    /// <summary>Çıkıştan sonra katman başka bir yayındaki KJ'ye geçmediyse medya katmanını durdurur.</summary>
    private async Task RemoveMediaKjLayerAfterOutAsync(int layer, int generation, int outMs)
    {
        // The layer counts as still in use if its generation has moved on (a missing entry counts
        // as 0), if it is an active program layer, or if any on-air KJ item that is not fixed sits
        // on it.
        bool IsLayerStillInUse() =>
            (_mediaKjLayerGeneration.TryGetValue(layer, out var current) ? current : 0) != generation
            || _activeMediaKjProgramLayers.Contains(layer)
            || _kjItems.Any(k => k.IsOnAir && k.Layer == layer && !IsFixedKjItem(k));

        try
        {
            await Task.Delay(outMs);
            // The check runs on the Dispatcher because it reads UI-side collections. Nothing is
            // sent if the layer is in use or the engine is disconnected.
            if (await Dispatcher.InvokeAsync(IsLayerStillInUse) || !_engine.IsConnected) return;
            // The stop always targets channel 1.
            await _engine.SendAsync($"STOP 1-{layer}");
        }
        catch (Exception ex)
        {
            AppLog.Warn(ex, $"Öğe KJ'si çıkıştan sonra kaldırılamadı (katman {layer}).");
        }
    }

    private async Task StopAutoBannerOverlayQuietlyAsync(int layer, int delayMs)
    {
        try
        {
            await Task.Delay(delayMs);
            // Waits the given delay, then schedules the overlay stop on the Dispatcher. Errors are
            // swallowed.
            await Dispatcher.InvokeAsync(() => StopAutoBannerOverlayAsync(layer));
        }
        catch
        {
        }
    }

    /// <summary>Çıkıştan sonra aynı kanal/katmanı kullanan başka bir buzlu cam oturumu yoksa katmanları temizler.</summary>
    private async Task ClearFrostedGlassAfterOutAsync(FrostedGlassSession s, int outMs)
    {
        // GPU sessions clear the key layer and reset its BACKDROP mixer setting to 0. Other
        // sessions clear both the layer above the key layer and the key layer itself. Errors are
        // ignored.
        async Task ClearSessionAsync()
        {
            try
            {
                if (s.Gpu)
                {
                    await _engine.SendAsync($"CLEAR {s.Channel}-{s.KeyLayer}");
                    await _engine.SendAsync($"MIXER {s.Channel}-{s.KeyLayer} BACKDROP 0");
                    return;
                }
                await _engine.SendAsync($"CLEAR {s.Channel}-{s.KeyLayer + 1}");
                await _engine.SendAsync($"CLEAR {s.Channel}-{s.KeyLayer}");
            }
            catch
            {
            }
        }

        // The wait is the out-transition clamped to 0–10000 ms plus 200 ms. For example, outMs
        // 12000 gives 10000 + 200, and a negative outMs gives 200 alone.
        await Task.Delay(Math.Clamp(outMs, 0, 10000) + 200);
        // The check runs on the Dispatcher against _frostedGlassByTemplateLayer. If another
        // session still uses the same channel and key layer, its layers are left alone. Unwrap
        // makes the outer await also wait for the clearing commands to finish.
        await Dispatcher.InvokeAsync(async () =>
        {
            if (_frostedGlassByTemplateLayer.Values.Any(x => x.Channel == s.Channel && x.KeyLayer == s.KeyLayer))
                return;
            await ClearSessionAsync();
        }).Task.Unwrap();
    }

    #endregion KJ Oynatma
}
