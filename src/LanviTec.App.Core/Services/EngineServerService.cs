using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using LanviTec.App.Core.Logging;
using RuntimeEnvironment = LanviTec.App.Core.Runtime.RuntimeEnvironment;

namespace LanviTec.App.Services;

/// <summary>
/// Yayın motorunu (SelvabexEngine) başlatır, izler ve kapatır. Motor programın yanındaki
/// runtime\SelvabexEngine klasöründedir; RuntimeEnvironment.EngineExeOverride verilmişse o başlatılır.
/// Motor AMCP'yi 127.0.0.1:<see cref="AmcpPort"/> üzerinde dinler; EngineClient oraya bağlanır.
/// </summary>
public sealed class EngineServerService
{
    private Process? _process;
    private IntPtr _console;

    public int AmcpPort => RuntimeEnvironment.AmcpPort;

    /// <summary>Monitör sesinin gecikmesi (ms); motora açılışta verilir.</summary>
    public int MonitorAudioDelayMs { get; set; }

    /// <summary>Kanalın video modu (ör. 1080i5000); null ise motorun şablonundaki mod.</summary>
    public string? ChannelVideoMode { get; set; }

    /// <summary>Geçersiz kılma (dosya varsa), yoksa programın yanındaki runtime\SelvabexEngine\SelvabexEngine.exe; ikisi de yoksa null.</summary>
    public static string? FindEngineExe()
    {
        var o = RuntimeEnvironment.EngineExeOverride;
        if (o != null && File.Exists(o)) return Path.GetFullPath(o);
        var p = Path.Combine(AppContext.BaseDirectory, "runtime", "SelvabexEngine", "SelvabexEngine.exe");
        return File.Exists(p) ? p : null;
    }

    /// <summary>Motorla gelen yapılandırma şablonundaki (casparcg.config) video modu; yoksa null.</summary>
    public static string? GetTemplateVideoMode()
    {
        try
        {
            var exe = FindEngineExe();
            var sablon = exe == null ? null : Path.Combine(Path.GetDirectoryName(exe)!, "casparcg.config");
            if (sablon == null || !File.Exists(sablon)) return null;
            var m = Regex.Match(File.ReadAllText(sablon), @"<video-mode>\s*([^<\s]+)\s*</video-mode>");
            return m.Success ? m.Groups[1].Value : null;
        }
        catch { return null; }
    }

    /// <summary>Önceki motorları kapatır ve AMCP portu boşalana kadar (en çok 10 sn) bekler.</summary>
    public async Task CleanupBeforeStartAsync()
    {
        await Task.Run(ForceKillRuntimeEngineProcesses);
        for (int i = 0; i < 40 && IsPortAnswering(); i++) await Task.Delay(250);
    }

    /// <summary>Motoru başlatır ve AMCP portu yanıt verene kadar (en çok 60 sn) bekler.</summary>
    public async Task StartAsync()
    {
        var exe = FindEngineExe() ?? throw new FileNotFoundException("Yayın motoru bulunamadı (runtime\\SelvabexEngine\\SelvabexEngine.exe).");
        if (IsPortAnswering()) throw new InvalidOperationException($"AMCP portu {AmcpPort} başka bir program tarafından kullanılıyor.");

        var psi = new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe)!, UseShellExecute = false };
        psi.ArgumentList.Add("--port"); psi.ArgumentList.Add(AmcpPort.ToString());
        psi.ArgumentList.Add("--osc-port"); psi.ArgumentList.Add(RuntimeEnvironment.OscPort.ToString());
        var mod = ChannelVideoMode ?? GetTemplateVideoMode();
        if (mod != null) { psi.ArgumentList.Add("--video-mode"); psi.ArgumentList.Add(mod); }
        if (MonitorAudioDelayMs > 0) { psi.ArgumentList.Add("--monitor-audio-delay-ms"); psi.ArgumentList.Add(MonitorAudioDelayMs.ToString()); }

        var p = Process.Start(psi) ?? throw new InvalidOperationException("Yayın motoru başlatılamadı.");
        _process = p;
        _console = IntPtr.Zero;
        AppLog.Info($"Yayın motoru başlatıldı: PID={p.Id}, AMCP {AmcpPort}, mod {mod ?? "varsayılan"}.");

        var son = DateTime.UtcNow.AddSeconds(60);
        while (!IsPortAnswering())
        {
            if (p.HasExited) throw new InvalidOperationException($"Yayın motoru açılırken kapandı (kod {p.ExitCode}).");
            if (DateTime.UtcNow > son) throw new TimeoutException($"Yayın motoru AMCP portunda ({AmcpPort}) yanıt vermedi.");
            await Task.Delay(250);
        }
    }

    /// <summary>Motorun kendiliğinden kapanmasını (KILL sonrası) 5 sn bekler, kapanmazsa sonlandırır.</summary>
    public async Task StopAsync()
    {
        var p = _process;
        if (p == null) return;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await p.WaitForExitAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            try { p.Kill(true); } catch { }
        }
        _process = null;
    }

    /// <summary>Başlatılan motoru ve bu programın motor dosyasından çalışan diğer süreçleri (önceki oturumdan kalanlar) sonlandırır.</summary>
    public void ForceKillRuntimeEngineProcesses()
    {
        try { if (_process is { HasExited: false } p) { p.Kill(true); p.WaitForExit(5000); } } catch { }
        _process = null;
        var exe = FindEngineExe();
        if (exe == null) return;
        // Process names drop ".exe" on Windows only; elsewhere the whole file name is the name.
        foreach (var p in Process.GetProcessesByName(OperatingSystem.IsWindows() ? Path.GetFileNameWithoutExtension(exe) : Path.GetFileName(exe)))
        {
            using (p)
            {
                try
                {
                    if (!string.Equals(p.MainModule?.FileName, exe, StringComparison.OrdinalIgnoreCase)) continue;
                    AppLog.Warn($"Kalan yayın motoru süreci sonlandırılıyor: PID={p.Id}");
                    p.Kill(true);
                    p.WaitForExit(5000);
                }
                catch { }
            }
        }
    }

    /// <summary>Motor süreci ayakta ve AMCP portu bağlantı kabul ediyor mu?</summary>
    public bool IsServerListening() => _process is { HasExited: false } && IsPortAnswering();

    private bool IsPortAnswering()
    {
        try
        {
            using var c = new TcpClient();
            return c.ConnectAsync("127.0.0.1", AmcpPort).Wait(1000) && c.Connected;
        }
        catch { return false; }
    }

    // ---- Motorun konsol penceresi (Windows) ----

    public void ShowConsoleWindow() => KonsolGoster(5);   // SW_SHOW
    public void HideConsoleWindow() => KonsolGoster(0);   // SW_HIDE

    private void KonsolGoster(int komut)
    {
        if (!OperatingSystem.IsWindows() || _process is not { HasExited: false } p) return;
        // The console window belongs to the engine's console host; it is found once by attaching to it.
        if (_console == IntPtr.Zero && AttachConsole((uint)p.Id))
        {
            _console = GetConsoleWindow();
            FreeConsole();
        }
        if (_console != IntPtr.Zero) ShowWindow(_console, komut);
    }

    [DllImport("kernel32.dll")] private static extern bool AttachConsole(uint processId);
    [DllImport("kernel32.dll")] private static extern bool FreeConsole();
    [DllImport("kernel32.dll")] private static extern IntPtr GetConsoleWindow();
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
}
