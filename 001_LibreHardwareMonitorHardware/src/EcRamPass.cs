/*
 * Collects everything one read pass produced for a chip: readings in fixed slots, each with a
 * parallel withheld reason, the raw sensor and configuration byte blocks, and the two enable bytes
 * the fan writer consults. ChipKey has the same form as the key EcRamFanWriter registers under.
 * TickMs stamps the pass with the millisecond tick count at construction.
 */
using System;

namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// One read pass over an EC-RAM chip: its readings, why any were withheld,
/// and the raw bytes they were read from.
/// </summary>
public sealed class EcRamPass
{
	internal EcRamPass(string chip, ushort basePort, EcRamPassOutcome outcome)
	{
		Chip = chip;
		Base = basePort;
		Outcome = outcome;
		TickMs = Environment.TickCount64;
	}

	public float?[] Voltages { get; } = new float?[14];

	public float?[] Temperatures { get; } = new float?[7];

	public float?[] Fans { get; } = new float?[8];

	public float?[] Controls { get; } = new float?[8];

	public ushort?[] VoltageRegistersRead { get; } = new ushort?[14];

	public EcRamWithheld[] VoltagesWithheld { get; } = new EcRamWithheld[14];

	public EcRamWithheld[] TemperaturesWithheld { get; } = new EcRamWithheld[7];

	public EcRamWithheld[] FansWithheld { get; } = new EcRamWithheld[8];

	public EcRamWithheld[] ControlsWithheld { get; } = new EcRamWithheld[8];

	public string Chip { get; }

	public ushort Base { get; }

	public string ChipKey => $"{Chip}@{Base:X4}";

	public EcRamPassOutcome Outcome { get; }

	public long TickMs { get; }

	public EcRamFanMap FanMap { get; internal set; }

	/// <summary>The sensor bytes, read from 0x100 on.</summary>
	public byte[]? Sensors { get; internal set; }

	/// <summary>The configuration bytes, read from 0x180 on.</summary>
	public byte[]? Config { get; internal set; }

	public byte? ModeA00 { get; internal set; }

	public byte? Enable80F { get; internal set; }

	/// <summary>The byte read at an address, if this pass read it.</summary>
	public byte? ByteAt(ushort address)
	{
		// The sensor block is checked first; for example, 0x105 returns Sensors[5], and 0x181
		// returns Config[1] when Sensors holds fewer than 0x82 bytes.
		if (Sensors is { } sensors && address >= 0x100 && address < 0x100 + sensors.Length)
		{
			return sensors[address - 0x100];
		}

		if (Config is { } config && address >= 0x180 && address < 0x180 + config.Length)
		{
			return config[address - 0x180];
		}

		return null;
	}

	/// <summary>
	/// Sets every slot to the same reason and clears all values to null, so no reading survives
	/// beside a withheld reason.
	/// </summary>
	internal void WithholdAll(EcRamWithheld reason)
	{
		Array.Fill(VoltagesWithheld, reason);
		Array.Fill(TemperaturesWithheld, reason);
		Array.Fill(FansWithheld, reason);
		Array.Fill(ControlsWithheld, reason);
		Array.Clear(Voltages);
		Array.Clear(VoltageRegistersRead);
		Array.Clear(Temperatures);
		Array.Clear(Fans);
		Array.Clear(Controls);
	}
}
