// Stand-in for Microsoft.Win32.SafeHandles.SafeAccessTokenHandle, whose InvalidHandle throws off
// Windows. Only the invalid handle ("no token: run as the process itself") is used.
using System.Runtime.InteropServices;

namespace Microsoft.Win32.SafeHandles;

public sealed class SafeAccessTokenHandle : SafeHandle
{
    public SafeAccessTokenHandle() : base(IntPtr.Zero, true) { }

    public static SafeAccessTokenHandle InvalidHandle => new();

    public override bool IsInvalid => handle == IntPtr.Zero || handle == new IntPtr(-1);

    protected override bool ReleaseHandle() => true;
}
