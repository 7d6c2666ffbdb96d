/*
 * Checks the pipe handshake's signature rule and WireProtocol's framing in memory, without a
 * running service. The signature theory keeps its key in memory and draws a fresh nonce. It then
 * offers the expected signature for that nonce, the signature for another nonce, or a cut-short
 * one, and expects only the first to verify. The framing test round-trips one error message
 * through a MemoryStream and then feeds a header with an oversized length.
 */
using System.Buffers.Binary;
using System.Text;
using Xunit;

namespace Lanverel.SensorService.Tests.Pipe;

/// <summary>The handshake's signature rule and the pipe's framing.</summary>
public sealed class HandshakeTests
{
    public static TheoryData<string, bool> Signatures => new()
    {
        { "the nonce and label signed with the key", true },
        { "another nonce signed with the key", false },
        { "cut short", false },
    };

    [Theory]
    [MemberData(nameof(Signatures))]
    public void Only_the_keys_signature_over_this_nonce_and_the_label_verifies(string kind, bool verifies)
    {
        // A key kept in memory only, so the data root is not touched.
        Handshake.EnsureLoaded(programDataSecured: false, keptBecause: Handshake.KeptDataFolder);
        var nonce = Handshake.GenerateNonce();
        var good = Handshake.ExpectedSignature(nonce);
        // The cut signature keeps only its first 31 bytes, so even a true prefix of the right
        // value must fail.
        var signature = kind switch
        {
            "another nonce signed with the key" => Handshake.ExpectedSignature(Handshake.GenerateNonce()),
            "cut short" => good[..31],
            _ => good,
        };

        Assert.Equal(verifies, Handshake.Verify(nonce, signature));
    }

    [Fact]
    public async Task Frames_are_length_prefixed_camelCase_json_and_oversized_ones_are_refused()
    {
        using var stream = new MemoryStream();
        await WireProtocol.WriteMessageAsync(stream, HandshakeErr.For("c1", "signature_mismatch", "no"), default);
        var bytes = stream.ToArray();
        // The 4-byte little-endian prefix counts only the JSON body that follows it.
        Assert.Equal(bytes.Length - 4, BinaryPrimitives.ReadInt32LittleEndian(bytes));
        Assert.Equal("""{"type":"handshake.err","id":"c1","code":"signature_mismatch","message":"no"}""",
            Encoding.UTF8.GetString(bytes, 4, bytes.Length - 4));

        stream.Position = 0;
        using (var doc = await WireProtocol.ReadMessageAsync(stream, default))
            Assert.Equal("handshake.err", doc!.RootElement.GetProperty("type").GetString());
        // Once the stream is at its end, a read returns null rather than throwing.
        Assert.Null(await WireProtocol.ReadMessageAsync(stream, default));

        var oversized = new byte[4];
        // The stream holds only a length one over MaxFrameBytes and no body, so the refusal comes
        // from the length alone.
        BinaryPrimitives.WriteInt32LittleEndian(oversized, WireProtocol.MaxFrameBytes + 1);
        await Assert.ThrowsAsync<InvalidDataException>(() => WireProtocol.ReadMessageAsync(new MemoryStream(oversized), default));
    }
}
