// Stand-in helper for the Windows security stand-ins: maps this machine's uids to SIDs and back,
// names accounts from /etc/passwd, and says which groups a uid's token holds.
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Lanverel.StandIn.Security;

internal static class Sids
{
    public const string LocalSystem = "S-1-5-18";
    public const string Administrators = "S-1-5-32-544";
    public const string Users = "S-1-5-32-545";
    public const string AuthenticatedUsers = "S-1-5-11";
    public const string Interactive = "S-1-5-4";
    public const string Network = "S-1-5-2";
    private const string UnixUserPrefix = "S-1-22-1-";

    [DllImport("libc", SetLastError = true)]
    internal static extern uint geteuid();

    /// <summary>
    /// Types not listed throw here, whereas the framework SecurityIdentifier constructor builds
    /// SIDs for many more well-known types.
    /// </summary>
    public static string WellKnown(WellKnownSidType type) => type switch
    {
        WellKnownSidType.LocalSystemSid => LocalSystem,
        WellKnownSidType.BuiltinAdministratorsSid => Administrators,
        WellKnownSidType.BuiltinUsersSid => Users,
        WellKnownSidType.AuthenticatedUserSid => AuthenticatedUsers,
        WellKnownSidType.InteractiveSid => Interactive,
        WellKnownSidType.NetworkSid => Network,
        WellKnownSidType.CreatorOwnerSid => "S-1-3-0",
        WellKnownSidType.CreatorGroupSid => "S-1-3-1",
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, "no SID for this well-known type here"),
    };

    /// <summary>uid 0 is SYSTEM; any other uid is its own account.</summary>
    public static SecurityIdentifier OfUid(uint uid) =>
        new(uid == 0 ? LocalSystem : UnixUserPrefix + uid);

    /// <summary>The uid that owns files for this SID: 0 for SYSTEM and Administrators, the account's own uid, else null.</summary>
    public static uint? UidOf(SecurityIdentifier sid)
    {
        if (sid.Value is LocalSystem or Administrators) return 0;
        if (sid.Value.StartsWith(UnixUserPrefix, StringComparison.Ordinal)
            && uint.TryParse(sid.Value.AsSpan(UnixUserPrefix.Length), out var uid))
            return uid;
        return null;
    }

    /// <summary>
    /// A fixed group list per uid, where a real Windows token carries the account's actual group
    /// memberships.
    /// </summary>
    public static IEnumerable<SecurityIdentifier> GroupsOf(uint uid) => uid == 0
        ? [new(Administrators), new(Users), new(AuthenticatedUsers), new(Interactive)]
        : [new(Users), new(AuthenticatedUsers)];

    public static string? NameOf(SecurityIdentifier sid)
    {
        switch (sid.Value)
        {
            case LocalSystem: return @"NT AUTHORITY\SYSTEM";
            case Administrators: return @"BUILTIN\Administrators";
            case Users: return @"BUILTIN\Users";
            case AuthenticatedUsers: return @"NT AUTHORITY\Authenticated Users";
            case Interactive: return @"NT AUTHORITY\INTERACTIVE";
            case Network: return @"NT AUTHORITY\NETWORK";
            case "S-1-3-0": return "CREATOR OWNER";
            case "S-1-3-1": return "CREATOR GROUP";
        }
        if (UidOf(sid) is { } uid)
        {
            try
            {
                foreach (var line in File.ReadLines("/etc/passwd"))
                {
                    var parts = line.Split(':');
                    if (parts.Length > 2 && parts[2] == uid.ToString())
                        return Environment.MachineName + "\\" + parts[0];
                }
            }
            catch (IOException) { }
        }
        return null;
    }
}
