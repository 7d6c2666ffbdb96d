namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// Status counters reported by the EC RAM driver.
/// </summary>
/// <remarks>
/// The fields after <c>ShutdownHooked</c> are optional. Each one is <see langword="null"/> when the
/// reply, or the size the driver reported, does not cover it.
/// </remarks>
public sealed record EcRamStatus(
	uint Version,
	uint Size,
	uint ReadsOk,
	uint ReadsBusy,
	uint ReadsRefused,
	uint LostOwnership,
	uint LongestWaitUs,
	uint WaitsOverCap,
	uint ReadsOkByte,
	uint ReadsOkHeld,
	uint ReadsOkBlock,
	uint LeaseExpiries,
	bool LeaseReady,
	bool ShutdownHooked,
	uint? TransactsOk,
	uint? TransactsDenied,
	uint? BytesWritten,
	uint? JournalEntries,
	uint? RestoresRun,
	uint? SeizeCount,
	uint? HandbackPartials,
	uint? AcpiEcObfBusy,
	uint? AcpiEcBankRestoreFailures,
	uint? RestoreThirdValues,
	uint? RecipeReplayMisses,
	uint? RestoreRetries,
	uint? RestorePending
);
