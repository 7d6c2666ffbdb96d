using System;
using LibreHardwareMonitor.Hardware;

namespace Lanverel.SensorService.Lhm;

// LibreHardwareMonitorLib keeps an in-memory history of recent readings for every sensor.
// Setting Sensor.ValuesTimeWindow to TimeSpan.Zero switches that history off.
//
// Hardware/sensor trees are built lazily as the computer initialises, so this walks the current
// tree and also hooks HardwareAdded/SensorAdded so anything discovered later is covered too.
internal static class SensorHistory
{
    /// <summary>Disables value history on every sensor in the computer's tree. Returns the count of sensors changed.</summary>
    public static int Disable(IComputer computer)
    {
        int changed = 0;
        foreach (var hardware in computer.Hardware)
            changed += Disable(hardware);

        // Hardware found after this walk gets the same treatment, including its own SensorAdded
        // hook and sub-hardware.
        computer.HardwareAdded += hardware => Disable(hardware);
        return changed;
    }

    private static int Disable(IHardware hardware)
    {
        int changed = 0;
        foreach (var sensor in hardware.Sensors)
        {
            if (sensor.ValuesTimeWindow != TimeSpan.Zero)
            {
                sensor.ValuesTimeWindow = TimeSpan.Zero;
                changed++;
            }
        }
        // Sensors added later are switched off here but never counted, so the return value covers
        // only sensors present now.
        hardware.SensorAdded += sensor => sensor.ValuesTimeWindow = TimeSpan.Zero;

        // Each sub-hardware level gets its own SensorAdded hook.
        foreach (var sub in hardware.SubHardware)
            changed += Disable(sub);
        return changed;
    }
}
