namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// Result of one EC RAM read pass; only Ok means data was written.
/// </summary>
public enum EcRamPassOutcome
{
    Ok,
    Busy,
    Refused,
    NotIdentified,
    DriverLacks,
    NoDriver,
}
