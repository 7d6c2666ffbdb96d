namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// Zero is Unknown, so an unset value never selects a fan layout.
/// </summary>
public enum EcRamFanMap
{ 
    Unknown = 0,
    Classic = 1,
    Series800 = 2,
};
