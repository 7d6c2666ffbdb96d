/*
 * Handshake issues random 32-byte nonces and checks a caller's HMAC-SHA256 signature over the
 * nonce followed by a fixed label, using one key cached in a static field behind a lock.
 * HandshakeKeyStore supplies that key: it reads a DPAPI-protected file from the machine-wide data
 * folder, then from the per-user folder, and otherwise mints a 32-byte key and writes it to
 * whichever location accepts the write. EnsureLoaded should run at start-up with the data folder's
 * secured state; if it has not, the first signing call loads the key as if the folder were
 * secured. FolderSecured later swaps an in-memory key for the stored one once the folder is
 * reported secured.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService;

// proves a caller holds the shared key: the caller signs a random nonce with HMAC-SHA256 under the key,
// which is stored DPAPI-protected on disk.
internal static class Handshake
{
    /// <summary>
    /// Appended to the nonce before hashing, so a caller must sign the same nonce-plus-label bytes
    /// for its signature to match.
    /// </summary>
    private const string ContextLabel = "lanverel-sensor-handshake-v1";
    /// <summary>
    /// Also used by Verify as the required signature length, which equals the 32-byte HMAC-SHA256
    /// output.
    /// </summary>
    private const int NonceLengthBytes = 32;

    private static readonly object _keyLock = new();
    /// <summary>
    /// Null until EnsureLoaded or the first Key call; afterwards only FolderSecured replaces it.
    /// </summary>
    private static byte[]? _key;

    // why the current key is held in memory only rather than read from the secured data folder;
    // null once the key comes from the secured folder.
    public const string KeptDataFolder = "data_folder_unsecured";
    public const string KeptServiceFolder = "service_folder_unsecured";
    public static string? KeptBecause { get; private set; }

    // loads the key once. When the data folder is not secured the key is an in-memory one and
    // KeptBecause names why (KeptServiceFolder when no reason is given).
    public static void EnsureLoaded(bool programDataSecured = true, string? keptBecause = null)
    {
        lock (_keyLock)
        {
            // ??= loads only on the first call; later calls keep the existing key and only reset
            // KeptBecause.
            _key ??= HandshakeKeyStore.EnsureAndLoad(programDataSecured);
            KeptBecause = programDataSecured ? null : (keptBecause ?? KeptServiceFolder);
        }
    }

    // takes the folder sweep's verdict: while the folder stays unsecured an in-memory key is reported
    // as kept for the service folder; once it is secured the in-memory key is replaced by the stored one.
    public static void FolderSecured(bool sensorFolderSecured)
    {
        lock (_keyLock)
        {
            // While unsecured, a stored key (KeptBecause null) is left alone, and an in-memory
            // key's reason becomes KeptServiceFolder even if it was first kept for the data
            // folder.
            if (!sensorFolderSecured)
            {
                if (KeptBecause is not null)
                    KeptBecause = KeptServiceFolder;

                return;
            }

            // Already on the stored key, so there is nothing to reload.
            if (KeptBecause is null)
                return;

            // Reads or mints the stored key; the in-memory key is dropped, so signatures made
            // under it no longer verify.
            _key = HandshakeKeyStore.EnsureAndLoad(programDataSecured: true);
            KeptBecause = null;
        }
    }

    private static byte[] Key()
    {
        // Reads the field without the lock; only a null field goes through EnsureLoaded, which
        // then assumes the folder is secured.
        var key = _key;
        if (key is not null)
            return key;

        EnsureLoaded();
        return _key!;
    }

    public static byte[] GenerateNonce()
    {
        var nonce = new byte[NonceLengthBytes];
        // Fresh bytes from the cryptographic generator on every call; the caller must keep the
        // nonce to pass to Verify.
        RandomNumberGenerator.Fill(nonce);
        return nonce;
    }

    // signs the nonce followed by a fixed label.
    public static byte[] ExpectedSignature(byte[] nonce)
    {
        using var hmac = new HMACSHA256(Key());
        // Sized for nonce plus label bytes: a 32-byte nonce and the 28-byte ASCII label give a
        // 60-byte message.
        var message = new byte[nonce.Length + Encoding.UTF8.GetByteCount(ContextLabel)];
        Buffer.BlockCopy(nonce, 0, message, 0, nonce.Length);
        // The label lands right after the nonce, at offset nonce.Length.
        Encoding.UTF8.GetBytes(ContextLabel, 0, ContextLabel.Length, message, nonce.Length);
        return hmac.ComputeHash(message);
    }

    public static bool Verify(byte[] nonce, byte[] candidateSignature)
    {
        // A candidate of any length other than 32 is refused before the key is touched or anything
        // is hashed.
        if (candidateSignature.Length != NonceLengthBytes)
            return false;

        var expected = ExpectedSignature(nonce);
        // Takes the same time wherever the bytes differ.
        return CryptographicOperations.FixedTimeEquals(expected, candidateSignature);
    }
}

/// <summary>
/// Every key file holds DPAPI output with no extra entropy, in machine scope under the common data
/// folder or user scope under the local data folder.
/// </summary>
internal static class HandshakeKeyStore
{
    private const int KeyLengthBytes = 32;
    private static readonly ILogger s_log = ServiceLog.For(typeof(HandshakeKeyStore));

    private static string ProgramDataPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lanverel", "SensorService", "handshake.key");

    private static string LocalAppDataPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lanverel", "SensorService", "handshake.key");

    // returns the stored key: machine scope under ProgramData first, then user scope under LocalAppData,
    // minting and writing a new key when neither holds a readable one. When ProgramData is not secured
    // the key is a fresh in-memory one that is never written.
    public static byte[] EnsureAndLoad(bool programDataSecured = true)
    {
        // Nothing on disk is read or written here, so each run with an unsecured folder signs with
        // a different key.
        if (!programDataSecured)
        {
            s_log.LogWarning("[handshake-key] {Path} is not secured; this run's key is kept in memory only, and the app cannot connect until a start secures the folder", ProgramDataPath());
            return RandomNumberGenerator.GetBytes(KeyLengthBytes);
        }

        var programDataPath = ProgramDataPath();
        // The machine-scope file is tried first; a readable one there wins even when a user-scope
        // file also exists.
        var fromProgramData = TryLoadExisting(programDataPath, DataProtectionScope.LocalMachine);
        if (fromProgramData is not null)
            return fromProgramData;

        var localAppDataPath = LocalAppDataPath();
        var fromLocalAppData = TryLoadExisting(localAppDataPath, DataProtectionScope.CurrentUser);
        if (fromLocalAppData is not null)
            return fromLocalAppData;

        // mint a fresh key, machine scope under programdata when that folder can be written
        var key = RandomNumberGenerator.GetBytes(KeyLengthBytes);

        // Only UnauthorizedAccessException leads to the user-scope write; any other failure
        // propagates to the caller.
        try
        {
            ProtectAndWrite(programDataPath, key, DataProtectionScope.LocalMachine);
            s_log.LogInformation("[handshake-key] Generated new key at {Path} (machine scope)", programDataPath);
            return key;
        }
        catch (UnauthorizedAccessException)
        {
            // fall through to user-scope fallback below
        }

        // fall back to user-scope. Expected when running in dev loop: a normal user cannot
        // write programdata.
        ProtectAndWrite(localAppDataPath, key, DataProtectionScope.CurrentUser);
        s_log.LogInformation("[handshake-key] Generated new key at {Path} (user scope, dev-loop)", localAppDataPath);
        return key;
    }

    private static byte[]? TryLoadExisting(string path, DataProtectionScope scope)
    {
        if (!File.Exists(path))
            return null;

        try
        {
            // A decrypt failure or a wrong decrypted length both land in the catch below; other
            // exceptions propagate.
            return UnprotectFile(path, scope);
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or InvalidDataException)
        {
            // treated as if the file did not exist: the caller falls through to the other
            // location or to minting a new key
            s_log.LogWarning("[handshake-key] Existing key at {Path} is unreadable ({Type}: {Message}); regenerating", path, ex.GetType().Name, ex.Message);

            // Removing the unreadable file lets a new key be written there; a failed delete is
            // ignored.
            try { File.Delete(path); }
            catch { /* best effort */ }

            return null;
        }
    }

    private static byte[] UnprotectFile(string path, DataProtectionScope scope)
    {
        var protectedBytes = File.ReadAllBytes(path);
        var key = ProtectedData.Unprotect(protectedBytes, optionalEntropy: null, scope);

        // Any decrypted length other than 32 bytes becomes InvalidDataException, so
        // TryLoadExisting discards the file.
        if (key.Length != KeyLengthBytes)
            throw new InvalidDataException($"handshake key at {path} unprotected to {key.Length} bytes; expected {KeyLengthBytes}");

        return key;
    }

    private static void ProtectAndWrite(string path, byte[] key, DataProtectionScope scope)
    {
        var directory = Path.GetDirectoryName(path)
                        ?? throw new InvalidOperationException($"cannot derive directory from {path}");
        // Creates any missing folders in the chain and does nothing when they exist.
        Directory.CreateDirectory(directory);

        var protectedBytes = ProtectedData.Protect(key, optionalEntropy: null, scope);

        // The protected bytes go to a .tmp sibling first, so the key file is replaced only after
        // the full content is on disk.
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, protectedBytes);

        // The two-argument File.Move throws when the target exists, so the old file is removed
        // first.
        if (File.Exists(path))
            File.Delete(path);

        File.Move(tmp, path);
    }
}
