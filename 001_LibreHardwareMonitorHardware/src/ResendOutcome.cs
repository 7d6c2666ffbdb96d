namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// Only Sent means something was transmitted.
/// </summary>
public enum ResendOutcome
{
    Sent,
    NothingKept,
    BusBusy,
    // The names the service reads the outcomes under.
    Busy = BusBusy,
}
