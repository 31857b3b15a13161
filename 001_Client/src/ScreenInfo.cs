namespace Seamless.Client;

/// <summary>The screen this client reports to the server (the X-Seamless-Screen header).</summary>
public static class ScreenInfo
{
    /// <summary>The work area of the monitor under the cursor, in device pixels ("1920x1040"); null when unknown.</summary>
    public static string? WorkArea()
    {
        var monitor = MonitorHelper.MonitorOfCursor();
        // No monitor under the cursor means the area is unknown, so no header value is reported.
        if (monitor == IntPtr.Zero) return null;
        var area = MonitorHelper.WorkArea(monitor);
        return $"{area.W}x{area.H}";
    }
}
