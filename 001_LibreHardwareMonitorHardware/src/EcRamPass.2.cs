using System;

namespace LibreHardwareMonitor.Hardware;

/// <summary>One read pass over a chip: its readings, the raw banks and what was withheld.</summary>
public sealed class EcRamPass
{
	/// <summary>
	/// Arrays are sized per chip: 14 voltages, 7 temperatures, 8 fans and 8 controls; a null entry
	/// has no reading.
	/// </summary>
	public float?[] Voltages { get; } = new float?[14];

	public float?[] Temperatures { get; } = new float?[7];

	public float?[] Fans { get; } = new float?[8];

	public float?[] Controls { get; } = new float?[8];

	public ushort?[] VoltageRegistersRead { get; } = new ushort?[14];

	public EcRamWithheld[] VoltagesWithheld { get; } = new EcRamWithheld[14];

	public EcRamWithheld[] TemperaturesWithheld { get; } = new EcRamWithheld[7];

	public EcRamWithheld[] FansWithheld { get; } = new EcRamWithheld[8];

	public EcRamWithheld[] ControlsWithheld { get; } = new EcRamWithheld[8];

	internal EcRamPass(string chip, ushort basePort, EcRamPassOutcome outcome)
	{
		Chip = chip;
		Base = basePort;
		Outcome = outcome;

		// Milliseconds since system start, so passes can be ordered without a wall clock.
		TickMs = Environment.TickCount64;
	}

	public string Chip { get; }

	public ushort Base { get; }

	/// <summary>
	/// Same chip@base key as EcRamFanWriter uses to register writers, with the base as four hex
	/// digits.
	/// </summary>
	public string ChipKey => $"{Chip}@{Base:X4}";

	public EcRamPassOutcome Outcome { get; }

	public long TickMs { get; }

	public EcRamFanMap FanMap { get; internal set; }

	public byte[]? Sensors { get; internal set; }

	public byte[]? Config { get; internal set; }

	public byte? ModeA00 { get; internal set; }

	public byte? Enable80F { get; internal set; }

	/// <summary>A byte by address, from whichever bank holds it.</summary>
	public byte? ByteAt(ushort address)
		=> Sensors is { } sensors && address >= 0x100 && address < 0x100 + sensors.Length ? sensors[address - 0x100]
			: Config is { } config && address >= 0x180 && address < 0x180 + config.Length ? config[address - 0x180]
				: null;

	/// <summary>The whole chip's claim was refused, so no register of this pass has a reading.</summary>
	internal void WithholdAll(EcRamWithheld reason)
	{
		Array.Fill(VoltagesWithheld, reason);
		Array.Fill(TemperaturesWithheld, reason);
		Array.Fill(FansWithheld, reason);
		Array.Fill(ControlsWithheld, reason);
		// Readings are cleared alongside the reasons so no value from before the refusal survives.
		Array.Clear(Voltages);
		Array.Clear(VoltageRegistersRead);
		Array.Clear(Temperatures);
		Array.Clear(Fans);
		Array.Clear(Controls);
	}
}
