// Stand-in for System.Security.Cryptography.ProtectedData (DPAPI), which is Windows-only. Data is
// sealed with AES-GCM under a secret kept on this machine: for LocalMachine scope a 32-byte key in
// a file only root may write and, as DPAPI's machine scope lets any process on the machine
// unprotect, every local account may read (/var/lib/lanverel-standin/dpapi-machine.key, or the
// folder named by LANVEREL_DPAPI_DIR); for CurrentUser scope one only the user may read, in
// ~/.config/lanverel-standin.
// The key is made on first use. Optional entropy is bound as associated data, so Unprotect with
// another key, scope or entropy fails with a CryptographicException, as DPAPI does.
using System.Security.Cryptography;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

public static class ProtectedData
{
    private static readonly byte[] Magic = "LDP1"u8.ToArray();
    private const int NonceBytes = 12, TagBytes = 16;
    private static readonly object s_lock = new();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var key = Key(scope);
        var output = new byte[Magic.Length + 1 + NonceBytes + TagBytes + userData.Length];
        Magic.CopyTo(output, 0);
        output[Magic.Length] = (byte)scope;
        var nonce = output.AsSpan(Magic.Length + 1, NonceBytes);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, TagBytes);
        aes.Encrypt(nonce, userData, output.AsSpan(Magic.Length + 1 + NonceBytes + TagBytes),
            output.AsSpan(Magic.Length + 1 + NonceBytes, TagBytes), optionalEntropy);
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        var head = Magic.Length + 1 + NonceBytes + TagBytes;
        if (encryptedData.Length < head || !encryptedData.AsSpan(0, Magic.Length).SequenceEqual(Magic)
            || encryptedData[Magic.Length] != (byte)scope)
            throw new CryptographicException("The data is invalid.");
        var plain = new byte[encryptedData.Length - head];
        using var aes = new AesGcm(Key(scope), TagBytes);
        aes.Decrypt(encryptedData.AsSpan(Magic.Length + 1, NonceBytes), encryptedData.AsSpan(head),
            encryptedData.AsSpan(Magic.Length + 1 + NonceBytes, TagBytes), plain, optionalEntropy);
        return plain;
    }

    private static byte[] Key(DataProtectionScope scope)
    {
        var folder = scope == DataProtectionScope.LocalMachine
            ? Environment.GetEnvironmentVariable("LANVEREL_DPAPI_DIR") is { Length: > 0 } dir ? dir : "/var/lib/lanverel-standin"
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "lanverel-standin");
        var path = Path.Combine(folder, scope == DataProtectionScope.LocalMachine ? "dpapi-machine.key" : "dpapi-user.key");
        lock (s_lock)
        {
            if (File.Exists(path))
            {
                var kept = File.ReadAllBytes(path);
                if (kept.Length == 32) return kept;
                throw new CryptographicException($"the protection key at {path} is damaged");
            }
            var machine = scope == DataProtectionScope.LocalMachine;
            var others = machine ? UnixFileMode.GroupRead | UnixFileMode.OtherRead : UnixFileMode.None;
            Directory.CreateDirectory(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                | (machine ? UnixFileMode.GroupExecute | UnixFileMode.OtherExecute | others : UnixFileMode.None));
            var key = RandomNumberGenerator.GetBytes(32);
            var tmp = path + "." + Environment.ProcessId + ".tmp";
            using (var stream = new FileStream(tmp, new FileStreamOptions
                   {
                       Mode = FileMode.CreateNew, Access = FileAccess.Write,
                       UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite | others,
                   }))
                stream.Write(key);
            try
            {
                // Another process may have made it meanwhile: the first one kept wins.
                File.Move(tmp, path, overwrite: false);
                return key;
            }
            catch (IOException) when (File.Exists(path))
            {
                File.Delete(tmp);
                return File.ReadAllBytes(path);
            }
        }
    }
}
