/*
 * The process and token on the client end of a pipe. On Windows: GetNamedPipeClientProcessId and
 * the token read while impersonating the client. Off Windows the pipe is a Unix socket and its peer
 * credentials give both (the stand-in in stubs/Windows/Security/PipePeer.cs).
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Lanverel.SensorService.Security;

internal static class PipeClientProcess
{
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetNamedPipeClientProcessId(nint pipe, out uint clientProcessId);

    /// <summary>The client's process id, or null when it cannot be told.</summary>
    public static int? Of(NamedPipeServerStream server)
    {
        if (!OperatingSystem.IsWindows())
            return PipePeer.Of(server)?.ProcessId;
        return GetNamedPipeClientProcessId(server.SafePipeHandle.DangerousGetHandle(), out var pid) ? (int)pid : null;
    }

    /// <summary>The client's token.</summary>
    public static WindowsIdentity Identity(NamedPipeServerStream server)
    {
        if (!OperatingSystem.IsWindows())
            return PipePeer.Of(server)?.Identity() ?? throw new IOException("the pipe has no peer");
        WindowsIdentity? identity = null;
        server.RunAsClient(() => identity = WindowsIdentity.GetCurrent(ifImpersonating: true));
        return identity!;
    }
}
