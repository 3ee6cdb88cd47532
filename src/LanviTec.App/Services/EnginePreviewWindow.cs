/*
 * Shows preview frames that an engine publishes for one channel through named shared memory, in a
 * window owned and pumped by a dedicated STA thread. The thread's loop tries the GPU path first:
 * it opens a small header mapping, opens the three shared textures on a suitable adapter, and
 * copies the frame due for display into a composition swap chain bound to the window through
 * DirectComposition, paced by an estimate of the frame arrival rate. While that header mapping
 * cannot be opened, the loop falls back to a CPU path: it waits on a frame event and stretches the
 * current buffer of a larger mapping onto the window with GDI. Other threads reach windows through
 * the static per-channel registry, request frame captures that the loop serves after each message
 * batch, and receive mouse and keyboard input as text commands through Input. Repeated GPU
 * failures are throttled and reported through GpuUnavailable, and a user close hides the window
 * and raises CloseRequested.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using LanviTec.App.Core.Logging;

namespace LanviTec.App.Services;

/// <summary>
/// Motorun ürettiği önizleme karelerini gösteren pencere.
///
/// İş parçacığı modeli: pencereyi ve ileti kuyruğunu <b>bir STA iş parçacığı</b> yönetir.
/// </summary>
public sealed class EnginePreviewWindow : IDisposable
{
    /// <summary>
    /// Raised from the window procedure, so on the preview thread, with the channel number when the
    /// user closes the window; the window itself is only hidden.
    /// </summary>
    public static event Action<int>? CloseRequested;

    /// <summary>
    /// Compared with the first 32-bit value of the CPU mapping before any other header field is
    /// read; frames are drawn or captured only when it matches.
    /// </summary>
    private const uint Magic = 0x56504B49;                    // "IKPV"
    private const int HeaderSize = 64;

    /// <summary>
    /// Tick of the last forwarded mouse move; HandleInput drops moves that come within 25 ms of it.
    /// </summary>
    private long _lastMoveTicks;

    private readonly Thread _thread;
    /// <summary>
    /// Set by Dispose on the caller's thread and polled by the loop in Run, hence volatile.
    /// </summary>
    private volatile bool _stop;
    /// <summary>
    /// Written by the preview thread and read by other threads through ForChannel, FromHandle,
    /// Dispose and TryCaptureFrame; zero means creation failed or the thread has finished.
    /// </summary>
    private nint _hwnd;
    private PreviewNativeWindow? _native;

    // Paylaşımlı bellek (iş parçacığına özel)
    private MemoryMappedFile? _mmf;
    private MemoryMappedViewAccessor? _view;
    private EventWaitHandle? _frameEvent;
    /// <summary>
    /// Raw address of the view start with PointerOffset added; it is valid only while the add-ref
    /// taken in TryOpen is held, and zero whenever no CPU mapping is open.
    /// </summary>
    private nint _viewPtr;

    /// <summary>
    /// Capture handshake: TryCaptureFrame sets the flag and waits, ServeCapture on the preview
    /// thread fills data, width and height and signals _captureDone.
    /// </summary>
    private volatile bool _captureWanted;
    private byte[]? _captureData;                 // BGRA
    private int _captureW, _captureH;

    private const uint WS_OVERLAPPEDWINDOW = 0x00CF0000;
    private const int WM_SETCURSOR = 0x0020;
    private const int WM_CLOSE = 0x0010;
    private const int HTCLIENT = 1;
    private const int IDC_ARROW = 32512;
    private const int SW_HIDE = 0;
    private const uint WS_CLIPSIBLINGS = 0x04000000;
    private const uint WS_CLIPCHILDREN = 0x02000000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WM_NULL = 0x0000;
    private const int WM_SIZE = 0x0005;
    private const int WM_PAINT = 0x000F;
    private const int WM_ERASEBKGND = 0x0014;
    private const int WM_MOUSEACTIVATE = 0x0021;
    private const int WM_PRINTCLIENT = 0x0318;
    private const int MA_NOACTIVATE = 3;
    /// <summary>
    /// QS_ALLINPUT with MWMO_INPUTAVAILABLE makes the waits return for any queued message,
    /// including ones already in the queue before the wait started.
    /// </summary>
    private const uint QS_ALLINPUT = 0x04FF;
    private const uint MWMO_INPUTAVAILABLE = 0x0004;
    private const uint WAIT_OBJECT_0 = 0;
    private const uint PM_REMOVE = 0x0001;
    private const int HALFTONE = 4;
    private const int COLORONCOLOR = 3;
    private const uint SRCCOPY = 0x00CC0020;
    private const int BLACK_BRUSH = 4;

    private const uint GpuMagic = 0x50474B49;                 // "IKGP"

    // Kanal başına tek önizleme penceresi; aynı kanal için yeniden açılmaz.
    private static readonly Dictionary<int, EnginePreviewWindow> _byChannel = new();
    /// <summary>
    /// Guards _byChannel for every static lookup and change.
    /// </summary>
    private static readonly object _gate = new();

    public static bool Enabled { get; set; } = true;
    /// <summary>GPU önizleme bu süreçte kapatıldı mı?</summary>
    public static bool GpuFailed { get; private set; } =
        Environment.GetEnvironmentVariable("SELVABEX_GPU_ONIZLEME") == "0";

    /// <summary>Sınama (SELVABEX_GPU_ONIZLEME_SINA=yok|bellek|kart|motor).</summary>
    private static readonly string GpuTest = Environment.GetEnvironmentVariable("SELVABEX_GPU_ONIZLEME_SINA") ?? "";

    /// <summary>
    /// GPU önizlemesi bu GPU/sürücüde çalışmıyor: kanal, neden ve kesin olup olmadığı.
    /// </summary>
    public static event Action<int, string, bool>? GpuUnavailable;

    /// <summary>
    /// Base of every shared object name for a channel; with port 5250 and channel 2 it yields
    /// "p5250-k2", and OpenExisting succeeds only when the engine created its objects under the
    /// same name.
    /// </summary>
    public static string PreviewName(int channel) => $"p{Core.Runtime.RuntimeEnvironment.AmcpPort}-k{channel}";

    /// <summary>
    /// Returns the live window for the channel or creates one; creation runs under _gate, so the
    /// constructor's wait of up to 5 s blocks other registry calls.
    /// </summary>
    public static EnginePreviewWindow ForChannel(int channel)
    {
        lock (_gate)
        {
            // An entry is replaced when it is missing, when its window creation failed (handle
            // zero), or when the window no longer exists.
            if (!_byChannel.TryGetValue(channel, out var w) || w._hwnd == 0 || !IsWindow(w._hwnd))
            {
                w = new EnginePreviewWindow(channel);
                _byChannel[channel] = w;
            }
            return w;
        }
    }

    /// <summary>Pencere tutamacına ait önizleme penceresini döndürür; yoksa null.</summary>
    public static EnginePreviewWindow? FromHandle(nint hwnd)
    {
        // Linear search under the lock; a zero handle is never matched, so windows that failed to
        // open cannot be found.
        if (hwnd == 0) return null;
        lock (_gate)
            foreach (var w in _byChannel.Values)
                if (w._hwnd == hwnd) return w;
        return null;
    }

    /// <summary>Bu süreçte açılmış bir önizleme penceresi mi?</summary>
    public static bool IsPreviewWindow(nint hwnd)
    {
        if (hwnd == 0) return false;
        lock (_gate)
            foreach (var w in _byChannel.Values)
                if (w._hwnd == hwnd) return true;
        return false;
    }

    /// <summary>
    /// Süreçteki tüm önizleme pencerelerini ve paylaşımlı bellek görünümlerini kapatır.
    /// </summary>
    public static void DisposeAll()
    {
        List<EnginePreviewWindow> all;
        // The registry is copied and cleared under the lock, but the windows are disposed outside
        // it, because each Dispose can block for up to 2 s while its thread is joined.
        lock (_gate) { all = new List<EnginePreviewWindow>(_byChannel.Values); _byChannel.Clear(); }
        foreach (var w in all) w.Dispose();
    }

    /// <summary>Tuvalin özgün piksel boyutu (giriş eşlemesi için).</summary>
    public int InputWidth { get; set; } = 1920;
    /// <summary>Tuvalin özgün piksel boyutu (giriş eşlemesi için).</summary>
    public int InputHeight { get; set; } = 1080;

    /// <summary>Farenin son basılan düğmesi (tıklama sayısını birleştirmek için).</summary>
    private int _lastDownButton = -1;

    /// <summary>
    /// Starts the STA preview thread and waits up to 5 s for Run to signal _ready, which happens
    /// whether window creation succeeds or fails; after a timeout Handle can still be zero.
    /// </summary>
    private EnginePreviewWindow(int channel)
    {
        Channel = channel;
        Name = PreviewName(channel);
        _thread = new Thread(Run) { IsBackground = true, Name = "selvabex önizleme " + Name,
            Priority = ThreadPriority.BelowNormal };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        // The wait's result is ignored, so callers must check Handle rather than assume a window
        // exists.
        _ready.Wait(TimeSpan.FromSeconds(5));
    }

    private readonly ManualResetEventSlim _ready = new(false);
    /// <summary>
    /// -1 so the first CPU frame is drawn even without a forced redraw; TryOpen resets it for each
    /// new mapping.
    /// </summary>
    private long _lastFrameNumber = -1;
    /// <summary>
    /// Serializes DrawLatest, which the loop calls on frame events and the window procedure calls
    /// on WM_PAINT and WM_PRINTCLIENT.
    /// </summary>
    private readonly object _drawGate = new();

    public int Channel { get; }
    public string Name { get; }
    public nint Handle => _hwnd;

    /// <summary>
    /// When false, HandleInput forwards nothing and mouse clicks do not activate the window.
    /// </summary>
    public bool Interactive { get; set; }

    /// <summary>
    /// Raised on the preview thread with one text command per input message; exceptions from
    /// handlers are swallowed in Emit.
    /// </summary>
    public event Action<string>? Input;

    /// <summary>
    /// Stops the loop: the WM_NULL post wakes a blocked MsgWaitForMultipleObjectsEx so _stop is
    /// seen at once rather than after the wait's timeout.
    /// </summary>
    public void Dispose()
    {
        _stop = true;
        var h = _hwnd;
        if (h != 0) PostMessage(h, WM_NULL, 0, 0);
        // Waits at most 2 s; the thread is a background thread, so a thread still running does not
        // keep the process alive.
        _thread.Join(2000);
    }

    private void Run()
    {
        try
        {
            // The window is created on this thread, so its messages are delivered only to the loop
            // below.
            _native = new PreviewNativeWindow(this);
            // Placed off-screen at -32000 with tool-window and no-activate styles, so creating it
            // shows no taskbar button and takes no focus.
            _native.CreateHandle(new CreateParams
            {
                Caption = $"selvabex Önizleme — Kanal {Channel}",
                ClassName = null,
                Style = unchecked((int)(WS_OVERLAPPEDWINDOW | WS_CLIPSIBLINGS | WS_CLIPCHILDREN)),
                ExStyle = WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE,
                X = -32000, Y = -32000, Width = 320, Height = 180
            });
            _hwnd = _native.Handle;
        }
        catch (Exception ex)
        {
            // On failure _hwnd stays zero, which makes ForChannel replace this instance on its
            // next call.
            AppLog.Warn(ex, "Önizleme penceresi açılamadı: " + Name);
            _ready.Set();
            return;
        }
        _ready.Set();

        // Shared with GpuWait, which fills at most two entries (frame event and timer); the CPU
        // path uses only slot 0.
        var handles = new nint[2]; // kare olayı / zamanlayıcı
        // Limits CPU mapping attempts to one every 500 ms while the engine has not created it.
        DateTime nextOpen = DateTime.MinValue;
        bool boosted = false;
        while (!_stop)
        {
            bool gpuOpen = GpuOpen();
            if (gpuOpen)
            {
                // The priority is raised once, when the GPU path first opens, and is not lowered
                // afterwards.
                if (!boosted)
                { boosted = true; Thread.CurrentThread.Priority = ThreadPriority.AboveNormal; }
                // Once the GPU header mapping is open, the CPU mapping is released so both paths
                // are never held at once.
                if (_frameEvent != null) CloseMapping(); // GPU yolu açıldı; CPU belleğini bırak
                // GpuTick returns true after a present or a torn header read; the loop then skips
                // waiting and goes straight on to messages and the next tick.
                if (!GpuTick()) GpuWait(handles);
            }
            else
            {
                // CPU path: retry opening the mapping at most every 500 ms, then wait for a frame
                // or a message.
                if (_frameEvent == null && DateTime.UtcNow >= nextOpen)
                { TryOpen(); nextOpen = DateTime.UtcNow.AddMilliseconds(500); }
                // Reports when neither path can be opened while the window is visible.
                GpuWatchClosed(_frameEvent != null);
                uint res;
                if (_frameEvent != null)
                {
                    handles[0] = _frameEvent.SafeWaitHandle.DangerousGetHandle();
                    // Waits up to 200 ms on the frame event and the message queue; without an
                    // event only messages can wake it, with a 250 ms timeout.
                    res = MsgWaitForMultipleObjectsEx(1, handles, 200, QS_ALLINPUT, MWMO_INPUTAVAILABLE);
                }
                else
                    res = MsgWaitForMultipleObjectsEx(0, handles, 250, QS_ALLINPUT, MWMO_INPUTAVAILABLE);

                // WAIT_OBJECT_0 means the frame event fired; a message wake returns WAIT_OBJECT_0
                // + 1 here, so redraws happen only on new frames.
                if (_frameEvent != null && res == WAIT_OBJECT_0)
                    DrawLatest(0, false);
            }

            // Drains every pending message without blocking so input and paints are not delayed by
            // the next wait.
            while (PeekMessage(out var msg, 0, 0, 0, PM_REMOVE))
            {
                TranslateMessage(ref msg);
                DispatchMessage(ref msg);
            }

            // Runs after the drain so a capture requested with a posted WM_NULL is served on the
            // same wake-up.
            ServeCapture();
        }
        // Releases any caller still waiting in TryCaptureFrame; with _captureData null it returns
        // false.
        _captureDone.Set(); // bekleyen kare isteği zaman aşımına kadar kilitte kalmasın
        // GPU resources are released before the window is destroyed, since the composition target
        // is bound to its handle.
        GpuDispose();
        try { _native?.DestroyHandle(); } catch { /* ignore */ }
        _hwnd = 0;
        CloseMapping();
    }

    /// <summary>Kanalın önizleme penceresinde gösterilen son kareyi BGRA olarak okur.</summary>
    public bool TryCaptureFrame(out byte[] bgra, out int width, out int height, int timeoutMs = 1000)
    {
        // Output values used whenever false is returned.
        bgra = null!; width = height = 0;
        // One capture at a time: the lock keeps a second caller from resetting the event or
        // clearing data under the first.
        lock (_captureLock)
        {
            var h = _hwnd;
            if (h == 0) return false;
            _captureData = null;
            _captureDone.Reset();
            _captureWanted = true;
            // Posting to the window wakes the loop's wait, which otherwise could sleep up to 250
            // ms.
            PostMessage(h, WM_NULL, 0, 0); // önizleme iş parçacığını uyandır
            // False on timeout or when ServeCapture found nothing to copy; the flag is cleared so
            // a late loop pass does not serve a request that nobody is waiting for.
            if (!_captureDone.Wait(timeoutMs) || _captureData == null)
            {
                _captureWanted = false;
                return false;
            }
            bgra = _captureData; width = _captureW; height = _captureH;
            _captureData = null;
            return true;
        }
    }

    /// <summary>
    /// Runs on the preview thread once per loop pass; it copies the current frame into a new
    /// tightly packed BGRA array and always signals _captureDone, even on failure.
    /// </summary>
    private void ServeCapture()
    {
        if (!_captureWanted) return;
        _captureWanted = false;
        try
        {
            // With a swap chain, the frame is read back from the GPU texture last announced;
            // otherwise it comes from the CPU mapping.
            if (GpuActive)
            {
                if (GpuReadBack(out var bgra, out var cw, out var ch))
                { _captureData = bgra; _captureW = cw; _captureH = ch; }
            }
            else
            {
                var view = _viewPtr;
                // The mapping's header gives width (8), height (12), row pitch (16), first buffer
                // offset (24), buffer stride (28) and current buffer index (32).
                if (view != 0 && Marshal.ReadInt32(view, 0) == unchecked((int)Magic))
                {
                    var w = Marshal.ReadInt32(view, 8);
                    var h = Marshal.ReadInt32(view, 12);
                    var srcPitch = Marshal.ReadInt32(view, 16);
                    var offset = Marshal.ReadInt32(view, 24);
                    var stride = Marshal.ReadInt32(view, 28);
                    var bufferIndex = Marshal.ReadInt32(view, 32);
                    // Only buffer indexes 0 to 2 are accepted, matching three buffers laid out
                    // stride bytes apart.
                    if (w > 0 && h > 0 && bufferIndex >= 0 && bufferIndex < 3)
                    {
                        // A pitch smaller than a packed row is raised to w * 4 so rows never
                        // overlap in the copy.
                        if (srcPitch < w * 4) srcPitch = w * 4;
                        // Rows are copied one at a time to drop padding: with w 1920 and pitch
                        // 7936, each copy takes 7680 bytes from rows 7936 bytes apart.
                        var bgra = new byte[w * 4 * h];
                        var src = view + offset + bufferIndex * stride;
                        for (var y = 0; y < h; y++)
                            Marshal.Copy(src + y * srcPitch, bgra, y * w * 4, w * 4);
                        _captureData = bgra; _captureW = w; _captureH = h;
                    }
                }
            }
        }
        catch (Exception ex) { AppLog.Warn(ex, "Önizleme karesi alınamadı: " + Name); }
        finally { _captureDone.Set(); }
    }

    private readonly object _captureLock = new();
    private readonly ManualResetEventSlim _captureDone = new(false);

    /// <summary>
    /// Opens the CPU mapping and its frame event read-only; both must exist, otherwise nothing is
    /// kept and the loop retries 500 ms later.
    /// </summary>
    private void TryOpen()
    {
        try
        {
            var memName = "Local\\SelvabexEngine.Preview." + Name;
            var mmf = MemoryMappedFile.OpenExisting(memName, MemoryMappedFileRights.Read);
            // Size 0 maps the whole object from its start.
            var view = mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);

            // Without the frame event the loop could not wait for frames, so the view and mapping
            // are released right away.
            if (!EventWaitHandle.TryOpenExisting(memName + ".Frame", out var ev))
            {
                view.Dispose(); mmf.Dispose();
                return;
            }

            // Görünüm açık kaldığı sürece işaretçi geçerli kalsın.
            var held = false;
            // The add-ref keeps the view handle from being released while the raw pointer is in
            // use; CloseMapping pairs it with DangerousRelease.
            view.SafeMemoryMappedViewHandle.DangerousAddRef(ref held);
            // PointerOffset is added because the view's base address can lie before the requested
            // offset 0 of the object.
            _viewPtr = view.SafeMemoryMappedViewHandle.DangerousGetHandle() + (int)view.PointerOffset;
            _mmf = mmf; _view = view; _frameEvent = ev;
            // Forces the first frame of the new mapping to be drawn even if its number equals the
            // last one seen.
            _lastFrameNumber = -1;
        }
        catch (FileNotFoundException)
        {
            // Henüz açılmadı; sessizce tekrar dener.
        }
        catch (Exception ex)
        {
            // Other errors are logged and retried after 500 ms like a missing mapping.
            AppLog.Warn(ex, "Önizleme belleği açılamadı: " + Name);
        }
    }

    /// <summary>
    /// Safe to call repeatedly: the add-ref is released only when a pointer was set, and every
    /// other member is disposed through a null check and then cleared.
    /// </summary>
    private void CloseMapping()
    {
        try
        {
            if (_view != null && _viewPtr != 0)
                _view.SafeMemoryMappedViewHandle.DangerousRelease();
        }
        catch { /* ignore */ }
        _viewPtr = 0;
        _view?.Dispose();
        _mmf?.Dispose();
        _frameEvent?.Dispose();
        _view = null; _mmf = null; _frameEvent = null;
    }

    /// <summary>Son kareyi pencereye (veya verilen DC'ye) çizer.</summary>
    private void DrawLatest(nint targetDc, bool force)
    {
        // Letterboxes the current CPU frame into the client area, or paints black when there is no
        // valid frame or the GPU path is active.
        lock (_drawGate)
        {
        var h = _hwnd;
        if (h == 0) return;

        if (!GetClientRect(h, out var rc)) return;
        int cw = rc.Right - rc.Left, ch = rc.Bottom - rc.Top;
        if (cw <= 0 || ch <= 0) return;

        // A zero targetDc means drawing to the window's own DC, taken here and released in
        // finally; a non-zero DC comes from WM_PRINTCLIENT and stays with its sender.
        bool owned = targetDc == 0;
        var dc = owned ? GetDC(h) : targetDc;
        if (dc == 0) return;
        try
        {
        if (GpuActive)
        {
            // With the GPU path the composition visual shows the image, so the window's own DC is
            // only painted black; a print DC receives the GPU frame read back, or black if that
            // fails.
            if (owned || !GpuDrawToDc(dc)) FillBlack(dc, cw, ch, 0, 0, 0, 0);
            return;
        }
        var view = _viewPtr;
        bool drawn = false;
        if (view != 0 && Marshal.ReadInt32(view, 0) == unchecked((int)Magic))
        {
            int sw = Marshal.ReadInt32(view, 8);
            int sh = Marshal.ReadInt32(view, 12);
            int pitch = Marshal.ReadInt32(view, 16);
            int offset = Marshal.ReadInt32(view, 24);
            int stride = Marshal.ReadInt32(view, 28);
            int bufferIndex = Marshal.ReadInt32(view, 32);
            // Frame number at offset 40; a redraw is skipped when it has not changed since the
            // last draw unless force is set by a paint.
            long seen = Marshal.ReadInt64(view, 40);

            if (!force && seen == _lastFrameNumber) { return; }
            if (bufferIndex >= 0 && bufferIndex < 3 && sw > 0 && sh > 0)
            {
                _lastFrameNumber = seen;

                // Fit while keeping aspect: client 800x600 and source 1920x1080 give scale 0.4167,
                // dw 800, dh 450, dx 0, dy 75.
                double scale = Math.Min((double)cw / sw, (double)ch / sh);
                int dw = Math.Max(1, (int)Math.Round(sw * scale));
                int dh = Math.Max(1, (int)Math.Round(sh * scale));
                int dx = (cw - dw) / 2, dy = (ch - dh) / 2;
                // Bands outside the image are blackened only when there is an offset; otherwise
                // the image covers the whole client area.
                if (dx > 0 || dy > 0) FillBlack(dc, cw, ch, dx, dy, dw, dh);
                var bi = new BITMAPINFOHEADER
                {
                    biSize = (uint)Marshal.SizeOf<BITMAPINFOHEADER>(),
                    biWidth = Math.Max(sw, pitch / 4),
                    biHeight = -sh, // üstten aşağı
                    biPlanes = 1, biBitCount = 32, biCompression = 0
                };
                // HALFTONE averages pixels when shrinking; COLORONCOLOR is used at equal or larger
                // size. GDI requires the brush origin to be reset after selecting HALFTONE.
                SetStretchBltMode(dc, (dw < sw || dh < sh) ? HALFTONE : COLORONCOLOR);
                SetBrushOrgEx(dc, 0, 0, 0);
                var firstScan = view + offset + bufferIndex * stride;
                StretchDIBits(dc, dx, dy, dw, dh, 0, 0, sw, sh, firstScan, ref bi, 0, SRCCOPY);
                drawn = true;
            }
        }
        // Paints black when no frame was drawn, so stale pixels are not left behind.
        if (!drawn) FillBlack(dc, cw, ch, 0, 0, 0, 0);
        }
        finally { if (owned) ReleaseDC(h, dc); }
        }
    }

    /// <summary>Pencere noktasını (istemci alanı) kaynak koordinatlarına çevirir; nokta görüntünün dışındaysa false döner.</summary>
    private bool MapToSource(int x, int y, out int sx, out int sy)
    {
        sx = sy = 0;
        var h = _hwnd;
        // Fails when there is no window or when client or input size is not positive; callers
        // ignore the result and send the clamped point anyway.
        if (h == 0 || !GetClientRect(h, out var rc)) return false;
        int cw = rc.Right - rc.Left, ch = rc.Bottom - rc.Top;
        if (cw <= 0 || ch <= 0 || InputWidth <= 0 || InputHeight <= 0) return false;
        // Inverts the letterbox fit: with client 800x600 and input 1920x1080, scale is 0.4167 and
        // dy 75, so point (400,300) maps to (960,540).
        double scale = Math.Min((double)cw / InputWidth, (double)ch / InputHeight);
        double dw = InputWidth * scale, dh = InputHeight * scale;
        double dx = (cw - dw) / 2, dy = (ch - dh) / 2;
        sx = (int)Math.Round((x - dx) / scale);
        sy = (int)Math.Round((y - dy) / scale);
        // Inside is judged before clamping; a point in the black bands returns false but is
        // clamped to the nearest edge pixel.
        bool inside = sx >= 0 && sy >= 0 && sx < InputWidth && sy < InputHeight;
        sx = Math.Clamp(sx, 0, InputWidth - 1);
        sy = Math.Clamp(sy, 0, InputHeight - 1);
        return inside;
    }

    /// <summary>
    /// Bit set sent with input: 2 Shift, 4 Ctrl, 8 Alt, and for mouse messages 0x10 left, 0x20
    /// middle, 0x40 right button held. Key states come from GetKeyState, i.e. as of the message
    /// being handled; -1 skips the button bits.
    /// </summary>
    private static int Modifiers(long wParamMouse = -1)
    {
        int mods = 0;
        if ((GetKeyState(0x10) & 0x8000) != 0) mods |= 2;   // Shift
        if ((GetKeyState(0x11) & 0x8000) != 0) mods |= 4;   // Ctrl
        if ((GetKeyState(0x12) & 0x8000) != 0) mods |= 8;   // Alt
        if (wParamMouse >= 0)
        {
            if ((wParamMouse & 0x0001) != 0) mods |= 0x10;  // sol fare
            if ((wParamMouse & 0x0010) != 0) mods |= 0x20;  // orta fare
            if ((wParamMouse & 0x0002) != 0) mods |= 0x40;  // sağ fare
        }
        return mods;
    }

    private void Emit(string args)
    {
        // Handler exceptions are swallowed so they cannot escape the window procedure on the
        // preview thread.
        try { Input?.Invoke(args); } catch { /* geçersiz giriş sessizce yoksayılır */ }
    }

    /// <summary>
    /// Position, time and count of the previous press, in source coordinates, used to number
    /// repeated clicks.
    /// </summary>
    private int _lastDownX, _lastDownY;
    private long _lastDownTicks;
    private int _clickCount;

    /// <summary>Pencereye gelen fare/klavye girdisini çevirip yayınlar; <c>true</c> ise iletiyi tüket.</summary>
    private bool HandleInput(ref Message m)
    {
        // Returning false lets the message reach the normal window handling.
        if (!Interactive) return false;
        int msg = m.Msg;
        long wparam = m.WParam, lparam = m.LParam;
        // Coordinates are sign-extended 16-bit values, since a captured mouse outside the client
        // area reports negative positions.
        int cx = unchecked((short)(lparam & 0xFFFF));
        int cy = unchecked((short)((lparam >> 16) & 0xFFFF));

        switch (msg)
        {
            case 0x0200: // WM_MOUSEMOVE
            {
                // Fare hareketi en fazla 25 ms'de bir gönderilir.
                var now = Environment.TickCount64;
                // Moves inside the 25 ms window are still consumed, only not forwarded.
                if (now - _lastMoveTicks < 25) return true;
                _lastMoveTicks = now;
                MapToSource(cx, cy, out var mx, out var my);
                Emit($"MOUSE MOVE {mx} {my} 0 0 {Modifiers(wparam)}");
                return true;
            }
            case 0x0201: // WM_LBUTTONDOWN
            case 0x0203: // WM_LBUTTONDBLCLK
            case 0x0204: // WM_RBUTTONDOWN
            case 0x0206: // WM_RBUTTONDBLCLK
            case 0x0207: // WM_MBUTTONDOWN
            case 0x0209: // WM_MBUTTONDBLCLK
            {
                // Buttons are numbered left 0, middle 1, right 2: 0x0204 is above 0x0203 and not
                // above 0x0206, so it gives 2.
                int button = msg <= 0x0203 ? 0 : (msg <= 0x0206 ? 2 : 1);
                MapToSource(cx, cy, out var dx, out var dy);
                var now = Environment.TickCount64;
                // A press repeats the previous one when it uses the same button within 8 source
                // pixels and within the system double-click time; counts go 1, 2, 3 and then stay
                // at 3.
                bool near = Math.Abs(dx - _lastDownX) <= 8 && Math.Abs(dy - _lastDownY) <= 8;
                bool quick = near && now - _lastDownTicks <= GetDoubleClickTime();
                _clickCount = (button == _lastDownButton && quick) ? Math.Min(3, _clickCount + 1) : 1;
                _lastDownButton = button; _lastDownTicks = now; _lastDownX = dx; _lastDownY = dy;
                // Focus brings key messages to this window; capture keeps the release arriving
                // here even outside the window.
                SetFocus(m.HWnd);
                SetCapture(m.HWnd);
                Emit($"MOUSE DOWN {dx} {dy} {button} {_clickCount} {Modifiers(wparam)}");
                return true;
            }
            case 0x0202: // WM_LBUTTONUP
            case 0x0205: // WM_RBUTTONUP
            case 0x0208: // WM_MBUTTONUP
            {
                int button = msg == 0x0202 ? 0 : (msg == 0x0205 ? 2 : 1);
                ReleaseCapture();
                MapToSource(cx, cy, out var ux, out var uy);
                // The count of the matching press is repeated on release, at least 1.
                Emit($"MOUSE UP {ux} {uy} {button} {Math.Max(1, _clickCount)} {Modifiers(wparam)}");
                return true;
            }
            case 0x020A: // WM_MOUSEWHEEL (lparam ekran konumu)
            case 0x020E: // WM_MOUSEHWHEEL
            {
                // Wheel messages carry screen coordinates, so they are converted to client
                // coordinates before mapping.
                var pt = new POINT { X = cx, Y = cy };
                ScreenToClient(m.HWnd, ref pt);
                MapToSource(pt.X, pt.Y, out var wx, out var wy);
                // Signed delta from the high word of wParam; vertical wheel goes in the fourth
                // field and horizontal in the third.
                int delta = unchecked((short)((wparam >> 16) & 0xFFFF));
                Emit(msg == 0x020A
                    ? $"WHEEL {wx} {wy} 0 {delta} {Modifiers((wparam & 0xFFFF))}"
                    : $"WHEEL {wx} {wy} {delta} 0 {Modifiers((wparam & 0xFFFF))}");
                return true;
            }
            case 0x0100: // WM_KEYDOWN
            case 0x0104: // WM_SYSKEYDOWN
                // Virtual key code from the low word of wParam, and lParam passed on as a raw int.
                Emit($"KEY DOWN {wparam & 0xFFFF} {unchecked((int)lparam)} {Modifiers()}");
                return true;
            case 0x0101: // WM_KEYUP
            case 0x0105: // WM_SYSKEYUP
                Emit($"KEY UP {wparam & 0xFFFF} {unchecked((int)lparam)} {Modifiers()}");
                return true;
            case 0x0102: // WM_CHAR
            case 0x0106: // WM_SYSCHAR
                Emit($"KEY CHAR {wparam & 0xFFFF} {unchecked((int)lparam)} {Modifiers()}");
                return true;
            case 0x0087: // WM_GETDLGCODE — tüm tuşları pencere alsın (Tab odağı kaydırmasın)
                // 0x0087 combines the dialog codes for arrows, tab, all keys and chars, so a
                // containing dialog does not take Tab or arrow keys for navigation.
                m.Result = 0x0087;
                return true;
        }
        // Unhandled messages go on to the switch in WndProc.
        return false;
    }

    /// <summary>Görüntünün dışında kalan alanı siyah boyar; görüntü boyutu yoksa tüm alanı.</summary>
    private static void FillBlack(nint dc, int cw, int ch, int dx, int dy, int dw, int dh)
    {
        // Uses the stock black brush, which needs no release.
        var black = GetStockObject(BLACK_BRUSH);
        if (dw <= 0 || dh <= 0)
        {
            var all = new RECT { Left = 0, Top = 0, Right = cw, Bottom = ch };
            FillRect(dc, ref all, black);
            return;
        }
        // Four bands around the image rectangle; with dx 0, dy 75, dh 450 on 800x600 the top and
        // bottom are 75 high and the side bands have zero width.
        var top = new RECT { Left = 0, Top = 0, Right = cw, Bottom = dy };
        var bottom = new RECT { Left = 0, Top = dy + dh, Right = cw, Bottom = ch };
        var left = new RECT { Left = 0, Top = dy, Right = dx, Bottom = dy + dh };
        var right = new RECT { Left = dx + dw, Top = dy, Right = cw, Bottom = dy + dh };
        FillRect(dc, ref top, black); FillRect(dc, ref bottom, black);
        FillRect(dc, ref left, black); FillRect(dc, ref right, black);
    }

    #region GPU önizleme (paylaşımlı doku → takas zinciri → DirectComposition)

    /// <summary>
    /// LUID of the adapter that last opened the shared textures by search, shared by all windows so
    /// later windows try it first; 0 means none yet.
    /// </summary>
    private static long s_adapterLuid;
    private static bool s_adapterLogged;
    private static readonly object s_adapterGate = new();

    /// <summary>
    /// GPU bookkeeping: _gpuRetryAt delays a rebuild after a failure, _gpuProgressAt marks the last
    /// present or reset of the 6 s stall timer, _gpuRaisedAt throttles reports, and the fail fields
    /// count failures within one texture generation.
    /// </summary>
    private long _gpuRetryAt;
    private long _gpuProgressAt;
    private long _gpuRaisedAt;
    private long _gpuFailFrame;
    private int _gpuFails;
    private ulong _gpuFailGeneration = ulong.MaxValue;
    private DateTime _gpuNextOpen = DateTime.MinValue;

    private MemoryMappedFile? _gpuMmf;
    private MemoryMappedViewAccessor? _gpuView;
    private nint _gpuDevice;
    private nint _gpuContext;
    private nint _gpuChain;
    private nint _gpuBack;
    private nint _gpuStaging;
    /// <summary>
    /// Shared textures indexed by the engine's slot number 0 to 2.
    /// </summary>
    private readonly nint[] _gpuTextures = new nint[3];
    /// <summary>
    /// Order matters: the visual and target are released before the device that created them in
    /// GpuReleaseChain.
    /// </summary>
    private readonly nint[] _gpuDcomp = new nint[3];   // [0] cihaz, [1] hedef, [2] görsel
    /// <summary>
    /// _gpuW/_gpuH is the shared texture size; _scaleW/_scaleH is the client size last applied as
    /// transform, zero to force a new one.
    /// </summary>
    private int _gpuW, _gpuH;
    private int _scaleW, _scaleH;
    /// <summary>
    /// MaxValue never matches a real generation, so the next tick rebuilds the chain.
    /// </summary>
    private ulong _gpuGeneration = ulong.MaxValue;
    private int _gpuLastSlot = -1;

    private EventWaitHandle? _gpuFrameEvent;
    private nint _gpuTimer;
    private bool _gpuTimerTried;
    private bool _gpuVisible;
    /// <summary>
    /// Milliseconds until the next present is due, set by GpuTick for GpuWait; -1 means nothing is
    /// scheduled.
    /// </summary>
    private double _gpuDueIn = -1;
    private bool _gpuLegacyTimer;

    /// <summary>
    /// Delegates resolved once per chain build so the present path does not look them up each
    /// frame.
    /// </summary>
    private CopyResourceF? _copyF;
    private FlushF? _flushF;
    private PresentF? _presentF;

    // Kare sırası → yuva ve varış zamanları (kare hızı tahmini için).
    private readonly (long Frame, int Slot)[] _slots = new (long, int)[8];
    /// <summary>
    /// Up to 150 recent arrivals of (frame, time in ms) used by UpdateCadence.
    /// </summary>
    private readonly Queue<(long Frame, double Time)> _history = new();
    /// <summary>
    /// _announced is the newest frame seen in the header, _shown the last one presented or skipped.
    /// </summary>
    private long _announced = -1;
    private long _shown = -1;
    /// <summary>
    /// Estimated frame period in ms, clamped to 8–50 once enough history exists.
    /// </summary>
    private double _frameMs = 20;
    /// <summary>
    /// Estimated arrival time of frame 0, so frame n is expected at _base + n * _frameMs.
    /// </summary>
    private double _base;
    private double _lastPresent;
    /// <summary>
    /// Display refresh period, read once per window.
    /// </summary>
    private double _refreshMs = ReadRefreshMs();

    private EventWaitHandle? _hiddenEvent;
    /// <summary>
    /// Last state written to the hidden event; null means not written yet, so the first call always
    /// writes.
    /// </summary>
    private bool? _hiddenSet;
    private long _hiddenSince;

    /// <summary>
    /// Process-wide and one-way; each window's next GpuOpen then releases its GPU objects and
    /// repaints through the CPU path.
    /// </summary>
    public static void DisableGpu() => GpuFailed = true;

    /// <summary>
    /// True only while a swap chain exists; an open header mapping alone does not count.
    /// </summary>
    public bool GpuActive => _gpuChain != 0;

    /// <summary>
    /// Returns true as soon as the header mapping is open, even before any texture or chain exists,
    /// which keeps Run on the GPU path.
    /// </summary>
    private bool GpuOpen()
    {
        if (GpuFailed)
        {
            if (_gpuView != null || _gpuDevice != 0)
            {
                GpuDispose();
                if (_hwnd != 0) InvalidateRect(_hwnd, 0, false);
            }
            return false;
        }
        if (_gpuView != null) return true;
        // Opening is attempted at most every 250 ms.
        if (DateTime.UtcNow < _gpuNextOpen) return false;
        _gpuNextOpen = DateTime.UtcNow.AddMilliseconds(250);
        // Test mode "bellek" acts as if the mapping did not exist.
        if (GpuTest == "bellek") return false;
        try
        {
            _gpuMmf = MemoryMappedFile.OpenExisting("Local\\SelvabexEngine.GpuPreview." + Name, MemoryMappedFileRights.Read);
            // Only the 64-byte header is mapped; pixels stay in GPU textures.
            _gpuView = _gpuMmf.CreateViewAccessor(0, 64, MemoryMappedFileAccess.Read);
            _gpuGeneration = ulong.MaxValue;
            // The frame event is optional; without it GpuWait polls in 1 ms waits.
            if (EventWaitHandle.TryOpenExisting("Local\\SelvabexEngine.GpuPreview." + Name + ".Frame", out var ev))
                _gpuFrameEvent = ev;
            return true;
        }
        catch
        {
            _gpuView?.Dispose();
            _gpuMmf?.Dispose();
            _gpuView = null;
            _gpuMmf = null;
            return false;
        }
    }

    /// <summary>Pencere görünürken ne GPU ne CPU belleği açılabiliyorsa 6 saniyede bir bildirir.</summary>
    private void GpuWatchClosed(bool cpuOpen)
    {
        if (GpuFailed) return;
        long now = Environment.TickCount64;
        bool visible = _hwnd != 0 && IsWindowVisible(_hwnd) && !IsIconic(GetAncestor(_hwnd, 2 /*GA_ROOT*/));
        if (cpuOpen || !visible || _gpuProgressAt == 0)
        {
            _gpuProgressAt = now;
            return;
        }
        // After 6 s without progress a report is raised, at most every 5 s through
        // RaiseGpuUnavailable.
        if (now - _gpuProgressAt > 6000)
        {
            _gpuProgressAt = now;
            RaiseGpuUnavailable("önizleme belleği açılamıyor", false);
        }
    }

    /// <summary>Bir GPU turu; kare sunulduysa <c>true</c>.</summary>
    private bool GpuTick()
    {
        // Cleared each tick so GpuWait uses only values set by this tick.
        _gpuDueIn = -1;
        _gpuVisible = false;
        bool visible = IsWindowVisible(_hwnd) && !IsIconic(GetAncestor(_hwnd, 2 /*GA_ROOT*/));
        // Channel 1 never signals hidden and never releases its chain while hidden; every other
        // channel does both.
        bool mayHide = Channel != 1;
        if (mayHide) UpdateHiddenFlag(!visible);
        if (visible) _hiddenSince = 0;
        else if (_hiddenSince == 0) _hiddenSince = Environment.TickCount64;

        var view = _gpuView;
        // Textures are used only when the header holds GpuMagic and test mode is not "motor".
        bool shared = view != null && view.ReadUInt32(0) == GpuMagic && GpuTest != "motor";
        long now = Environment.TickCount64;
        // A hidden window resets the stall timer; a visible one that presents nothing for 6 s
        // reports either a presenting failure or that the engine is not sharing.
        if (!visible || _gpuProgressAt == 0)
            _gpuProgressAt = now;
        else if (now - _gpuProgressAt > 6000)
        {
            _gpuProgressAt = now;
            RaiseGpuUnavailable(shared ? "kare sunulamıyor" : "motor görüntüyü paylaşmıyor", false);
        }
        if (view == null || !shared) return false;

        if (!visible && mayHide)
        {
            // Uzun süre gizli kalan pencere takas zincirini bırakır.
            if (_gpuChain != 0 && Environment.TickCount64 - _hiddenSince > 3000)
            {
                GpuReleaseChain();
                _gpuGeneration = ulong.MaxValue;
            }
            return false;
        }

        // Generation built from two 32-bit header fields, high part at 28 and low at 20; a change
        // means the engine recreated its textures.
        ulong generation = ((ulong)view.ReadUInt32(28) << 32) | view.ReadUInt32(20);
        if (generation != _gpuGeneration)
        {
            // After a failure, no rebuild is tried for 500 ms.
            if (now < _gpuRetryAt) return false;
            GpuReleaseChain();
            _gpuGeneration = generation;
            _announced = -1;
            _gpuW = view.ReadInt32(8);
            _gpuH = view.ReadInt32(12);
            // Shared texture handles for slots 0, 1 and 2 at offsets 40, 48 and 56.
            var handles = new[] { view.ReadUInt64(40), view.ReadUInt64(48), view.ReadUInt64(56) };
            string? error = null;
            if (_gpuW <= 0 || _gpuH <= 0)
                error = "boy geçersiz";
            else if (!GpuOpenTextures(handles))
                error = "paylaşımlı doku hiçbir ekran kartında açılamadı";
            else if (!CreateChain(_gpuDevice, _hwnd, _gpuW, _gpuH, out _gpuChain, out _gpuBack, _gpuDcomp))
                error = "takas zinciri / DirectComposition kurulamadı";
            if (error != null)
            {
                GpuReleaseChain();
                _gpuGeneration = ulong.MaxValue;
                _gpuRetryAt = now + 500;
                // The engine's frame counter at offset 32 shows whether it kept producing frames
                // while opening failed.
                long failFrame = view.ReadInt64(32);
                if (_gpuFailGeneration != generation)
                {
                    _gpuFailGeneration = generation;
                    _gpuFails = 0;
                    _gpuFailFrame = failFrame;
                }
                // Motor kare üretmeye devam ederken üst üste başarısız olunursa bildir.
                if (++_gpuFails >= 3 && failFrame >= _gpuFailFrame + 10)
                    RaiseGpuUnavailable(error, true);
                return false;
            }
            _gpuFails = 0;
            _gpuFailGeneration = ulong.MaxValue;
            // Resolved from the vtables after each rebuild, since the context or chain can change.
            _copyF = Call<CopyResourceF>(_gpuContext, 47);     // ID3D11DeviceContext::CopyResource
            _flushF = Call<FlushF>(_gpuContext, 111);          // ID3D11DeviceContext::Flush
            _presentF = Call<PresentF>(_gpuChain, 8);          // IDXGISwapChain::Present
            // Invalidating repaints the window, whose own DC is then painted black beneath the
            // composition visual.
            InvalidateRect(_hwnd, 0, false);
        }

        if (!visible) return false;
        _gpuVisible = true;
        UpdateScale();

        // Current time in ms from the high-resolution counter, the same clock as the arrival
        // history.
        double t = Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;
        long frame = view.ReadInt64(32);
        int slot = view.ReadInt32(24);
        // Frame and slot are read without a lock; if the frame changed meanwhile the pair may not
        // match, so true makes the loop try again at once.
        if (view.ReadInt64(32) != frame) return true; // okuma sırasında değişti; hemen yeniden dene

        if (frame != _announced && slot >= 0 && slot <= 2)
        {
            // When exactly one frame was missed, its slot is inferred as the previous one in 0, 1,
            // 2 rotation: frame 12 in slot 1 puts frame 11 in slot 0.
            if (_announced >= 0 && frame == _announced + 2)
                _slots[(int)((frame - 1) & 7)] = (frame - 1, (slot + 2) % 3);
            _slots[(int)(frame & 7)] = (frame, slot);
            // First frame, or a frame number that went backwards: presentation restarts just
            // before this frame and the arrival history is discarded.
            if (_announced < 0 || frame < _announced)
            {
                _shown = frame - 1;
                _history.Clear();
            }
            _announced = frame;
            _gpuLastSlot = slot;
            _history.Enqueue((frame, t));
            while (_history.Count > 150) _history.Dequeue();
            UpdateCadence();
        }

        long next = _shown + 1;
        if (_announced >= 0 && next <= _announced)
        {
            // Presentation never lags more than one frame behind: with 10 shown and 15 announced,
            // next jumps to 14.
            if (next < _announced - 1) next = _announced - 1;
            // Due time is the frame's expected arrival plus a 15 ms margin.
            double due = _base + next * _frameMs + 15;
            // Presents are spaced by at least the shorter of 0.85 frame and 1.03 refresh periods:
            // with 20 ms frames at 60 Hz that is min(17, 17.17) = 17 ms.
            double earliest = _lastPresent + Math.Min(_frameMs * 0.85, _refreshMs * 1.03);
            // A frame is presented when the spacing allows and it is either due or a newer frame
            // is already waiting.
            if (t >= earliest && (t >= due || next < _announced))
            {
                _lastPresent = t;
                var (slotFrame, slotIndex) = _slots[(int)(next & 7)];
                // If the ring entry belongs to another frame, nothing is copied, but _shown still
                // advances so presentation is not stuck on that frame.
                if (slotFrame == next && _gpuTextures[slotIndex] != 0)
                {
                    _copyF!(_gpuContext, _gpuBack, _gpuTextures[slotIndex]);
                    _flushF!(_gpuContext);
                    // Present with sync interval 1; a failing result releases the chain so the
                    // next tick rebuilds it.
                    if (_presentF!(_gpuChain, 1, 0) < 0)
                    {
                        GpuReleaseChain();
                        _gpuGeneration = ulong.MaxValue;
                    }
                    else
                        _gpuProgressAt = now;
                }
                _shown = next;
                return true;
            }
            // When behind, only the spacing limit is awaited; otherwise the later of spacing and
            // due time: t 1000, earliest 1005, due 1010 gives 10 ms.
            _gpuDueIn = Math.Max(0, (next < _announced ? earliest : Math.Max(earliest, due)) - t);
        }
        return false;
    }

    /// <summary>Bir sonraki kareyi, sunum zamanını veya pencere iletisini bekler.</summary>
    private void GpuWait(nint[] handles)
    {
        if (!_gpuTimerTried)
        {
            _gpuTimerTried = true;
            _gpuTimer = CreateWaitableTimerExW(0, null, 2 /*HIGH_RESOLUTION*/, 0x1F0003 /*TIMER_ALL_ACCESS*/);
            if (_gpuTimer == 0 || _gpuFrameEvent == null)
            {
                timeBeginPeriod(1);
                _gpuLegacyTimer = true;
            }
        }
        if (_gpuFrameEvent == null || _gpuTimer == 0)
        {
            MsgWaitForMultipleObjectsEx(0, handles, 1, QS_ALLINPUT, MWMO_INPUTAVAILABLE);
            return;
        }
        uint count = 0;
        uint timeout = 100;
        // The frame event is waited on only while visible; hidden windows wake on messages or
        // after 100 ms.
        if (_gpuVisible)
            handles[count++] = _gpuFrameEvent.SafeWaitHandle.DangerousGetHandle();
        if (_gpuDueIn >= 0)
        {
            // A negative due time is relative, in 100 ns units: 2.5 ms becomes -25000, and at
            // least 1 unit is used.
            long dueTime = -Math.Max(1L, (long)(_gpuDueIn * 10000)); // göreli, 100 ns
            if (SetWaitableTimer(_gpuTimer, ref dueTime, 0, 0, 0, false))
                handles[count++] = _gpuTimer;
            else
                timeout = (uint)Math.Ceiling(_gpuDueIn);
        }
        MsgWaitForMultipleObjectsEx(count, handles, timeout, QS_ALLINPUT, MWMO_INPUTAVAILABLE);
    }

    /// <summary>Pencerenin gizli olduğunu motora paylaşımlı bir olayla bildirir.</summary>
    private void UpdateHiddenFlag(bool hidden)
    {
        if (_hiddenSet == hidden) return;
        try
        {
            _hiddenEvent ??= new EventWaitHandle(false, EventResetMode.ManualReset,
                "Local\\SelvabexEngine.GpuPreview." + Name + ".Gizli");
            if (hidden) _hiddenEvent.Set();
            else _hiddenEvent.Reset();
            _hiddenSet = hidden;
        }
        catch (Exception ex)
        {
            _hiddenSet = hidden;
            AppLog.Warn(ex, "Önizleme gizli bayrağı ayarlanamadı: " + Name);
        }
    }

    /// <summary>
    /// The hidden event is reset before being closed so it is not left signaled after the window
    /// goes; timeBeginPeriod is undone only if it was called.
    /// </summary>
    private void GpuWaitDispose()
    {
        if (_hiddenEvent != null)
        {
            try { _hiddenEvent.Reset(); } catch { /* ignore */ }
            _hiddenEvent.Dispose();
            _hiddenEvent = null;
            _hiddenSet = null;
        }
        if (_gpuLegacyTimer)
        {
            timeEndPeriod(1);
            _gpuLegacyTimer = false;
        }
        if (_gpuTimer != 0)
        {
            CloseHandle(_gpuTimer);
            _gpuTimer = 0;
        }
        _gpuFrameEvent?.Dispose();
        _gpuFrameEvent = null;
    }

    /// <summary>Varış geçmişinden kare süresini ve kare 0'ın zaman tabanını tahmin eder.</summary>
    private void UpdateCadence()
    {
        var (firstFrame, firstTime) = _history.Peek();
        long lastFrame = 0;
        double lastTime = 0;
        foreach (var (f, t) in _history)
        {
            lastFrame = f;
            lastTime = t;
        }
        // Needs a span of at least 25 frames: frames 100 to 250 arriving over 3000 ms give 20 ms.
        if (lastFrame - firstFrame >= 25)
            _frameMs = Math.Clamp((lastTime - firstTime) / (lastFrame - firstFrame), 8, 50);
        // Base is the smallest time minus frame times period: arrivals of frame 100 at 2010 and
        // frame 101 at 2025 with 20 ms give min(10, 5) = 5.
        double baseTime = double.MaxValue;
        foreach (var (f, t) in _history)
            baseTime = Math.Min(baseTime, t - f * _frameMs);
        _base = baseTime;
    }

    /// <summary>Takas zincirini pencereye oranı koruyarak ortalanmış biçimde ölçekler.</summary>
    private void UpdateScale()
    {
        if (!GetClientRect(_hwnd, out var rc)) return;
        int cw = rc.Right - rc.Left, ch = rc.Bottom - rc.Top;
        if (cw <= 0 || ch <= 0 || (cw == _scaleW && ch == _scaleH)) return;
        var iid = IID_SwapChain2;
        if (Marshal.QueryInterface(_gpuChain, in iid, out var chain2) < 0) return;
        try
        {
            float scale = (float)Math.Min((double)cw / _gpuW, (double)ch / _gpuH);
            // Client 1280x800 with a 1920x1080 source gives scale 0.6667, image 1280x720, offset
            // (0, 40).
            var matrix = new[] { scale, 0f, 0f, scale, (cw - _gpuW * scale) / 2f, (ch - _gpuH * scale) / 2f };
            var p = Marshal.AllocHGlobal(24);
            try
            {
                Marshal.Copy(matrix, 0, p, 6);
                // IDXGISwapChain2::SetMatrixTransform (vtable 34)
                if (Call<SetPtrF>(chain2, 34)(chain2, p) >= 0)
                {
                    _scaleW = cw;
                    _scaleH = ch;
                }
            }
            finally { Marshal.FreeHGlobal(p); }
        }
        finally { Marshal.Release(chain2); }
    }

    /// <summary>
    /// Creates a CPU-readable staging texture of the shared size on first use; it stays until
    /// GpuReleaseChain and serves both readback paths.
    /// </summary>
    private bool EnsureStaging()
    {
        if (_gpuStaging != 0) return true;
        var desc = new Texture2DDesc
        {
            Width = (uint)_gpuW, Height = (uint)_gpuH, MipLevels = 1, ArraySize = 1,
            Format = 87, // BGRA8
            SampleCount = 1,
            Usage = 3, // STAGING
            CPUAccessFlags = 0x20000 // READ
        };
        // ID3D11Device::CreateTexture2D (vtable 5)
        return Call<CreateTexture2DF>(_gpuDevice, 5)(_gpuDevice, ref desc, 0, out _gpuStaging) >= 0;
    }

    /// <summary>Son GPU karesini CPU'ya okuyup verilen DC'ye çizer (WM_PRINTCLIENT için).</summary>
    private bool GpuDrawToDc(nint dc)
    {
        // Copies the last announced slot to staging, maps it for reading and blits it letterboxed
        // like the CPU path; false if any step is unavailable.
        int slot = _gpuLastSlot;
        if (_gpuChain == 0 || slot < 0 || slot > 2 || _gpuTextures[slot] == 0) return false;
        if (!GetClientRect(_hwnd, out var rc)) return false;
        int cw = rc.Right - rc.Left, ch = rc.Bottom - rc.Top;
        if (cw <= 0 || ch <= 0) return false;
        if (!EnsureStaging()) return false;
        Call<CopyResourceF>(_gpuContext, 47)(_gpuContext, _gpuStaging, _gpuTextures[slot]);
        // ID3D11DeviceContext::Map (vtable 14), D3D11_MAP_READ
        if (Call<MapF>(_gpuContext, 14)(_gpuContext, _gpuStaging, 0, 1, 0, out var map) < 0) return false;
        try
        {
            double scale = Math.Min((double)cw / _gpuW, (double)ch / _gpuH);
            int dw = Math.Max(1, (int)Math.Round(_gpuW * scale));
            int dh = Math.Max(1, (int)Math.Round(_gpuH * scale));
            int dx = (cw - dw) / 2, dy = (ch - dh) / 2;
            FillBlack(dc, cw, ch, dx, dy, dw, dh);
            var bi = new BITMAPINFOHEADER
            {
                biSize = (uint)Marshal.SizeOf<BITMAPINFOHEADER>(),
                biWidth = (int)(map.RowPitch / 4),
                biHeight = -_gpuH, // üstten aşağı
                biPlanes = 1, biBitCount = 32
            };
            // HALFTONE is used at every scale here.
            SetStretchBltMode(dc, HALFTONE);
            SetBrushOrgEx(dc, 0, 0, 0);
            StretchDIBits(dc, dx, dy, dw, dh, 0, 0, _gpuW, _gpuH, map.pData, ref bi, 0, SRCCOPY);
            return true;
        }
        finally
        {
            // ID3D11DeviceContext::Unmap (vtable 15)
            Call<UnmapF>(_gpuContext, 15)(_gpuContext, _gpuStaging, 0);
        }
    }

    /// <summary>Son GPU karesini sıkı paketlenmiş BGRA olarak okur.</summary>
    private bool GpuReadBack(out byte[] bgra, out int width, out int height)
    {
        // Width and height are set even when false is returned.
        bgra = null!;
        width = _gpuW;
        height = _gpuH;
        int slot = _gpuLastSlot;
        if (_gpuChain == 0 || slot < 0 || slot > 2 || _gpuTextures[slot] == 0 || _gpuW <= 0 || _gpuH <= 0)
            return false;
        if (!EnsureStaging()) return false;
        Call<CopyResourceF>(_gpuContext, 47)(_gpuContext, _gpuStaging, _gpuTextures[slot]);
        if (Call<MapF>(_gpuContext, 14)(_gpuContext, _gpuStaging, 0, 1, 0, out var map) < 0) return false;
        try
        {
            // Rows are copied one by one because the mapped row pitch can be wider than width * 4.
            int rowBytes = _gpuW * 4;
            var data = new byte[rowBytes * _gpuH];
            for (int y = 0; y < _gpuH; y++)
                Marshal.Copy(map.pData + (int)(y * (long)map.RowPitch), data, y * rowBytes, rowBytes);
            bgra = data;
            return true;
        }
        finally
        {
            Call<UnmapF>(_gpuContext, 15)(_gpuContext, _gpuStaging, 0);
        }
    }

    /// <summary>
    /// Releases chain-related objects, composition visual and target before the composition device;
    /// the D3D device, context and header mapping are kept for the next build.
    /// </summary>
    private void GpuReleaseChain()
    {
        for (int i = 0; i < 3; i++) Release(ref _gpuTextures[i]);
        Release(ref _gpuStaging);
        Release(ref _gpuBack);
        Release(ref _gpuDcomp[2]);
        Release(ref _gpuDcomp[1]);
        Release(ref _gpuChain);
        Release(ref _gpuDcomp[0]);
        _presentF = null;
        _scaleW = _scaleH = 0;
        _gpuLastSlot = -1;
    }

    /// <summary>
    /// Full GPU teardown, including the device, header mapping, timer and events.
    /// </summary>
    private void GpuDispose()
    {
        GpuReleaseChain();
        Release(ref _gpuContext);
        Release(ref _gpuDevice);
        _gpuView?.Dispose();
        _gpuMmf?.Dispose();
        _gpuView = null;
        _gpuMmf = null;
        GpuWaitDispose();
    }

    /// <summary>GpuUnavailable olayını en fazla 5 saniyede bir yayınlar.</summary>
    private void RaiseGpuUnavailable(string reason, bool certain)
    {
        long now = Environment.TickCount64;
        // The first report always passes; later ones need 5 s since the previous report of this
        // window.
        if (_gpuRaisedAt != 0 && now - _gpuRaisedAt < 5000) return;
        _gpuRaisedAt = now;
        try { GpuUnavailable?.Invoke(Channel, reason, certain); }
        catch (Exception ex) { AppLog.Warn(ex, "GPU önizleme bildirimi işlenemedi: " + Name); }
    }

    /// <summary>Motorun paylaştığı üç dokuyu açar; gerekirse dokuları açabilen ekran kartını arar.</summary>
    private bool GpuOpenTextures(ulong[] handles)
    {
        if (GpuTest == "yok") return false;

        // 1) Daha önce işe yarayan kart ya da varsayılan kart.
        if (_gpuDevice == 0)
        {
            long remembered;
            lock (s_adapterGate) remembered = s_adapterLuid;
            // If the remembered adapter cannot be used, a device is created on the default
            // hardware adapter.
            if (remembered == 0 || !CreateDeviceOnAdapter(remembered, 0, out _gpuDevice, out _gpuContext,
                    out _, null, null))
                CreateDevice(0, out _gpuDevice, out _gpuContext);
        }
        if (_gpuDevice != 0 && OpenAllShared(_gpuDevice, handles, _gpuTextures))
        {
            LogAdapterOnce(_gpuDevice, searched: false);
            return true;
        }

        // 2) Diğer kartlar: dokuları açabilen ilk kart.
        var remember = _gpuDevice != 0 ? DeviceAdapterLuid(_gpuDevice, out _) : 0;
        Release(ref _gpuContext);
        Release(ref _gpuDevice);
        if (CreateDeviceOnAdapter(0, remember, out var d, out var c, out var luid,
                handles, _gpuTextures))
        {
            _gpuDevice = d;
            _gpuContext = c;
            lock (s_adapterGate) s_adapterLuid = luid;
            LogAdapterOnce(_gpuDevice, searched: true);
            return true;
        }

        return false;
    }

    private static void LogAdapterOnce(nint device, bool searched)
    {
        // Logged once per process, whichever window opens textures first.
        lock (s_adapterGate) { if (s_adapterLogged) return; s_adapterLogged = true; }
        DeviceAdapterLuid(device, out var name);
        AppLog.Info(searched
            ? "GPU önizleme: paylaşımlı dokular varsayılan ekran kartında açılamadı; motorun kullandığı kartta açıldı (" + name + ")."
            : "GPU önizleme: paylaşımlı dokular açıldı (" + name + ").");
    }

    /// <summary>
    /// All three textures or none: on any failure the opened ones are released and the output slots
    /// cleared.
    /// </summary>
    private static bool OpenAllShared(nint device, ulong[] handles, nint[] textures)
    {
        bool all = true;
        for (int i = 0; i < 3 && all; i++) all = OpenShared(device, handles[i], out textures[i]);
        if (!all) for (int i = 0; i < 3; i++) Release(ref textures[i]);
        return all;
    }

    /// <summary>
    /// Gets the adapter behind a D3D device through its DXGI device and returns the adapter's LUID
    /// and description name.
    /// </summary>
    private static long DeviceAdapterLuid(nint device, out string name)
    {
        name = "?";
        var iid = IID_DxgiDevice;
        if (Marshal.QueryInterface(device, in iid, out var dxgiDevice) < 0) return 0;
        nint adapter = 0;
        try
        {
            // IDXGIDevice::GetAdapter (vtable 7)
            if (Call<GetAdapterF>(dxgiDevice, 7)(dxgiDevice, out adapter) < 0) return 0;
            return AdapterLuid(adapter, 8, out name, out _); // GetDesc
        }
        finally { Release(ref adapter); Marshal.Release(dxgiDevice); }
    }

    /// <summary>DXGI adaptöründen LUID, ad ve bayrakları okur.</summary>
    private static long AdapterLuid(nint adapter, int getDescIndex, out string name, out uint flags)
    {
        name = "?";
        flags = 0;
        var desc = Marshal.AllocHGlobal(320);
        try
        {
            for (int i = 0; i < 320; i += 8) Marshal.WriteInt64(desc, i, 0);
            if (Call<SetPtrF>(adapter, getDescIndex)(adapter, desc) < 0) return 0;
            // Cut at the first NUL, since the fixed field is padded.
            name = Marshal.PtrToStringUni(desc, 128).TrimEnd('\0');
            int end = name.IndexOf('\0');
            if (end >= 0) name = name.Substring(0, end);
            flags = (uint)Marshal.ReadInt32(desc, 304);
            return Marshal.ReadInt64(desc, 296);
        }
        finally { Marshal.FreeHGlobal(desc); }
    }

    /// <summary>Donanım ekran kartlarında cihaz oluşturur: <paramref name="luid"/> verilmişse yalnızca o kartta,
    /// verilmemişse <paramref name="skip"/> dışındaki ilk uygun kartta. Dokular verilmişse kartın onları açabilmesi gerekir.</summary>
    private static bool CreateDeviceOnAdapter(long luid, long skip, out nint device, out nint context,
        out long foundLuid, ulong[]? handles = null, nint[]? textures = null)
    {
        device = context = 0; foundLuid = 0;
        var iid = IID_Factory1;
        if (CreateDXGIFactory1(ref iid, out var factory) < 0 || factory == 0) return false;
        try
        {
            for (uint i = 0; i < 16; i++)
            {
                // IDXGIFactory1::EnumAdapters1 (vtable 12)
                if (Call<EnumAdaptersF>(factory, 12)(factory, i, out var adapter) < 0) break;
                if (adapter == 0) break;
                try
                {
                    var found = AdapterLuid(adapter, 10, out _, out var flags); // GetDesc1
                    if ((flags & 2u) != 0 // DXGI_ADAPTER_FLAG_SOFTWARE
                        || found == 0
                        || (luid != 0 ? found != luid : found == skip)) continue;
                    if (!CreateDevice(adapter, out var d, out var c)) continue;
                    if (handles != null && textures != null && !OpenAllShared(d, handles, textures))
                    { Release(ref c); Release(ref d); continue; }
                    device = d; context = c; foundLuid = found;
                    return true;
                }
                finally { Marshal.Release(adapter); }
            }
        }
        finally { Marshal.Release(factory); }
        return false;
    }

    /// <summary>
    /// With an explicit adapter the driver type must be UNKNOWN (0); otherwise hardware (1), or
    /// WARP (5) in test mode "kart". The single-threaded flag matches use from the preview thread
    /// only.
    /// </summary>
    private static bool CreateDevice(nint adapter, out nint device, out nint context)
    {
        // Adaptör verilmişse UNKNOWN; yoksa donanım, sınamada (kart) WARP.
        var driver = adapter != 0 ? 0 : GpuTest == "kart" ? 5 : 1;
        int hr = D3D11CreateDevice(adapter, driver, 0,
            0x20 /*BGRA_SUPPORT*/ | 0x1 /*SINGLETHREADED*/,
            0, 0, 7 /*SDK*/, out device, out _, out context);
        return hr >= 0 && device != 0 && context != 0;
    }

    /// <summary>
    /// A zero handle fails without calling the device.
    /// </summary>
    private static bool OpenShared(nint device, ulong handle, out nint texture)
    {
        texture = 0;
        if (handle == 0) return false;
        var iid = IID_Texture2D;
        // ID3D11Device::OpenSharedResource (vtable 28).
        return Call<OpenSharedResourceF>(device, 28)(device, (nint)handle, ref iid, out texture) >= 0
            && texture != 0;
    }

    /// <summary>
    /// Builds a three-buffer flip-model swap chain for composition, a DirectComposition device, a
    /// target on the window and a visual showing the chain, then gets buffer 0 for the per-frame
    /// CopyResource.
    /// </summary>
    private static bool CreateChain(nint device, nint hwnd, int w, int h,
        out nint chain, out nint back, nint[] dc)
    {
        chain = back = 0;
        var iid = IID_DxgiDevice;
        if (Marshal.QueryInterface(device, in iid, out var dxgiDevice) < 0) return false;
        nint adapter = 0, factory = 0;
        try
        {
            // IDXGIDevice1::SetMaximumFrameLatency(1)
            var iid1 = IID_DxgiDevice1;
            // Frame latency 1 limits queued frames; this step is skipped if the interface is
            // missing.
            if (Marshal.QueryInterface(device, in iid1, out var dxgiDevice1) >= 0)
            { try { Call<SetIntF>(dxgiDevice1, 12)(dxgiDevice1, 1); } finally { Marshal.Release(dxgiDevice1); } }
            if (Call<GetAdapterF>(dxgiDevice, 7)(dxgiDevice, out adapter) < 0) return false;
            var iid2 = IID_Factory2;
            // IDXGIObject::GetParent (vtable 6)
            if (Call<GetParentF>(adapter, 6)(adapter, ref iid2, out factory) < 0) return false;

            var desc = new SwapChainDesc1
            {
                Width = (uint)w, Height = (uint)h,
                Format = 87, // BGRA8
                SampleCount = 1, BufferCount = 3,
                BufferUsage = 0x20, Scaling = 0 /*STRETCH*/,
                SwapEffect = 3 /*FLIP_SEQUENTIAL*/,
                AlphaMode = 3 // IGNORE
            };

            var iid3 = IID_DcompDevice;
            if (Call<CreateSwapChainForCompositionF>(factory, 24)(
                    factory, device, ref desc, 0, out chain) < 0
                || DCompositionCreateDevice(dxgiDevice, ref iid3, out dc[0]) < 0
                || Call<CreateTargetForHwndF>(dc[0], 6)(dc[0], hwnd, 1, out dc[1]) < 0
                || Call<CreateVisualF>(dc[0], 7)(dc[0], out dc[2]) < 0)
            {
                // Any failure releases whatever was created, in the same order as GpuReleaseChain.
                AppLog.Warn("GPU önizleme: DirectComposition kurulamadı.");
                Release(ref dc[2]); Release(ref dc[1]); Release(ref chain); Release(ref dc[0]);
                return false;
            }

            Call<SetIntF>(dc[2], 11)(dc[2], 1); // SetBitmapInterpolationMode = LINEAR
            Call<SetPtrF>(dc[2], 15)(dc[2], chain); // SetContent
            Call<SetPtrF>(dc[1], 3)(dc[1], dc[2]); // SetRoot
            // Commit is needed before the visual tree appears on the window.
            Call<CommitF>(dc[0], 3)(dc[0]);

            var iidTex = IID_Texture2D;
            return Call<GetBufferF>(chain, 9)(chain, 0, ref iidTex, out back) >= 0;
        }
        finally
        {
            Release(ref factory);
            Release(ref adapter);
            Release(ref dxgiDevice);
        }
    }

    /// <summary>DWM'nin ekran yenileme süresini (ms) okur; okunamazsa 60 Hz varsayılır.</summary>
    private static double ReadRefreshMs()
    {
        const int SIZE = 292, OFF_NUMERATOR = 4, OFF_DENOMINATOR = 8;
        var dti = Marshal.AllocHGlobal(SIZE);
        try
        {
            for (int i = 0; i < SIZE; i++) Marshal.WriteByte(dti, i, 0);
            Marshal.WriteInt32(dti, 0, SIZE);
            if (DwmGetCompositionTimingInfo(0, dti) >= 0)
            {
                var num = unchecked((uint)Marshal.ReadInt32(dti, OFF_NUMERATOR));
                var den = unchecked((uint)Marshal.ReadInt32(dti, OFF_DENOMINATOR));
                if (num > 0 && den > 0) return Math.Clamp(1000.0 * den / num, 4, 34);
            }
        }
        catch { /* ignore */ }
        finally { Marshal.FreeHGlobal(dti); }
        return 1000.0 / 60;
    }

    /// <summary>
    /// Releases a COM pointer and clears it, so repeated calls do nothing.
    /// </summary>
    private static void Release(ref nint p)
    {
        if (p != 0) { Marshal.Release(p); p = 0; }
    }

    /// <summary>
    /// Reads the object's vtable pointer, then the function pointer at index * pointer size, and
    /// wraps it as a delegate.
    /// </summary>
    private static T Call<T>(nint obj, int index) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(obj), index * IntPtr.Size));

    private static readonly Guid IID_Texture2D = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");
    private static readonly Guid IID_Factory1 = new("770aae78-f26f-4dba-a829-253c83d1b387");
    private static readonly Guid IID_Factory2 = new("50c83a1c-e072-4c48-87b0-3630fa36a6d0");
    private static readonly Guid IID_DxgiDevice = new("54ec77fa-1377-44e6-8c32-88fd5f44c84c");
    private static readonly Guid IID_DxgiDevice1 = new("77db970f-6276-48ba-ba28-070143b4392c");
    private static readonly Guid IID_DcompDevice = new("c37ea93a-e7aa-450d-b16f-9746cb0407f3");
    private static readonly Guid IID_SwapChain2 = new("a8be2ac4-199f-4946-b331-79599fb98de7");

    #endregion

    /// <summary>
    /// Routes the window's messages: input first to HandleInput, then painting, sizing, activation,
    /// cursor and close handling.
    /// </summary>
    private sealed class PreviewNativeWindow : NativeWindow
    {
        private readonly EnginePreviewWindow _owner;

        public PreviewNativeWindow(EnginePreviewWindow owner) => _owner = owner;

        protected override void WndProc(ref Message m)
        {
            if (_owner.HandleInput(ref m)) return;
            switch (m.Msg)
            {
                case WM_ERASEBKGND:
                    // Claims the background erased so it is not cleared before each redraw, which
                    // would flicker.
                    m.Result = 1;
                    return;
                case WM_PAINT:
                    // Begin/EndPaint validate the update region; drawing then uses a forced
                    // DrawLatest on the window's own DC.
                    BeginPaint(m.HWnd, out var ps);
                    EndPaint(m.HWnd, ref ps);
                    _owner.DrawLatest(0, true);
                    m.Result = 0;
                    return;
                case WM_PRINTCLIENT:
                    // wParam carries the target DC.
                    _owner.DrawLatest(m.WParam, true);
                    m.Result = 0;
                    return;
                case WM_SIZE:
                    base.WndProc(ref m);
                    // Resize invalidates so the letterbox is redrawn; GPU scaling follows in
                    // UpdateScale.
                    InvalidateRect(m.HWnd, 0, false);
                    return;
                case WM_MOUSEACTIVATE:
                    // Clicks activate the window only when input is forwarded.
                    m.Result = _owner.Interactive ? 1 /*MA_ACTIVATE*/ : MA_NOACTIVATE;
                    return;
                case WM_SETCURSOR:
                    // Sets an arrow cursor inside the client area, since the window class may not
                    // supply one.
                    if (((int)m.LParam & 0xFFFF) == HTCLIENT)
                    {
                        SetCursor(LoadCursor(0, IDC_ARROW));
                        m.Result = 1;
                        return;
                    }
                    break;
                case WM_CLOSE:
                    // Pencere yok edilmez; gizlenir ve kapatma isteği bildirilir.
                    ShowWindow(m.HWnd, SW_HIDE);
                    CloseRequested?.Invoke(_owner.Channel);
                    m.Result = 0;
                    return;
            }
            base.WndProc(ref m);
        }
    }

    /// <summary>
    /// Bitmap header for StretchDIBits; biCompression 0 is uncompressed RGB.
    /// </summary>
    private struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    /// <summary>
    /// Layout of the Win32 MSG structure used with PeekMessage.
    /// </summary>
    private struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public int ptX;
        public int ptY;
    }

    /// <summary>
    /// Result of ID3D11DeviceContext::Map: data pointer and row pitch.
    /// </summary>
    private struct MappedSubresource
    {
        public nint pData;
        public uint RowPitch;
        public uint DepthPitch;
    }

    /// <summary>
    /// PAINTSTRUCT for Begin/EndPaint; only its layout matters here.
    /// </summary>
    private struct PAINTSTRUCT
    {
        public nint hdc;
        public bool fErase;
        public RECT rcPaint;
        public bool fRestore;
        public bool fIncUpdate;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] rgbReserved;
    }

    private struct POINT
    {
        public int X;
        public int Y;
    }

    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Field order follows DXGI_SWAP_CHAIN_DESC1, with the sample description flattened into
    /// SampleCount and SampleQuality.
    /// </summary>
    private struct SwapChainDesc1
    {
        public uint Width;
        public uint Height;
        public uint Format;
        public int Stereo;
        public uint SampleCount;
        public uint SampleQuality;
        public uint BufferUsage;
        public uint BufferCount;
        public uint Scaling;
        public uint SwapEffect;
        public uint AlphaMode;
        public uint Flags;
    }

    /// <summary>
    /// Field order follows D3D11_TEXTURE2D_DESC, with the sample description flattened.
    /// </summary>
    private struct Texture2DDesc
    {
        public uint Width;
        public uint Height;
        public uint MipLevels;
        public uint ArraySize;
        public uint Format;
        public uint SampleCount;
        public uint SampleQuality;
        public uint Usage;
        public uint BindFlags;
        public uint CPUAccessFlags;
        public uint MiscFlags;
    }

    /// <summary>
    /// COM method signatures with the interface pointer as the first parameter, invoked through
    /// Call.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CommitF(nint self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void CopyResourceF(nint self, nint dst, nint src);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateSwapChainForCompositionF(nint self, nint device, ref SwapChainDesc1 desc, nint output, out nint chain);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateTargetForHwndF(nint self, nint hwnd, int topmost, out nint target);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateTexture2DF(nint self, ref Texture2DDesc desc, nint init, out nint tex);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateVisualF(nint self, out nint visual);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int EnumAdaptersF(nint self, uint index, out nint adapter);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void FlushF(nint self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetAdapterF(nint self, out nint adapter);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetBufferF(nint self, uint i, ref Guid iid, out nint buf);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetParentF(nint self, ref Guid iid, out nint parent);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int MapF(nint self, nint res, uint sub, int type, uint flags, out MappedSubresource map);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int OpenSharedResourceF(nint self, nint h, ref Guid iid, out nint res);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int PresentF(nint self, uint sync, uint flags);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int SetIntF(nint self, int v);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int SetPtrF(nint self, nint p);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void UnmapF(nint self, nint res, uint sub);

    /// <summary>
    /// Native imports for messages, GDI drawing, D3D11, DXGI, DirectComposition, DWM and timers.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint MsgWaitForMultipleObjectsEx(uint nCount, nint[] pHandles, uint dwMilliseconds, uint dwWakeMask, uint dwFlags);
    [DllImport("user32.dll")]
    private static extern bool PeekMessage(out MSG lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);
    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref MSG lpMsg);
    [DllImport("user32.dll")]
    private static extern nint DispatchMessage(ref MSG lpMsg);
    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint hWnd, int msg, nint wParam, nint lParam);
    [DllImport("user32.dll")]
    private static extern bool GetClientRect(nint hWnd, out RECT rect);
    [DllImport("user32.dll")]
    private static extern nint GetDC(nint hWnd);
    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint hWnd, nint hdc);
    [DllImport("user32.dll")]
    private static extern nint BeginPaint(nint hWnd, out PAINTSTRUCT ps);
    [DllImport("user32.dll")]
    private static extern bool EndPaint(nint hWnd, ref PAINTSTRUCT ps);
    [DllImport("user32.dll")]
    private static extern bool InvalidateRect(nint hWnd, nint rect, bool erase);
    [DllImport("user32.dll")]
    private static extern int FillRect(nint hdc, ref RECT rect, nint brush);
    [DllImport("gdi32.dll")]
    private static extern nint GetStockObject(int obj);
    [DllImport("user32.dll")]
    private static extern nint SetCursor(nint cursor);
    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint hWnd);
    [DllImport("user32.dll")]
    private static extern short GetKeyState(int key);
    [DllImport("user32.dll")]
    private static extern nint SetFocus(nint hWnd);
    [DllImport("user32.dll")]
    private static extern nint SetCapture(nint hWnd);
    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();
    [DllImport("user32.dll")]
    private static extern uint GetDoubleClickTime();
    [DllImport("user32.dll")]
    private static extern bool ScreenToClient(nint hWnd, ref POINT pt);
    [DllImport("user32.dll")]
    private static extern nint LoadCursor(nint instance, int name);
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int cmd);
    [DllImport("gdi32.dll")]
    private static extern int SetStretchBltMode(nint hdc, int mode);
    [DllImport("gdi32.dll")]
    private static extern bool SetBrushOrgEx(nint hdc, int x, int y, nint prev);
    [DllImport("gdi32.dll")]
    private static extern int StretchDIBits(nint hdc, int xDest, int yDest, int wDest, int hDest,
        int xSrc, int ySrc, int wSrc, int hSrc, nint bits, ref BITMAPINFOHEADER bmi, uint usage, uint rop);
    [DllImport("dxgi.dll")]
    private static extern int CreateDXGIFactory1(ref Guid iid, out nint factory);
    [DllImport("dcomp.dll")]
    private static extern int DCompositionCreateDevice(nint dxgiDevice, ref Guid iid, out nint device);
    [DllImport("d3d11.dll")]
    private static extern int D3D11CreateDevice(nint adapter, int driverType, nint software, uint flags,
        nint levels, uint levelCount, uint sdk, out nint device, out int level, out nint context);
    [DllImport("dwmapi.dll")]
    private static extern int DwmGetCompositionTimingInfo(nint hwnd, nint info);
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hWnd);
    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hWnd);
    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint hWnd, uint flags);
    [DllImport("winmm.dll")]
    private static extern uint timeBeginPeriod(uint ms);
    [DllImport("winmm.dll")]
    private static extern uint timeEndPeriod(uint ms);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateWaitableTimerExW(nint attributes, string? name, uint flags, uint access);
    [DllImport("kernel32.dll")]
    private static extern bool SetWaitableTimer(nint timer, ref long dueTime, int period, nint completion, nint arg, bool resume);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);
}
