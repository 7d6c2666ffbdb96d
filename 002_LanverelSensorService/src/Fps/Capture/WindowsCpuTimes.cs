/*
 * Supplies machine and per-process CPU times from kernel32 for OtherProgramsCpu. The machine line
 * comes from GetSystemTimes. The process line comes from GetProcessTimes through one handle kept
 * open for the current pid, reopened when the pid changes and closed by Forget or Dispose.
 */
using System.Runtime.InteropServices;

namespace Lanverel.SensorService.Fps.Capture;

/// <summary>Windows CPU-time source for <see cref="OtherProgramsCpu"/>: GetSystemTimes for the machine line, a process handle opened once per pid and closed on Forget for the process line.</summary>
internal sealed class WindowsCpuTimes : ICpuTimes, IDisposable
{
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const int ErrorAccessDenied = 5;

    /// <summary>
    /// Zero means no handle is open; _handlePid is meaningful only while it is non-zero.
    /// </summary>
    private nint _handle;
    private int _handlePid;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out ulong idleTime, out ulong kernelTime, out ulong userTime);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(nint process, out ulong creation, out ulong exit, out ulong kernel, out ulong user);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    public bool TryMachine(out long busy, out long total)
    {
        busy = total = 0;
        if (!GetSystemTimes(out var idle, out var kernel, out var user))
            return false;
        // kernelTime already includes idle time.
        total = (long)(kernel + user);
        // Idle time is taken out of the total, so busy counts kernel and user work only.
        busy = total - (long)idle;
        return true;
    }

    public long? Process(int pid, out string? reason)
    {
        reason = null;
        // A different pid closes the old handle before opening a new one, so at most one handle is
        // ever open.
        if (_handle == nint.Zero || _handlePid != pid)
        {
            Forget();
            _handle = OpenProcess(ProcessQueryLimitedInformation, false, pid);
            if (_handle == nint.Zero)
            {
                // The error code is read right after OpenProcess fails, before any other call can
                // overwrite it.
                reason = Marshal.GetLastWin32Error() == ErrorAccessDenied ? "access_denied" : "no_reading";
                return null;
            }
            _handlePid = pid;
        }
        if (!GetProcessTimes(_handle, out _, out _, out var kernel, out var user))
        {
            reason = "no_reading";
            return null;
        }
        // Kernel plus user time, in the same 100-nanosecond units as the machine times.
        return (long)(kernel + user);
    }

    /// <summary>Closes the cached process handle.</summary>
    public void Forget()
    {
        if (_handle != nint.Zero)
            CloseHandle(_handle);
        // Zeroed after closing so a second Forget or Dispose never closes the handle again.
        _handle = nint.Zero;
        _handlePid = 0;
    }

    public void Dispose() => Forget();
}
