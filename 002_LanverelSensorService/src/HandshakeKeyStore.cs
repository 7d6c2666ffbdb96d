using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService;

internal static class HandshakeKeyStore
{
    private const int KeyLengthBytes = 32;

    private static readonly ILogger s_log = ServiceLog.For(typeof(HandshakeKeyStore));

    private static string ProgramDataPath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Lanverel",
            "SensorService",
            "handshake.key");

    private static string LocalAppDataPath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Lanverel",
            "SensorService",
            "handshake.key");

    /// <summary>
    /// Lookup order is the machine-scope file, then the user-scope file, then a new key. A key is
    /// generated only when neither file loads, so an existing pairing survives restarts.
    /// </summary>
    public static byte[] EnsureAndLoad()
    {
        var primary = ProgramDataPath();
        // LocalMachine scope lets any account on this machine unprotect the file; CurrentUser
        // scope only the account that wrote it.
        var existingMachine = TryLoadExisting(primary, DataProtectionScope.LocalMachine);
        if (existingMachine is not null)
        {
            return existingMachine;
        }

        // Fallback: a prior dev-loop Main process may have generated + used a DPAPI-CurrentUser key at
        // the user-local path before the service installed. Load it so the running main keeps paired
        // until it stops and restarts (at which point it'll see the machine-scoped key below).
        var fallback = LocalAppDataPath();
        var fallbackUser = TryLoadExisting(fallback, DataProtectionScope.CurrentUser);
        if (fallbackUser is not null)
        {
            return fallbackUser;
        }

        // The same bytes are returned and written to whichever path succeeds.
        var key = RandomNumberGenerator.GetBytes(KeyLengthBytes);
        try
        {
            ProtectAndWrite(primary, key, DataProtectionScope.LocalMachine);
            s_log.LogInformation("[handshake-key] Generated new key at {Path} (machine scope)", primary);
            return key;
        }
        catch (UnauthorizedAccessException)
        {
            // Service context should always have ProgramData write, but if something downgrades us
            // to a user account this still preserves local pairing under %LOCALAPPDATA%.
        }

        // Reached only after the machine-scope write threw UnauthorizedAccessException; any other
        // failure there propagates to the caller.
        ProtectAndWrite(fallback, key, DataProtectionScope.CurrentUser);
        s_log.LogInformation("[handshake-key] Generated new key at {Path} (user scope, dev-loop)", fallback);
        return key;
    }

    /// <summary>
    /// Returns the unprotected key bytes when the file exists and unprotects against the supplied
    /// scope, otherwise returns null. A corrupt or wrong-scope file is treated as missing so the
    /// service can fall through to the next candidate path.
    /// </summary>
    private static byte[]? TryLoadExisting(string path, DataProtectionScope scope)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            return UnprotectFile(path, scope);
        }
        catch (Exception ex) when (ex is CryptographicException or InvalidDataException)
        {
            s_log.LogWarning(
                "[handshake-key] Existing key at {Path} is unreadable ({Error}: {Message}); regenerating",
                path,
                ex.GetType().Name,
                ex.Message);
            try { File.Delete(path); } catch { /* next attempt will overwrite anyway */ }
            return null;
        }
    }

    private static byte[] UnprotectFile(string path, DataProtectionScope scope)
    {
        var protectedBytes = File.ReadAllBytes(path);
        var key = ProtectedData.Unprotect(protectedBytes, null, scope);
        // Unprotect can succeed yet give the wrong length. Throwing InvalidDataException makes
        // TryLoadExisting delete the file and treat it as missing.
        if (key.Length != KeyLengthBytes)
        {
            throw new InvalidDataException($"handshake key at {path} unprotected to {key.Length} bytes; expected {KeyLengthBytes}");
        }

        return key;
    }

    private static void ProtectAndWrite(string path, byte[] key, DataProtectionScope scope)
    {
        var directory = Path.GetDirectoryName(path)
            ?? throw new InvalidOperationException($"cannot derive directory from {path}");
        Directory.CreateDirectory(directory);
        var protectedBytes = ProtectedData.Protect(key, null, scope);
        // A partial write can only leave a stray .tmp file, never a truncated key at the final
        // path.
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, protectedBytes);
        // File.Move without overwrite throws if the target exists, so the old file is deleted
        // first. The key path is briefly absent in between.
        if (File.Exists(path))
        {
            File.Delete(path);
        }
        File.Move(tmp, path);
    }
}
