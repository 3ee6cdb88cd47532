/*
 * Wraps one process-wide Serilog logger behind static level methods. Initialize builds it once
 * under a lock, writing day-rolling files that also roll at 20 MB, with 30 kept. Shutdown disposes
 * it and clears it, so Initialize can build it again. Until then, or when building fails, every
 * level method does nothing, because Write calls the logger null-conditionally. The logger's
 * minimum level is Debug, but the file sink only takes Information and above, so Debug messages
 * never reach the file.
 */
using Serilog;

namespace LanviTec.App.Core.Logging;

public static class AppLog
{
    static readonly object Sync = new();
    static ILogger? _logger;

    public static string LogDirectory { get; private set; }

    /// <summary>Log dosyasi konumunu belirler.</summary>
    public static void Initialize(string logDirectory)
    {
        lock (Sync)
        {
            // A second call returns here, so the directory passed first stays in effect.
            if (_logger is not null) return;
            try
            {
                Directory.CreateDirectory(logDirectory);
                LogDirectory = logDirectory;
                _logger = new LoggerConfiguration()
                    .MinimumLevel.Debug()
                    .Enrich.WithProperty("Pid", Environment.ProcessId)
                    .WriteTo.File(
                        path: Path.Combine(logDirectory, "selvabex-playout-.log"),
                        restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Information,
                        rollingInterval: RollingInterval.Day,
                        fileSizeLimitBytes: 20 * 1024 * 1024,
                        retainedFileCountLimit: 30,
                        rollOnFileSizeLimit: true,
                        shared: true,
                        flushToDiskInterval: TimeSpan.FromSeconds(2),
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                    .CreateLogger();
            }
            catch
            {
                // Any failure leaves logging switched off. LogDirectory may already hold the new
                // path if only the logger creation threw.
                _logger = null;
            }
        }
    }

    public static void Debug(string message) => Write(Serilog.Events.LogEventLevel.Debug, null, message);
    public static void Info(string message) => Write(Serilog.Events.LogEventLevel.Information, null, message);
    public static void Warn(string message) => Write(Serilog.Events.LogEventLevel.Warning, null, message);
    public static void Warn(Exception ex, string message) => Write(Serilog.Events.LogEventLevel.Warning, ex, message);
    public static void Error(string message) => Write(Serilog.Events.LogEventLevel.Error, null, message);
    public static void Error(Exception ex, string message) => Write(Serilog.Events.LogEventLevel.Error, ex, message);
    public static void Fatal(Exception ex, string message) => Write(Serilog.Events.LogEventLevel.Fatal, ex, message);

    static void Write(Serilog.Events.LogEventLevel level, Exception? ex, string message)
    {
        // The message is passed as the value of a fixed template, so braces inside it are not read
        // as template placeholders.
        try { _logger?.Write(level, ex, "{Mesaj}", message); }
        catch { /* log hatasi uygulamayi dusurmemeli */ }
    }

    /// <summary>Uygulama kapanirken dosya kilidini birak.</summary>
    public static void Shutdown()
    {
        lock (Sync)
        {
            // Disposing releases the shared log file. Nulling the logger turns later writes into
            // no-ops and reopens the way for Initialize.
            try { (_logger as IDisposable)?.Dispose(); } catch { }
            _logger = null;
        }
    }
}
