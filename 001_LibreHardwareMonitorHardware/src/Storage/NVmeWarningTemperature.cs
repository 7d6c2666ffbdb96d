/*
 * Gives an NVMeGeneric device's warning composite temperature, or null for any other or null
 * hardware.
 */
namespace LibreHardwareMonitor.Hardware.Storage;

public static class NVMeWarningTemperature
{
    public static short? Of(IHardware hardware)
    {
        return hardware is NVMeGeneric generic ? generic.WarningCompositeTemperatureCelsius : null;
    }
}
