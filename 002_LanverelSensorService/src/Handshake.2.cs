/*
 * Issues random 32-byte nonces and checks that a peer answered one with an HMAC-SHA256 over the
 * nonce followed by a fixed context label. The HMAC key comes from HandshakeKeyStore and is cached
 * in a static field. Callers may load it up front through EnsureLoaded; otherwise the first
 * signature computation loads it.
 */
using System.Security.Cryptography;

namespace Lanverel.SensorService;

internal static class Handshake
{
    private const string ContextLabel = "lanverel-sensor-handshake-v1";
    private const int NonceLengthBytes = 32;

    private static readonly object _keyLock = new();

    private static byte[]? _key;

    public static void EnsureLoaded()
    {
        lock (_keyLock)
        {
            // Under the lock, ??= runs EnsureAndLoad only while no key is cached, so concurrent
            // first callers load the key once.
            _key ??= HandshakeKeyStore.EnsureAndLoad();
        }
    }

    private static byte[] Key()
    {
        // The cached key is read without the lock; only a null key falls through to the locked
        // load.
        var key = _key;
        if (key is not null)
        {
            return key;
        }

        EnsureLoaded();
        return _key!;
    }

    public static byte[] GenerateNonce()
    {
        var buffer = new byte[NonceLengthBytes];
        RandomNumberGenerator.Fill(buffer);
        return buffer;
    }

    public static byte[] ExpectedSignature(byte[] nonce)
    {
        using var hmac = new HMACSHA256(Key());
        var contextBytes = System.Text.Encoding.UTF8.GetBytes(ContextLabel);
        // The hashed input is the nonce bytes then the label bytes, so a 32-byte nonce and the
        // 28-byte label give a 60-byte buffer.
        var combined = new byte[nonce.Length + contextBytes.Length];
        Buffer.BlockCopy(nonce, 0, combined, 0, nonce.Length);
        Buffer.BlockCopy(contextBytes, 0, combined, nonce.Length, contextBytes.Length);
        return hmac.ComputeHash(combined);
    }

    public static bool Verify(byte[] nonce, byte[] candidateSignature)
    {
        // A candidate of any length other than 32 bytes, the HMAC-SHA256 output size, is rejected
        // before any HMAC is computed.
        if (candidateSignature.Length != NonceLengthBytes)
        {
            return false;
        }

        var expected = ExpectedSignature(nonce);
        // The fixed-time comparison takes the same time wherever the first differing byte falls.
        return CryptographicOperations.FixedTimeEquals(expected, candidateSignature);
    }
}
