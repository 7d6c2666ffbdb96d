// Stand-in for System.IO.Pipes pipe security (PipeSecurity, PipeAccessRule,
// NamedPipeServerStreamAcl), which throws off Windows. The pipe is this machine's Unix socket
// (<temp>/CoreFxPipe_<name>); the security given at creation becomes the socket file's mode (what
// Authenticated Users or Users may read and write decides whether other accounts may
// connect) and is kept with it.
using System.Security.AccessControl;
using System.Security.Principal;
using Lanverel.StandIn.Security;

namespace System.IO.Pipes;

public sealed class PipeAccessRule : AccessRule
{
    public PipeAccessRule(IdentityReference identity, PipeAccessRights rights, AccessControlType type)
        : base(identity, (int)rights, InheritanceFlags.None, PropagationFlags.None, type) { }
}

public sealed class PipeSecurity : CommonObjectSecurity
{
    public void AddAccessRule(PipeAccessRule rule) => AddRule(rule);
}

public static class NamedPipeServerStreamAcl
{
    public static NamedPipeServerStream Create(string pipeName, PipeDirection direction, int maxNumberOfServerInstances,
        PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize, int outBufferSize,
        PipeSecurity? pipeSecurity, HandleInheritability inheritability = HandleInheritability.None,
        PipeAccessRights additionalAccessRights = 0)
    {
        var socket = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName);
        // The socket file outlives a process that ended without closing it; a first instance
        // is refused only while a live server answers on it.
        if ((options & PipeOptions.FirstPipeInstance) != 0 && File.Exists(socket) && !Answers(pipeName))
            File.Delete(socket);
        else if ((options & PipeOptions.FirstPipeInstance) != 0 && File.Exists(socket))
            throw new UnauthorizedAccessException($"the pipe {pipeName} is already served by another process");
        var server = new NamedPipeServerStream(pipeName, direction, maxNumberOfServerInstances, transmissionMode,
            options & ~PipeOptions.FirstPipeInstance, inBufferSize, outBufferSize);
        if (pipeSecurity?.Dacl is not null && File.Exists(socket))
            UnixFile.Write(socket, null, pipeSecurity.Dacl, pipeSecurity.Protected);
        return server;
    }

    private static bool Answers(string pipeName)
    {
        try
        {
            using var probe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
            probe.Connect(200);
            return true;
        }
        catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
