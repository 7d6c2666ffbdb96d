using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace Lanverel.SensorService.Fps;

/// <summary>The user signed in at the console: the owner of runs that capture starts by itself.</summary>
internal static class SessionUser
{
    // WTSGetActiveConsoleSessionId's answer when no session is attached to the console.
    private const uint NoConsoleSession = 0xFFFFFFFF;

    /// <summary>The console session and its user's SID, or null when no user is signed in there or it cannot be read.</summary>
    public static RunOwner? ConsoleOwner()
    {
        try
        {
            var session = WTSGetActiveConsoleSessionId();
            if (session == NoConsoleSession || !WTSQueryUserToken(session, out var token))
                return null;
            using (token)
            {
                var sid = WindowsIdentity.RunImpersonated(token, () => WindowsIdentity.GetCurrent().User?.Value);
                return sid is null ? null : new RunOwner(session, sid);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // No terminal services here: no console owner is known.
            return null;
        }
    }

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool WTSQueryUserToken(uint sessionId, out SafeAccessTokenHandle token);
}
