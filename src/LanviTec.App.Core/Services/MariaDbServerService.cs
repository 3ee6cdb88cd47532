/*
 * Runs a private MariaDB server as a child process and gets its schema ready. StartAsync finds the
 * server binary and ends a server left over from a crashed session using the pid file. It creates
 * the data folder on first run, picks a free loopback port, starts the process and polls with
 * short connections until one opens. It then records the port in RuntimeEnvironment.ActiveDbPort
 * and applies the embedded schema. StopAsync later connects on that recorded port to send
 * SHUTDOWN, and kills the process if that fails. _process and _hazir are shared between these
 * calls and the Exited handler, which decides whether UnexpectedExit is raised.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using LanviTec.App.Core.Logging;
using LanviTec.App.Core.Runtime;
using LanviTec.App.Helpers;
using MySqlConnector;

namespace LanviTec.App.Services;

/// <summary>
/// Programın kendi MariaDB sunucusunu başlatır ve şemayı (schema.sql) uygular. Windows'ta programın
/// yanındaki runtime\mysql\bin\mariadbd.exe, başka sistemlerde PATH'teki mariadbd çalışır; veri klasörü
/// veri kökünün altındaki mysql\data'dır. Tercih edilen port (RuntimeEnvironment.PreferredDbPort)
/// doluysa sonraki boş port alınır ve RuntimeEnvironment.ActiveDbPort'a yazılır.
/// </summary>
public sealed class MariaDbServerService
{
    /// <summary>
    /// The server started by the last StartAsync; StopAsync sets it to null, and so does the Exited
    /// handler once it reports an unexpected exit.
    /// </summary>
    private Process? _process;
    /// <summary>
    /// True only after the server answered and the schema was applied; while it is false, the
    /// startup loop reports an exit as an exception instead of through UnexpectedExit.
    /// </summary>
    private bool _hazir;

    /// <summary>Sunucu Stop dışında kapandığında çıkış koduyla tetiklenir.</summary>
    public event Action<int>? UnexpectedExit;

    /// <summary>Veri kökünün altındaki sunucu klasörü (yedeğe alınmaz; veritabanı döküm olarak alınır).</summary>
    private static string Folder => Path.Combine(AppPaths.ProgramDataRoot, "mysql");
    private static string DataDir => Path.Combine(Folder, "data");
    /// <summary>
    /// Written by the server itself through --pid-file; KillLeftover reads it on the next start.
    /// </summary>
    private static string PidFile => Path.Combine(Folder, "mariadbd.pid");
    /// <summary>
    /// Server error log; LogTail quotes its last three lines when startup fails.
    /// </summary>
    private static string ErrorLog => Path.Combine(Folder, "mariadbd.err");

    public async Task StartAsync()
    {
        // A call while the server still runs does nothing, so repeated StartAsync calls are
        // harmless.
        if (_process is { HasExited: false }) return;
        var bin = Find("mariadbd", "mysqld") ?? throw new FileNotFoundException("MariaDB sunucusu (mariadbd) bulunamadı.");
        Directory.CreateDirectory(Folder);
        // Runs before install and start, because a leftover server still holds the data folder.
        KillLeftover();
        // The mysql system database folder inside DataDir marks an installed data folder; without
        // it the install tool creates one first.
        if (!Directory.Exists(Path.Combine(DataDir, "mysql"))) await InstallAsync(bin);

        // Example: with 3306 preferred and already taken, 3307 is tried next; the chosen port
        // becomes ActiveDbPort only once a connection succeeds.
        int port = FreePort(RuntimeEnvironment.PreferredDbPort);
        var psi = new ProcessStartInfo(bin) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var a in new[] { "--no-defaults", "--datadir=" + DataDir, "--port=" + port, "--bind-address=127.0.0.1", "--pid-file=" + PidFile, "--log-error=" + ErrorLog })
            psi.ArgumentList.Add(a);
        // On other systems the server also gets its own socket file in Folder and runs as the
        // current user.
        if (!OperatingSystem.IsWindows())
        {
            psi.ArgumentList.Add("--socket=" + Path.Combine(Folder, "mariadbd.sock"));
            psi.ArgumentList.Add("--user=" + Environment.UserName);
        }
        // Cleared before start so an exit during startup does not raise UnexpectedExit; the wait
        // loop below reports it instead.
        _hazir = false;
        var p = Process.Start(psi) ?? throw new InvalidOperationException("MariaDB başlatılamadı.");
        p.EnableRaisingEvents = true;
        p.Exited += (_, _) =>
        {
            // Raised only after startup finished and only for the current process; StopAsync nulls
            // _process before shutting down, so a requested stop never counts as unexpected.
            if (_hazir && ReferenceEquals(p, _process)) { _process = null; UnexpectedExit?.Invoke(p.ExitCode); }
        };
        _process = p;
        AppLog.Info($"MariaDB başlatıldı: PID={p.Id}, port {port}, veri {DataDir}.");

        // Polls for up to 60 seconds. Each failed connection, with its 3-second connect timeout,
        // waits 300 ms and retries; an early exit throws with the log tail, and the first
        // successful open ends the loop.
        var son = DateTime.UtcNow.AddSeconds(60);
        for (; ; )
        {
            if (p.HasExited) throw new InvalidOperationException($"MariaDB açılırken kapandı (kod {p.ExitCode}). {LogTail()}");
            if (DateTime.UtcNow > son) throw new TimeoutException($"MariaDB {port} portunda yanıt vermedi.");
            try
            {
                await using var c = new MySqlConnection(Baglanti(port));
                await c.OpenAsync();
                break;
            }
            catch (MySqlException) { await Task.Delay(300); }
        }
        // Recorded for the rest of the program and for StopAsync, which connects on this port.
        RuntimeEnvironment.ActiveDbPort = port;
        await ApplySchemaAsync(port);
        _hazir = true;
    }

    public async Task StopAsync()
    {
        // _process is taken and cleared first, so the Exited handler sees a different reference
        // and stays silent, and a repeated StopAsync returns at once.
        var p = _process;
        _process = null;
        if (p == null || p.HasExited) return;
        try
        {
            await using var c = new MySqlConnection(Baglanti(RuntimeEnvironment.ActiveDbPort));
            await c.OpenAsync();
            // SHUTDOWN asks the server to stop itself; the process then gets 30 seconds to exit.
            await new MySqlCommand("SHUTDOWN", c).ExecuteNonQueryAsync();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await p.WaitForExitAsync(cts.Token);
        }
        catch (Exception ex)
        {
            // Any failure above ends in Kill, including a refused connection or the 30-second wait
            // being cancelled; an error from Kill itself is ignored.
            AppLog.Warn(ex, "MariaDB düzgün kapanmadı; sonlandırılıyor.");
            try { p.Kill(); } catch { }
        }
    }

    /// <summary>Gömülü schema.sql; her tablo "IF NOT EXISTS" ile kurulduğundan her açılışta uygulanır.</summary>
    private static async Task ApplySchemaAsync(int port)
    {
        // The script is read whole and sent as one command on a fresh connection.
        using var akim = typeof(MariaDbServerService).Assembly.GetManifestResourceStream("schema.sql")
            ?? throw new InvalidOperationException("schema.sql gömülü değil.");
        var sql = await new StreamReader(akim).ReadToEndAsync();
        await using var c = new MySqlConnection(Baglanti(port));
        await c.OpenAsync();
        await new MySqlCommand(sql, c).ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Local root connection with a 3-second connect timeout, shared by the wait loop, the schema
    /// step and StopAsync.
    /// </summary>
    private static string Baglanti(int port) => $"Server=127.0.0.1;Port={port};Uid=root;Pwd=;CharSet=utf8mb4;Connection Timeout=3;";

    /// <summary>İlk açılışta boş veri klasörünü kurar (root, parolasız).</summary>
    private static async Task InstallAsync(string bin)
    {
        // On Windows the install tool is looked for beside the server binary; on other systems the
        // folder argument is not used and PATH is searched.
        var kur = Find("mariadb-install-db", "mysql_install_db", Path.GetDirectoryName(bin))
            ?? throw new FileNotFoundException("mariadb-install-db bulunamadı.");
        var psi = new ProcessStartInfo(kur) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // On other systems --no-defaults comes first, since MariaDB tools accept it only as the
        // first option, followed by the data folder, normal root authentication, no test database
        // and the current user.
        psi.ArgumentList.Add(OperatingSystem.IsWindows() ? "--datadir=" + DataDir : "--no-defaults");
        if (!OperatingSystem.IsWindows())
            foreach (var a in new[] { "--datadir=" + DataDir, "--auth-root-authentication-method=normal", "--skip-test-db", "--user=" + Environment.UserName })
                psi.ArgumentList.Add(a);
        AppLog.Info("MariaDB veri klasörü kuruluyor: " + DataDir);
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("mariadb-install-db başlatılamadı.");
        // Standard output is read in the background while standard error is awaited, so neither
        // full pipe can stall the tool; both texts go into the exception on a nonzero exit code.
        var cikti = p.StandardOutput.ReadToEndAsync();
        var hata = await p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        if (p.ExitCode != 0) throw new InvalidOperationException($"MariaDB veri klasörü kurulamadı (kod {p.ExitCode}): {hata}{await cikti}");
    }

    /// <summary>Önceki oturumdan kalan sunucu (program çöktüyse) veri klasörünü tutar; pid dosyasından bulunup sonlandırılır.</summary>
    private static void KillLeftover()
    {
        try
        {
            // A missing or unparsable pid file means there is nothing to end.
            if (!File.Exists(PidFile) || !int.TryParse(File.ReadAllText(PidFile).Trim(), out var pid)) return;
            using var p = Process.GetProcessById(pid);
            // The id may by now belong to another program, so only a process named mariadbd or
            // mysqld is ended.
            if (p.ProcessName is not ("mariadbd" or "mysqld")) return;
            AppLog.Warn($"Önceki MariaDB süreci sonlandırılıyor: PID={pid}");
            p.Kill();
            // Waits up to 15 seconds so the data folder is free before the new server starts;
            // every error in this method is ignored.
            p.WaitForExit(15000);
        }
        catch { }
    }

    /// <summary>Tercih edilen porttan başlayarak 20 port içinde ilk boş olan.</summary>
    private static int FreePort(int tercih)
    {
        // Each port is tested by binding a TcpListener on loopback and releasing it; at most 20
        // ports are tried, and the range stops below 65536.
        for (int p = tercih; p < tercih + 20 && p < 65536; p++)
        {
            try
            {
                var l = new TcpListener(IPAddress.Loopback, p);
                l.Start();
                l.Stop();
                if (p != tercih) AppLog.Warn($"MariaDB portu {tercih} dolu; {p} kullanılıyor.");
                return p;
            }
            catch (SocketException) { }
        }
        throw new InvalidOperationException($"MariaDB için boş port yok ({tercih}-{tercih + 19}).");
    }

    /// <summary>Windows'ta programın yanındaki runtime\mysql\bin'de, başka sistemlerde PATH'te arar.</summary>
    private static string? Find(string ad, string eskiAd, string? klasor = null)
    {
        // On Windows one folder is searched, either the given one or runtime\mysql\bin beside the
        // program; elsewhere every PATH entry is tried in order.
        var klasorler = OperatingSystem.IsWindows()
            ? new[] { klasor ?? Path.Combine(AppContext.BaseDirectory, "runtime", "mysql", "bin") }
            : (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        var uzanti = OperatingSystem.IsWindows() ? ".exe" : "";
        // In each folder the current name is tried before the older one; the first existing file
        // is returned, and null means none was found.
        return klasorler.SelectMany(k => new[] { Path.Combine(k, ad + uzanti), Path.Combine(k, eskiAd + uzanti) }).FirstOrDefault(File.Exists);
    }

    private static string LogTail()
    {
        // Returns an empty string when the log cannot be read.
        try { return string.Join(" | ", File.ReadLines(ErrorLog).TakeLast(3)); } catch { return ""; }
    }
}
