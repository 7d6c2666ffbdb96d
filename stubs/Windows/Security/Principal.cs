// Stand-in for System.Security.Principal (SecurityIdentifier, NTAccount, WindowsIdentity,
// WindowsPrincipal), which throws off Windows. Mapped to this machine: uid 0 is SYSTEM (S-1-5-18)
// and a member of Administrators (S-1-5-32-544) and of the interactive logon group; any other uid
// is the account S-1-22-1-<uid>, a member of Users and Authenticated Users. Only the members the
// service calls.
using System.Runtime.InteropServices;
using Lanverel.StandIn.Security;
using Microsoft.Win32.SafeHandles;

namespace System.Security.Principal;

public abstract class IdentityReference
{
    public abstract string Value { get; }
    public override string ToString() => Value;
}

public sealed class NTAccount : IdentityReference
{
    public NTAccount(string name) => Value = name;
    public override string Value { get; }
}

public sealed class SecurityIdentifier : IdentityReference, IEquatable<SecurityIdentifier>
{
    public SecurityIdentifier(string sddlForm)
    {
        if (string.IsNullOrEmpty(sddlForm) || !sddlForm.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("not a SID: " + sddlForm, nameof(sddlForm));
        Value = sddlForm.ToUpperInvariant();
    }

    public SecurityIdentifier(WellKnownSidType sidType, SecurityIdentifier? domainSid)
        : this(Sids.WellKnown(sidType)) { }

    public override string Value { get; }

    public bool IsWellKnown(WellKnownSidType type) => Value == Sids.WellKnown(type);

    public IdentityReference Translate(Type targetType)
    {
        if (targetType == typeof(SecurityIdentifier)) return this;
        return new NTAccount(Sids.NameOf(this) ?? throw new IdentityNotMappedException("no account for " + Value));
    }

    public bool Equals(SecurityIdentifier? other) => other is not null && other.Value == Value;
    public override bool Equals(object? obj) => obj is SecurityIdentifier other && Equals(other);
    public override int GetHashCode() => Value.GetHashCode(StringComparison.Ordinal);
    public static bool operator ==(SecurityIdentifier? a, SecurityIdentifier? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(SecurityIdentifier? a, SecurityIdentifier? b) => !(a == b);
}

public sealed class IdentityNotMappedException(string message) : SystemException(message);

/// <summary>An account's token: the process's effective uid, or a pipe client's uid.</summary>
public class WindowsIdentity : IDisposable
{
    private readonly uint _uid;

    internal WindowsIdentity(uint uid) => _uid = uid;

    public static WindowsIdentity GetCurrent() => new(Sids.geteuid());

    public static WindowsIdentity GetCurrent(bool ifImpersonating) => GetCurrent();

    public SecurityIdentifier User => Sids.OfUid(_uid);

    public string Name => Sids.NameOf(User) ?? User.Value;

    /// <summary>The token's groups: Administrators and the interactive logon for uid 0, Users and Authenticated Users for the rest.</summary>
    internal IEnumerable<SecurityIdentifier> GroupSids => Sids.GroupsOf(_uid);

    // The service never impersonates here, so running "as the process itself" is just running.
    public static T RunImpersonated<T>(SafeAccessTokenHandle safeAccessTokenHandle, Func<T> func) => func();

    public static void RunImpersonated(SafeAccessTokenHandle safeAccessTokenHandle, Action action) => action();

    public static Task RunImpersonatedAsync(SafeAccessTokenHandle safeAccessTokenHandle, Func<Task> func) => func();

    public void Dispose() { }
}

public class WindowsPrincipal
{
    private readonly WindowsIdentity _identity;

    public WindowsPrincipal(WindowsIdentity ntIdentity) => _identity = ntIdentity;

    public bool IsInRole(SecurityIdentifier sid) =>
        _identity.User == sid || _identity.GroupSids.Contains(sid);

    public bool IsInRole(WindowsBuiltInRole role) => role switch
    {
        WindowsBuiltInRole.Administrator => IsInRole(new SecurityIdentifier(Sids.Administrators)),
        _ => false,
    };
}
