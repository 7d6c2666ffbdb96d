namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// The driver calls a GPU's fast update makes; a card where one of them is slow has it read at the
/// full pass's pace instead.
/// </summary>
[Flags]
public enum FastLaneCall
{
	Clocks = 1,
	Load = 2,
	Power = 4,
	Throttle = 8,
}
