/*
 * Looks for another program that writes the board's fans. The driver lets the last writer win,
 * so such a program and fan control would flip the fans back and forth; a program that only may
 * write them is reported as advisory and never blocks.
 */
using System.Diagnostics;

namespace Lanverel.SensorService.Fans.Control;

internal static class ForeignWriterDetector
{
    /// <summary>What a scan found: the first fan program running, and whether it only may write the fans.</summary>
    internal readonly record struct Finding(bool Found, string? Name, bool Advisory)
    {
        public static Finding None => new(false, null, false);
    }

    /// <summary>Process names, compared without case, and the product each belongs to.</summary>
    private static readonly (string Process, string Name, bool Advisory)[] Known =
    [
        ("FanControl", "Fan Control", false),
        ("speedfan", "SpeedFan", false),
        ("ArgusMonitor", "Argus Monitor", false),
        ("FanXpert", "ASUS Fan Xpert", false),
        ("AsusFanControlService", "ASUS Fan Xpert", false),
        ("MSI.CentralServer", "MSI Center", false),
        ("Dragon Center", "MSI Dragon Center", false),
        ("EasyTuneEngineService", "GIGABYTE EasyTune", false),
        ("SIV", "GIGABYTE System Information Viewer", false),
        ("ArmouryCrate.Service", "ASUS Armoury Crate", true),
        ("HWiNFO64", "HWiNFO", true),
        ("HWiNFO32", "HWiNFO", true),
    ];

    /// <summary>
    /// Scans the running processes; a blocking program wins over an advisory one. A process
    /// that cannot be read is skipped.
    /// </summary>
    public static Finding Scan()
    {
        Finding advisory = Finding.None;
        Process[] processes;
        try { processes = Process.GetProcesses(); }
        catch (Exception) { return Finding.None; }
        foreach (var process in processes)
        {
            string name;
            try { name = process.ProcessName; }
            catch (Exception) { continue; }
            finally { process.Dispose(); }
            foreach (var known in Known)
            {
                if (!string.Equals(name, known.Process, StringComparison.OrdinalIgnoreCase)) continue;
                if (!known.Advisory) return new Finding(true, known.Name, false);
                if (!advisory.Found) advisory = new Finding(true, known.Name, true);
            }
        }
        return advisory;
    }
}
