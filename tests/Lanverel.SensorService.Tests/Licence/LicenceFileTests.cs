using Lanverel.SensorService.Licensing;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Lanverel.SensorService.Tests.Licence;

/// <summary>The gate as the service starts it, on the machine's data folder.</summary>
[Collection("DataRoot")]
public sealed class LicenceFileTests
{
    /// <summary>
    /// No file reads as no_license_file; a dropped file is re-read and refused as
    /// native_library_unavailable, and stays; a relayed verdict is refused the same way.
    /// </summary>
    [Fact]
    public void The_gate_refuses_without_a_file_and_with_one()
    {
        var made = !Directory.Exists(LicenseGate.MachineDataDir);
        Directory.CreateDirectory(LicenseGate.MachineDataDir);
        var kept = File.Exists(LicenseGate.LicensePath) ? File.ReadAllBytes(LicenseGate.LicensePath) : null;
        File.Delete(LicenseGate.LicensePath);
        using var gate = new LicenseGate(NullLogger.Instance);
        try
        {
            gate.StartEvaluating();
            Assert.False(gate.Current.ControlLicensed);
            Assert.Equal("no_license_file", gate.Current.Reason);

            File.WriteAllBytes(LicenseGate.LicensePath, new byte[] { 0x41, 0x4B, 0x4C, 0x43 });
            gate.FolderSecured();
            Assert.False(gate.Current.ControlLicensed);
            Assert.Equal("native_library_unavailable", gate.Current.Reason);
            Assert.True(File.Exists(LicenseGate.LicensePath));

            var outcome = gate.ApplyVerdict(new byte[] { 1, 2, 3 }, new VerdictRelayer("S-1-5-18", true));
            Assert.Equal(new VerdictOutcome(false, "native_library_unavailable"), outcome);
        }
        finally
        {
            File.Delete(LicenseGate.LicensePath);
            if (kept != null) File.WriteAllBytes(LicenseGate.LicensePath, kept);
            if (made && !Directory.EnumerateFileSystemEntries(LicenseGate.MachineDataDir).Any()) Directory.Delete(LicenseGate.MachineDataDir);
        }
    }
}
