namespace LibreHardwareMonitor.Hardware;

/// <summary>What the driver reports about one chip.</summary>
public sealed record EcRamDriverInfo(
	uint FlagsAccepted,
	byte Pair,
	byte Scheme,
	byte ChipIdHi,
	byte ChipRev,
	ushort Base,
	ushort BaseConflicts,
	uint ReadsOk,
	uint ReadsBusy,
	uint ReadsRefused,
	uint LostOwnership,
	uint LongestWaitUs);
