/*
 * Walks the computer's hardware tree once, zeroing and counting non-zero value windows, and leaves
 * handlers so hardware and sensors added afterwards are zeroed too.
 */
using LibreHardwareMonitor.Hardware;

namespace Lanverel.SensorService.Lhm;

// Turns off LHM's per-sensor value history by zeroing every sensor's ValuesTimeWindow,
// on all hardware and sub-hardware, and again for hardware and sensors added later.
// Returns how many sensors had a non-zero window.
internal static class SensorHistory
{
    public static int Disable(IComputer computer)
    {
        var count = 0;
        foreach (var hardware in computer.Hardware)
            count += Disable(hardware);
        // Hardware added later goes through the same walk, including its sub-hardware and its own
        // SensorAdded handler, but its count is discarded.
        computer.HardwareAdded += hardware => Disable(hardware);
        return count;
    }

    private static int Disable(IHardware hardware)
    {
        var count = 0;
        foreach (var sensor in hardware.Sensors)
            if (sensor.ValuesTimeWindow != TimeSpan.Zero)
            {
                sensor.ValuesTimeWindow = TimeSpan.Zero;
                count++;
            }

        // Newly added sensors are zeroed without a check and are never counted.
        hardware.SensorAdded += sensor => sensor.ValuesTimeWindow = TimeSpan.Zero;
        foreach (var sub in hardware.SubHardware)
            count += Disable(sub);
        return count;
    }
}
