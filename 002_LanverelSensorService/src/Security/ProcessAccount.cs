/*
 * Reads the account the process runs as, with any impersonation set aside, and whether that
 * account is in the Administrators role. InstallFolderLock.Dacl uses CoveredByGroups to decide
 * whether the account needs its own ACE.
 */
using System;
using System.Security.Principal;

using Microsoft.Win32.SafeHandles;

namespace Lanverel.SensorService.Security;

/// <summary>The account the process itself runs as, and whether its Administrators group is enabled.</summary>
internal readonly record struct ProcessAccount(SecurityIdentifier? Sid, bool AdministratorsEnabled)
{
    private static readonly SecurityIdentifier Administrators = new(WellKnownSidType.BuiltinAdministratorsSid, null);

    /// <summary>The process's own account, read with any impersonation set aside.</summary>
    internal static ProcessAccount Current => Run(() =>
    {
        using var identity = WindowsIdentity.GetCurrent();

        // IsInRole checks the token's groups, so an Administrators membership that is present but
        // not enabled in the token reads as false.
        return new ProcessAccount(identity.User, new WindowsPrincipal(identity).IsInRole(Administrators));
    });

    /// <summary>Whether the account's rights are already granted through the Administrators group or as SYSTEM.</summary>
    internal bool CoveredByGroups => AdministratorsEnabled || (Sid?.IsWellKnown(WellKnownSidType.LocalSystemSid) ?? false);

    /// <summary>Runs the work as the process's own account rather than an impersonated one.</summary>
    internal static T Run<T>(Func<T> work) => WindowsIdentity.RunImpersonated(SafeAccessTokenHandle.InvalidHandle, work);

    /// <inheritdoc cref="Run{T}(Func{T})"/>
    internal static void Run(Action work) => WindowsIdentity.RunImpersonated(SafeAccessTokenHandle.InvalidHandle, work);
}
