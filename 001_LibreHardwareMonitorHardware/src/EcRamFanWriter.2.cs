using System;
using System.Collections.Concurrent;
using System.Threading;
using DWORD = System.UInt32;

namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// One chip's control writes. The writer tracks which fan lanes it holds. It takes the chip's
/// claim with the first held lane. It releases the claim when the last lane is handed back to
/// the firmware or found lost. Every control write and every hand-back goes through here.
/// </summary>
public sealed class EcRamFanWriter
{
	// If the device reports busy, a whole-chip hand-back is retried, with a gap between tries.
	public const int HandBackRetries = 3;
	public static readonly TimeSpan HandBackRetryGap = TimeSpan.FromMilliseconds(200);

	/// <summary>
	/// This constant is always false: the CPU lane never takes a control write, because SetControl
	/// refuses index Cpu.
	/// </summary>
	public const bool CpuChannelWritten = false;

	private const int Pump = 1;
	private const int Cpu = 0;

	// Times a held claim was found lost: a write refused with access denied, or a lease count
	// that moved since the take.
	internal static long OwnershipLostCount;

	// Passes in which one or more held lanes were found let go.
	internal static long HoldsLostCount;

	// Controls refused before any transact because another driver holds the lane in
	// standard mode.
	internal static long ForeignHoldsRefusedCount;

	private readonly IEcRamControlPort _port;
	private readonly byte _pair;
	private readonly Func<bool> _permitted;
	private readonly Func<EcRamSequenceSet> _sequences;
	private readonly Action<TimeSpan> _sleep;

	// One bit per fan index: the lanes this writer holds. Written under the lock.
	private byte _held;

	// The map each held lane was opened with.
	private readonly EcRamFanMap[] _heldMap = new EcRamFanMap[8];

	// The lease expiry count read right after the claim was taken. A different count later
	// means the lease is no longer ours.
	private uint? _leaseExpiriesAtTake;

	private static readonly ConcurrentDictionary<string, EcRamFanWriter> s_byChip = new(StringComparer.Ordinal);

	// A new writer for a chip entered through the driver. It is registered under chip@base.
	internal static EcRamFanWriter ForDriver(string chip, ushort basePort, byte pair)
	{
		EcRamFanWriter writer = new(EcRamDriverPort.Instance, pair, () => EcRamControl.Permitted);
		s_byChip[$"{chip}@{basePort:X4}"] = writer;
		return writer;
	}

	// Whether the registered writer for a chip holds a lane. Null when no writer is
	// registered for the chip.
	internal static bool? Holds(string chipKey, int index)
		=> s_byChip.TryGetValue(chipKey, out var writer) ? writer.Holds(index) : null;

	public EcRamFanWriter(IEcRamControlPort port, byte pair, Func<bool> permitted, Func<EcRamSequenceSet>? sequences = null, Action<TimeSpan>? sleep = null)
	{
		_port = port;
		_pair = pair;
		_permitted = permitted;
		_sequences = sequences ?? (() => EcRamSequences.Current);
		_sleep = sleep ?? Thread.Sleep;
	}

	/// <summary>
	/// The lanes this writer holds, as one bit per fan index. Zero means nothing is held and a
	/// hand-back has nothing to undo.
	/// </summary>
	public byte Held
	{
		get { lock (_lock) return _held; }
	}

	/// <summary>Whether this writer holds the lane of the given fan index.</summary>
	public bool Holds(int index)
		=> index is >= 0 and < 8 && ((Held >> index) & 1) != 0;

	/// <summary>Transacts made by this writer: every control write and every hand-back.</summary>
	public long Writes
	{
		get { lock (_lock) return _writes; }
	}

	private readonly object _lock = new();
	private long _writes;

	// The steps buffer that sequences are expanded into before a transact.
	private readonly EcRamStep[] _steps = new EcRamStep[64];

	/// <summary>
	/// Check a pass's mode bits against the lanes held. A held lane is let go when its channel
	/// bit reads clear. When no lane is left, the claim is released. A pass is ignored if a
	/// write was made after it began.
	/// </summary>
	public void ObservePass(byte? modeA00, byte? enable80F, long writesBefore)
	{
		lock (_lock)
		{
			// A write made since the pass began may have changed the mode bits, so this pass's
			// bits could be stale and would wrongly drop lanes.
			if (_held == 0 || writesBefore != _writes)
				return;

			EcRamSequenceSet sequences = _sequences();
			byte lost = 0;
			for (int index = 0; index < 8; index++)
			{
				if (((_held >> index) & 1) == 0)
					continue;

				EcRamFanMap map = _heldMap[index];
				// A lane is judged only when its set's take sets an enable bit and its map plane
				// gives a channel; a null mode byte keeps the lane held.
				if (sequences.TakeSetsEnable(map)
					&& EcRamSequenceRules.ChannelBit(map, index) is { } channel
					&& (map == EcRamFanMap.Series800 ? enable80F : modeA00) is { } mode
					&& ((mode >> channel) & 1) == 0)
				{
					lost |= (byte)(1 << index);
				}
			}

			if (lost == 0)
				return;

			Interlocked.Increment(ref HoldsLostCount);
			// Release the claim only once the last lane is gone; other lanes still need it.
			_held = (byte)(_held & ~lost);
			if (_held == 0)
			{
				_leaseExpiriesAtTake = null;
				_port.Release();
			}
		}
	}

	/// <summary>
	/// Return one lane to the firmware. If it is the last held lane, if its sequence set can
	/// only hand back the whole chip, or if the lane's own hand-back fails, the whole chip is
	/// handed back.
	/// </summary>
	private void HandBackLocked(int index, byte? modeA00, byte? enable80F)
	{
		if ((uint)index > 7)
			return;

		byte bit = (byte)(1 << index);
		if ((_held & bit) == 0)
			return;

		EcRamFanMap held = _heldMap[index];

		EcRamSequenceSet sequences = _sequences();
		// Returning the last lane by itself would leave the claim taken with nothing held, so the
		// whole chip goes back instead.
		if (_held == bit || sequences.HandBackIsWhole(held))
		{
			HandBackAllLocked();
			return;
		}

		int count;
		if (sequences.TryExpand(held, EcRamSequenceOp.HandBack, index, 0, modeA00, enable80F, _steps, out count, out _)
			&& Send(_steps.AsSpan(0, count)).Succeeded)
		{
			_held = (byte)(_held & ~bit);
			return;
		}

		// The lane could not be returned alone, so the whole chip goes back so that no lane stays
		// in an unknown state.
		HandBackAllLocked();
	}

	private void HandBackAllLocked()
	{
		_steps[0] = EcRamStep.HandBack();

		// The hand-back is retried only while the device reports busy. Success and any other
		// failure end the loop.
		for (int attempt = 0; attempt <= HandBackRetries; attempt++)
		{
			EcRamTransactResult result = Send(_steps.AsSpan(0, 1));

			// Only a status of 0x80000011 with no Win32 error is retried; with 3 retries that is
			// at most 4 sends and 3 gaps of 200 ms.
			if (result.Succeeded || result.Win32Error != 0 || result.FailedStatus != unchecked((int)0x80000011))
				break;

			if (attempt < HandBackRetries)
				_sleep(HandBackRetryGap);
		}

		// Held state is cleared and the claim released even when every try failed, so the writer
		// never keeps a claim it cannot use.
		_held = 0;
		_leaseExpiriesAtTake = null;
		_port.Release();
	}

	/// <summary>
	/// Renew the claim's lease while something is held. If the lease count no longer matches
	/// the count read at take, the claim is treated as lost.
	/// </summary>
	public void KeepAlive()
	{
		lock (_lock)
		{
			if (_held == 0 || !_port.Held)
				return;

			// A failed renewal, or no count recorded at take, does not count as a loss; only a
			// count that changed does.
			if (_port.KeepAlive(out DWORD expiries) && _leaseExpiriesAtTake is { } atTake && expiries != atTake)
				LostLocked();
		}
	}

	public void SetControl(int index, byte? value, EcRamFanMap map, byte? modeA00, byte? enable80F)
	{
		lock (_lock)
		{
			// A null value means hand the lane back to the firmware, and needs none of the
			// permission checks below.
			if (value is null)
			{
				HandBackLocked(index, modeA00, enable80F);
				return;
			}

			// The pump and CPU lanes and any index outside 0 to 7 never take a control write.
			if (!_permitted() || !_port.Available || (uint)index > 7 || index is Pump or Cpu)
			{
				PortIoBackend.CountRefusal();
				return;
			}

			byte bit = (byte)(1 << index);
			bool heldBefore = (_held & bit) != 0;

			// A held lane keeps the map it was opened with; a new lane uses the caller's map.
			EcRamFanMap prefixMap = heldBefore ? _heldMap[index] : map;
			if (prefixMap is not (EcRamFanMap.Classic or EcRamFanMap.Series800) || (prefixMap == EcRamFanMap.Series800 && index == Cpu))
			{
				PortIoBackend.CountRefusal();
				return;
			}

			// Another driver holds this lane in standard mode: refuse before any transact.
			// A lane already held takes the normal path.
			if (!heldBefore && HeldByAnother(prefixMap, index, modeA00, enable80F))
			{
				Interlocked.Increment(ref ForeignHoldsRefusedCount);
				PortIoBackend.CountRefusal();
				return;
			}

			// The first lane takes the claim and records the lease count at take.
			if (!heldBefore && _held == 0)
			{
				if (_port.Take(_pair) != 0)
				{
					PortIoBackend.CountRefusal();
					return;
				}

				// A null here means later renewals can never detect a moved lease count.
				_leaseExpiriesAtTake = _port.KeepAlive(out DWORD keptAlive) ? keptAlive : null;
			}

			EcRamSequenceOp op = heldBefore ? EcRamSequenceOp.SetDuty : EcRamSequenceOp.Take;

			if (!_sequences().TryExpand(prefixMap, op, index, value.Value, modeA00, enable80F, _steps, out int count, out _))
			{
				PortIoBackend.CountRefusal();
				// Release only if nothing was held before, so a claim taken just for this lane is
				// not left standing.
				if (_held == 0)
					_port.Release();
				return;
			}

			EcRamTransactResult result = Send(_steps.AsSpan(0, count));

			// Win32 error 5 is access denied.
			if (result.Win32Error == 5)
			{
				// Access denied: the claim is no longer ours.
				PortIoBackend.CountRefusal();
				LostLocked();
				return;
			}

			// A write that may have landed marks the lane held. Otherwise, if nothing else is
			// held, the claim taken for it is released.
			bool written = MayHaveWritten(result);

			if (!heldBefore)
			{
				if (written)
				{
					_held = (byte)(_held | bit);
					// The lane keeps this map until it is handed back; later refreshes reuse it.
					_heldMap[index] = map;
				}
				else if (_held == 0)
					_port.Release();
			}

			// For a lane already held, a failed refresh is counted but the lane stays held.
			if (!result.Succeeded)
				PortIoBackend.CountRefusal();
		}
	}

	private EcRamTransactResult Send(ReadOnlySpan<EcRamStep> steps)
	{
		// Every send bumps the count, which ObservePass compares against to discard passes that
		// overlapped a write.
		_writes++;

		return _port.Transact(steps);
	}

	/// <summary>
	/// Whether another driver holds this lane in standard mode: the lane's channel bit is set
	/// in the mode byte of its map's plane.
	/// </summary>
	private bool HeldByAnother(EcRamFanMap map, int index, byte? modeA00, byte? enable80F)
	{
		if (_sequences().TakeSetsEnable(map)
			&& EcRamSequenceRules.ChannelBit(map, index) is { } channel
			&& (map == EcRamFanMap.Series800 ? enable80F : modeA00) is { } mode)
		{
			return ((mode >> channel) & 1) != 0;
		}

		return false;
	}

	private static bool MayHaveWritten(EcRamTransactResult result)
		=> result.Win32Error == 0
			&& (result.Succeeded
				|| result.FailedStep != 0
				|| result.FailedStatus == unchecked((int)0x80000011));

	private void LostLocked()
	{
		// Counted only when something was held, so repeated losses after the claim is gone are not
		// counted again.
		if (_held != 0)
			Interlocked.Increment(ref OwnershipLostCount);

		_held = 0;
		_leaseExpiriesAtTake = null;
		_port.Release();
	}
}
