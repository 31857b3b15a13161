using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace Seamless.Client;

/// <summary>
/// Work areas, DPI and frames: the Win32 measurements of a window's monitor.
/// No placement arithmetic is decided here: only the system's facts, for
/// <see cref="WindowPlacement"/>.
/// </summary>
internal static class MonitorHelper
{
    /// <summary>
    /// With MONITOR_DEFAULTTONEAREST, a window or point that lies outside every screen still gets
    /// the closest monitor instead of none.
    /// </summary>
    private const uint DefaultToNearest = 2; // MONITOR_DEFAULTTONEAREST
    private const int SM_CXSIZEFRAME = 32;
    private const int SM_CYSIZEFRAME = 33;
    private const int SM_CYCAPTION = 4;
    private const int SM_CXPADDEDBORDER = 92;

    [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr h, uint flags);
    [DllImport("user32.dll")] private static extern IntPtr MonitorFromPoint(POINT p, uint flags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfoW(IntPtr mon, ref MONITORINFO info);
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr h, out RECT r);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr h);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] private static extern int GetSystemMetricsForDpi(int index, uint dpi);
    [DllImport("shcore.dll")] private static extern int GetDpiForMonitor(IntPtr mon, int type, out uint x, out uint y);
    [DllImport("user32.dll")] private static extern bool SystemParametersInfoW(uint action, uint param, out RECT r, uint winIni);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);

    public static IntPtr MonitorOfWindow(IntPtr hwnd) => MonitorFromWindow(hwnd, DefaultToNearest);

    public static IntPtr MonitorOfPoint(int x, int y)
        => MonitorFromPoint(new POINT { X = x, Y = y }, DefaultToNearest);

    /// <summary>
    /// Zero when the cursor position cannot be read. WorkArea then falls back to the primary work
    /// area, Bounds to the primary screen, and Dpi to 96.
    /// </summary>
    public static IntPtr MonitorOfCursor()
        => GetCursorPos(out POINT p) ? MonitorOfPoint(p.X, p.Y) : IntPtr.Zero;

    /// <summary>The monitor's work area (without the taskbar), device px.</summary>
    public static PxRect WorkArea(IntPtr monitor)
    {
        // GetMonitorInfoW fails unless cbSize is set before the call.
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        if (monitor != IntPtr.Zero && GetMonitorInfoW(monitor, ref info))
            return new PxRect(info.rcWork.Left, info.rcWork.Top,
                info.rcWork.Right - info.rcWork.Left, info.rcWork.Bottom - info.rcWork.Top);
        // SPI_GETWORKAREA: the primary monitor's work area in device px (SystemParameters is in DIPs).
        SystemParametersInfoW(0x30, 0, out RECT wa, 0);
        return new PxRect(wa.Left, wa.Top, wa.Right - wa.Left, wa.Bottom - wa.Top);
    }

    public static PxRect Bounds(IntPtr monitor)
    {
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        if (monitor != IntPtr.Zero && GetMonitorInfoW(monitor, ref info))
            return new PxRect(info.rcMonitor.Left, info.rcMonitor.Top,
                info.rcMonitor.Right - info.rcMonitor.Left, info.rcMonitor.Bottom - info.rcMonitor.Top);
        // The fallback is the primary screen at origin 0,0, whichever monitor was asked for.
        return new PxRect(0, 0, GetSystemMetrics(0), GetSystemMetrics(1)); // SM_CXSCREEN, SM_CYSCREEN: device px
    }

    public static uint Dpi(IntPtr monitor)
    {
        // This is the effective DPI (type 0), X axis only. A failing HRESULT or a zero value falls
        // back to 96.
        if (monitor == IntPtr.Zero || GetDpiForMonitor(monitor, 0, out uint dx, out _) != 0 || dx <= 0)
            return 96; // no DPI reported: the monitor is taken as 100%
        return dx;
    }

    /// <summary>
    /// The window frame from the system metrics for the monitor's DPI
    /// (GetSystemMetricsForDpi, not fixed values). The top includes the caption.
    /// </summary>
    public static FrameInsets Frame(uint dpi)
    {
        // Example: at 96 DPI, a size frame of 4, a padded border of 4 and a caption of 23 give
        // sides and bottom of 8 px and a top of 31 px. The same metrics grow with the DPI passed
        // in.
        int padded = GetSystemMetricsForDpi(SM_CXPADDEDBORDER, dpi);
        int sizeX = GetSystemMetricsForDpi(SM_CXSIZEFRAME, dpi);
        int sizeY = GetSystemMetricsForDpi(SM_CYSIZEFRAME, dpi);
        int caption = GetSystemMetricsForDpi(SM_CYCAPTION, dpi);
        int side = sizeX + padded;
        // The bottom reuses the side width, since only the top carries the caption.
        int top = sizeY + padded + caption;
        return new FrameInsets(side, top, side, side);
    }

    /// <summary>The window's outer rectangle (GetWindowRect), device px; null when hidden or minimized.</summary>
    public static PxRect? OuterRect(IntPtr hwnd)
    {
        // A minimized window's rectangle is its iconic position, not the place it will be restored
        // to, so it is not reported.
        if (hwnd == IntPtr.Zero || !IsWindowVisible(hwnd) || IsIconic(hwnd)) return null;
        if (!GetWindowRect(hwnd, out RECT r)) return null;
        return new PxRect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
    }

    /// <summary>OuterRect without requiring the window to be visible.</summary>
    public static PxRect? OuterRectAny(IntPtr hwnd)
    {
        // A minimized window still yields its iconic rectangle here.
        if (hwnd == IntPtr.Zero || !GetWindowRect(hwnd, out RECT r)) return null;
        return new PxRect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
    }

    [StructLayout(LayoutKind.Sequential)] private struct MONITORINFO { public int cbSize; public RECT rcMonitor; public RECT rcWork; public uint dwFlags; }
    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] private struct RECT { public int Left, Top, Right, Bottom; }
}
