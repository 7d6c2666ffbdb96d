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
    // The EC-RAM family is switched off in this build, so no pass is made.
    FamilySwitchedOff,
    // The names the service reads the outcomes under.
    Read = Ok,
    ReadUnsupported = DriverLacks,
    DriverUnavailable = NoDriver,
}
