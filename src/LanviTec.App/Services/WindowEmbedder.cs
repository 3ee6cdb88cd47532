/*
 * Finds top-level windows that belong to a process whose name contains "engine", and moves them
 * into WinForms panels through user32 calls. Every search walks all top-level windows with
 * EnumWindows and keeps only candidates. A candidate must come from an executable under the
 * application's base directory, must not be a console window or have "terminal" in its title, and
 * must not be in a process-wide set of handles the caller has marked as protected. Channel lookups
 * look for the channel number in the window title and reject a match when more digits follow it.
 * EmbedWindow records the old parent and style, makes the window a borderless child sized to the
 * panel, and returns that record so DetachWindow can restore the window as a framed top-level
 * window.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using WinForms = System.Windows.Forms;

namespace LanviTec.App.Services;

public static class WindowEmbedder
{
    /// <summary>
    /// Callback for EnumWindows: returning true moves on to the next top-level window and returning
    /// false stops the walk. The single-result finders use false to stop at their first match.
    /// </summary>
    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    /// <summary>
    /// EnumWindows visits top-level windows only, so a window already re-parented into a panel is
    /// no longer seen by the finders below.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "EnumWindows")]
    private static extern bool EnumWindows(EnumWindowsProc enumProc, IntPtr lParam);

    [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr hWnd, StringBuilder className, int count);

    [DllImport("user32.dll", EntryPoint = "GetWindowText", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetWindowText(
        IntPtr hWnd,
        StringBuilder text,
        int count);

    [DllImport("user32.dll", EntryPoint = "GetWindowTextLength", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetWindowTextLength(IntPtr hWnd);

    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(
        IntPtr hWnd,
        out uint processId);

    [DllImport("user32.dll", EntryPoint = "SetParent")]
    private static extern IntPtr SetParent(
        IntPtr hWndChild,
        IntPtr hWndNewParent);

    [DllImport("user32.dll", EntryPoint = "GetParent")]
    private static extern IntPtr GetParent(
        IntPtr hWnd);

    /// <summary>
    /// Two entry points are needed because 32-bit user32 exports only GetWindowLong and
    /// SetWindowLong, while 64-bit code uses the Ptr variants. The GetWindowLongPtr and
    /// SetWindowLongPtr wrappers below pick one by IntPtr.Size.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
    private static extern IntPtr GetWindowLongPtr64(
        IntPtr hWnd,
        int nIndex);

    [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
    private static extern IntPtr GetWindowLongPtr32(
        IntPtr hWnd,
        int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
    private static extern IntPtr SetWindowLongPtr64(
        IntPtr hWnd,
        int nIndex,
        IntPtr dwNewLong);

    [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
    private static extern IntPtr SetWindowLongPtr32(
        IntPtr hWnd,
        int nIndex,
        IntPtr dwNewLong);

    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(
        IntPtr hWnd,
        IntPtr hWndInsertAfter,
        int x,
        int y,
        int cx,
        int cy,
        uint flags);

    [DllImport("user32.dll", EntryPoint = "ShowWindow")]
    private static extern bool ShowWindow(
        IntPtr hWnd,
        int nCmdShow);

    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll", EntryPoint = "IsWindow")]
    private static extern bool IsWindow(IntPtr hWnd);

    /// <summary>
    /// These are the standard Win32 values. The WS_ flags are held as long so they can be combined
    /// with, and masked out of, the 64-bit style value read through GetWindowLongPtr.
    /// </summary>
    private const int GWL_STYLE = -16;

    private const long WS_CHILD = 0x40000000;
    private const long WS_VISIBLE = 0x10000000;

    private const long WS_CAPTION = 0x00C00000;
    private const long WS_THICKFRAME = 0x00040000;
    private const long WS_MINIMIZEBOX = 0x00020000;
    private const long WS_MAXIMIZEBOX = 0x00010000;
    private const long WS_SYSMENU = 0x00080000;
    /// <summary>
    /// Same bits as the Win32 overlapped-window style, whose WS_OVERLAPPED part is zero.
    /// DetachWindow uses it when no original style was recorded.
    /// </summary>
    private const long WS_OVERLAPPEDWINDOW =
        WS_CAPTION |
        WS_THICKFRAME |
        WS_MINIMIZEBOX |
        WS_MAXIMIZEBOX |
        WS_SYSMENU;

    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_FRAMECHANGED = 0x0020;
    private const uint SWP_SHOWWINDOW = 0x0040;

    private const int SW_HIDE = 0;
    private const int SW_SHOW = 5;
    /// <summary>
    /// SW_SHOWNA shows a window without activating it, so embedding or re-showing a window does not
    /// take focus from the host form.
    /// </summary>
    private const int SW_SHOWNA = 8;
    private const int SW_MINIMIZE = 6;
    private const int SW_RESTORE = 9;
    private const uint SWP_NOACTIVATE = 0x0010;

    /// <summary>
    /// Holds handles that every finder and HideAllEngineScreenWindows skip. The set is shared
    /// process-wide, and every access locks on the set itself.
    /// </summary>
    private static readonly HashSet<IntPtr> ProtectedWindows = new();

    /// <summary>
    /// Adding a handle that is already present changes nothing, and UnprotectWindow on a handle
    /// that is not in the set does nothing.
    /// </summary>
    public static void ProtectWindow(IntPtr hWnd)
    {
        lock (ProtectedWindows)
        {
            ProtectedWindows.Add(hWnd);
        }
    }

    public static void UnprotectWindow(IntPtr hWnd)
    {
        lock (ProtectedWindows)
        {
            ProtectedWindows.Remove(hWnd);
        }
    }

    /// <summary>
    /// Returns true when the executable path lies under this application's base directory, compared
    /// case-insensitively. It also returns true when the path is empty or reading MainModule
    /// throws, so such processes are not filtered out here. With base directory C:\App\,
    /// C:\App\bin\engine.exe passes and C:\Tools\engine.exe does not.
    /// </summary>
    private static bool IsOwnRuntimeProcess(Process process)
    {
        try
        {
            var fileName = process.MainModule?.FileName;
            if (string.IsNullOrEmpty(fileName))
                return true;

            return fileName.StartsWith(AppContext.BaseDirectory, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return true;
        }
    }

    private static bool IsProtected(IntPtr hWnd)
    {
        lock (ProtectedWindows)
        {
            return ProtectedWindows.Contains(hWnd);
        }
    }

    /// <summary>
    /// Prefers the window whose title matches channel 1. Otherwise it takes the first candidate
    /// EnumWindows reports, whatever its title, or IntPtr.Zero if there is none.
    /// </summary>
    public static IntPtr FindEngineScreenWindow()
    {
        IntPtr channel1 = FindEngineScreenWindowByChannel(1);
        if (channel1 != IntPtr.Zero)
            return channel1;

        // EnumWindows runs the callback synchronously, so foundHandle is final by the time the
        // call returns.
        IntPtr foundHandle = IntPtr.Zero;

        EnumWindows((hWnd, lParam) =>
        {
            if (!IsValidEngineScreenWindow(hWnd))
                return true;

            foundHandle = hWnd;
            return false;
        }, IntPtr.Zero);

        return foundHandle;
    }

    /// <summary>
    /// Returns the first candidate whose title carries the channel number and stops the walk there;
    /// returns IntPtr.Zero if there is none.
    /// </summary>
    public static IntPtr FindEngineScreenWindowByChannel(int channel)
    {
        IntPtr foundHandle = IntPtr.Zero;

        EnumWindows((hWnd, lParam) =>
        {
            if (!IsValidEngineScreenWindow(hWnd))
                return true;

            if (IsScreenWindowTitleForChannel(GetWindowTitle(hWnd), channel))
            {
                foundHandle = hWnd;
                return false;
            }

            return true;
        }, IntPtr.Zero);

        return foundHandle;
    }

    /// <summary>
    /// Uses the same matching as FindEngineScreenWindowByChannel but collects every match; the list
    /// is empty when nothing matches.
    /// </summary>
    public static List<IntPtr> FindEngineScreenWindowsByChannel(int channel)
    {
        var found = new List<IntPtr>();

        EnumWindows((hWnd, lParam) =>
        {
            if (!IsValidEngineScreenWindow(hWnd))
                return true;

            if (IsScreenWindowTitleForChannel(GetWindowTitle(hWnd), channel))
                found.Add(hWnd);

            return true;
        }, IntPtr.Zero);

        return found;
    }

    public static bool WindowExists(IntPtr hWnd)
        => hWnd != IntPtr.Zero && IsWindow(hWnd);
    /// <summary>
    /// The text is matched with ContainsChannelNeedle, so it must occur (ignoring case) with no
    /// digit right after it. "[1" finds a title containing "[1|" but not one containing only
    /// "[12|". Null or whitespace text returns IntPtr.Zero without walking any windows.
    /// </summary>
    public static IntPtr FindEngineScreenWindowByTitle(
    string titleContains)
    {
        IntPtr foundHandle = IntPtr.Zero;

        if (string.IsNullOrWhiteSpace(titleContains))
            return IntPtr.Zero;

        EnumWindows((hWnd, lParam) =>
        {
            if (!IsValidEngineScreenWindow(hWnd))
                return true;

            var title = GetWindowTitle(hWnd);

            if (ContainsChannelNeedle(
                title,
                titleContains))
            {
                foundHandle = hWnd;
                return false;
            }

            return true;
        }, IntPtr.Zero);

        return foundHandle;
    }

    /// <summary>
    /// Builds one "process | class | title" line for each visible window of a process whose name
    /// contains "engine". Unlike the candidate filter, it ignores the protected set, the
    /// base-directory check and the console and title exclusions, so it can list windows the
    /// finders skip.
    /// </summary>
    public static string GetVisibleEngineWindowTitles()
    {
        var result = new StringBuilder();

        EnumWindows((hWnd, lParam) =>
        {
            if (!IsWindowVisible(hWnd))
                return true;

            GetWindowThreadProcessId(hWnd, out uint processId);

            if (processId == 0)
                return true;

            Process process;

            try
            {
                process = Process.GetProcessById((int)processId);
            }
            catch
            {
                return true;
            }

            if (!process.ProcessName.Contains("engine", StringComparison.OrdinalIgnoreCase))
                return true;

            var title = GetWindowTitle(hWnd);
            var className = GetWindowClassName(hWnd);

            result.AppendLine($"{process.ProcessName} | {className} | {title}");

            return true;
        }, IntPtr.Zero);

        return result.ToString();
    }

    /// <summary>
    /// The current parent and style are read before anything changes, so DetachWindow can restore
    /// them from the returned info. The window is hidden while it is re-parented and restyled,
    /// sized to the panel, then shown without being activated. Throws InvalidOperationException for
    /// a zero child handle or a panel without a handle.
    /// </summary>
    public static EmbeddedWindowInfo EmbedWindow(
        IntPtr childWindowHandle,
        WinForms.Panel hostPanel)
    {
        if (childWindowHandle == IntPtr.Zero)
            throw new InvalidOperationException("Gömülecek pencere bulunamadı.");

        if (hostPanel.Handle == IntPtr.Zero)
            throw new InvalidOperationException("Host panel handle alınamadı.");

        var oldParentHandle =
            GetParent(childWindowHandle);

        var oldStyle =
            GetWindowLongPtr(
                childWindowHandle,
                GWL_STYLE).ToInt64();

        ShowWindow(
            childWindowHandle,
            SW_HIDE);

        SetParent(
            childWindowHandle,
            hostPanel.Handle);

        // The caption, sizing frame and title-bar buttons are cleared and WS_CHILD is set, so the
        // window draws as a borderless child clipped to the panel instead of as a framed top-level
        // window.
        var newStyle = oldStyle;

        newStyle &= ~WS_CAPTION;
        newStyle &= ~WS_THICKFRAME;
        newStyle &= ~WS_MINIMIZEBOX;
        newStyle &= ~WS_MAXIMIZEBOX;
        newStyle &= ~WS_SYSMENU;

        newStyle |= WS_CHILD;
        newStyle |= WS_VISIBLE;

        SetWindowLongPtr(
            childWindowHandle,
            GWL_STYLE,
            new IntPtr(newStyle));

        // Sizing happens while the window is still hidden, so it appears at the panel's size when
        // SW_SHOWNA runs.
        ResizeEmbeddedWindow(
            childWindowHandle,
            hostPanel);

        ShowWindow(
            childWindowHandle,
            SW_SHOWNA);

        // Each call adds another Resize handler and none is ever removed. A handler whose child is
        // no longer in this panel does nothing.
        hostPanel.Resize += (_, _) =>
        {
            if (!IsWindowEmbeddedInPanel(childWindowHandle, hostPanel))
                return;

            ResizeEmbeddedWindow(
                childWindowHandle,
                hostPanel);
        };

        // OldStyle is the full style value from before embedding; DetachWindow treats 0 as no
        // recorded style.
        return new EmbeddedWindowInfo
        {
            WindowHandle = childWindowHandle,
            OldParentHandle = oldParentHandle,
            OldStyle = oldStyle
        };
    }

    public static void HideWindow(IntPtr windowHandle)
    {
        if (windowHandle == IntPtr.Zero)
            return;

        ShowWindow(windowHandle, SW_HIDE);
    }

    /// <summary>
    /// Uses SW_SHOWNA like EmbedWindow, so showing does not activate the window. HideWindow and
    /// MinimizeWindow likewise ignore a zero handle.
    /// </summary>
    public static void ShowWindowInsideHost(IntPtr windowHandle)
    {
        if (windowHandle == IntPtr.Zero)
            return;

        ShowWindow(windowHandle, SW_SHOWNA);
    }

    public static void MinimizeWindow(IntPtr windowHandle)
    {
        if (windowHandle == IntPtr.Zero)
            return;

        ShowWindow(windowHandle, SW_MINIMIZE);
    }

    /// <summary>
    /// When EnginePreviewWindow.Enabled is set, the handle comes from
    /// EnginePreviewWindow.ForChannel instead of from a title search.
    /// </summary>
    public static IntPtr FindPreviewWindowByChannel(int channel)
    {
        if (EnginePreviewWindow.Enabled)
            return EnginePreviewWindow.ForChannel(channel).Handle;

        return FindEngineScreenWindowByChannel(channel);
    }

    /// <summary>
    /// Only the first matching window is hidden, whereas HideAllEngineScreenWindows hides every
    /// visible candidate whatever its channel.
    /// </summary>
    public static void HideEngineScreenWindowByChannel(int channel)
    {
        IntPtr handle = FindEngineScreenWindowByChannel(channel);

        if (handle != IntPtr.Zero)
            ShowWindow(handle, SW_HIDE);
    }

    public static void HideAllEngineScreenWindows()
    {
        EnumWindows((hWnd, lParam) =>
        {
            if (!IsEngineScreenWindowCandidate(hWnd, requireVisible: true))
                return true;

            ShowWindow(hWnd, SW_HIDE);

            return true;
        }, IntPtr.Zero);
    }

    /// <summary>
    /// Reverses EmbedWindow: restores the recorded parent and style, then places the window at
    /// 100,100 with a 960x540 size, shows it and brings it to the foreground. A null info or a zero
    /// handle does nothing.
    /// </summary>
    public static void DetachWindow(
        EmbeddedWindowInfo info)
    {
        if (info == null)
            return;

        if (info.WindowHandle == IntPtr.Zero)
            return;

        SetParent(
            info.WindowHandle,
            info.OldParentHandle);

        long restoredStyle = info.OldStyle;

        // An OldStyle of 0 is replaced with a framed, visible top-level style, so the window is
        // not restored with an empty style.
        if (restoredStyle == 0)
        {
            restoredStyle =
                WS_OVERLAPPEDWINDOW | WS_VISIBLE;
        }

        SetWindowLongPtr(
            info.WindowHandle,
            GWL_STYLE,
            new IntPtr(restoredStyle));

        // SWP_FRAMECHANGED makes Windows recalculate the frame after the style change, so the
        // restored caption and border are applied together with the new position.
        SetWindowPos(
            info.WindowHandle,
            IntPtr.Zero,
            100,
            100,
            960,
            540,
            SWP_NOZORDER | SWP_FRAMECHANGED | SWP_SHOWWINDOW);

        ShowWindow(
            info.WindowHandle,
            SW_SHOW);

        SetForegroundWindow(
            info.WindowHandle);
    }

    private static bool IsValidEngineScreenWindow(IntPtr hWnd)
        => IsEngineScreenWindowCandidate(hWnd, requireVisible: false);

    /// <summary>
    /// Rejects, in this order: protected handles, hidden windows when requireVisible is set,
    /// windows with no process id or whose process cannot be found, processes whose name lacks
    /// "engine", executables outside the base directory, console windows and titles containing
    /// "terminal". A visible window of C:\App\engine.exe (base directory C:\App\) titled "Screen
    /// consumer [1|1080i5000]" passes every test.
    /// </summary>
    private static bool IsEngineScreenWindowCandidate(IntPtr hWnd, bool requireVisible)
    {
        if (IsProtected(hWnd))
            return false;

        if (requireVisible && !IsWindowVisible(hWnd))
            return false;

        GetWindowThreadProcessId(
            hWnd,
            out uint processId);

        if (processId == 0)
            return false;

        Process process;

        try
        {
            process = Process.GetProcessById(
                (int)processId);
        }
        catch
        {
            return false;
        }

        if (!process.ProcessName.Contains(
            "engine",
            StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!IsOwnRuntimeProcess(process))
            return false;

        var className = GetWindowClassName(hWnd);

        if (className.Equals(
            "ConsoleWindowClass",
            StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var title = GetWindowTitle(hWnd);

        var blockedTerms = new[]
        {
            "terminal"
        };

        if (blockedTerms.Any(term =>
                title.Contains(
                    term,
                    StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        return true;
    }

    /// <summary>Engine Screen pencere başlıkları: "selvabex Ekran [1|SD 576i5000]" veya geriye dönük Caspar.</summary>
    private static bool IsScreenWindowTitleForChannel(string title, int channel)
    {
        if (string.IsNullOrWhiteSpace(title))
            return false;

        // Prefix match on "[n" without the closing bracket. A digit right after n is rejected, so
        // channel 1 does not match titles for channels 10 to 19. The "channel n" forms are checked
        // the same way.
        var needles = new[]
        {
            $"selvabex Ekran [{channel}",
            $"Screen consumer [{channel}",
            $"Screen Consumer [{channel}",
            $"consumer [{channel}",
            $"Consumer [{channel}",
            $"channel {channel}",
            $"Channel {channel}"
        };

        // One matching needle is enough. For channel 2, "Screen consumer [2|1080i5000]" matches
        // through "consumer [2", while a title containing only "Channel 20" does not, because a
        // digit follows "Channel 2".
        return needles.Any(n => ContainsChannelNeedle(title, n));
    }

    /// <summary>
    /// Checks each occurrence in turn, not only the first. With needle "channel 1" in "channel 12,
    /// channel 1", the hit at 0 is followed by '2' and is skipped. The search restarts one
    /// character later and finds the second hit at the end of the title, where end equals the
    /// length, so the result is true.
    /// </summary>
    private static bool ContainsChannelNeedle(string title, string needle)
    {
        int index = title.IndexOf(needle, StringComparison.OrdinalIgnoreCase);
        while (index >= 0)
        {
            int end = index + needle.Length;
            // A hit at the very end of the title counts too, since nothing follows it.
            if (end >= title.Length || !char.IsDigit(title[end]))
                return true;
            index = title.IndexOf(needle, index + 1, StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    /// <summary>
    /// Places the child at 0,0 inside the panel with the panel's Width and Height; a zero handle or
    /// a disposed panel is ignored.
    /// </summary>
    private static void ResizeEmbeddedWindow(
        IntPtr childWindowHandle,
        WinForms.Panel hostPanel)
    {
        if (childWindowHandle == IntPtr.Zero)
            return;

        if (hostPanel.IsDisposed)
            return;

        SetWindowPos(
            childWindowHandle,
            IntPtr.Zero,
            0,
            0,
            hostPanel.Width,
            hostPanel.Height,
            SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
    }

    /// <summary>
    /// Class names longer than 255 characters are cut to fit the 256-character buffer, which
    /// includes the terminating null.
    /// </summary>
    private static string GetWindowClassName(IntPtr hWnd)
    {
        var className = new StringBuilder(256);
        GetClassName(hWnd, className, className.Capacity);
        return className.ToString();
    }

    private static string GetWindowTitle(IntPtr hWnd)
    {
        // GetWindowTextLength does not count the terminating null, hence the +1 buffer. A window
        // with no title gives an empty string, and a title that grows between the two calls is cut
        // to the buffer size.
        int length =
            GetWindowTextLength(hWnd);

        if (length <= 0)
            return "";

        var builder =
            new StringBuilder(length + 1);

        GetWindowText(
            hWnd,
            builder,
            builder.Capacity);

        return builder.ToString();
    }

    /// <summary>
    /// IntPtr.Size is 8 in a 64-bit process, which selects the Ptr export; otherwise the
    /// GetWindowLong entry point is used, and SetWindowLongPtr below chooses the same way.
    /// </summary>
    private static IntPtr GetWindowLongPtr(
        IntPtr hWnd,
        int nIndex)
    {
        if (IntPtr.Size == 8)
        {
            return GetWindowLongPtr64(
                hWnd,
                nIndex);
        }

        return GetWindowLongPtr32(
            hWnd,
            nIndex);
    }

    private static IntPtr SetWindowLongPtr(
        IntPtr hWnd,
        int nIndex,
        IntPtr dwNewLong)
    {
        if (IntPtr.Size == 8)
        {
            return SetWindowLongPtr64(
                hWnd,
                nIndex,
                dwNewLong);
        }

        return SetWindowLongPtr32(
            hWnd,
            nIndex,
            dwNewLong);
    }
    /// <summary>
    /// Pencere hâlâ geçerli mi.
    /// </summary>
    public static bool IsWindowAlive(IntPtr hWnd)
    {
        if (hWnd == IntPtr.Zero)
            return false;

        return IsWindow(hWnd);
    }

    /// <summary>
    /// Harici preview penceresi ilgili host panel içinde mi.
    /// </summary>
    public static bool IsWindowEmbeddedInPanel(IntPtr hWnd, WinForms.Panel? hostPanel)
    {
        // True only when the window's direct parent is the panel itself. A window nested deeper
        // inside the panel, or one returned to its old parent by DetachWindow, gives false.
        if (hWnd == IntPtr.Zero)
            return false;

        if (hostPanel == null || hostPanel.Handle == IntPtr.Zero)
            return false;

        if (!IsWindow(hWnd))
            return false;

        IntPtr parent = GetParent(hWnd);

        return parent == hostPanel.Handle;
    }
}
