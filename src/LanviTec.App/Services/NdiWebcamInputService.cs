/*
 * Points an external webcam-input program at a network video source and runs it with its windows
 * hidden. StartAsync holds a one-at-a-time semaphore while it does each step in order: it cleans
 * up the stream name, finds the executable (fixed paths first, then a recursive search), and stops
 * any running instances. It then rewrites camera 0 in a per-user JSON settings file, launches the
 * program, and keeps hiding its windows for three seconds. StopAsync and Dispose use the same lock
 * and the same stop routine, which matches running processes by name and, when it can read the
 * path, by executable path. The settings file is written through a temp file and swapped in,
 * keeping a .bak copy.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace LanviTec.App.Services;

/// <summary>
/// NDI 6 Webcam Input uygulamasını selvabexTV Onair NDI source-ına bağlar.
/// NDI 6 Tools tarafından kullanılan kalıcı Application.Network.WebCam.v1.json ayarını
/// ve Webcam.exe process-ını yönetir.
/// </summary>
public sealed class NdiWebcamInputService : IDisposable
{
    /// <summary>
    /// Used both to look up running instances, where GetProcessesByName expects a name without
    /// ".exe", and as a folder name in the install-path search.
    /// </summary>
    private const string WebcamProcessName = "Webcam";
    /// <summary>
    /// Serializes StartAsync and StopAsync, so a stop cannot interleave with a start's
    /// stop-rewrite-launch sequence.
    /// </summary>
    private readonly SemaphoreSlim _operationLock = new(1, 1);
    /// <summary>
    /// Handle from the last StartAsync. Its Id drives window hiding, and StopAsync and Dispose
    /// release it. Stopping itself finds processes by name, not through this handle.
    /// </summary>
    private Process? _startedProcess;
    private bool _disposed;

    /// <summary>
    /// Win32 window functions used by HideAllWindowsForProcess to visit top-level windows and hide
    /// those owned by the started process.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
    /// <summary>
    /// nCmdShow value that makes ShowWindow hide the window.
    /// </summary>
    private const int SW_HIDE = 0;

    /// <summary>
    /// True when any process with either known name is running, including ones not started by this
    /// service. Any failure reads as not running.
    /// </summary>
    public bool IsRunning
    {
        get
        {
            try
            {
                return GetRunningWebcamProcesses().Length > 0;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Existing instances are stopped before the settings file is rewritten, then a 500 ms pause
    /// precedes the launch. Because everything runs under _operationLock, a concurrent StopAsync
    /// waits until the three-second hiding loop has finished. Exceptions from locating the
    /// executable propagate after the lock is released.
    /// </summary>
    public async Task StartAsync(string streamName)
    {
        ThrowIfDisposed();
        await _operationLock.WaitAsync().ConfigureAwait(false);
        try
        {
            streamName = NormalizeStreamName(streamName);
            string webcamExePath = FindWebcamExecutable();
            if (!File.Exists(webcamExePath))
            {
                throw new FileNotFoundException("NDI Webcam uygulaması bulunamadı.", webcamExePath);
            }

            // On a machine named STUDIO1 with the default stream name this yields "STUDIO1
            // (selvabexTV Onair)".
            string fullSourceName = BuildFullSourceName(streamName);

            await StopAllWebcamProcessesAsync(webcamExePath).ConfigureAwait(false);
            await UpdateWebcamSettingsAsync(fullSourceName).ConfigureAwait(false);

            await Task.Delay(500).ConfigureAwait(false);

            _startedProcess = StartWebcamProcess(webcamExePath);
            // Only windows whose owner is this exact process id are hidden, polled for three
            // seconds so windows created late in startup are also caught.
            await HideWebcamWindowsRepeatedlyAsync(_startedProcess.Id, TimeSpan.FromSeconds(3)).ConfigureAwait(false);
        }
        finally
        {
            _operationLock.Release();
        }
    }

    /// <summary>
    /// Unlike StartAsync, this returns quietly once disposed. If the executable cannot be located,
    /// the path stays null and every process matching by name is stopped.
    /// </summary>
    public async Task StopAsync()
    {
        if (_disposed)
        {
            return;
        }

        await _operationLock.WaitAsync().ConfigureAwait(false);
        try
        {
            string? expectedPath = null;
            try
            {
                expectedPath = FindWebcamExecutable();
            }
            catch
            {
                // Webcam.exe bulunamazsa yine de başlayan/kalan Webcam process'lerini kapatmayı deniyoruz.
            }

            await StopAllWebcamProcessesAsync(expectedPath).ConfigureAwait(false);

            _startedProcess?.Dispose();
            _startedProcess = null;
        }
        finally
        {
            _operationLock.Release();
        }
    }

    /// <summary>
    /// Null, empty or whitespace input falls back to the default name. CR and LF become spaces and
    /// runs of spaces collapse to one, so "  Live\r\nShow  " becomes "Live Show"; tabs are left as
    /// they are.
    /// </summary>
    private static string NormalizeStreamName(string streamName)
    {
        string value = streamName?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(value))
        {
            value = "selvabexTV Onair";
        }

        value = value.Replace("\r", " ").Replace("\n", " ").Trim();
        while (value.Contains("  "))
        {
            value = value.Replace("  ", " ");
        }

        return value;
    }

    private static string BuildFullSourceName(string streamName)
    {
        return $"{Environment.MachineName.Trim()} ({streamName})";
    }

    /// <summary>
    /// Resolves to NDI\Application.Network.WebCam.v1.json under the current user's local
    /// application data folder.
    /// </summary>
    private static string GetSettingsFilePath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NDI",
            "Application.Network.WebCam.v1.json");
    }

    /// <summary>
    /// Camera 0 is forced to the given source with AutoConnect on and ShowHelp off. Its gain,
    /// channel and video-mode values are filled only when absent, so existing choices survive.
    /// Cameras 1–3 are ensured, SupData flags are set, and compact JSON is written atomically.
    /// Other top-level keys in an existing file are kept.
    /// </summary>
    private static async Task UpdateWebcamSettingsAsync(string fullSourceName)
    {
        string settingsPath = GetSettingsFilePath();
        Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)
            ?? throw new InvalidOperationException("NDI ayar klasörü belirlenemedi."));

        JsonObject root = await LoadOrCreateSettingsAsync(settingsPath).ConfigureAwait(false);

        // If key "0" exists but is not a JSON object, it is replaced by a fresh default camera.
        JsonObject camera0 = GetOrCreateCameraObject(root, "0", 1080);
        camera0["Source"] = fullSourceName;
        camera0["AutoConnect"] = true;
        camera0["ShowHelp"] = false;

        // A key that is missing or holds JSON null gets the default. Any other existing value is
        // left untouched.
        if (camera0["AudioGain"] == null)
        {
            camera0["AudioGain"] = int.MaxValue;
        }

        if (camera0["AudioChannels"] == null)
        {
            camera0["AudioChannels"] = -1;
        }

        if (camera0["VideoMode"] == null)
        {
            camera0["VideoMode"] = 1080;
        }

        // NDI 6 Tools tarafından normalde gördüğümüz yapıyı korumak için 1,2,3 kamera nesneleri hazır olmalı.
        GetOrCreateCameraObject(root, "1", 720);
        GetOrCreateCameraObject(root, "2", 720);
        GetOrCreateCameraObject(root, "3", 720);

        // A SupData entry that is missing or not an object is replaced by a new empty object
        // before its flags are set.
        JsonObject? supData = root["SupData"] as JsonObject;
        if (supData == null)
        {
            supData = new JsonObject();
            root["SupData"] = supData;
        }

        // Stored as strings, not booleans, matching CreateDefaultSettings.
        supData["IsExpanded"] = "false";
        supData["IsPinned"] = "false";
        supData["SaveState"] = "final";

        var options = new System.Text.Json.JsonSerializerOptions { WriteIndented = false };
        string json = root.ToJsonString(options);

        await WriteSettingsAtomicallyAsync(settingsPath, json).ConfigureAwait(false);
    }

    /// <summary>
    /// A missing file, blank content, a read or parse failure, or JSON that is not an object all
    /// yield defaults. Only read or parse failures first copy the bad file to a .broken_ backup.
    /// JSON that parses to an array, for example, falls through to defaults with no backup.
    /// </summary>
    private static async Task<JsonObject> LoadOrCreateSettingsAsync(string settingsPath)
    {
        if (!File.Exists(settingsPath))
        {
            return CreateDefaultSettings();
        }

        try
        {
            string existingJson = await File.ReadAllTextAsync(settingsPath).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(existingJson))
            {
                return CreateDefaultSettings();
            }

            if (JsonNode.Parse(existingJson) is JsonObject parsed)
            {
                return parsed;
            }
        }
        catch
        {
            // Bozuk JSON varsa backup alıp sağlam yapı yazıyoruz.
            try
            {
                // The timestamp has one-second resolution, and overwrite is false. A second
                // corrupt read within the same second makes Copy throw, and that is swallowed.
                string backupPath = settingsPath + ".broken_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                File.Copy(settingsPath, backupPath, overwrite: false);
            }
            catch
            {
                // Ayarı kurtarmak için bu başarısız olsa da yeni JSON üretmeyi deniyoruz.
            }
        }

        return CreateDefaultSettings();
    }

    private static JsonObject CreateDefaultSettings()
    {
        return new JsonObject
        {
            ["0"] = CreateCameraObject(videoMode: 1080),
            ["1"] = CreateCameraObject(videoMode: 720),
            ["2"] = CreateCameraObject(videoMode: 720),
            ["3"] = CreateCameraObject(videoMode: 720),
            ["SupData"] = new JsonObject
            {
                ["IsExpanded"] = "false",
                ["IsPinned"] = "false",
                ["SaveState"] = "final"
            }
        };
    }

    /// <summary>
    /// Returns the existing object under cameraIndex. If the key is absent or holds a non-object,
    /// it stores and returns a new default camera with the given video mode.
    /// </summary>
    private static JsonObject GetOrCreateCameraObject(JsonObject root, string cameraIndex, int defaultVideoMode)
    {
        if (root[cameraIndex] is JsonObject existing)
        {
            return existing;
        }

        JsonObject camera = CreateCameraObject(defaultVideoMode);
        root[cameraIndex] = camera;
        return camera;
    }

    /// <summary>
    /// Template for one camera entry: empty Source, AudioGain int.MaxValue, AudioChannels -1,
    /// AutoConnect true, ShowHelp false, and the given VideoMode.
    /// </summary>
    private static JsonObject CreateCameraObject(int videoMode)
    {
        return new JsonObject
        {
            ["Source"] = "",
            ["AudioGain"] = int.MaxValue,
            ["AudioChannels"] = -1,
            ["VideoMode"] = videoMode,
            ["AutoConnect"] = true,
            ["ShowHelp"] = false
        };
    }

    /// <summary>
    /// Writes to .tmp first, overwriting any leftover temp file. With an existing target,
    /// File.Replace swaps it in and keeps the old file as .bak. If Replace throws, the old file is
    /// copied to .bak best-effort and the temp is moved over the target. With no target, the temp
    /// is simply moved.
    /// </summary>
    private static async Task WriteSettingsAtomicallyAsync(string settingsPath, string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)
            ?? throw new InvalidOperationException("NDI ayar klasörü belirlenemedi."));

        string tempPath = settingsPath + ".tmp";
        string backupPath = settingsPath + ".bak";

        await File.WriteAllTextAsync(tempPath, json).ConfigureAwait(false);

        if (File.Exists(settingsPath))
        {
            try
            {
                File.Replace(tempPath, settingsPath, backupPath, ignoreMetadataErrors: true);
            }
            catch
            {
                try
                {
                    File.Copy(settingsPath, backupPath, overwrite: true);
                }
                catch
                {
                    // Backup alınamazsa da yeni ayarı yerine koyma işlemini denemeye devam ediyoruz.
                }

                File.Move(tempPath, settingsPath, overwrite: true);
            }
        }
        else
        {
            File.Move(tempPath, settingsPath);
        }
    }

    /// <summary>
    /// Tries four fixed install paths under Program Files and Program Files (x86) in order. It then
    /// recursively searches six vendor folders, returning the first hit, and throws
    /// FileNotFoundException when nothing matches.
    /// </summary>
    private static string FindWebcamExecutable()
    {
        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        string? directPath =
            new[]
            {
                Path.Combine(programFiles, "NDI", "NDI 6 Tools", WebcamProcessName, "Webcam.exe"),
                Path.Combine(programFiles, "NDI", "NDI 6 Tools", "Webcam Input", "Webcam.exe"),
                Path.Combine(programFiles, "NDI", "NDI 6 Tools", "Webcam Input", "NDI Webcam Input.exe"),
                Path.Combine(programFilesX86, "NDI", "NDI 6 Tools", WebcamProcessName, "Webcam.exe")
            }.FirstOrDefault(File.Exists);

        if (!string.IsNullOrWhiteSpace(directPath))
        {
            return directPath;
        }

        string[] searchRoots =
        {
            Path.Combine(programFiles, "NDI"),
            Path.Combine(programFiles, "NDI.tv"),
            Path.Combine(programFiles, "NewTek"),
            Path.Combine(programFilesX86, "NDI"),
            Path.Combine(programFilesX86, "NDI.tv"),
            Path.Combine(programFilesX86, "NewTek")
        };

        foreach (string root in searchRoots)
        {
            string? found = FindWebcamExecutableUnderDirectory(root);
            if (!string.IsNullOrWhiteSpace(found))
            {
                return found;
            }
        }

        throw new FileNotFoundException("NDI 6 Webcam.exe bulunamadı. Beklenen konum: C:\\Program Files\\NDI\\NDI 6 Tools\\Webcam\\Webcam.exe");
    }

    /// <summary>
    /// Returns the first .exe named Webcam.exe, containing "Webcam Input", or lying in a folder
    /// named Webcam; enumeration order decides among several matches. A missing folder, or any I/O
    /// or access error during the lazy enumeration, yields null so the caller moves to the next
    /// root.
    /// </summary>
    private static string? FindWebcamExecutableUnderDirectory(string directory)
    {
        try
        {
            if (!Directory.Exists(directory))
            {
                return null;
            }

            return Directory.EnumerateFiles(directory, "*.exe", SearchOption.AllDirectories)
                .FirstOrDefault(path =>
                {
                    string fileName = Path.GetFileName(path);
                    string parentFolder = Path.GetFileName(Path.GetDirectoryName(path)) ?? "";
                    return fileName.Equals("Webcam.exe", StringComparison.OrdinalIgnoreCase)
                        || fileName.Contains("Webcam Input", StringComparison.OrdinalIgnoreCase)
                        || parentFolder.Equals(WebcamProcessName, StringComparison.OrdinalIgnoreCase);
                });
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Starts the process with its own folder as working directory. A null return from
    /// Process.Start becomes an InvalidOperationException.
    /// </summary>
    private static Process StartWebcamProcess(string webcamExePath)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = webcamExePath,
            WorkingDirectory = Path.GetDirectoryName(webcamExePath) ?? "",
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };

        Process? process = Process.Start(startInfo);
        if (process == null)
        {
            throw new InvalidOperationException("NDI Webcam Input başlatılamadı.");
        }

        return process;
    }

    /// <summary>
    /// Combines both process names. StopAllWebcamProcessesAsync disposes each returned Process
    /// after handling it.
    /// </summary>
    private static Process[] GetRunningWebcamProcesses()
    {
        try
        {
            return Process.GetProcessesByName(WebcamProcessName)
                .Concat(Process.GetProcessesByName("NDI Webcam Input"))
                .ToArray();
        }
        catch
        {
            return Array.Empty<Process>();
        }
    }

    /// <summary>
    /// With an expected path and a readable module path, a process is closed only if both full
    /// paths match case-insensitively; otherwise any process with a matching name is closed. Each
    /// is asked to close its main window and given up to 800 ms, then the whole tree is killed. A
    /// failure on one process does not stop the others.
    /// </summary>
    private static async Task StopAllWebcamProcessesAsync(string? expectedExecutablePath)
    {
        Process[] processes = GetRunningWebcamProcesses();
        foreach (Process process in processes)
        {
            try
            {
                bool shouldClose = true;

                if (!string.IsNullOrWhiteSpace(expectedExecutablePath))
                {
                    try
                    {
                        // An empty module path leaves shouldClose true, the same as when reading
                        // MainModule throws.
                        string actualPath = process.MainModule?.FileName ?? "";
                        if (!string.IsNullOrWhiteSpace(actualPath))
                        {
                            shouldClose = string.Equals(
                                Path.GetFullPath(actualPath),
                                Path.GetFullPath(expectedExecutablePath),
                                StringComparison.OrdinalIgnoreCase);
                        }
                    }
                    catch
                    {
                        // Administrator çalıştırma vb. durumlarda FileName okunamayabilir.
                        // Bu durumda process adı Webcam olan process'i kapatmayı deniyoruz.
                    }
                }

                if (!shouldClose || process.HasExited)
                {
                    continue;
                }

                try
                {
                    process.CloseMainWindow();
                }
                catch
                {
                    // Pencere kapatılamazsa kill ile devam ediyoruz.
                }

                try
                {
                    using var timeout = new CancellationTokenSource(800);
                    await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
                }
                catch
                {
                    // En fazla 800ms bekledikten sonra kill ile devam ediyoruz.
                }

                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                    // Waits without a timeout until the killed process exits.
                    await process.WaitForExitAsync().ConfigureAwait(false);
                }
            }
            catch
            {
                // Tek process kapatılamazsa diğerlerini de kapatmaya çalış
            }
            finally
            {
                process.Dispose();
            }
        }
    }

    /// <summary>
    /// Hides, then sleeps 100 ms, until the deadline, giving about 30 passes for a three-second
    /// duration.
    /// </summary>
    private static async Task HideWebcamWindowsRepeatedlyAsync(int processId, TimeSpan duration)
    {
        DateTime endTime = DateTime.UtcNow.Add(duration);

        while (DateTime.UtcNow < endTime)
        {
            HideAllWindowsForProcess(processId);
            await Task.Delay(100).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Compares each top-level window's owner process id with processId and hides matches.
    /// Returning true from the callback keeps the enumeration going over all windows.
    /// </summary>
    private static void HideAllWindowsForProcess(int processId)
    {
        try
        {
            EnumWindows((windowHandle, _) =>
            {
                GetWindowThreadProcessId(windowHandle, out uint windowProcessId);
                if ((int)windowProcessId == processId)
                {
                    ShowWindow(windowHandle, SW_HIDE);
                }

                return true;
            }, IntPtr.Zero);
        }
        catch
        {
            // Pencere gizleme başarısız olsa bile ana yayın akışını bozmamak için sessizce devam ederiz.
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(NdiWebcamInputService));
        }
    }

    /// <summary>
    /// StopAsync runs synchronously before _disposed is set, because StopAsync returns immediately
    /// once _disposed is true.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        try
        {
            StopAsync().GetAwaiter().GetResult();
        }
        catch
        {
            // Kapatılırken hata olsa da kapanışı sürdürüyoruz.
        }

        _startedProcess?.Dispose();
        _startedProcess = null;
        _operationLock.Dispose();
        _disposed = true;
    }
}
