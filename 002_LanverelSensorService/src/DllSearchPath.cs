/*
 * Narrows where the process looks for DLLs named without a path to the application folder and
 * System32, before anything loads one, so a planted DLL in the current folder or on PATH is not
 * picked up.
 */
using System.Runtime.InteropServices;

namespace Lanverel.SensorService;

internal static class DllSearchPath
{
    private const uint LoadLibrarySearchApplicationDir = 0x00000200;
    private const uint LoadLibrarySearchSystem32 = 0x00000800;

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetDefaultDllDirectories(uint directoryFlags);

    /// <summary>True when the search was narrowed; otherwise error holds the Win32 error.</summary>
    public static bool Restrict(out int error)
    {
        try
        {
            if (SetDefaultDllDirectories(LoadLibrarySearchApplicationDir | LoadLibrarySearchSystem32))
            {
                error = 0;
                return true;
            }
            error = Marshal.GetLastPInvokeError();
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // kernel32 without the call (before Windows 8 without KB2533623): ERROR_PROC_NOT_FOUND.
            error = 127;
        }
        return false;
    }
}
