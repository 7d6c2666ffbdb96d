/*
 * Reads what the kernel driver says it can do for fan control. The flags come from the driver's
 * fan-control status page; a driver that is not there, or that does not serve the page, is
 * reported as absent with the reason, and the probe never throws.
 */
using LibreHardwareMonitor.Hardware;

namespace Lanverel.SensorService.Fans.Control;

internal static class DriverCapabilities
{
    /// <summary>
    /// The driver's fan-control capabilities. No driver device gives driver_absent; a driver that
    /// answers without the fan-control fields on its status page gives probe_unsupported.
    /// </summary>
    public static DriverFanCapabilities Probe()
    {
        try
        {
            if (!PortIoBackend.IsAvailable) return DriverFanCapabilities.Absent("driver_absent");
            // The status page this driver serves carries the EC-RAM counters and no fan-control
            // fields, so there is nothing to read the write flags or the floor from.
            return PortIoBackend.QueryEcRamStatus() is null
                ? DriverFanCapabilities.Absent("status_unreadable")
                : DriverFanCapabilities.Absent("probe_unsupported");
        }
        catch (Exception)
        {
            return DriverFanCapabilities.Absent("status_unreadable");
        }
    }
}
