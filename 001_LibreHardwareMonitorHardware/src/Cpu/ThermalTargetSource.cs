/*
 * Three thermal target states; NotRead is the zero default value.
 */
namespace LibreHardwareMonitor.Hardware.Cpu;

public enum ThermalTargetSource
{
    NotRead,
    ReadFailed,
    Msr,
}
