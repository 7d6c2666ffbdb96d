namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// Zero is Unknown, so an unset value never selects a fan layout.
/// </summary>
public enum EcRamFanMap
{ 
    Unknown = 0,
    Classic = 1,
    Series800 = 2,
    // The tach layout could be either one; a write waits for a reading that tells them apart.
    EitherLayout = 3,
    // An input pair that sounds as one fan, so no header index can be trusted.
    SoundPair = 4,
    // The names the service reads the layouts under.
    None = Unknown,
    Undecided = Unknown,
    PinOnly = Classic,
    ModeByte = Series800,
};
