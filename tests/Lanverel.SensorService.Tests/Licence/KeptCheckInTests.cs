/*
 * Exercises KeptCheckIn in a private temporary folder. Each test writes raw bytes to the current
 * path under SensorService or to the legacy path beside it, then checks which files Record, Read
 * and Forget leave and what Read returns. Kept builds a fresh instance on every call, with an
 * owner lookup that ignores its argument and always answers the given SID, so owner trust is fixed
 * for that instance.
 */
using Lanverel.SensorService.Licensing;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Lanverel.SensorService.Tests.Licence;

public sealed class KeptCheckInTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("kept-").FullName;
    private string Current => Path.Combine(_dir, "SensorService", "license.akvd");
    private string Legacy => Path.Combine(_dir, "license.akvd");

    public KeptCheckInTests() => Directory.CreateDirectory(Path.GetDirectoryName(Current)!);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private KeptCheckIn Kept(string owner) => new(Current, Legacy, NullLogger.Instance, _ => owner);

    /// <summary>
    /// Rows one and two are trusted with no service SID known. A SID that only the service itself
    /// would be trusted for passes when it equals the given self SID and fails when none is given,
    /// and a SID that differs from self is refused.
    /// </summary>
    [Theory]
    [InlineData("S-1-5-18", null, true)]
    [InlineData("S-1-5-32-544", null, true)]
    [InlineData("S-1-22-1-1000", "S-1-22-1-1000", true)]
    [InlineData("S-1-22-1-1000", null, false)]
    [InlineData("S-1-5-32-545", "S-1-22-1-1000", false)]
    public void Only_SYSTEM_the_administrators_or_the_service_itself_are_trusted_owners(string sid, string? self, bool trusted) =>
        Assert.Equal(trusted, KeptCheckIn.TrustedOwner(sid, self));

    [Fact]
    public void Record_keeps_the_verdict_in_the_service_folder_and_drops_the_legacy_copy()
    {
        File.WriteAllBytes(Legacy, new byte[] { 9 });
        Kept("S-1-5-18").Record(new byte[] { 1, 2 });
        Assert.False(File.Exists(Legacy));
        // A second instance reads the recorded bytes back, so the record lives on disk rather than
        // in the instance that wrote it.
        Assert.Equal(new byte[] { 1, 2 }, Kept("S-1-5-18").Read()!.Bytes);
        // Exactly one file remains in the service folder after the write.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(Current)!));
    }

    [Fact]
    public void Read_falls_back_to_the_legacy_place_and_ignores_a_file_an_untrusted_account_owns()
    {
        File.WriteAllBytes(Legacy, new byte[] { 7 });
        var read = Kept("S-1-5-32-544").Read();
        Assert.Equal(new byte[] { 7 }, read!.Bytes);
        // KeptUnix is the legacy file's last write time in whole Unix seconds, not the time of
        // reading.
        Assert.Equal(new DateTimeOffset(File.GetLastWriteTimeUtc(Legacy)).ToUnixTimeSeconds(), read.KeptUnix);
        // The same legacy file, owned by an untrusted SID, reads as null rather than throwing.
        Assert.Null(Kept("S-1-22-1-4242").Read());
    }

    [Fact]
    public void Forget_removes_both_places()
    {
        File.WriteAllBytes(Legacy, new byte[] { 7 });
        File.WriteAllBytes(Current, new byte[] { 8 });
        Kept("S-1-5-18").Forget();
        Assert.False(File.Exists(Legacy));
        Assert.False(File.Exists(Current));
        Assert.Null(Kept("S-1-5-18").Read());
    }
}
