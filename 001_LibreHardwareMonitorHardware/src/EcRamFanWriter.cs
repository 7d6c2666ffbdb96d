/*
 * Serializes all fan-control traffic for one board behind a single lock. SetControl takes a
 * channel, asking the port for control only when nothing is held yet, or rewrites a channel it
 * already holds; a null duty routes it to the hand-back path. ObservePass and KeepAlive run
 * between writes and drop holds when a pass reads their enable bits clear or the lease expiry
 * count has moved. The held mask, the map each hold was taken under and the send counter are the
 * shared state, and the port is released whenever the held mask falls to zero.
 */
using System;
using System.Linq;
using System.Threading;

namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// Takes an EC-RAM board's fan channels from the chip's automatic control,
/// writes their duty through the driver, notices when control was lost or a
/// channel is held by another program, renews the driver's lease, and hands
/// channels back to the chip.
/// </summary>
public sealed class EcRamFanWriter
{
	/// <summary>How many more times a handback is retried after a busy refusal.</summary>
	public const int HandBackRetries = 3;

	/// <summary>The gap before a handback retry.</summary>
	public static readonly TimeSpan HandBackRetryGap = TimeSpan.FromMilliseconds(200);

	/// <summary>The pump's channel; duty writes to it are refused.</summary>
	private const int Pump = 1;

	/// <summary>The CPU fan's channel.</summary>
	private const int Cpu = 0;

	/// <summary>Whether the CPU fan's channel may be written.</summary>
	public const bool CpuChannelWritten = true;

	/// <summary>The process-wide writer per chip key.</summary>
	private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, EcRamFanWriter> s_byChip =
		new(StringComparer.Ordinal);

	/// <summary>
	/// The optional delegates replace the default sequence source, which is the current global set,
	/// and the default sleep, Thread.Sleep, used between hand-back retries.
	/// </summary>
	public EcRamFanWriter(IEcRamControlPort port, byte pair, Func<bool> permitted, Func<EcRamSequenceSet>? sequences = null, Action<TimeSpan>? sleep = null)
	{
		_port = port;
		_pair = pair;
		_permitted = permitted;
		_sequences = sequences ?? (() => EcRamSequences.Current);
		_sleep = sleep ?? Thread.Sleep;
	}

	/// <summary>
	/// Whether the writer registered for this chip key holds the channel; null
	/// when no writer has been made for it.
	/// </summary>
	internal static bool? Holds(string chipKey, int index) =>
		s_byChip.TryGetValue(chipKey, out EcRamFanWriter? writer) ? writer.Holds(index) : null;

	/// <summary>
	/// The process-wide writer for a driver-backed chip, registered under its
	/// chip key.
	/// </summary>
	internal static EcRamFanWriter ForDriver(string chip, ushort basePort, byte pair)
	{
		// Each call makes a fresh writer with an empty held mask and overwrites any earlier
		// registration under the same key, so the static Holds then reports the newest writer. The
		// key is the same string as Name; for example, base 0x290 formats as "@0290".
		EcRamFanWriter writer = new(EcRamDriverPort.Instance, pair, () => EcRamControl.Permitted, null, null)
		{
			Name = $"{chip}@{basePort:X4}"
		};

		s_byChip[$"{chip}@{basePort:X4}"] = writer;

		return writer;
	}

	/// <summary>Receives this writer's diagnostic lines.</summary>
	public static Action<string>? Diagnostic { get; set; }

	/// <summary>
	/// Every line is prefixed with Name, and any exception from the sink is swallowed so that a
	/// failing sink cannot abort a write or hand-back partway through.
	/// </summary>
	private void Say(string line)
	{
		try
		{
			Diagnostic?.Invoke($"{Name}: {line}");
		}
		catch
		{
			// a diagnostic sink must never touch the board's state
		}
	}

	/// <summary>
	/// Prints a held mask as eight digits with channel 7 first; for example, 0x05 prints 00000101,
	/// which means channels 0 and 2.
	/// </summary>
	private static string Bits(byte value) => Convert.ToString(value, 2).PadLeft(8, '0');

	private static string Byte(byte? value) => value is { } byteValue ? $"0x{byteValue:X2}" : "not read";

	/// <summary>The board this writer drives, named chip@base.</summary>
	public string Name { get; init; } = "EC-RAM chip";

	private readonly object _lock = new();
	private readonly IEcRamControlPort _port;
	private readonly byte _pair;
	private readonly Func<bool> _permitted;
	private readonly Func<EcRamSequenceSet> _sequences;
	private readonly Action<TimeSpan> _sleep;
	/// <summary>
	/// Scratch buffer reused by every sequence expansion and send; it is only touched under _lock.
	/// </summary>
	private readonly EcRamStep[] _steps = new EcRamStep[8 * 8];

	/// <summary>The map each channel's hold was taken under.</summary>
	private readonly EcRamFanMap[] _heldMap = new EcRamFanMap[8];

	/// <summary>
	/// Bit n set means channel n is held by this writer.
	/// </summary>
	private byte _held;
	/// <summary>
	/// Expiry count read right after the driver granted control; it is null when that read failed
	/// or nothing is held, and then KeepAlive cannot notice an expiry.
	/// </summary>
	private uint? _leaseExpiriesAtTake;
	/// <summary>
	/// Counts every Send, including hand-backs and retries, so callers can tell whether a pass's
	/// enable bytes predate a send.
	/// </summary>
	private long _writes;

	/// <summary>
	/// Holds lost because the driver said this handle no longer had control,
	/// or because the lease's expiry count moved since the take.
	/// </summary>
	internal static long OwnershipLostCount;

	/// <summary>Holds released because a pass read their enable bits clear.</summary>
	internal static long HoldsLostCount;

	/// <summary>
	/// First writes refused because the channel's enable bit already read set
	/// while this writer did not hold it.
	/// </summary>
	internal static long ForeignHoldsRefusedCount;

	/// <summary>
	/// Times the enable bytes were read again because this writer had sent
	/// something since the pass read them.
	/// </summary>
	internal static long EnableReadAgainCount;

	public byte Held
	{
		get
		{
			lock (_lock)
			{
				return _held;
			}
		}
	}

	/// <summary>
	/// An index outside 0..7 is never held and never reaches the shift.
	/// </summary>
	public bool Holds(int index) => index is >= 0 and < 8 && (Held & (1 << index)) != 0;

	public long Writes
	{
		get
		{
			lock (_lock)
			{
				return _writes;
			}
		}
	}

	/// <summary>
	/// Called with a pass's enable bytes: every held channel whose enable bit
	/// reads clear is released, and once nothing is held the port is released
	/// too.
	/// </summary>
	public void ObservePass(byte? modeA00, byte? enable80F, long writesBefore)
	{
		// A pass that began before a send may show bytes from before that send's own enable
		// change. For example, a pass that began at 12 writes, followed by a take that raised the
		// count to 13, would release the new hold wrongly, so such a pass is ignored.
		lock (_lock)
		{
			// a pass during which this writer sent anything judges nothing
			if (_held is 0 || writesBefore != _writes)
			{
				return;
			}

			EcRamSequenceSet sequences = _sequences();
			byte released = 0;

			for (int index = 0; index < 8; index++)
			{
				if ((_held & (1 << index)) == 0)
				{
					continue;
				}

				EcRamFanMap map = _heldMap[index];

				// Channels whose take sets no enable bit, or whose map gives no bit, are never
				// released by a pass.
				if (!sequences.TakeSetsEnable(map, index) || EcRamSequenceRules.ChannelBit(map, index) is not { } bit)
				{
					continue;
				}

				byte? modes = EnableByte(map, index, modeA00, enable80F);

				// A byte the pass did not read (null) never releases a hold.
				if (modes is { } bits && (bits >> bit & 1) is 0)
				{
					released |= (byte)(1 << index);
				}
			}

			if (released is 0)
			{
				return;
			}

			Interlocked.Increment(ref HoldsLostCount);
			Say($"hold lost on channels {Bits(released)}: their enable bits read clear (A:00 {Byte(modeA00)}, 0x80F {Byte(enable80F)}; held {Bits(_held)})");
			_held &= (byte)~released;

			// Dropping the last hold also forgets the lease snapshot, so the next take records a
			// fresh one.
			if (_held is 0)
			{
				_leaseExpiriesAtTake = null;
				_port.Release();
			}
		}
	}

	/// <summary>
	/// Writes a fan channel's duty, taking control first if needed; a null
	/// value hands the channel back.
	/// </summary>
	/// <param name="map">The fan byte map of the reading. Only meaningful with a duty.</param>
	/// <param name="modeA00">The mode byte the pass read; null when not read.</param>
	/// <param name="enable80F">The enable byte at 0x80F the pass read; null when not read.</param>
	/// <param name="passWrites">
	/// The value of <see cref="Writes"/> when the pass's reads began; when the
	/// writer has sent anything since, the enable bytes are read again.
	/// </param>
	public void SetControl(int index, byte? value, EcRamFanMap map, byte? modeA00, byte? enable80F, long? passWrites = null)
	{
		lock (_lock)
		{
			// the enable bytes the pass read are stale once this writer has
			// sent anything since
			if (passWrites is { } writesAtPass && writesAtPass != _writes)
			{
				(modeA00, enable80F) = _port.ReadEnableBytes(_pair);
				// Replaces the stale pass bytes, so the foreign-hold check and the sequence
				// expansion below both see the current values.
				Interlocked.Increment(ref EnableReadAgainCount);
			}

			// The hand-back path comes before the permission and availability checks, so a channel
			// is still handed back after control stops being permitted.
			if (value is not { } raw)
			{
				HandBackLocked(index, modeA00, enable80F);
				return;
			}

			if (!_permitted() || !_port.Available || index is < 0 or > 7 || index is Pump || (index is Cpu && !CpuChannelWritten))
			{
				// The reason is chosen in a different order than the test; for example, index 9
				// with the port available reports "no such channel".
				string why = !_permitted() ? "control not permitted" : !_port.Available
					? "the driver offers no EC-RAM control"
					: index is Pump ? "the pump"
					: index is < 0 or > 7 ? "no such channel"
					: "the CPU fan is not written";
				Say($"write refused on channel {index}: {why}");
				PortIoBackend.CountRefusal();
				return;
			}

			byte bit = (byte)(1 << index);
			bool alreadyHeld = (_held & bit) != 0;

			// a held channel keeps the map it was taken under
			EcRamFanMap effective = alreadyHeld ? _heldMap[index] : map;

			// An ambiguous map is refused before any hold is recorded, so a stored held map is
			// never one of these two values.
			if (effective is EcRamFanMap.EitherLayout or EcRamFanMap.Undecided)
			{
				Say($"write refused on channel {index}: the last reading could not tell the fan layout ({map}; held {Bits(_held)})");
				PortIoBackend.CountRefusal();
				return;
			}

			// an enable bit already set on a channel this writer does not
			// hold is taken as another program's hold
			if (!alreadyHeld && HeldByAnother(map, index, modeA00, enable80F))
			{
				Interlocked.Increment(ref ForeignHoldsRefusedCount);
				Say($"write refused on channel {index}: its enable bit already reads set and this writer did not set it, so it is taken as another program's hold (A:00 {Byte(modeA00)}, 0x80F {Byte(enable80F)}; held {Bits(_held)}; {_writes} writes sent)");
				PortIoBackend.CountRefusal();
				return;
			}

			// Only the first channel on the board asks the driver for control; later channels join
			// the control already held.
			if (!alreadyHeld && _held is 0)
			{
				// nothing held on this board yet: take control from the driver
				EcRamControlOutcome acquired = _port.Take(_pair);

				if (acquired is not EcRamControlOutcome.Taken)
				{
					Say($"write refused on channel {index}: the driver did not give control ({acquired})");
					PortIoBackend.CountRefusal();
					return;
				}

				_leaseExpiriesAtTake = _port.KeepAlive(out uint expiries) ? expiries : null;
			}

			// A new channel gets the Take sequence, which presumably sets its enable bit; a held
			// channel only gets its duty rewritten.
			EcRamSequenceOp op = alreadyHeld ? EcRamSequenceOp.SetDuty : EcRamSequenceOp.Take;

			if (!_sequences().TryExpand(effective, op, index, raw, modeA00, enable80F, _steps, out int count, out string expansionError, _port.RequestAvailable))
			{
				Say($"write refused on channel {index}: no {op} sequence ({expansionError}; A:00 {Byte(modeA00)}, 0x80F {Byte(enable80F)})");
				PortIoBackend.CountRefusal();

				// Undoes the take made just above when this would have been the board's first
				// hold.
				if (_held is 0)
				{
					_port.Release();
				}

				return;
			}

			EcRamTransactResult result = Send(_steps.AsSpan(0, count));

			// This check runs before any hold is recorded, so a denied take never leaves a bit
			// set.
			if (result.Win32Error == 5)
			{
				// access denied: the driver says this handle no longer has
				// control, so every channel the writer held is gone with it
				Say($"write refused on channel {index}: the driver says this handle no longer has control (the lease ran out, or control was lost); every channel ({Bits(_held)}) counts as given back");
				PortIoBackend.CountRefusal();
				LostLocked();
				return;
			}

			if (!alreadyHeld)
			{
				// a transaction that may have written counts the channel as held
				if (MayHaveWritten(result))
				{
					_held |= bit;
					_heldMap[index] = effective;
				}
				else if (_held is 0)
				{
					_port.Release();
				}
			}

			// A failed step still leaves any hold recorded above in place, so the channel can
			// later be handed back.
			if (!result.Succeeded)
			{
				Say($"write refused on channel {index}: the driver refused step {result.FailedStep} of the {op} ({result.FailedStatus}, Win32 {result.Win32Error})");
				PortIoBackend.CountRefusal();
				return;
			}
		}
	}

	private EcRamTransactResult Send(ReadOnlySpan<EcRamStep> steps)
	{
		// The counter rises before the driver call, so even a failed transaction marks earlier
		// pass bytes as stale.
		_writes++;
		return _port.Transact(steps);
	}

	/// <summary>
	/// Whether the channel's enable bit, in the register the map carries it in,
	/// already reads set.
	/// </summary>
	private bool HeldByAnother(EcRamFanMap map, int index, byte? modeA00, byte? enable80F)
	{
		// Without an enable bit, or with an unread byte, a channel is never judged as held by
		// another program.
		if (!_sequences().TakeSetsEnable(map, index))
		{
			return false;
		}

		if (EcRamSequenceRules.ChannelBit(map, index) is not { } bit)
		{
			return false;
		}

		byte? bits = EnableByte(map, index, modeA00, enable80F);
		return bits is { } b && (b >> bit & 1) is not 0;
	}

	/// <summary>The byte that carries the channel's enable bit: the one at 0x80F, or else the mode byte.</summary>
	private static byte? EnableByte(EcRamFanMap map, int index, byte? modeA00, byte? enable80F) => EcRamSequenceRules.EnableRegister(map, index) == 0x80F ? enable80F : modeA00;

	/// <summary>
	/// Whether a transaction may have written: it succeeded, failed after its
	/// first step, or was refused as busy (STATUS_DEVICE_BUSY).
	/// </summary>
	private static bool MayHaveWritten(EcRamTransactResult result) => result.Win32Error is 0 && (result.Succeeded || result.FailedStep is not 0 || result.FailedStatus == unchecked((int)0x80000011));

	/// <summary>
	/// Renews the driver's ownership lease; when the lease's expiry count moved
	/// since the take, every channel counts as given back.
	/// </summary>
	public void KeepAlive()
	{
		lock (_lock)
		{
			// only this writer's own holds keep the lease alive
			if (_held is 0 || !_port.Held)
			{
				return;
			}

			// A failed renewal leaves the holds untouched; a moved expiry count is the only thing
			// that drops them here.
			if (!_port.KeepAlive(out uint expiries))
			{
				return;
			}

			// Compares against the snapshot from the take; for example, a count of 3 at take and 4
			// now means the driver gave everything back.
			if (_leaseExpiriesAtTake is { } atTake && expiries != atTake)
			{
				Say($"the driver's lease ran out ({atTake} to {expiries} expiries) and it gave every channel back ({Bits(_held)})");
				LostLocked();
			}
		}
	}

	private void HandBackLocked(int index, byte? modeA00, byte? enable80F)
	{
		// Out-of-range indexes and channels not held are handed back as no-ops, with nothing sent.
		if (index is < 0 or > 7)
		{
			return;
		}

		byte bit = (byte)(1 << index);

		if ((_held & bit) is 0)
		{
			return;
		}

		EcRamFanMap heldMap = _heldMap[index];
		EcRamSequenceSet sequences = _sequences();
		// Whether any channel other than this one is still held.
		bool othersHeld = (_held & ~bit) is not 0;

		// the last held channel, or one whose hand-back covers the whole
		// board, hands the whole board back
		if (!othersHeld || sequences.HandBackIsWhole(heldMap, index))
		{
			if (othersHeld)
			{
				Say($"channel {index}'s hand-back gives back every channel on this board ({Bits(_held)}); the service takes the others again on its next update");
			}

			HandBackAllLocked();
			return;
		}

		// The per-channel hand-back is expanded with a duty of 0 and without the request
		// capability. On success only this bit is cleared; its _heldMap entry is overwritten at
		// the next take.
		if (sequences.TryExpand(heldMap, EcRamSequenceOp.HandBack, index, 0, modeA00, enable80F, _steps, out int count, out _, false) && Send(_steps.AsSpan(0, count)).Succeeded)
		{
			_held &= (byte)~bit;
			return;
		}

		// the channel's own hand-back failed, so the board is handed back whole
		HandBackAllLocked();
	}

	/// <summary>
	/// Hands the whole board back, retrying a busy refusal; whatever the
	/// outcome, the writer forgets its holds and releases the port.
	/// </summary>
	private void HandBackAllLocked()
	{
		// Makes up to HandBackRetries + 1 = 4 attempts with three 200 ms gaps between them. Only a
		// busy status without a Win32 error is retried.
		_steps[0] = EcRamStep.HandBack();

		for (int attempt = 0; attempt <= HandBackRetries; attempt++)
		{
			EcRamTransactResult result = Send(_steps.AsSpan(0, 1));

			if (result.Succeeded || result.Win32Error != 0 || result.FailedStatus != unchecked((int)0x80000011))
			{
				break;
			}

			if (attempt < HandBackRetries)
			{
				_sleep(HandBackRetryGap);
			}
		}

		// Holds are forgotten whatever the driver answered, because the chip's automatic curve is
		// assumed to be back in charge.
		_held = 0;
		_leaseExpiriesAtTake = null;
		_port.Release();
	}

	/// <summary>The driver no longer gives this handle control: the writer forgets its holds and releases the port.</summary>
	private void LostLocked()
	{
		// Counts the loss only when something was actually held, so a repeated loss with nothing
		// held is not counted again.
		if (_held is not 0)
		{
			Interlocked.Increment(ref OwnershipLostCount);
		}

		_held = 0;
		_leaseExpiriesAtTake = null;
		_port.Release();
	}
}
