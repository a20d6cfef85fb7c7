using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CyneVex.Agent;

/// <summary>
/// The process behind the foreground window, for the FPS reading and the dashboard's app name.
/// </summary>
internal static class ForegroundApp
{
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    /// <summary>Id of the foreground window's process; 0 when there is none or the call is not
    /// available.</summary>
    public static int GetPid()
    {
        try
        {
            var hwnd = GetForegroundWindow();
            if (hwnd == 0) return 0;
            GetWindowThreadProcessId(hwnd, out uint pid);
            return (int)pid;
        }
        catch { return 0; }
    }

    /// <summary>Name of the foreground window's process, or null.</summary>
    public static string? Get()
    {
        int pid = GetPid();
        if (pid == 0) return null;
        try { using var p = Process.GetProcessById(pid); return p.ProcessName; }
        catch { return null; }
    }
}
