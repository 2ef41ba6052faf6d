using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Buffer.Windows;

/// <summary>
/// Identifies a target window by handle, owning thread and process, process
/// start time and window class, so it can be re-verified before paste.
/// </summary>
public sealed record WindowIdentity(nint Handle, uint ProcessId, uint ThreadId, long ProcessStartedUtcTicks, string ClassName = "")
{
    public static WindowIdentity Empty { get; } = new(0, 0, 0, 0);
    [DllImport("user32.dll")] internal static extern nint GetForegroundWindow();
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint window, StringBuilder name, int capacity);
    [DllImport("user32.dll")] private static extern bool IsWindow(nint window);

    /// <summary>
    /// Captures the window receiving input now.
    /// </summary>
    public static WindowIdentity CaptureForeground()
    {
        return Capture(GetForegroundWindow());
    }

    public static WindowIdentity Capture(nint window)
    {
        // A zero or destroyed handle yields Empty, whose zero handle makes IsCurrent always return
        // false.
        if (window == 0 || !IsWindow(window)) return Empty;
        var thread = GetWindowThreadProcessId(window, out var pid);
        // IsCurrent reads with the same 256-character buffer, so a class name cut short here still
        // compares equal.
        var name = new StringBuilder(256);
        GetClassName(window, name, name.Capacity);
        return new(window, pid, thread, Started(pid), name.ToString());
    }

    public bool IsCurrent()
    {
        if (Handle == 0 || ProcessId == 0 || !IsWindow(Handle)) return false;
        var thread = GetWindowThreadProcessId(Handle, out var pid);
        // A handle value now owned by another thread or process counts as a different window.
        if (thread != ThreadId || pid != ProcessId) return false;
        // A start time of 0 skips this check, so a process ID reused after the lookup failed goes
        // unnoticed.
        if (ProcessStartedUtcTicks != 0 && Started(pid) != ProcessStartedUtcTicks) return false;
        var name = new StringBuilder(256); GetClassName(Handle, name, name.Capacity);
        return string.Equals(name.ToString(), ClassName, StringComparison.Ordinal);
    }

    private static long Started(uint process)
    {
        try
        {
            // The checked cast turns an ID above int.MaxValue into an OverflowException, which
            // yields 0.
            using var p = Process.GetProcessById(checked((int)process));
            return p.StartTime.ToUniversalTime().Ticks;
        }
        // The process can disappear between our foreground sample and this
        // query. Treat it as changed identity, never as a capture failure.
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or
            System.ComponentModel.Win32Exception or OverflowException) { return 0; }
    }
}
