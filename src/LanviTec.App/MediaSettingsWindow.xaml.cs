/*
 * Drives a media settings window that previews a clip or live source on an engine channel and lets
 * the user set trim points and layered Media KJ items. Commands are built as text (LOAD, PLAY,
 * PAUSE, STOP, CALL SEEK) and sent through _engine, and replies are checked by IsEngineSuccess.
 * Playback position is shared between the timeline slider (in frames), _remaining and _duration
 * (in seconds), and _isPlaying; _isLoadingTimeline marks slider changes made by code so the
 * ValueChanged handler ignores them. A native preview window is embedded into PreviewPanel and
 * repeatedly redrawn after embedding. Live sources (decklink, ndi, web) skip seeking and trimming
 * and use STOP instead of PAUSE.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using LanviTec.App.Core.Engine;
using LanviTec.App.Models;
using LanviTec.App.Views.Common;
using SDraw = System.Drawing;
using WinForms = System.Windows.Forms;
namespace LanviTec.App;

public partial class MediaSettingsWindow : Window
{
    private void MoveTimelinePlayheadTo(double seconds)
    {
        // The slider may not exist yet when this is called early in window setup, so the call is
        // ignored instead of throwing.
        if (TimelineSlider is null) return;

        // Rounds to the nearest frame, unlike SecondsToFrame, which floors. For example, at 25
        // fps, 1.99 s gives 49.75, which rounds to frame 50.
        double frame = Math.Round(seconds * PreviewFps);
        frame = Math.Max(TimelineSlider.Minimum, Math.Min(TimelineSlider.Maximum, frame));

        // Setting Value raises TimelineSlider_ValueChanged, which refreshes the counters and can
        // queue a debounced seek. Skipping near-identical values avoids that extra work.
        if (Math.Abs(TimelineSlider.Value - frame) > 0.0001)
        {
            TimelineSlider.Value = frame;
        }
    }
    // ============================================================
    // WINDOW CLOSED / STOP CLEANUP
    // ============================================================
    private async void MediaSettingsWindow_Closed(object? sender, EventArgs e)
    {
        try
        {
            // The timers are stopped first so no tick or debounced seek sends commands to the
            // engine while the layers below are being torn down.
            _timer.Stop();
            _mediaKjVideoTimelineTimer.Stop();

            _seekDebounceTimer.Stop();
            _mediaKjVideoSeekDebounceTimer.Stop();

            _mediaKjPreviewUpdateDebounceTimer.Stop();

            if (_engine.IsConnected)
            {
                // The Media KJ layers are cleared before the two STOP commands. The action-safe
                // layer and the main preview layer are then stopped one after another.
                await ClearMediaKjPreviewLayersAsync();

                // Pencere kapanırken bu pencereyle açılmış önizleme oynatmalarını durdur.
                await _engine.SendAsync($"STOP {PreviewChannel}-{MediaKjPreviewActionSafeLayer}");
                // Every failure during close is swallowed, so a lost engine connection cannot
                // raise an error while the window is closing.
                await _engine.SendAsync($"STOP {PreviewChannel}-{PreviewLayer}");
            }
        }
        catch
        {
        }
    }

    // ============================================================
    // TIME HELPERS
    // ============================================================
    private int SecondsToFrame(double seconds)
    {
        // Floors and clamps at zero. For example, at 25 fps, 2.999 s gives 74.975, which floors to
        // frame 74; a negative time gives frame 0.
        return Math.Max(0, (int)Math.Floor(seconds * PreviewFps));
    }

    private double FrameToSeconds(double frame)
    {
        // The inverse of SecondsToFrame without rounding, so frame 74 at 25 fps gives 2.96 s.
        return frame / PreviewFps;
    }

    private string FormatTime(double seconds)
    {
        if (seconds < 0)
            seconds = 0;

        TimeSpan t = TimeSpan.FromSeconds(seconds);

        // Without the millisecond option the result is hours:minutes:seconds, and hours can go
        // past 24 because TotalHours is used.
        if (!_showMillisecondsInCounters)
        {
            return $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}";
        }

        // The last field is a frame index within the second, taken modulo 50. For example, at 50
        // fps, 61.3 s gives frame 3065, and 3065 % 50 = 15, so the text is "00:01:01:15".
        int frame = SecondsToFrame(seconds) % 50;

        if (frame < 0)
            frame = 0;

        return $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}:{frame:00}";
    }

    private int ToDurationInt(double seconds)
    {
        // NaN and infinite durations both become 0, because a cast of them to int would give an
        // undefined value.
        if (double.IsNaN(seconds) || double.IsInfinity(seconds))
            return 0;

        if (seconds < 0)
            seconds = 0;

        // Math.Round uses banker's rounding by default, so 2.5 s becomes 2 and 3.5 s becomes 4.
        return (int)Math.Round(seconds);
    }

    // ============================================================
    // ENGINE HELPERS
    // ============================================================
    private bool IsEngineSuccess(string response)
    {
        if (string.IsNullOrWhiteSpace(response))
            return false;

        // Leading whitespace is removed so that a reply such as " 202 PLAY OK" still counts as a
        // success.
        response = response.TrimStart();

        return response.StartsWith("200") ||
               response.StartsWith("201") ||
               response.StartsWith("202");
    }
    private bool IsLiveSourceItem()
    {
        // An item counts as live if either SourceType or MediaType says decklink or ndi, or if it
        // is a web item. Live items use STOP instead of PAUSE, and seeking and trimming are
        // disabled for them.
        return string.Equals(_item.SourceType, "decklink", StringComparison.OrdinalIgnoreCase)
            || string.Equals(_item.SourceType, "ndi", StringComparison.OrdinalIgnoreCase)
            || string.Equals(_item.MediaType, "decklink", StringComparison.OrdinalIgnoreCase)
            || string.Equals(_item.MediaType, "ndi", StringComparison.OrdinalIgnoreCase)
            || IsWebItem;
    }

    private bool IsWebItem
    {
        get
        {
            return string.Equals(_item.SourceType, "web", StringComparison.OrdinalIgnoreCase)
                || string.Equals(_item.MediaType, "web", StringComparison.OrdinalIgnoreCase);
        }
    }

    public Func<bool, System.Threading.Tasks.Task>? WebEditCommit { get; set; }

    private string NormalizeDecklinkFormat(string format)
    {
        // An empty format falls back to 1080i5000.
        if (string.IsNullOrWhiteSpace(format))
            return "1080i5000";

        string f = format.Trim();
        string lower = f.ToLowerInvariant();

        // Short names are expanded to the engine's rate-suffixed form. For example, "1080P50 "
        // becomes "1080p5000". Unknown values come back trimmed but keep their original casing.
        return lower switch
        {
            "1080p" => "1080p5000",
            "1080p25" => "1080p2500",
            "1080p50" => "1080p5000",
            "1080i" => "1080i5000",
            "1080i50" => "1080i5000",
            "720p" => "720p5000",
            "720p50" => "720p5000",
            _ => f
        };
    }

    private string BuildPreviewPlayCommand()
    {
        // Every branch targets the same preview channel-layer. Only the source arguments differ.
        string channelLayer = $"{PreviewChannel}-{PreviewLayer}";

        // Web is checked first, so a web item never reaches the decklink or NDI branches.
        if (IsWebItem)
        {
            return $"PLAY {channelLayer} {WebRouteSource}";
        }

        // Decklink and NDI are chosen by SourceType alone. An item that is live only through
        // MediaType falls through to the file branch.
        if (string.Equals(_item.SourceType, "decklink", StringComparison.OrdinalIgnoreCase))
        {
            int deviceNumber = MainWindow.ParseDecklinkDeviceNumber(_item.SourceName);
            string safeFormat = SafeDecklinkFormat(_item.SourceFormat);

            return $"PLAY {channelLayer} DECKLINK DEVICE {deviceNumber} FORMAT {safeFormat}";
        }

        if (string.Equals(_item.SourceType, "ndi", StringComparison.OrdinalIgnoreCase))
        {
            // The NDI name prefers EngineName and falls back to SourceName when EngineName is
            // blank.
            string ndiName = !string.IsNullOrWhiteSpace(_item.EngineName)
                ? _item.EngineName
                : _item.SourceName;

            return $"PLAY {channelLayer} {MainWindow.LiveSourcePlayArgs(ndiName)}";
        }

        // File sources are quoted with Amcp.Quote, so paths with spaces stay a single argument.
        string source = GetEngineSource();
        return $"PLAY {channelLayer} {Amcp.Quote(source)}";
    }

    private string SafeDecklinkFormat(string format)
    {
        // Normalization runs first, and only its result is validated.
        string normalized = NormalizeDecklinkFormat(
            string.IsNullOrWhiteSpace(format) ? "1080i5000" : format.Trim());

        // Engine hatalarında tırnak, virgül, noktalı virgül vb. parametreleri bozmasın.
        if (!System.Text.RegularExpressions.Regex.IsMatch(normalized, "^[A-Za-z0-9]{1,16}$"))
        {
            return "1080i5000";
        }

        return normalized;
    }

    private string BuildProgramPlayCommand()
    {
        // Mirrors BuildPreviewPlayCommand with the same source choice, but always targets
        // channel-layer 1-10 instead of the preview layer.
        if (IsWebItem)
        {
            return $"PLAY 1-10 {WebRouteSource}";
        }

        if (string.Equals(_item.SourceType, "decklink", StringComparison.OrdinalIgnoreCase))
        {
            int deviceNumber = MainWindow.ParseDecklinkDeviceNumber(_item.SourceName);
            string safeFormat = SafeDecklinkFormat(_item.SourceFormat);

            return $"PLAY 1-10 DECKLINK DEVICE {deviceNumber} FORMAT {safeFormat}";
        }

        if (string.Equals(_item.SourceType, "ndi", StringComparison.OrdinalIgnoreCase))
        {
            string ndiName = !string.IsNullOrWhiteSpace(_item.EngineName)
                ? _item.EngineName
                : _item.SourceName;

            return $"PLAY 1-10 {MainWindow.LiveSourcePlayArgs(ndiName)}";
        }

        string source = GetEngineSource();
        return $"PLAY 1-10 {Amcp.Quote(source)}";
    }

    private void ApplyLiveSourceUiState()
    {
        // File items keep full controls. The rest of this method only runs for decklink, NDI and
        // web sources.
        if (!IsLiveSourceItem())
            return;

        // Start and the timeline are locked because live sources cannot be trimmed or seeked. The
        // counters show the full _duration as the remaining time.
        StartTextBox.IsEnabled = false;
        TimelineSlider.IsEnabled = false;

        StartTextBox.Text = FormatTime(0);
        EndTextBox.Text = FormatTime(_duration);

        ElapsedText.Text = FormatTime(0);
        RemainingText.Text = FormatTime(_duration);
        TotalText.Text = FormatTime(_duration);
    }

    private string GetEngineSource()
    {
        // EngineName is preferred over FilePath. Backslashes become forward slashes, so
        // "clips\intro" is sent as "clips/intro". A null FilePath becomes an empty string.
        if (!string.IsNullOrWhiteSpace(_item.EngineName))
            return _item.EngineName.Replace("\\", "/");

        return (_item.FilePath ?? "").Replace("\\", "/");
    }

    private void ShowPreviewWaiting(string text)
    {
        try
        {
            // The label is created once and reused until HidePreviewWaiting disposes it. The next
            // call then builds a new one.
            if (_previewWaitLabel == null)
            {
                _previewWaitLabel = new WinForms.Label
                {
                    Dock = WinForms.DockStyle.Fill,
                    TextAlign = SDraw.ContentAlignment.MiddleCenter,
                    ForeColor = SDraw.Color.Gainsboro,
                    BackColor = SDraw.Color.Black,
                    Font = new SDraw.Font("Segoe UI", 14F)
                };

                PreviewPanel.Controls.Add(_previewWaitLabel);
            }

            _previewWaitLabel.Text = text;
            // BringToFront keeps the message above an embedded preview window that already sits in
            // the panel.
            _previewWaitLabel.BringToFront();
        }
        catch
        {
        }
    }

    private void HidePreviewWaiting()
    {
        try
        {
            if (_previewWaitLabel == null) return;

            // The label is removed before it is disposed, and the field is cleared so
            // ShowPreviewWaiting knows to recreate it.
            PreviewPanel.Controls.Remove(_previewWaitLabel);
            _previewWaitLabel.Dispose();
            _previewWaitLabel = null;
        }
        catch
        {
        }
    }

    public void SetPreviewWindowHandle(IntPtr handle)
    {
        // A zero handle means there is nothing to embed, so the waiting label shows an error
        // message instead.
        if (handle == IntPtr.Zero)
        {
            ShowPreviewWaiting("Önizleme ekranı hazırlanamadı. Pencereyi kapatıp yeniden açın.");
            return;
        }

        _previewWindowHandle = handle;
        HidePreviewWaiting();

        // Before the window has loaded, only the handle is stored here.
        if (IsLoaded)
        {
            TryEmbedPreviewScreen();
            ResizePreviewTo16x9();
        }
    }

    private bool TryEmbedPreviewScreen()
    {
        try
        {
            // Returns false when no handle has been set, and also when embedding throws, so
            // callers can tell whether the preview is attached.
            if (_previewWindowHandle == IntPtr.Zero)
                return false;

            Services.WindowEmbedder.EmbedWindow(_previewWindowHandle, PreviewPanel);

            // Önizleme beyaz kalmasın diye gömme işleminden sonra
            // birkaç zaman aşımında ek bir redraw isteği gönder.
            ScheduleFullRedraw();

            return true;
        }
        catch
        {
            return false;
        }
    }

    private void ScheduleFullRedraw()
    {
        // Creates six one-shot timers that fire at increasing delays. Each timer stops itself on
        // its first tick, so it redraws exactly once.
        foreach (int delay in new[] { 100, 300, 700, 1200, 2000, 3500 })
        {
            var t = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(delay)
            };
            // The foreach variable is a fresh copy on each pass, so each closure sees its own
            // delay and timer.
            t.Tick += (_, _) =>
            {
                t.Stop();

                // 700 ms'de WM_SIZE çevrimi gerektiren çizim donmalarını
                // kırmak için pencere boyutunu kısaca oynat.
                if (delay == 700)
                {
                    NudgeWindowSize();
                }

                ForceFullRedraw();
            };
            t.Start();
        }
    }

    private void ForceFullRedraw()
    {
        try
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (hwnd != IntPtr.Zero)
            {
                // The native redraw targets the whole window, because both the rectangle and the
                // region are passed as zero, and uses the flag set shown here.
                RedrawWindow(hwnd, IntPtr.Zero, IntPtr.Zero, 0x0585u);
            }

            // WPF tarafını da yenile
            InvalidateVisual();
        }
        catch
        {
        }
    }

    protected override void OnActivated(EventArgs e)
    {
        // The base call runs first so that normal activation handling stays intact.
        base.OnActivated(e);

        if (_previewWindowHandle != IntPtr.Zero)
        {
            // Background priority lets pending layout and render work finish before the forced
            // redraw runs.
            Dispatcher.BeginInvoke(new Action(ForceFullRedraw),
                System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    private void NudgeWindowSize()
    {
        try
        {
            // Güvenlik: Pencere maximize veya hala yüklenmemişse gönderme.
            if (!IsLoaded || WindowState != WindowState.Normal || double.IsNaN(ActualWidth) || ActualWidth < 100)
                return;

            // The width is raised by 1 and then restored on a later dispatcher pass. For example,
            // 1280 becomes 1281 and then 1280 again, which produces two real size changes.
            var originalWidth = ActualWidth;
            
            // 1px genişlet, hemen ardından orijinal boyutuna ayarla
            Width = originalWidth + 1;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                Width = originalWidth;
            }), System.Windows.Threading.DispatcherPriority.Render);
        }
        catch
        {
        }
    }
    private async Task LoadPreviewAsync()
    {
        if (!_engine.IsConnected)
            return;

        try
        {
            // The finally block hides the overlay again on every exit, including the early returns
            // after an engine error.
            LoadingOverlay.Visibility = Visibility.Visible;

            string channelLayer = $"{PreviewChannel}-{PreviewLayer}";

            // The layer is stopped before anything new is played or loaded. The short delay gives
            // the engine time to act on the STOP.
            await _engine.SendAsync($"STOP {channelLayer}");
            await Task.Delay(80);

            if (IsLiveSourceItem())
            {
                // Live sources are played straight away, with no LOAD, SEEK or PAUSE step.
                string playResponse = await _engine.SendAsync(BuildPreviewPlayCommand());

                if (!IsEngineSuccess(playResponse))
                {
                    AppMessageBox.Show("Canlı kaynak önizlemede başlatılamadı:\n" + playResponse);
                    // _isPreviewLoaded stays false on failure, so the next play or seek calls
                    // LoadPreviewAsync again.
                    return;
                }

                _isPreviewLoaded = true;
                _isPlaying = true;
                PlayPauseButton.Content = "❚❚";

                // For live items the timer counts down from _duration, and Timer_Tick sends STOP
                // when it reaches zero.
                _remaining = _duration;
                _timer.Start();

                await ApplyMainVideoMixerSettingsToPreviewAsync();

                return;
            }

            string source = GetEngineSource();

            // A file is loaded rather than played so the preview opens paused.
            string response = await _engine.SendAsync(
                $"LOAD {channelLayer} {Amcp.Quote(source)}");

            if (!IsEngineSuccess(response))
            {
                AppMessageBox.Show("Video önizlemeye yüklenemedi:\n" + response);
                return;
            }

            await Task.Delay(120);

            // After a short wait, the clip is sent to frame 0 and paused, so the preview shows the
            // start frame and the button shows ▶.
            await _engine.SendAsync($"CALL {channelLayer} SEEK 0");
            await _engine.SendAsync($"PAUSE {channelLayer}");

            _isPreviewLoaded = true;
            _isPlaying = false;
            PlayPauseButton.Content = "▶";

            // The main-video mixer settings are applied after the layer exists on both the live
            // and file paths.
            await ApplyMainVideoMixerSettingsToPreviewAsync();
        }
        finally
        {
            LoadingOverlay.Visibility = Visibility.Collapsed;
        }
    }

    // ============================================================
    // PLAY / PAUSE
    // ============================================================
    private async void PlayPauseButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_engine.IsConnected)
            return;

        string channelLayer = $"{PreviewChannel}-{PreviewLayer}";

        if (IsLiveSourceItem())
        {
            // Live sources toggle between STOP and a fresh PLAY command, because they have no
            // pause position to resume from.
            if (_isPlaying)
            {
                await _engine.SendAsync($"STOP {channelLayer}");

                _isPlaying = false;
                PlayPauseButton.Content = "▶";

                _timer.Stop();
            }
            else
            {
                string playResponse = await _engine.SendAsync(BuildPreviewPlayCommand());

                if (!IsEngineSuccess(playResponse))
                {
                    AppMessageBox.Show("Canlı kaynak önizlemede oynatılamadı:\n" + playResponse);
                    return;
                }

                _isPreviewLoaded = true;
                _isPlaying = true;
                PlayPauseButton.Content = "❚❚";

                _timer.Start();
            }

            return;
        }

        // The first press loads the file. Playback below still goes ahead even if that load
        // reported an error.
        if (!_isPreviewLoaded)
        {
            await LoadPreviewAsync();
        }

        if (_isPlaying)
        {
            await _engine.SendAsync($"PAUSE {channelLayer}");

            _isPlaying = false;
            PlayPauseButton.Content = "▶";

            _timer.Stop();
        }
        else
        {
            // Playback starts from the slider's frame, so a paused preview resumes where the user
            // left the playhead.
            int frame = (int)TimelineSlider.Value;

            await _engine.SendAsync($"CALL {channelLayer} SEEK {frame}");

            string playResponse = await _engine.SendAsync($"PLAY {channelLayer}");

            if (!IsEngineSuccess(playResponse))
            {
                // If PLAY is refused, RESUME is tried. Only the reply to the second attempt
                // decides whether the error box appears.
                playResponse = await _engine.SendAsync($"RESUME {channelLayer}");
            }

            if (!IsEngineSuccess(playResponse))
            {
                AppMessageBox.Show("Önizleme oynatılamadı:\n" + playResponse);
                return;
            }

            _isPlaying = true;
            PlayPauseButton.Content = "❚❚";

            _timer.Start();
        }
    }

    // ============================================================
    // TIMELINE
    // ============================================================
    private void TimelineSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (IsLiveSourceItem())
            return;

        // Changes made by code wrap themselves in _isLoadingTimeline and are ignored here, so they
        // do not send the engine back to where it already is.
        if (_isLoadingTimeline)
            return;

        double seconds = FrameToSeconds(TimelineSlider.Value);

        if (seconds < 0)
            seconds = 0;

        // The upper clamp only applies once _duration is known. With a duration of 0, the position
        // is not limited.
        if (_duration > 0 && seconds > _duration)
            seconds = _duration;

        _remaining = Math.Max(0, _duration - seconds);

        ElapsedText.Text = FormatTime(seconds);
        RemainingText.Text = FormatTime(_remaining);

        // Sürükleme sırasında CALL SEEK her değerde gönderilmesin.
        // Sadece son konumu debounce ile gönder.
        if (_isPreviewLoaded && _engine.IsConnected)
        {
            _pendingSeekSeconds = seconds;
            // Stopping and restarting the timer resets its interval. During a drag, only the value
            // present when the timer finally fires is used for the seek.
            _seekDebounceTimer.Stop();
            _seekDebounceTimer.Start();
        }
    }

    private void TimelineSlider_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _isDraggingTimeline = true;
    }

    private async void TimelineSlider_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _isDraggingTimeline = false;

        // Releasing the mouse seeks straight away instead of waiting for the debounce.
        await SeekPreviewAsync(FrameToSeconds(TimelineSlider.Value));
    }

    private async Task SeekPreviewAsync(double seconds)
    {
        if (IsLiveSourceItem())
            return;

        if (!_engine.IsConnected)
            return;

        if (!_isPreviewLoaded)
        {
            await LoadPreviewAsync();
        }

        if (seconds < 0)
            seconds = 0;

        if (_duration > 0 && seconds > _duration)
            seconds = _duration;

        // The seconds are floored to a whole frame. The slider is later set to that frame, so it
        // snaps to the exact position that was sent.
        int frame = SecondsToFrame(seconds);

        string channelLayer = $"{PreviewChannel}-{PreviewLayer}";

        string response = await _engine.SendAsync(
            $"CALL {channelLayer} SEEK {frame}");

        if (!IsEngineSuccess(response))
        {
            AppMessageBox.Show("Video konumu değiştirilemedi:\n" + response);
            return;
        }

        // A preview that was paused is paused again after the seek, so it stays paused.
        if (!_isPlaying)
        {
            await _engine.SendAsync($"PAUSE {channelLayer}");
        }

        // The slider is written inside the _isLoadingTimeline guard, so ValueChanged does not
        // queue another seek for the same frame.
        _isLoadingTimeline = true;
        TimelineSlider.Value = frame;
        _isLoadingTimeline = false;

        _remaining = Math.Max(0, _duration - seconds);

        ElapsedText.Text = FormatTime(seconds);
        RemainingText.Text = FormatTime(_remaining);
    }

    // ============================================================
    // TIMER
    // ============================================================
    private async void Timer_Tick(object? sender, EventArgs e)
    {
        if (!_isPlaying)
            return;

        // While the user drags, ticks are ignored so the timer does not fight the pointer for the
        // slider.
        if (_isDraggingTimeline)
            return;

        // Each tick counts as 0.1 seconds of playback. Elapsed time is derived as _duration minus
        // _remaining. For example, with 12 s total and 9.5 s left, the playhead is at 2.5 s.
        _remaining -= 0.1;

        if (_remaining < 0)
            _remaining = 0;

        double elapsed = _duration - _remaining;

        if (elapsed < 0)
            elapsed = 0;

        int frame = SecondsToFrame(elapsed);

        _isLoadingTimeline = true;
        // The frame is capped at the slider's maximum so rounding at the end of the clip cannot
        // push it out of range.
        TimelineSlider.Value = Math.Min(frame, TimelineSlider.Maximum);
        _isLoadingTimeline = false;

        ElapsedText.Text = FormatTime(elapsed);
        RemainingText.Text = FormatTime(_remaining);

        // At the end, live sources are stopped, while files are rewound to frame 0 and paused. The
        // counters then reset to show the full duration.
        if (_remaining <= 0)
        {
            string channelLayer = $"{PreviewChannel}-{PreviewLayer}";

            _timer.Stop();

            _isPlaying = false;
            PlayPauseButton.Content = "▶";

            if (IsLiveSourceItem())
            {
                await _engine.SendAsync($"STOP {channelLayer}");
            }
            else
            {
                await _engine.SendAsync($"CALL {channelLayer} SEEK 0");
                await _engine.SendAsync($"PAUSE {channelLayer}");
            }

            _isLoadingTimeline = true;
            TimelineSlider.Value = 0;
            _isLoadingTimeline = false;

            _remaining = _duration;

            ElapsedText.Text = FormatTime(0);
            RemainingText.Text = FormatTime(_duration);
        }
    }

    // ============================================================
    // TRIM START / TRIM END
    // ============================================================
    private void SetStartButton_Click(object sender, RoutedEventArgs e)
    {
        if (IsLiveSourceItem())
            return;

        // The current playhead becomes the trim point. Live sources have no trim, so the button
        // does nothing for them.
        ApplyTrimStartSeconds(FrameToSeconds(TimelineSlider.Value));
    }

    private void SetEndButton_Click(object sender, RoutedEventArgs e)
    {
        if (IsLiveSourceItem())
            return;

        ApplyTrimEndSeconds(FrameToSeconds(TimelineSlider.Value));
    }

    private void ApplyTrimStartSeconds(double seconds)
    {
        // The value is clamped to the range from 0 up to _trimEnd; the upper limit only applies
        // while _trimEnd is above 0. For example, 15 s with an end of 12 s becomes 12 s. The
        // result is written straight into _item.
        _trimStart = seconds;

        if (_trimStart < 0)
            _trimStart = 0;

        if (_trimEnd > 0 && _trimStart > _trimEnd)
            _trimStart = _trimEnd;

        _item.TrimStartSeconds = _trimStart;
        StartTextBox.Text = FormatTime(_trimStart);

        UpdateTrimMarkers();
    }

    private void ApplyTrimEndSeconds(double seconds)
    {
        // The lower bound is applied first, then the upper bound. For example, 30 s with a start
        // of 2 s and a duration of 20 s becomes 20 s. The result is written straight into _item.
        _trimEnd = seconds;

        if (_trimEnd < _trimStart)
            _trimEnd = _trimStart;

        if (_duration > 0 && _trimEnd > _duration)
            _trimEnd = _duration;

        _item.TrimEndSeconds = _trimEnd;
        EndTextBox.Text = FormatTime(_trimEnd);

        UpdateTrimMarkers();
    }

    private void ResetTrimButton_Click(object sender, RoutedEventArgs e)
    {
        if (IsLiveSourceItem())
            return;

        // Resetting restores the full clip, from 0 to _duration, both in the fields and in the
        // item.
        _trimStart = 0;
        _trimEnd = _duration;

        _item.TrimStartSeconds = _trimStart;
        _item.TrimEndSeconds = _trimEnd;

        StartTextBox.Text = FormatTime(_trimStart);
        EndTextBox.Text = FormatTime(_trimEnd);

        UpdateTrimMarkers();
    }

        private void VideoVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Changes made while the video-specific settings load are ignored. The null check covers
        // the text block not existing yet when the slider first gets its value.
        if (_isLoadingVideoSpecialSettings)
            return;

        if (VideoVolumeText != null)
        {
            // The value is truncated for display, so 73.8 is shown as 73.
            VideoVolumeText.Text = ((int)VideoVolumeSlider.Value).ToString();
        }
    }

    private void MediaSettingsTabButton_Click(object sender, RoutedEventArgs e)
    {
        ShowMediaSettingsTab();
    }

    private void MediaKjSettingsTabButton_Click(object sender, RoutedEventArgs e)
    {
        ShowMediaKjSettingsTab();
    }

    private void OpenMainVideoColorButton_Click(object sender, RoutedEventArgs e)
    {
        ShowMediaKjSettingsTab();

        // Selecting the virtual main-video item here also raises the list's SelectionChanged
        // handler, which applies its mixer settings to the preview.
        var mainVideo = _mediaKjItems.FirstOrDefault(IsMainVideoVirtualItem);

        if (mainVideo != null && !ReferenceEquals(MediaKjCardsListBox.SelectedItem, mainVideo))
        {
            MediaKjCardsListBox.SelectedItem = mainVideo;
        }

        ShowMediaKjColorEditorTab();
    }

    private void ShowMediaSettingsTab()
    {
        if (MediaRightPanel != null)
            MediaRightPanel.Visibility = Visibility.Visible;

        if (MediaKjRightPanel != null)
            MediaKjRightPanel.Visibility = Visibility.Collapsed;

        if (MediaSettingsTabButton != null)
        {
            // The active tab gets the accent foreground and a lighter background, and the inactive
            // tab is dimmed.
            MediaSettingsTabButton.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(216, 149, 73));
            MediaSettingsTabButton.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 30, 30));
            MediaSettingsTabButton.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(56, 56, 56));
        }

        if (MediaKjSettingsTabButton != null)
        {
            MediaKjSettingsTabButton.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(140, 140, 140));
            MediaKjSettingsTabButton.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(22, 22, 22));
            MediaKjSettingsTabButton.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(38, 38, 38));
        }

        if (MediaBottomControlsPanel != null)
            MediaBottomControlsPanel.Visibility = Visibility.Visible;

        if (MediaKjBottomEditorPanel != null)
            MediaKjBottomEditorPanel.Visibility = Visibility.Collapsed;

        // The bottom row is 200 high for media controls and 390 for the KJ editor. The preview is
        // then resized to keep a 16:9 shape in the space left over.
        if (BottomAreaRow != null)
            BottomAreaRow.Height = new GridLength(200);

        ResizePreviewTo16x9();
    }

    private async void ShowMediaKjSettingsTab()
    {
        if (MediaRightPanel != null)
            MediaRightPanel.Visibility = Visibility.Collapsed;

        if (MediaKjRightPanel != null)
            MediaKjRightPanel.Visibility = Visibility.Visible;

        if (MediaSettingsTabButton != null)
        {
            MediaSettingsTabButton.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(140, 140, 140));
            MediaSettingsTabButton.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(22, 22, 22));
            MediaSettingsTabButton.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(38, 38, 38));
        }

        if (MediaKjSettingsTabButton != null)
        {
            MediaKjSettingsTabButton.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(216, 149, 73));
            MediaKjSettingsTabButton.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 30, 30));
            MediaKjSettingsTabButton.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(56, 56, 56));
        }

        if (MediaBottomControlsPanel != null)
            MediaBottomControlsPanel.Visibility = Visibility.Collapsed;

        if (MediaKjBottomEditorPanel != null)
            MediaKjBottomEditorPanel.Visibility = Visibility.Visible;

        if (BottomAreaRow != null)
            BottomAreaRow.Height = new GridLength(390);

        ResizePreviewTo16x9();
    }
    // ============================================================
    // MEDIA KJ UI LOAD / SAVE
    // ============================================================
    private void LoadMediaKjItemsToUi()
    {
        // The flag marks the list rebuild so other handlers can tell these changes apart from user
        // edits. The finally block clears it even if the rebuild throws.
        _isLoadingMediaKjUi = true;

        try
        {
            // A null list on the item is replaced with an empty list, so the KJ editor can always
            // add to it.
            if (_item.MediaKjItems == null)
                _item.MediaKjItems = new List<MediaKjItem>();

            _mediaKjItems.Clear();

            // Ana Video, video dosyasının kendi layer'ı olarak
            // sanal bir Media KJ item'ı şeklinde gösterilir.
            _mediaKjItems.Add(new MediaKjItem
            {
                Id = "__main_video__",
                SourceKjId = "__main_video__",
                Type = "__main_video__",
                Name = "Ana Video",
                Source = _item.FilePath ?? _item.EngineName ?? "",
                Channel = PreviewChannel,
                Layer = PreviewLayer,
                IsEnabled = true,
                IsLoop = false
            });

            // The item's KJ entries are added by reference, sorted by Layer; OrderBy keeps entries
            // with equal layers in their original order. Edits in the editor therefore change
            // _item.MediaKjItems directly.
            foreach (var kj in _item.MediaKjItems.OrderBy(x => x.Layer))
            {
                _mediaKjItems.Add(kj);
            }

            // Index 0 is the main-video entry, so it is selected by default.
            if (_mediaKjItems.Count > 0)
                MediaKjCardsListBox.SelectedIndex = 0;
        }
        finally
        {
            _isLoadingMediaKjUi = false;
        }
    }

    private bool IsMainVideoVirtualItem(MediaKjItem? item)
    {
        // The match is on Type alone and ignores case.
        return item != null && string.Equals(item.Type, "__main_video__", StringComparison.OrdinalIgnoreCase);
    }

    // ============================================================
    // MEDIA KJ CARD CLICK / PREVIEW PLAY
    // ============================================================
    private async void MediaKjCardsListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (MediaKjCardsListBox.SelectedItem is not MediaKjItem item)
            return;

        // The selection is remembered before the editor loads, so later saves go to this item.
        _selectedMediaKjItem = item;

        LoadSelectedMediaKjToEditor(item);

        // Ana Video seçildiğinde sadece mixer ayarları önizlemeye uygulanır.
        if (IsMainVideoVirtualItem(item))
        {
            // The main video has no temporary preview, so any recorded temporary id is cleared.
            _temporaryPreviewMediaKjItemId = null;
            await ApplyMainVideoMixerSettingsToPreviewAsync();
            return;
        }


        // Sadece önizleme amaçlı geçici olarak oynatılan katman önizlemesini durdur.
        await StopTemporaryMediaKjPreviewItemAsync(item.Id);

        // Enabled items are left alone here and are not played, so no temporary id is recorded for
        // them.
        if (item.IsEnabled)
        {
            _temporaryPreviewMediaKjItemId = null;
            return;
        }

        // Panel kart tıklamasında, panel üzerindeki mevcut değerleri item'a yaz
        // ve o katmanı önizlemede oynat.
        SaveMediaKjEditorToSelectedItem();
        await PlayMediaKjOnPreviewAsync(item);

        _temporaryPreviewMediaKjItemId = item.Id;
    }
}
