using System.Diagnostics;

namespace LanviTec.App.Services;

/// <summary>ffmpeg/ffprobe'u bulur ve çalıştırır: Windows'ta uygulamayla gelen runtime\ffmpeg\*.exe, yoksa PATH'teki ad.</summary>
public static class FfmpegTools
{
    public static string Ffmpeg => Tool("ffmpeg");
    public static string Ffprobe => Tool("ffprobe");

    static string Tool(string name)
    {
        var bundled = Path.Combine(AppContext.BaseDirectory, "runtime", "ffmpeg", OperatingSystem.IsWindows() ? name + ".exe" : name);
        return File.Exists(bundled) ? bundled : name;
    }

    /// <summary>Süreci çalıştırır; süre dolarsa öldürüp "zaman aşımı" iletili TimeoutException atar.</summary>
    public static async Task<(int ExitCode, string Output, string Error)> RunAsync(string exe, IEnumerable<string> args, int timeoutSeconds)
    {
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi) ?? throw new InvalidOperationException(Path.GetFileName(exe) + " başlatılamadı.");
        // Both pipes are drained while waiting, so a full buffer cannot stall the child.
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
        try { await p.WaitForExitAsync(cts.Token); }
        catch (OperationCanceledException)
        {
            try { p.Kill(true); } catch { }
            throw new TimeoutException($"{Path.GetFileName(exe)} zaman aşımı ({timeoutSeconds} sn).");
        }
        return (p.ExitCode, await output, await error);
    }
}
