// Stand-in for what Windows tells of a named pipe's client (GetNamedPipeClientProcessId, the token
// read by impersonating it): the pipe is a Unix socket here, and its peer credentials
// (SO_PEERCRED: pid, uid) name the client process and its account.
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Lanverel.SensorService.Security;

internal sealed record PipePeer(int ProcessId, uint Uid)
{
    private const int SOL_SOCKET = 1, SO_PEERCRED = 17;

    [StructLayout(LayoutKind.Sequential)]
    private struct UCred
    {
        public int Pid;
        public uint Uid;
        public uint Gid;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int getsockopt(int sockfd, int level, int optname, out UCred optval, ref uint optlen);

    public static PipePeer? Of(PipeStream pipe)
    {
        var fd = (int)pipe.SafePipeHandle.DangerousGetHandle();
        var length = (uint)Marshal.SizeOf<UCred>();
        if (getsockopt(fd, SOL_SOCKET, SO_PEERCRED, out var cred, ref length) != 0 || cred.Pid <= 0)
            return null;
        return new PipePeer(cred.Pid, cred.Uid);
    }

    /// <summary>The client account's token.</summary>
    public WindowsIdentity Identity() => new(Uid);
}
