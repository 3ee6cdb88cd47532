/*
 * Feeds the main window's status area and remote-control features: it records alarms and health,
 * captures the embedded program window as a small JPEG for remote clients, handles live-preview
 * commands and runs the KJ card delete and move-down buttons. Snapshots are cached for one second
 * and built from an engine preview frame when one is available, or else from a PrintWindow capture
 * of the client area. Live preview is started by sending the engine an ADD command that streams
 * channel 1 to a local UDP port; later requests reuse that stream and only refresh the keep-alive
 * timestamp. Delayed overlay stops are tied to a generation number, so a stop cannot end an
 * overlay started after it was scheduled.
 */
#pragma warning disable CA1416
using LanviTec.App.Core.Logging;
using LanviTec.App.Core.Remote;
using LanviTec.App.Models;
using LanviTec.App.Services;
using LanviTec.App.Views.Common;
using MailMessage = System.Net.Mail.MailMessage;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Shapes;
using System.Windows.Threading;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using File = System.IO.File;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Point = System.Windows.Point;
using DrawingCM = System.Drawing.Drawing2D.CompositingMode;
using DrawingCQ = System.Drawing.Drawing2D.CompositingQuality;
using DrawingIM = System.Drawing.Drawing2D.InterpolationMode;
using DrawingPM = System.Drawing.Drawing2D.PixelOffsetMode;
using DrawingSM = System.Drawing.Drawing2D.SmoothingMode;
using DrawingRectF = System.Drawing.RectangleF;

namespace LanviTec.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Waits the given delay and then, on the UI thread, stops the promo overlay only if its
    /// generation is still current; any exception from the wait or the dispatch is swallowed.
    /// </summary>
    private async Task StopPromoOverlayAfterDelayAsync(int delayMs, int generation)
    {
        try
        {
            await Task.Delay(delayMs);
            await Dispatcher.InvokeAsync(() => StopPromoOverlayIfCurrentAsync(generation));
        }
        catch
        {
        }
    }

    /// <summary>
    /// A stop scheduled for generation 3 does nothing once _promoOverlayGeneration has moved to 4,
    /// so a newer overlay stays up.
    /// </summary>
    private async Task StopPromoOverlayIfCurrentAsync(int generation)
    {
        if (generation == _promoOverlayGeneration)
        {
            await StopPromoOverlayAsync();
        }
    }

    /// <summary>
    /// Keeps two histories: _alarmHistory is oldest-first and capped at 50 plain entries, while
    /// _alarmHistoryItems is newest-first, capped at 300 and prefixed with a level icon.
    /// </summary>
    private void ShowAlarmOnUi(string stamped, AlarmLevel level)
    {
        _alarmHistory.Add(stamped);
        if (_alarmHistory.Count > 50)
        {
            _alarmHistory.RemoveAt(0);
        }

        var icon = level switch
        {
            AlarmLevel.Info => "✔ ",
            AlarmLevel.Error => "✖ ",
            _ => "⚠ "
        };
        _alarmHistoryItems.Insert(0, icon + stamped);
        while (_alarmHistoryItems.Count > 300)
        {
            _alarmHistoryItems.RemoveAt(_alarmHistoryItems.Count - 1);
        }

        // When the banner control is missing, the alarm is still stored in both histories, but the
        // banner is not updated and OnAlarmShown is not called.
        if (SystemAlarmText == null)
        {
            return;
        }

        SystemAlarmText.Text = "⚠ " + stamped;
        SystemAlarmText.Foreground = new SolidColorBrush(level switch
        {
            AlarmLevel.Info => Color.FromRgb(77, 189, 232),
            AlarmLevel.Error => Color.FromRgb(229, 75, 75),
            _ => Color.FromRgb(216, 149, 73)
        });
        // The tooltip lists the 15 newest plain entries, newest first, taken by reversing the
        // oldest-first list.
        SystemAlarmText.ToolTip = "Son uyarılar (tıklayınca hepsi açılır):\n\n"
            + string.Join("\n", _alarmHistory.AsEnumerable().Reverse().Take(15));
        OnAlarmShown(level);
    }

    /// <summary>
    /// Returns early without changes when either status control is null; test instances get a
    /// marker appended to the status text.
    /// </summary>
    private void ApplySystemHealth(SystemHealth health, string text)
    {
        if (SystemStatusDot == null || SystemStatusText == null)
        {
            return;
        }

        SystemStatusDot.Fill = new SolidColorBrush(health switch
        {
            SystemHealth.Ok => Color.FromRgb(4, 191, 106),
            SystemHealth.Warning => Color.FromRgb(216, 149, 73),
            SystemHealth.Error => Color.FromRgb(229, 75, 75),
            _ => Color.FromRgb(138, 138, 138)
        });
        var suffix = Core.Runtime.RuntimeEnvironment.IsTestInstance ? "  [TEST ÖRNEĞİ]" : "";
        SystemStatusText.Text = text + suffix;
    }

    /// <summary>
    /// Returns a Base64 JPEG of the embedded program window, 640 pixels wide, or null when there is
    /// no live window or the capture fails.
    /// </summary>
    private async Task<string?> CaptureProgramSnapshotBase64Async()
    {
        // A non-null snapshot taken less than one second ago is reused; a failed capture stores
        // null, so the next call always tries again.
        if (DateTime.UtcNow - _lastSnapshotTime < TimeSpan.FromSeconds(1) && _lastSnapshot != null)
        {
            return _lastSnapshot;
        }

        var hwnd = _embeddedProgramWindowInfo?.WindowHandle ?? IntPtr.Zero;
        if (hwnd == IntPtr.Zero || !IsWindow(hwnd))
        {
            return null;
        }

        // The timestamp is set before the capture starts, so calls made while it runs get the
        // previous snapshot if one exists.
        _lastSnapshotTime = DateTime.UtcNow;
        _lastSnapshot = await Task.Run(() =>
        {
            try
            {
                System.Drawing.Bitmap source;
                int width, height;
                var preview = EnginePreviewWindow.FromHandle(hwnd);
                // The engine preview frame is preferred; if there is no preview, no frame or no
                // pixel data, the client area is drawn with PrintWindow instead.
                if (preview != null
                    && preview.TryCaptureFrame(out var pixels, out var frameWidth, out var frameHeight, 1000)
                    && pixels != null)
                {
                    width = frameWidth;
                    height = frameHeight;
                    source = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                    var data = source.LockBits(
                        new System.Drawing.Rectangle(0, 0, width, height),
                        System.Drawing.Imaging.ImageLockMode.WriteOnly,
                        System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                    try
                    {
                        // The pixel buffer is copied row by row because the bitmap stride can
                        // differ from width * 4; at 1920 pixels wide each source row starts at row
                        // * 7680.
                        for (var row = 0; row < height; row++)
                        {
                            Marshal.Copy(pixels, row * width * 4, data.Scan0 + row * data.Stride, width * 4);
                        }
                    }
                    finally
                    {
                        source.UnlockBits(data);
                    }
                }
                else
                {
                    if (!GetClientRect(hwnd, out var rect))
                    {
                        return null;
                    }

                    width = rect.Right - rect.Left;
                    height = rect.Bottom - rect.Top;
                    // Client areas under 16 pixels on either side give null instead of a
                    // near-empty image.
                    if (width < 16 || height < 16)
                    {
                        return null;
                    }

                    source = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    using (var graphics = System.Drawing.Graphics.FromImage(source))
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

                using (source)
                {
                    var targetWidth = 640;
                    // Height keeps the aspect ratio: 1920x1080 gives 640 * 1080 / 1920 = 360, and
                    // Math.Max keeps very wide sources at least 1 pixel tall.
                    var targetHeight = Math.Max(1, (int)Math.Round((double)(targetWidth * height) / width));
                    using var scaled = new System.Drawing.Bitmap(targetWidth, targetHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    using (var graphics = System.Drawing.Graphics.FromImage(scaled))
                    {
                        graphics.InterpolationMode = DrawingIM.HighQualityBilinear;
                        graphics.DrawImage(source, 0, 0, targetWidth, targetHeight);
                    }

                    using var stream = new MemoryStream();
                    var jpegCodec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
                        .FirstOrDefault(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
                    // Uses the JPEG encoder with quality 72 when it is found, otherwise saves with
                    // the default JPEG settings.
                    if (jpegCodec != null)
                    {
                        using var encoderParameters = new System.Drawing.Imaging.EncoderParameters(1);
                        encoderParameters.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 72L);
                        scaled.Save(stream, jpegCodec, encoderParameters);
                    }
                    else
                    {
                        scaled.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
                    }

                    return Convert.ToBase64String(stream.ToArray());
                }
            }
            catch (Exception ex)
            {
                // Any failure in either capture path is logged at debug level and becomes a null
                // result.
                AppLog.Debug("Program görüntüsü alınamadı: " + ex.Message);
                return null;
            }
        });
        return _lastSnapshot;
    }

    /// <summary>
    /// Handles the start, keep-alive and stop preview commands and reports whether the preview is
    /// active.
    /// </summary>
    private async Task<ControlResponse> HandleLivePreviewCommandAsync(ControlRequest r, JsonObject args)
    {
        switch (r.Komut)
        {
            case "onizleme.baslat":
            {
                // A missing port reads as 0 and is rejected, like any value outside 1024–65535.
                var port = args["port"]?.GetValue<int>() ?? 0;
                if (port < 1024 || port > 65535)
                {
                    return ControlResponse.Hatali(r.Id, "Geçersiz izleme portu.");
                }

                if (!_engine.IsConnected)
                {
                    return ControlResponse.Hatali(r.Id, "Yayın motoru bağlı değil.");
                }

                var restart = args["yeniden"]?.GetValue<bool>() ?? false;
                // A second start for the same port without the restart flag keeps the running
                // stream and only refreshes its keep-alive time.
                if (LivePreviewActive && _livePreviewPort == port && !restart)
                {
                    _livePreviewKeepAlive = DateTime.UtcNow;
                    return ControlResponse.Basarili(r.Id, new { aktif = true, port });
                }

                // Any active stream is stopped before the new ADD, whether it runs on another port
                // or a restart was requested.
                if (LivePreviewActive)
                {
                    await StopLivePreviewAsync("yeniden başlatılıyor");
                }

                var command = $"ADD 1-{LivePreviewConsumer} STREAM udp://127.0.0.1:{port}?pkt_size=1316 "
                    + "-codec:v mpeg1video -b:v 1000k -maxrate:v 1000k -bufsize:v 2000k -bf:v 0 -g:v 25 -filter:v format=pix_fmts=yuv420p,scale=640x360,fps=25 -codec:a mp2 -b:a 128k -ar:a 44100 -filter:a pan=stereo|c0=c0|c1=c1 -format mpegts";
                var reply = await _engine.SendAsync(command);
                if (!IsEngineSuccess(reply))
                {
                    AppLog.Warn("Web izleme görüntüsü başlatılamadı: " + reply.Trim());
                    return ControlResponse.Hatali(r.Id, "İzleme görüntüsü başlatılamadı: " + reply.Trim());
                }

                // Port and keep-alive are recorded only after the engine confirms the ADD, so a
                // failed start leaves them unchanged.
                _livePreviewPort = port;
                _livePreviewKeepAlive = DateTime.UtcNow;
                EnsureLivePreviewTimer();
                AppLog.Info($"Web izleme görüntüsü açıldı (tüketici 1-{LivePreviewConsumer}, 127.0.0.1:{port}).");
                return ControlResponse.Basarili(r.Id, new { aktif = true, port });
            }
            case "onizleme.devam":
                // The keep-alive is refreshed only while a preview runs; the reply tells the
                // caller whether one is active.
                if (LivePreviewActive)
                {
                    _livePreviewKeepAlive = DateTime.UtcNow;
                }
                return ControlResponse.Basarili(r.Id, new { aktif = LivePreviewActive });
            case "onizleme.durdur":
                // Stops unconditionally, whether or not a preview is active.
                await StopLivePreviewAsync("izleyen kalmadı");
                return ControlResponse.Basarili(r.Id, new { aktif = false });
            default:
                return ControlResponse.Hatali(r.Id, "Bilinmeyen izleme komutu.");
        }
    }

    /// <summary>
    /// Deletes the KJ card behind the clicked button after a fixed-card check and a Yes/No
    /// confirmation.
    /// </summary>
    private async void DeleteKjItemButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not KjItem item)
        {
            return;
        }

        if (IsFixedKjItem(item))
        {
            AppMessageBox.Show("Bu KJ kartı sistem kartıdır ve silinemez.", "Sabit KJ");
            return;
        }

        if (AppMessageBox.Show($"'{item.SafeName}' adlı KJ kartını silmek istediğinize emin misiniz?", "KJ Sil",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // With the engine connected, the card's layer is stopped on channel 4 and, if the card
            // is on air, on channel 1; the layer is read before the list is normalized.
            if (_engine.IsConnected)
            {
                await _engine.SendAsync($"STOP 4-{item.Layer}");
                _activeKjPreviewLayers.Remove(item.Layer);
                if (item.IsOnAir)
                {
                    await _engine.SendAsync($"STOP 1-{item.Layer}");
                }
            }

            item.IsOnAir = false;
            // If the deleted card was selected, the editor fields and preview are reset so they do
            // not show a removed card.
            if (_selectedKjItem == item)
            {
                _selectedKjItem = null;
                KjItemsListBox.SelectedItem = null;
                KjNameTextBox.Text = "";
                KjSourceTextBox.Text = "";
                KjPreviewTitleText.Text = "KJ Önizleme";
                KjPreviewPlaceholderText.Visibility = Visibility.Visible;
            }

            // After removal the list order and layers are normalized, the list box is refreshed
            // and the list is saved; any exception here is shown in a message box.
            _kjItems.Remove(item);
            NormalizeKjListOrderAndLayers();
            KjItemsListBox.Items.Refresh();
            await SaveKjItemsAsync();
        }
        catch (Exception ex)
        {
            AppMessageBox.Show("KJ kartı silinirken hata oluştu:\n" + ex.Message, "KJ Silme Hatası");
        }
    }

    /// <summary>
    /// Moves the clicked card one position down through MoveKjCardAsync.
    /// </summary>
    private async void MoveKjDownButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not KjItem item)
        {
            return;
        }

        await MoveKjCardAsync(item, 1);
    }
}
