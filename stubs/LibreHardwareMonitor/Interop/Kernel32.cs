// Stand-in for the upstream LibreHardwareMonitor library's kernel32 interop (device open and
// IOCTLs), written from this repository's callers only. This machine has no kernel driver: the
// device \\.\LanverelMsr does not exist, so CreateFile answers INVALID_HANDLE_VALUE (-1, never 0,
// which would be a valid descriptor here) and every IOCTL fails.
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace LibreHardwareMonitor.Interop;

public static class Kernel32
{
    private static readonly IntPtr InvalidHandleValue = new(-1);

    /// <summary>No device opens here: the answer is INVALID_HANDLE_VALUE with ERROR_FILE_NOT_FOUND.</summary>
    public static IntPtr CreateFile(string fileName, uint desiredAccess, FileShare shareMode, IntPtr securityAttributes,
        FileMode creationDisposition, FileAttributes flagsAndAttributes, IntPtr templateFile)
    {
        Marshal.SetLastPInvokeError(ErrorFileNotFound);
        return InvalidHandleValue;
    }

    private const int ErrorFileNotFound = 2;

    /// <summary>No device here answers the driver's control codes, so every IOCTL fails.</summary>
    public static bool DeviceIoControl(SafeFileHandle device, IOControlCode ioControlCode, object inBuffer, uint inBufferSize,
        object? outBuffer, uint outBufferSize, out uint bytesReturned, IntPtr overlapped)
    {
        bytesReturned = 0;
        return false;
    }

    public static ushort GetActiveProcessorGroupCount() => 1;

    public readonly struct IOControlCode
    {
        /// <summary>A driver control code; no device here answers one, so it is not computed.</summary>
        public IOControlCode(uint deviceType, uint function, Access access) { }

        public enum Access : uint
        {
            Read = 1,
            Write = 2
        }
    }
}
