using System;
using System.Collections.Generic;
using System.Linq;

namespace LibreHardwareMonitor.Hardware;

public readonly record struct EcRamTemplateStep(
	EcRamStepKind Kind, ushort Address = 0, byte Value = 0, byte Mask = 0,
	uint TimeoutMs = 0, byte Bit = 0, EcRamSlot Slots = EcRamSlot.None)
{
	/// <summary>One step as text, slots named.</summary>
	public override string ToString()
	{
		var register = Slots.HasFlag(EcRamSlot.Reg) ? "{reg}" : $"0x{Address:X3}";
		var duty = Slots.HasFlag(EcRamSlot.Duty) ? "{duty}" : $"0x{Value:X2}";
		var bit = Slots.HasFlag(EcRamSlot.Bit) ? "{bit}" : Bit.ToString(System.Globalization.CultureInfo.InvariantCulture);
		return Kind switch
		{
			EcRamStepKind.Read => $"read {register}",
			EcRamStepKind.Write => $"write {register} {duty}",
			EcRamStepKind.Verb => $"verb {Value:X2}",
			EcRamStepKind.Wait => $"wait {TimeoutMs}",
			EcRamStepKind.Poll => $"poll {register} 0x{Value:X2} 0x{Mask:X2} {TimeoutMs}",
			EcRamStepKind.HandBack => "handback",
			EcRamStepKind.Restore => $"restore {register}",
			EcRamStepKind.SetBit => $"setbit {register} {bit}",
			EcRamStepKind.ClearBit => $"clearbit {register} {bit}",
			_ => Kind.ToString()
		};
	}
}

/// <summary>A checked sequence set: one block per tach layout and operation, each checked
/// when the set is built.</summary>
public sealed class EcRamSequenceSet
{
	internal static readonly EcRamFanMap[] Maps =
		{ EcRamFanMap.Classic, EcRamFanMap.Series800 };

	internal static readonly EcRamSequenceOp[] Ops =
		{ EcRamSequenceOp.Take, EcRamSequenceOp.SetDuty, EcRamSequenceOp.HandBack };

	public IReadOnlyList<string> FromFile { get; }

	private readonly Dictionary<(EcRamFanMap, EcRamSequenceOp), EcRamTemplateStep[]> _blocks;

	public EcRamSequenceSet(
		IReadOnlyDictionary<(EcRamFanMap, EcRamSequenceOp), IReadOnlyList<EcRamTemplateStep>> blocks,
		IEnumerable<string>? fromFile = null)
	{
		_blocks = new();
		foreach (var map in Maps)
		foreach (var op in Ops)
		{
			// Every layout and operation pair must be present and pass CheckBlock, so a built set
			// never holds a partial or unchecked block.
			if (!blocks.TryGetValue((map, op), out var block))
				throw new ArgumentException($"no {EcRamSequenceRules.BlockName(map, op)} sequence", nameof(blocks));
			if (EcRamSequenceRules.CheckBlock(op, block) is var shape and not null)
				throw new ArgumentException($"{EcRamSequenceRules.BlockName(map, op)}: {shape}", nameof(blocks));
			// The block is copied into an array, so later changes to the caller's list do not
			// reach the checked set.
			_blocks[(map, op)] = [.. block];
		}

		// Keys for any other layout, such as Unknown, are rejected rather than silently ignored.
		foreach (var key in blocks.Keys)
		{
			if (!_blocks.ContainsKey(key))
				throw new ArgumentException($"no tach layout {key.Item1} takes sequences", nameof(blocks));
		}

		FromFile = (fromFile ?? Array.Empty<string>()).ToArray();
	}

	/// <summary>The block to send, by reference.</summary>
	public IReadOnlyList<EcRamTemplateStep> For(EcRamFanMap map, EcRamSequenceOp op) =>
		_blocks.TryGetValue((map, op), out var block) ? block : Array.Empty<EcRamTemplateStep>();

	public bool HandBackIsWhole(EcRamFanMap map) => For(map, EcRamSequenceOp.HandBack).Any(s => s.Kind == EcRamStepKind.HandBack);

	/// <summary>One channel's hand-back gives back the whole board.</summary>
	public bool HandBackIsWhole(EcRamFanMap map, int index) => HandBackIsWhole(map);

	/// <summary>Whether the 800-series take sets the channel's enable bit.</summary>
	public bool Series800TakeSetsEnable => TakeSetsEnable(EcRamFanMap.Series800);

	/// <summary>The take sets the channel's own enable bit in the layout's enable register.</summary>
	public bool TakeSetsEnable(EcRamFanMap map) =>
		For(map, EcRamSequenceOp.Take).Any(s => s.Kind == EcRamStepKind.SetBit
			&& s.Slots.HasFlag(EcRamSlot.Bit) && s.Address == EcRamSequenceRules.EnableRegister(map));

	/// <summary>The take sets this channel's enable bit: the layout's take does and the channel has a bit.</summary>
	public bool TakeSetsEnable(EcRamFanMap map, int index) =>
		TakeSetsEnable(map) && EcRamSequenceRules.ChannelBit(map, index) is not null;

	/// <summary>Expands one channel's block; a block that asks the chip by verb needs the
	/// driver's request capability.</summary>
	public bool TryExpand(
		EcRamFanMap map, EcRamSequenceOp op, int index, byte duty,
		byte? modeA00, byte? enable80F, Span<EcRamStep> into, out int count, out string? why, bool requestAvailable)
	{
		if (!requestAvailable && For(map, op).Any(s => s.Kind == EcRamStepKind.Verb))
		{
			count = 0;
			why = "the driver offers no request verb";
			return false;
		}

		return TryExpand(map, op, index, duty, modeA00, enable80F, into, out count, out why);
	}

	/// <summary>Expands one channel's block for the write path: each step's checks run at
	/// the expansion, before any register moves.</summary>
	public bool TryExpand(
		EcRamFanMap map, EcRamSequenceOp op, int index, byte duty,
		byte? modeA00, byte? enable80F, Span<EcRamStep> into, out int count, out string? why)
	{
		count = 0;
		why = null;
		if (map != EcRamFanMap.Classic && map != EcRamFanMap.Series800)
		{
			why = "the tach layout is not known";
			return false;
		}

		// The duty register and the enable bit depend on the channel.
		var duties = EcRamSequenceRules.DutyRegister(map, index);
		var bits = EcRamSequenceRules.ChannelBit(map, index);
		var block = For(map, op);
		// The length is checked before anything is written into the buffer. On failure, count
		// stays 0, though earlier entries may already be filled.
		if (block.Count > into.Length)
		{
			why = "the sequence is longer than the buffer";
			return false;
		}

		for (var i = 0; i < block.Count; i++)
		{
			var t = block[i];
			var address = t.Address;
			if (t.Slots.HasFlag(EcRamSlot.Reg))
			{
				if (duties == null)
				{
					why = $"channel {index} has no duty register on this layout";
					return false;
				}
				address = duties.Value;
			}

			switch (t.Kind)
			{
				case EcRamStepKind.Read:
					into[i] = EcRamStep.Read(address);
					break;
				case EcRamStepKind.Write:
					into[i] = EcRamStep.Write(address, t.Slots.HasFlag(EcRamSlot.Duty) ? duty : t.Value);
					break;
				case EcRamStepKind.Verb:
					into[i] = EcRamStep.Verb(t.Value);
					break;
				case EcRamStepKind.Wait:
					into[i] = EcRamStep.Wait(t.TimeoutMs);
					break;
				case EcRamStepKind.Poll:
					into[i] = EcRamStep.Poll(address, t.Value, t.Mask, t.TimeoutMs);
					break;
				case EcRamStepKind.HandBack:
					into[i] = EcRamStep.HandBack();
					break;
				case EcRamStepKind.Restore:
					into[i] = EcRamStep.Restore(address);
					break;
				case EcRamStepKind.SetBit:
				case EcRamStepKind.ClearBit:
				{
					int b = t.Bit;
					if (t.Slots.HasFlag(EcRamSlot.Bit))
					{
						if (bits == null)
						{
							why = $"channel {index} has no bit on this layout";
							return false;
						}
						b = bits.Value;
					}

					// A:00 bit 1 belongs to the pump; the sequence may never write it
					if (address == EcRamReader.ModeA00First && b == 1)
					{
						why = "A:00 bit 1 is the pump's";
						return false;
					}

					// Any address other than A:00 takes its current value from the 0x80F byte read
					// on the last pass.
					var current = address == EcRamReader.ModeA00First ? modeA00 : enable80F;
					if (current == null)
					{
						why = $"0x{address:X3} was not read on the last pass";
						return false;
					}

					// Bits are folded into the last-read byte. For example, setting bit 2 on 0x81
					// writes 0x85.
					var mask = (byte)(1 << b);
					var value = t.Kind == EcRamStepKind.SetBit
						? (byte)(current.Value | mask)
						: (byte)(current.Value & ~mask);
					into[i] = EcRamStep.Write(address, value);

					// Later steps in the same block see the byte as written.
					if (address == EcRamReader.ModeA00First)
						modeA00 = value;
					else
						enable80F = value;
					break;
				}
				default:
					why = $"unknown step {t.Kind}";
					return false;
			}

			// Filled addresses are checked after slot substitution, because a {reg} slot only
			// becomes a real register here.
			if ((EcRamStepKind)into[i].Op is EcRamStepKind.Read or EcRamStepKind.Write or EcRamStepKind.Poll or EcRamStepKind.Restore
				&& EcRamSequenceRules.CheckFilledAddress(into[i]) is { } refusal)
			{
				why = refusal;
				return false;
			}
		}

		// Count is set only on full success, so a failed expansion always reports zero steps.
		count = block.Count;
		return true;
	}
}
