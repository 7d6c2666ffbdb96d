using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LibreHardwareMonitor.Hardware.Motherboard.Lpc;

namespace LibreHardwareMonitor.Hardware;

/// Reads and decodes a Super I/O chip's EC RAM.
public static class EcRamReader
{
	internal const int VoltageCount = 14;

	internal const int TemperatureCount = 7;

	internal const int FanCount = 8;

	/// Sensors block, EC address = page 1 << 8 | offset.
	internal const ushort SensorsFirst = 0x100;

	internal const int SensorsLength = 0x68;

	/// Config block, EC address = page 1 << 8 | offset 0x80.
	internal const ushort ConfigFirst = 0x180;

	internal const int ConfigLength = 0x50;

	internal const ushort ModeA00First = 0xA00;

	internal const ushort Enable80FFirst = 0x80F;

	/// Mode bytes are read one byte at a time.
	internal const int ModeByteLength = 1;

	[ThreadStatic] private static int t_busy;
	[ThreadStatic] private static int t_refused;
	[ThreadStatic] private static EcRamPass? t_lastPass;
	/// <summary>The last pass of each Super I/O chip, by chip key.</summary>
	private static readonly ConcurrentDictionary<string, EcRamPass> s_last = new(StringComparer.Ordinal);

	/// <summary>The voltage registers read on each pass.</summary>
	public static IReadOnlyList<ushort> VoltageRegisterMap => Nct677X.EcVoltageRegisters;

	public static void SetEnabled(bool on) => PortIoBackend.SetEcRamWanted(on);

	public static bool Enabled => PortIoBackend.EcRamWanted;

	public static EcRamDriverInfo QueryInfo() => PortIoBackend.QueryEcRamInfo();

	/// <summary>Reads one block of EC RAM from one page.</summary>
	public static EcRamPassOutcome ReadBlock(
		byte pair, byte page, byte offset, int length, byte[] into, out uint waitUs)
	{
		if (length is < 1 or > 0x100 || into.Length < length)
			throw new ArgumentOutOfRangeException(nameof(length));

		return PortIoBackend.ReadEcRam(pair, page, offset, length, into, 0, out waitUs);
	}

	/// <summary>One block read as a single call.</summary>
	public static EcRamPassOutcome ReadBlockOneCall(
		byte pair, byte page, byte offset, int length, byte[] into, out uint waitUs)
	{
		if (length is < 1 or > 0x100 || into.Length < length)
			throw new ArgumentOutOfRangeException(nameof(length));

		return PortIoBackend.ReadEcRamOneCall(pair, page, offset, length, into, 0, out waitUs);
	}

	public static EcRamPassOutcome ReadByteByByte(
		EcRamByteRead readOne, byte offset, int length, byte[] into, int intoOffset, out uint waitUs)
	{
		if (intoOffset < 0 || length < 0 || intoOffset + length > into.Length)
			throw new ArgumentOutOfRangeException(nameof(length));

		waitUs = 0;
		// An offset of 0xF0 with a length of 0x20 would end at 0x110, past the page, so it is
		// refused with no wait counted.
		if (length < 1 || offset + length > 0x100)
			// Ran into the next page — refused before any read.
			return EcRamPassOutcome.Refused;

		// The bytes land in a scratch buffer and are copied only when every read succeeds, so a
		// failed pass leaves the caller's buffer untouched.
		var one = new byte[length];
		for (var i = 0; i < length; i++)
		{
			var outcome = readOne((byte)(offset + i), one, i, out var w);
			waitUs += w;
			if (outcome != EcRamPassOutcome.Ok)
				return outcome;
		}

		Buffer.BlockCopy(one, 0, into, intoOffset, length);
		return EcRamPassOutcome.Ok;
	}

	/// <summary>The most recent pass on each Super I/O chip.</summary>
	public static IReadOnlyList<EcRamPass> LastPasses => s_last.Values.ToArray();

	/// <summary>Busy refusals on this thread.</summary>
	public static int BusyOnThisThread => t_busy;

	/// <summary>Refusals of any other kind, on this thread — unreadable chip included.</summary>
	public static int RefusedOnThisThread => t_refused;

	/// <summary>Takes this thread's last pass (for the caller about to decode it).</summary>
	public static EcRamPass? TakeLastPassOnThisThread()
	{
		// The pass is cleared on take, so a second take on the same thread returns null until the
		// next ReadPass.
		var last = t_lastPass;
		t_lastPass = null;
		return last;
	}

	public static long BusyReadsWithData => Interlocked.Read(ref PortIoBackend.EcRamBusyWithData);

	public static bool TryReadPort(ushort port, out byte value) => PortIoBackend.TryReadPortByte(port, out value);

	/// <summary>One pass: the sensors block, the config block and the two mode bytes.</summary>
	internal static EcRamPass ReadPass(string chip, byte pair, ushort basePort)
	{
		var sensors = new byte[SensorsLength];
		var config = new byte[ConfigLength];

		var outcome = PortIoBackend.ReadEcRam(pair, (byte)(SensorsFirst >> 8), (byte)(SensorsFirst & 0xFF), SensorsLength,
			sensors, 0, out _);
		if (outcome == EcRamPassOutcome.Ok)
			outcome = PortIoBackend.ReadEcRam(pair, (byte)(ConfigFirst >> 8), (byte)(ConfigFirst & 0xFF), ConfigLength,
				config, 0, out _);

		EcRamPass pass;
		if (outcome == EcRamPassOutcome.Ok)
		{
			pass = Decode(chip, basePort, sensors, config, ReadModeByte(pair, ModeA00First),
				ReadModeByte(pair, Enable80FFirst));
		}
		else
		{
			pass = new(chip, basePort, outcome);
			pass.WithholdAll(outcome == EcRamPassOutcome.Busy ? EcRamWithheld.ChipBusy : EcRamWithheld.ChipUnreadable);
			if (outcome == EcRamPassOutcome.Busy)
				t_busy++;
			else
				t_refused++;
		}

		// The pass is stored per chip and per thread even when refused, so readers see the refusal
		// instead of an older good pass.
		s_last[pass.ChipKey] = pass;
		t_lastPass = pass;
		return pass;
	}

	/// <summary>One mode byte, or null when it could not be read.</summary>
	internal static byte? ReadModeByte(byte pair, ushort address)
	{
		var one = new byte[ModeByteLength];
		// The cast to byte keeps only the low eight bits as the offset. For example, 0x80F gives
		// page 8, offset 0x0F.
		return PortIoBackend.ReadEcRam(pair, (byte)(address >> 8), (byte)address, ModeByteLength, one, 0, out _)
			== EcRamPassOutcome.Ok ? one[0] : null;
	}

	/// <summary>Classic or 800-series tach layout, judged only by live entries that cannot
	/// belong to the other: classic registers 148…14E, 800-series 152…15E.</summary>
	public static EcRamFanMap SelectFanMap(ReadOnlySpan<byte> tachs)
	{
		if (tachs.Length < 0x20)
			return EcRamFanMap.Unknown;

		var classic = Live(tachs, 0x148) || Live(tachs, 0x14A) || Live(tachs, 0x14C) || Live(tachs, 0x14E);
		var series800 = false;
		for (var r = (ushort)0x152; r <= 0x15E; r += 2)
			series800 |= Live(tachs, r);

		// Live tachs on both layouts, or on neither, leave the layout Unknown, and fans from index
		// 2 onward are then withheld.
		return series800 && !classic ? EcRamFanMap.Series800
			: classic && !series800 ? EcRamFanMap.Classic
			: EcRamFanMap.Unknown;
	}

	private static bool Live(ReadOnlySpan<byte> tachs, ushort register)
	{
		var i = register - 0x140;
		var raw = (tachs[i] << 8) | tachs[i + 1];
		return raw is not (0 or 0xFFFF);
	}

	private static byte At(ReadOnlySpan<byte> block, ushort first, int register) => block[register - first];

	/// <summary>Which SIO input holds the rail: its own when it is routed there, else the
	/// first that does. -1 when no input holds it.</summary>
	private static int SioInputFor(ReadOnlySpan<byte> config, int rail, int own)
	{
		// A rail routed to its own input wins over an earlier input that also carries it.
		if (At(config, ConfigFirst, 0x1BB + own) == rail)
			return own;

		for (var i = 0; i < 5; i++)
		{
			if (At(config, ConfigFirst, 0x1BB + i) == rail)
				return i;
		}

		return -1;
	}

	/// <summary>Decodes one pass's blocks. Testable without hardware: <paramref name="sensors"/>
	/// is the block at sensor <c>0x100</c>, <paramref name="config"/> at <c>0x180</c>.</summary>
	public static EcRamPass Decode(
		string chip, ushort basePort, ReadOnlySpan<byte> sensors, ReadOnlySpan<byte> config,
		byte? modeA00 = null, byte? enable80F = null)
	{
		if (sensors.Length < SensorsLength || config.Length < ConfigLength)
			throw new ArgumentException("a pass needs both blocks whole");

		var pass = new EcRamPass(chip, basePort, EcRamPassOutcome.Ok)
		{
			Sensors = sensors[..SensorsLength].ToArray(),
			Config = config[..ConfigLength].ToArray(),
			ModeA00 = modeA00,
			Enable80F = enable80F
		};

		// IndexOfAnyExcept returns -1 when every byte equals the first, such as a block of all
		// 0xFF, which is treated as no reading at all.
		if (sensors[..SensorsLength].IndexOfAnyExcept(sensors[0]) < 0)
		{
			// A block of one repeated byte is not a reading.
			pass.WithholdAll(EcRamWithheld.ChipUnreadable);
			pass.FanMap = EcRamFanMap.Unknown;
			return pass;
		}

		// Bit 7 of config 0x180 gates monitoring; when it is clear, every value is withheld rather
		// than decoded from stale registers.
		if ((At(config, ConfigFirst, 0x180) & 0x80) == 0)
		{
			pass.WithholdAll(EcRamWithheld.MonitoringOff);
			pass.FanMap = EcRamFanMap.Unknown;
			return pass;
		}

		for (var i = 0; i < VoltageCount; i++)
		{
			int register = Nct677X.EcVoltageRegisters[i];
			// Even registers 0x136 to 0x13E map to SIO inputs 0 to 4. For example, 0x13A is input
			// 2, which expects rail 0x63 in config 0x1BD.
			if (register is >= 0x136 and <= 0x13E && (register & 1) == 0)
			{
				// These rails follow the SIO input they are routed to.
				var input = (register - 0x136) / 2;
				var source = SioInputFor(config, 0x61 + input, input);
				if (source < 0)
				{
					pass.VoltagesWithheld[i] = EcRamWithheld.VoltageSourceDiffers;
					continue;
				}

				// The rail is read where it is actually routed. If rail 0x63 sits at input 4,
				// register 0x13E is read instead of 0x13A.
				register = 0x136 + 2 * source;
			}

			pass.Voltages[i] = Nct677X.EcVoltage(i, At(sensors, SensorsFirst, register), At(sensors, SensorsFirst, register + 1));
			pass.VoltageRegistersRead[i] = (ushort)register;
		}

		for (var i = 0; i < TemperatureCount; i++)
		{
			int register = Nct677X.EcTemperatureRegisters[i];
			pass.Temperatures[i] = Nct677X.EcTemperature(At(sensors, SensorsFirst, register), At(sensors, SensorsFirst, register + 1));
		}

		// This passes the 0x20 bytes from sensor 0x140, so Live's register - 0x140 indexes this
		// slice directly.
		pass.FanMap = SelectFanMap(sensors.Slice(0x100 - SensorsFirst + 0x40, 0x20));

		for (var i = 0; i < FanCount; i++)
		{
			ushort register;
			// Fans 0 and 1 use the same register on both layouts, so they are decoded even when
			// the layout is unknown.
			if (i < 2 || pass.FanMap == EcRamFanMap.Classic)
				register = Nct677X.EcFanRpmRegisters[i];
			else if (pass.FanMap == EcRamFanMap.Series800)
				register = Nct677X.EcFanRpmRegistersSeries800[i];
			else
			{
				pass.FansWithheld[i] = EcRamWithheld.FanMapUnconfirmed;
				continue;
			}

			var rpm = Nct677X.EcFanRpm(At(sensors, SensorsFirst, register), At(sensors, SensorsFirst, register + 1));
			// A tach reading of 0xFFFF means no speed, so the fan is left null rather than
			// reported.
			pass.Fans[i] = rpm == 0xFFFF ? null : rpm;
		}

		for (var i = 0; i < FanCount; i++)
		{
			// On the 800 series, duty registers are read only for the first two fans; the others
			// are withheld because their scale is not confirmed.
			if (i < 2 || pass.FanMap == EcRamFanMap.Classic)
				pass.Controls[i] = Nct677X.EcFanControl(At(sensors, SensorsFirst, Nct677X.EcFanPwmOutRegisters[i]));
			else
				pass.ControlsWithheld[i] = pass.FanMap == EcRamFanMap.Series800
					? EcRamWithheld.ScaleUnconfirmed
					: EcRamWithheld.FanMapUnconfirmed;
		}

		return pass;
	}
}
