// Stand-in for the upstream LibreHardwareMonitor library's ACPI embedded-controller backend, written
// from this repository's callers only: per-thread tallies of EC passes that found the controller
// busy or failed. An embedded-controller node's machine file entry says how its passes go
// ("pass": "busy" or "failed"; anything else reads).
namespace LibreHardwareMonitor.Hardware.Motherboard.Lpc.EC;

public static class AcpiEcBackend
{
    [ThreadStatic]
    private static int t_busy;

    [ThreadStatic]
    private static int t_failed;

    public static int BusyPassesOnThisThread => t_busy;

    public static int FailedPassesOnThisThread => t_failed;

    /// <summary>Counts one pass on this thread by how it went; true when it read.</summary>
    internal static bool CountPass(string? how)
    {
        if (how == "busy")
            t_busy++;
        else if (how == "failed")
            t_failed++;
        return how is not ("busy" or "failed");
    }
}
