/*
 * Works out who is on the other end of the pipe: the client's token is read while impersonating it
 * (its SID, name and Administrators membership), its session from its process. Only a local
 * interactive logon may change things; a network logon, or a token without the interactive group,
 * is read-only. Any failure gives the read-only unknown client.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.Security;

internal static class ClientAuthorizationResolver
{
    private static readonly SecurityIdentifier Administrators = new(WellKnownSidType.BuiltinAdministratorsSid, null);
    private static readonly SecurityIdentifier Interactive = new(WellKnownSidType.InteractiveSid, null);
    private static readonly SecurityIdentifier Network = new(WellKnownSidType.NetworkSid, null);

    public static ClientAuthorization Resolve(NamedPipeServerStream server, ILogger logger)
    {
        try
        {
            using var identity = PipeClientProcess.Identity(server);
            var user = identity.User;
            if (user is null)
                return ClientAuthorization.Unknown("the client's token has no user");
            var principal = new WindowsPrincipal(identity);
            var pid = PipeClientProcess.Of(server);
            uint? session = null;
            if (pid is { } id)
            {
                try
                {
                    using var process = Process.GetProcessById(id);
                    session = (uint)process.SessionId;
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
                {
                    // The client has gone; its session is not known.
                }
            }
            string? deny = principal.IsInRole(Network)
                ? "a network logon"
                : principal.IsInRole(Interactive) ? null : "not an interactive logon on this machine";
            return new ClientAuthorization(user.Value, identity.Name, deny is null, deny)
            {
                IsAdministrator = principal.IsInRole(Administrators),
                SessionId = session,
                ProcessId = pid,
            };
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "could not read the pipe client's identity; it is served read-only");
            return ClientAuthorization.Unknown("identity unavailable: " + ex.GetType().Name);
        }
    }
}
