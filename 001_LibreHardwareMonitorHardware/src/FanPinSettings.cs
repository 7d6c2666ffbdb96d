using LibreHardwareMonitor.Hardware.Motherboard.Lpc;

namespace LibreHardwareMonitor.Hardware;

/// <summary>The raw pin-setting bytes of an ITE chip: monitor registers 0x0C and 0x13 and GPIO
/// multi-function registers 0x26, 0x27 and 0x29.</summary>
public sealed record IteFanPinRead(string Chip, ushort Port, byte Monitor0C, byte Monitor13, byte Gpio26, byte Gpio27, byte Gpio29);

/// <summary>The raw pin-setting bytes of a Nuvoton chip: global registers 0x1A–0x2F, LDN 0x0B
/// register 0xE6 and LDN 0x12 registers 0xE0, 0xEB and 0xED.</summary>
public sealed record NuvotonFanPinRead(
	string Chip, ushort Port, ushort ChipId,
	byte Cr1A, byte Cr1B, byte Cr1C, byte Cr2A, byte Cr2B, byte Cr2D, byte Cr2F,
	byte Ldn0BE6, byte Ldn12E0, byte Ldn12EB, byte Ldn12ED);

/// <summary>How the one read went.</summary>
public enum FanPinReadOutcome
{
	/// <summary>No detected chip is one whose pin settings are read.</summary>
	NothingCovered,
	/// <summary>Every covered chip was read.</summary>
	Read,
	/// <summary>The ISA bus was not free within the wait, so some covered chips stay unread.</summary>
	BusBusy,
}

/// <summary>
/// Reads, once, the pin-setting bytes that tell which fan inputs a board's Super I/O chips wire
/// up. Each covered chip detected by the Super I/O probe is read in its configuration space under
/// the ISA bus mutex; a chip that could not be read is listed in <see cref="NotRead"/>.
/// </summary>
public static class FanPinSettings
{
	private static readonly object s_lock = new();
	private static IteFanPinRead[] s_ite = [];
	private static NuvotonFanPinRead[] s_nuvoton = [];
	private static string[] s_notRead = [];

	/// <summary>The Nuvoton derivatives (chip id with the low three bits dropped) whose pin rules are known.</summary>
	private static readonly ushort[] s_nuvotonFamilies = [0xC800, 0xC910, 0xD120, 0xD350, 0xD420, 0xD450, 0xD428, 0xD800];

	public static IReadOnlyList<IteFanPinRead> Ite { get { lock (s_lock) return s_ite; } }

	public static IReadOnlyList<NuvotonFanPinRead> Nuvoton { get { lock (s_lock) return s_nuvoton; } }

	/// <summary>Covered chips whose settings could not be read.</summary>
	public static IReadOnlyList<string> NotRead { get { lock (s_lock) return s_notRead; } }

	/// <summary>
	/// Whether the pin settings of a chip, named as its enum name in upper case, are read: every
	/// ITE chip, and the Nuvoton derivatives with known pin rules.
	/// </summary>
	public static bool Covers(string chip)
	{
		if (!Enum.TryParse(chip, true, out Chip known))
			return false;
		string name = known.ToString();
		return name.StartsWith("IT", StringComparison.Ordinal)
			|| name.StartsWith("NCT", StringComparison.Ordinal) && s_nuvotonFamilies.Contains((ushort)((ushort)known & 0xFFF8));
	}

	/// <summary>
	/// Reads every covered chip the probe detected, waiting at most <paramref name="waitMs"/> for
	/// the ISA bus, and keeps the result for <see cref="Ite"/>, <see cref="Nuvoton"/> and <see cref="NotRead"/>.
	/// </summary>
	public static FanPinReadOutcome ReadOnce(int waitMs)
	{
		var chips = SuperIoInventory.Chips.Where(c => Covers(c.Chip)).ToArray();
		if (chips.Length == 0)
			return FanPinReadOutcome.NothingCovered;

		var ite = new List<IteFanPinRead>();
		var nuvoton = new List<NuvotonFanPinRead>();
		var notRead = new List<string>();
		bool held = Mutexes.WaitIsaBus(waitMs);
		try
		{
			foreach (var chip in chips)
			{
				if (!held)
					notRead.Add(chip.Chip);
				else if (chip.Chip.StartsWith("IT", StringComparison.Ordinal))
					ite.Add(ReadIte(chip));
				else
					nuvoton.Add(ReadNuvoton(chip));
			}
		}
		finally
		{
			if (held)
				Mutexes.ReleaseIsaBus();
		}

		lock (s_lock)
		{
			s_ite = ite.ToArray();
			s_nuvoton = nuvoton.ToArray();
			s_notRead = notRead.ToArray();
		}

		return held ? FanPinReadOutcome.Read : FanPinReadOutcome.BusBusy;
	}

	private static IteFanPinRead ReadIte(SuperIoInventory.Detected chip)
	{
		ushort port = chip.Port;
		// The ITE entry key: 0x87 0x01 0x55, then 0x55 on port 0x2E or 0xAA on 0x4E.
		Ring0.WriteIoPort(port, 0x87);
		Ring0.WriteIoPort(port, 0x01);
		Ring0.WriteIoPort(port, 0x55);
		Ring0.WriteIoPort(port, port == 0x4E ? (byte)0xAA : (byte)0x55);
		byte gpio26 = Config(port, 0x26);
		byte gpio27 = Config(port, 0x27);
		byte gpio29 = Config(port, 0x29);
		// Exit: bit 1 of register 0x02.
		Ring0.WriteIoPort(port, 0x02);
		Ring0.WriteIoPort((uint)port + 1, 0x02);

		// The environment controller's registers sit behind its address/data pair at base + 5.
		byte monitor0C = Monitor(chip.Base, 0x0C);
		byte monitor13 = Monitor(chip.Base, 0x13);
		return new IteFanPinRead(chip.Chip, port, monitor0C, monitor13, gpio26, gpio27, gpio29);
	}

	private static NuvotonFanPinRead ReadNuvoton(SuperIoInventory.Detected chip)
	{
		ushort port = chip.Port;
		// The Nuvoton entry key is 0x87 twice; 0xAA leaves.
		Ring0.WriteIoPort(port, 0x87);
		Ring0.WriteIoPort(port, 0x87);
		ushort chipId = (ushort)(Config(port, 0x20) << 8 | Config(port, 0x21));
		byte cr1A = Config(port, 0x1A), cr1B = Config(port, 0x1B), cr1C = Config(port, 0x1C);
		byte cr2A = Config(port, 0x2A), cr2B = Config(port, 0x2B), cr2D = Config(port, 0x2D), cr2F = Config(port, 0x2F);
		Select(port, 0x0B);
		byte ldn0BE6 = Config(port, 0xE6);
		Select(port, 0x12);
		byte ldn12E0 = Config(port, 0xE0), ldn12EB = Config(port, 0xEB), ldn12ED = Config(port, 0xED);
		Ring0.WriteIoPort(port, 0xAA);
		return new NuvotonFanPinRead(chip.Chip, port, chipId, cr1A, cr1B, cr1C, cr2A, cr2B, cr2D, cr2F, ldn0BE6, ldn12E0, ldn12EB, ldn12ED);
	}

	private static byte Config(ushort port, byte register)
	{
		Ring0.WriteIoPort(port, register);
		return Ring0.ReadIoPort((uint)port + 1);
	}

	private static void Select(ushort port, byte logicalDevice)
	{
		Ring0.WriteIoPort(port, 0x07);
		Ring0.WriteIoPort((uint)port + 1, logicalDevice);
	}

	private static byte Monitor(ushort address, byte register)
	{
		Ring0.WriteIoPort((uint)address + 5, register);
		return Ring0.ReadIoPort((uint)address + 6);
	}
}
