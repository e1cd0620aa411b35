/*
 * Wraps the Win32 calls from user32, shell32, shcore and powrprof that the game needs. It finds
 * another process's window of class UnityWndClass so it can read or set that window's layered
 * alpha, read window properties stored on it, or post it a message. It also lists monitors with
 * their DPI, and reports taskbar auto-hide, seconds since the last input, a display-required
 * request and full-screen apps. Window lookups enumerate every window under the desktop and match
 * on owning process id plus class name, so each call repeats the search rather than keeping a
 * handle. All members are static and hold no state.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

namespace CaveDive;

/// <summary>
/// The P/Invoke surface.
/// </summary>
internal static class Native
{
    /// <summary>
    /// GWL_EXSTYLE is the only index GetExStyle and SetExStyle pass, so every style read or write
    /// here touches the extended style alone.
    /// </summary>
    public const int GWL_EXSTYLE = -20;
    /// <summary>
    /// These flags are long so they can be OR-ed with the long that GetExStyle returns without
    /// casts.
    /// </summary>
    public const long WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000;
    public static readonly IntPtr HWND_TOPMOST = new(-1), HWND_NOTOPMOST = new(-2);
    public const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10;
    public const int WM_SETTINGCHANGE = 0x1A, WM_DISPLAYCHANGE = 0x7E, WM_DPICHANGED = 0x2E0;
    private const uint WM_CLOSE = 0x10;
    public const int SPI_SETWORKAREA = 0x2F;

    private const uint ABM_GETSTATE = 0x4;
    private const long ABS_AUTOHIDE = 0x1;
    private const uint MONITORINFOF_PRIMARY = 0x1;

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor, rcWork;
        public uint dwFlags;
        /// <summary>
        /// The 32-character Device field gives the extended MONITORINFOEX layout; because Monitors
        /// sets cbSize from Marshal.SizeOf, Windows sees the larger size and fills in the device
        /// name as well.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Device;
        public readonly bool IsPrimary => (dwFlags & MONITORINFOF_PRIMARY) != 0;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct APPBARDATA { public int cbSize; public nint hWnd; public uint uCallbackMessage, uEdge; public RECT rc; public nint lParam; }

    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO { public uint cbSize; public uint dwTime; }

    public const int VK_LBUTTON = 0x01;
    public const int VK_SHIFT = 0x10, VK_LEFT = 0x25, VK_UP = 0x26, VK_RIGHT = 0x27, VK_DOWN = 0x28;
    public const int VK_A = 0x41, VK_D = 0x44, VK_S = 0x53, VK_W = 0x57;
    /// <summary>
    /// The enumeration calls run these callbacks only while they are executing, so local lambdas
    /// passed to them need no stored reference to stay alive.
    /// </summary>
    private delegate bool EnumProc(nint h, nint l);
    private delegate bool MonitorEnumProc(nint monitor, nint hdc, nint rect, nint data);

    [DllImport("user32.dll")] private static extern bool EnumChildWindows(nint parent, EnumProc proc, nint l);
    [DllImport("user32.dll")] private static extern nint GetDesktopWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint h, out uint pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(nint h, StringBuilder s, int n);
    [DllImport("user32.dll")] private static extern bool PostMessage(nint h, uint msg, nint w, nint l);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern nint GetWindowLongPtr64(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] private static extern int GetWindowLong32(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] private static extern nint SetWindowLongPtr64(nint hwnd, int index, nint value);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")] private static extern int SetWindowLong32(nint hwnd, int index, int value);
    [DllImport("user32.dll")] public static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT point);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")] public static extern bool GetWindowRect(nint hwnd, out RECT rect);
    [DllImport("user32.dll")] public static extern uint GetDpiForWindow(nint hwnd);
    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")] private static extern bool GetMonitorInfo(nint monitor, ref MONITORINFO info);
    [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc proc, nint data);
    [DllImport("shcore.dll")] private static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);
    [DllImport("shell32.dll")] private static extern nint SHAppBarMessage(uint message, ref APPBARDATA data);
    // The cheap answer to "is something full-screen", without enumerating processes.
    [DllImport("shell32.dll")] private static extern int SHQueryUserNotificationState(out int state);
    [DllImport("user32.dll")] private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);
    [DllImport("powrprof.dll")] private static extern uint CallNtPowerInformation(int level, nint input, uint inputSize, out uint output, uint outputSize);

    /// <summary>
    /// Closes the windows of one specific Unity process.
    /// </summary>
    public static void CloseUnityWindows(int pid)
    {
        // The callback always returns true, so every matching window of the process gets the
        // message, unlike UnityWindow, which stops at the first match.
        EnumChildWindows(GetDesktopWindow(), (h, _) =>
        {
            GetWindowThreadProcessId(h, out var owner);
            if (owner != pid) return true;
            // A 64-character buffer is enough to compare against the class name; a longer name is
            // cut short and simply fails to match.
            var name = new StringBuilder(64);
            GetClassName(h, name, 64);
            if (name.ToString() == "UnityWndClass")
                PostMessage(h, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
            return true;
        }, IntPtr.Zero);
    }

    /// <summary>
    /// The tank's opacity as the OS sees it, 0-255, or -1 when there is no tank window.
    /// </summary>
    public static int UnityWindowAlpha(int pid)
    {
        var hwnd = UnityWindow(pid);
        if (hwnd == IntPtr.Zero) return -1;
        // The alpha is returned only when the window has WS_EX_LAYERED and its attributes can be
        // read; a window without the layered style, or a failed read, reports 0.
        return (GetExStyle(hwnd) & WS_EX_LAYERED) != 0 && GetLayeredWindowAttributes(hwnd, out _, out var a, out _) ? a : 0;
    }

    /// <summary>
    /// This stays an int but is compared against the long from GetExStyle; 0x00080000 has no sign
    /// bit, so widening doesn't change it.
    /// </summary>
    private const int WS_EX_LAYERED = 0x00080000;
    private const int LWA_ALPHA = 0x02;

    [DllImport("user32.dll")] private static extern bool GetLayeredWindowAttributes(nint h, out uint key, out byte alpha, out uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint GetProp(nint h, string name);
    [DllImport("user32.dll")] private static extern bool SetLayeredWindowAttributes(nint h, uint key, byte alpha, uint flags);

    /// <summary>
    /// The value the tank publishes while the reef is leaving, minus one, or -1 if there is no tank window.
    /// </summary>
    public static int ReefLeaving(int pid)
    {
        var hwnd = UnityWindow(pid);
        // GetProp returns zero for a property that isn't set, so an unset property also comes out
        // as -1, the same as no window; a stored 1 reads as 0.
        return hwnd == IntPtr.Zero ? -1 : (int)GetProp(hwnd, "CaveDiveReefLeaving") - 1;
    }

    /// <summary>
    /// Makes the tank layered, non-activating and fully transparent. Returns true when the reef
    /// has already taken the window over, false otherwise.
    /// </summary>
    public static bool ConcealUnityWindow(int pid)
    {
        var hwnd = UnityWindow(pid);
        if (hwnd == IntPtr.Zero) return false;
        // Once the window carries CaveDiveReefAttached, its style is left alone and true is
        // returned.
        if (GetProp(hwnd, "CaveDiveReefAttached") != IntPtr.Zero) return true;
        var style = GetExStyle(hwnd);
        // Only a window not yet layered is changed, so repeat calls don't reset an alpha set
        // elsewhere; a window that is already layered keeps its alpha and the call still returns
        // false.
        if ((style & WS_EX_LAYERED) == 0)
        {
            SetExStyle(hwnd, style | WS_EX_LAYERED | WS_EX_NOACTIVATE);
            // Alpha 0 with LWA_ALPHA makes the whole window invisible while it keeps running.
            SetLayeredWindowAttributes(hwnd, 0, 0, LWA_ALPHA);
        }
        return false;
    }

    private static nint UnityWindow(int pid)
    {
        var found = IntPtr.Zero;
        // Returning false from the callback stops the enumeration, so found holds the first match
        // in enumeration order, or zero if none matched.
        EnumChildWindows(GetDesktopWindow(), (h, _) =>
        {
            GetWindowThreadProcessId(h, out var owner);
            if (owner != pid) return true;
            var name = new StringBuilder(64);
            GetClassName(h, name, 64);
            if (name.ToString() != "UnityWndClass") return true;
            found = h;
            return false;
        }, IntPtr.Zero);
        return found;
    }

    /// <summary>
    /// 32-bit user32 exports only GetWindowLongW and SetWindowLongW, so the pointer size picks the
    /// entry point; the 32-bit read widens its int to long.
    /// </summary>
    public static long GetExStyle(nint hwnd)
        => IntPtr.Size == 8 ? GetWindowLongPtr64(hwnd, GWL_EXSTYLE).ToInt64() : GetWindowLong32(hwnd, GWL_EXSTYLE);

    public static void SetExStyle(nint hwnd, long value)
    {
        if (IntPtr.Size == 8) SetWindowLongPtr64(hwnd, GWL_EXSTYLE, new IntPtr(value));
        else SetWindowLong32(hwnd, GWL_EXSTYLE, (int)value);
    }

    /// <summary>
    /// The high bit of GetAsyncKeyState is set while the key is down at the moment of the call.
    /// </summary>
    public static bool Down(int key) => (GetAsyncKeyState(key) & 0x8000) != 0;

    /// <summary>All monitors, left to right, then top to bottom.</summary>
    public static List<(nint Handle, MONITORINFO Info)> Monitors()
    {
        var list = new List<(nint Handle, MONITORINFO Info)>();
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (monitor, _, _, _) =>
        {
            // cbSize must be set before GetMonitorInfo; a monitor whose info can't be read is left
            // out of the list.
            var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            if (GetMonitorInfo(monitor, ref info)) list.Add((monitor, info));
            return true;
        }, IntPtr.Zero);
        // Monitors at x -1920 and x 0 come out with the -1920 one first; two monitors sharing a
        // Left edge are ordered by Top.
        return list.OrderBy(m => m.Info.rcMonitor.Left).ThenBy(m => m.Info.rcMonitor.Top).ToList();
    }

    /// <summary>The monitor's effective DPI, 96 if it can't be read.</summary>
    public static uint Dpi(nint monitor)
        => GetDpiForMonitor(monitor, 0, out var x, out _) != 0 ? 96 : x;

    public static bool TaskbarAutoHides()
    {
        // Only cbSize is filled in; ABM_GETSTATE returns the taskbar's state bits, and only
        // ABS_AUTOHIDE is tested.
        var data = new APPBARDATA { cbSize = Marshal.SizeOf<APPBARDATA>() };
        return (SHAppBarMessage(ABM_GETSTATE, ref data) & ABS_AUTOHIDE) != 0;
    }

    public static double IdleSeconds()
    {
        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        // A failed query counts as no idle time.
        if (!GetLastInputInfo(ref info)) return 0;
        // The int subtraction wraps and the uint cast keeps the difference right across tick-count
        // rollover: TickCount -2147483600 minus dwTime 2147483600 wraps to 96, giving 0.096 s.
        return (uint)(Environment.TickCount - (int)info.dwTime) / 1000d;
    }

    /// <summary>Whether some program asks for the display to stay on (SystemExecutionState, ES_DISPLAY_REQUIRED).</summary>
    public static bool ScreenKeptOn()
        => CallNtPowerInformation(16, IntPtr.Zero, 0, out var state, 4) == 0 && (state & 2) != 0;

    /// <summary>Busy, full-screen Direct3D or presentation mode.</summary>
    public static bool FullScreenAppRunning()
        => SHQueryUserNotificationState(out var state) == 0 && state is >= 2 and <= 4;
}
