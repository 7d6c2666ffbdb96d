using Lanverel.SensorService.Licensing;
using Lanverel.SensorService.Security;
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

    /// <summary>
    /// Without a licence, the start renames this install's Control shortcut (it starts the monitor
    /// of the machine's Apps entry) to Clarity, and leaves one that starts another program alone.
    /// </summary>
    [Fact]
    public void Tier_naming_at_start_renames_this_installs_Control_shortcut_to_Clarity()
    {
        var install = TierNaming.MachineUninstallLocation()!;
        var programs = InstallFolderLock.KnownFolder(Environment.SpecialFolder.CommonPrograms);
        var desktop = InstallFolderLock.KnownFolder(Environment.SpecialFolder.CommonDesktopDirectory);
        // The stand-in machine's folders, made for the test where this machine lacks them.
        var made = new[] { install, programs, desktop }.Select(dir =>
        {
            string? top = null;
            for (var d = dir; !Directory.Exists(d); d = Path.GetDirectoryName(d)!) top = d;
            Directory.CreateDirectory(dir);
            return top;
        }).ToList();
        var monitor = Path.Combine(install, TierNaming.MonitorExe);
        var ours = Path.Combine(programs, "Lanverel Control.lnk");
        var foreign = Path.Combine(desktop, "Lanverel Control.lnk");
        var files = new[] { monitor, ours, foreign, Path.Combine(programs, "Lanverel Clarity.lnk") };
        File.WriteAllText(monitor, "monitor");
        // A shortcut here names its target as its text (the shell stand-in reads it so).
        File.WriteAllText(ours, monitor);
        File.WriteAllText(foreign, "/opt/other/lanverel.exe");
        using var gate = new LicenseGate(NullLogger.Instance);
        try
        {
            gate.Start();
            new TierNaming(gate, NullLogger<TierNaming>.Instance).Start();
            for (int i = 0; i < 100 && File.Exists(ours); i++) Thread.Sleep(100);

            Assert.False(gate.Current.ControlLicensed);
            Assert.Equal(monitor, File.ReadAllText(files[3]));
            Assert.False(File.Exists(ours));
            Assert.True(File.Exists(foreign));
            Assert.False(File.Exists(Path.Combine(desktop, "Lanverel Clarity.lnk")));
        }
        finally
        {
            foreach (var file in files) File.Delete(file);
            foreach (var top in made.OfType<string>().Where(Directory.Exists)) Directory.Delete(top, recursive: true);
        }
    }
}
