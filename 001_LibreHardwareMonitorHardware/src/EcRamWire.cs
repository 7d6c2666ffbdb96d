using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// The managed side of the kernel driver's wire contract.
/// </summary>
/// <remarks>
/// Every reply is bounds-checked before a field is read.
/// </remarks>
public static class EcRamWire
{
	public const int StepMax = 64;

	public const int StepSize = 12;
	public const int RequestHeaderSize = 8;
	/// <summary>
	/// 8 + 64 * 12 = 776.
	/// </summary>
	public const int TransactRequestSize = RequestHeaderSize + StepMax * StepSize; // 776

	public const int StepResultSize = 8;
	public const int ResultHeaderSize = 16;

	/// <summary>
	/// Header (16) + 64 result slots (8) = 528.
	/// </summary>
	public const int TransactResultSize = ResultHeaderSize + StepMax * StepResultSize; // 528

	public const uint TransactVersion = 1;

	/// <summary>Smallest status reply that is accepted. The fields after it are optional.</summary>
	public const int StatusMinSize = 52;

	public const int StatusSize = 104;

	/// <summary>Serialize a transaction request. The steps are copied as-is after validation.</summary>
	public static void WriteTransactRequest(ReadOnlySpan<EcRamStep> steps, Span<byte> into)
	{
		// A transaction with zero steps is rejected, as is one with more than StepMax steps.
		if (steps.Length is < 1 or > StepMax)
			throw new ArgumentOutOfRangeException(nameof(steps), "a transaction carries 1 to 64 steps");
		if (into.Length < TransactRequestSize)
			throw new ArgumentException("a transaction request is 776 bytes", nameof(into));

		// The whole request is cleared first, so unused step slots, the padding bytes 5 to 7 of
		// each step and any stale data go out as zero.
		into[..TransactRequestSize].Clear();
		BinaryPrimitives.WriteUInt32LittleEndian(into, TransactVersion);
		BinaryPrimitives.WriteUInt32LittleEndian(into[4..], (uint)steps.Length);
		for (var i = 0; i < steps.Length; i++)
		{
			// Step i starts at 8 + 12 * i. The last of 64 steps starts at 764 and ends at 776.
			var at = into.Slice(RequestHeaderSize + (i * StepSize), StepSize);
			var s = steps[i];
			at[0] = s.Op;
			at[1] = s.Page;
			at[2] = s.Offset;
			at[3] = s.Value;
			at[4] = s.Mask;
			BinaryPrimitives.WriteUInt32LittleEndian(at[8..], s.TimeoutMs);
		}
	}

	/// <summary>
	/// Parse a status reply, bounds-checked.
	/// </summary>
	/// <remarks>
	/// Refuses a reply shorter than <see cref="StatusMinSize"/>. Every optional field is read only
	/// when it lies within the smaller of <c>returned</c>, the buffer length and the driver-reported
	/// <c>Size</c>.
	/// </remarks>
	public static EcRamStatus? ReadStatus(ReadOnlySpan<byte> buffer, int returned)
	{
		// Both checks are needed: returned can claim more bytes than the buffer holds. The fixed
		// fields up to ShutdownHooked at 49 all fit within 52 bytes.
		if (returned < StatusMinSize || buffer.Length < StatusMinSize)
			return null;

		var reportedSize = U(buffer, 4);
		// The reported size is clamped to int.MaxValue before the cast, so a huge value cannot
		// turn negative and shrink usable below zero. Usable is the smallest of the bytes
		// returned, the buffer length and the driver's own size.
		var usable = Math.Min(Math.Min(returned, buffer.Length), (int)Math.Min(reportedSize, int.MaxValue));

		return new EcRamStatus(
			Version: U(buffer, 0),
			Size: reportedSize,
			ReadsOk: U(buffer, 8),
			ReadsBusy: U(buffer, 12),
			ReadsRefused: U(buffer, 16),
			LostOwnership: U(buffer, 20),
			LongestWaitUs: U(buffer, 24),
			WaitsOverCap: U(buffer, 28),
			ReadsOkByte: U(buffer, 32),
			ReadsOkHeld: U(buffer, 36),
			ReadsOkBlock: U(buffer, 40),
			LeaseExpiries: U(buffer, 44),
			LeaseReady: buffer[48] != 0,
			ShutdownHooked: buffer[49] != 0,
			TransactsOk: Field(buffer, usable, 52),
			TransactsDenied: Field(buffer, usable, 56),
			BytesWritten: Field(buffer, usable, 60),
			JournalEntries: Field(buffer, usable, 64),
			RestoresRun: Field(buffer, usable, 68),
			SeizeCount: Field(buffer, usable, 72),
			HandbackPartials: Field(buffer, usable, 76),
			AcpiEcObfBusy: Field(buffer, usable, 80),
			AcpiEcBankRestoreFailures: Field(buffer, usable, 84),
			RestoreThirdValues: Field(buffer, usable, 88),
			RecipeReplayMisses: Field(buffer, usable, 92),
			RestoreRetries: Field(buffer, usable, 96),
			RestorePending: Field(buffer, usable, 100)
		);
	}

	private static uint U(ReadOnlySpan<byte> buffer, int at) => BinaryPrimitives.ReadUInt32LittleEndian(buffer[at..]);

	/// <summary>
	/// An optional field is read only when all four of its bytes lie inside usable. With usable 60,
	/// offsets 52 and 56 are read, and 60 onward come back null.
	/// </summary>
	private static uint? Field(ReadOnlySpan<byte> buffer, int usable, int at) =>
		at + 4 <= usable ? U(buffer, at) : null;

	/// <summary>Map a Win32 error from the enable path to a typed outcome.</summary>
	public static EcRamControlOutcome MapEnableError(int win32) => win32 switch
	{
		21 => EcRamControlOutcome.NoLease,        // ERROR_NOT_READY
		1 => EcRamControlOutcome.DriverLacks,     // ERROR_INVALID_FUNCTION
		170 => EcRamControlOutcome.HeldElsewhere, // ERROR_BUSY
		_ => EcRamControlOutcome.Refused
	};

}
