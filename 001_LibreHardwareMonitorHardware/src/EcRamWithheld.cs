namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// Reason a reading was held back; None means it was reported.
/// </summary>
public enum EcRamWithheld : byte
{
    None,
    ChipBusy,
    ChipUnreadable,
    MonitoringOff,
    VoltageSourceDiffers,
    ScaleUnconfirmed,
    FanMapUnconfirmed,
    // The names the service reads the reasons under.
    NotYetRead = ChipBusy,
    ReadYieldedNothing = ChipUnreadable,
    FamilySwitchedOff = MonitoringOff,
    SourceDiffers = VoltageSourceDiffers,
}
