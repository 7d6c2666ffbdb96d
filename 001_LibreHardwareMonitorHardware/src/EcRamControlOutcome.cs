/*
 * Six outcomes that IEcRamControlPort.Take returns, with Taken as zero.
 */
namespace LibreHardwareMonitor.Hardware;

public enum EcRamControlOutcome
{
    Taken,
    HeldElsewhere,
    NoLease,
    DriverLacks,
    Refused,
    NoDriver,
}
