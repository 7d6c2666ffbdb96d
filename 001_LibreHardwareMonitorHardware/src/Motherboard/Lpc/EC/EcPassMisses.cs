/*
 * Read-only forwards to AcpiEcBackend's busy and failed pass counters, re-read on each access.
 */
namespace LibreHardwareMonitor.Hardware.Motherboard.Lpc.EC;

public static class EcPassMisses
{
    public static int BusyOnThisThread => AcpiEcBackend.BusyPassesOnThisThread;

    public static int FailedOnThisThread => AcpiEcBackend.FailedPassesOnThisThread;
}
