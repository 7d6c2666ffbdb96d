namespace LibreHardwareMonitor.Hardware.Motherboard.Lpc;

/// <summary>
/// The EC-RAM register map of the page-select Nuvoton chips (NCT6683D/6686D/6687D) and how each
/// reading decodes: words in the sensor block 0x100–0x167, high byte first.
/// </summary>
internal static partial class Nct677X
{
  /// <summary>
  /// The 14 voltage words. Slots 5–9 (0x136–0x13E) are the five SIO inputs, whose rail follows
  /// the input it is routed to.
  /// </summary>
  internal static readonly ushort[] EcVoltageRegisters =
  {
    0x120, 0x122, 0x12C, 0x12A, 0x126, 0x136, 0x138, 0x13A, 0x13C, 0x13E, 0x12E, 0x130, 0x132, 0x134,
  };

  internal static readonly ushort[] EcTemperatureRegisters = { 0x100, 0x102, 0x104, 0x106, 0x108, 0x10A, 0x10C };

  /// <summary>Tachs on the classic layout: 0x140 to 0x14E.</summary>
  internal static readonly ushort[] EcFanRpmRegisters = { 0x140, 0x142, 0x144, 0x146, 0x148, 0x14A, 0x14C, 0x14E };

  /// <summary>Tachs on the 800-series layout: the first two as classic, then 0x152 to 0x15C.</summary>
  internal static readonly ushort[] EcFanRpmRegistersSeries800 = { 0x140, 0x142, 0x152, 0x154, 0x156, 0x158, 0x15A, 0x15C };

  internal static readonly ushort[] EcFanPwmOutRegisters = { 0x160, 0x161, 0x162, 0x163, 0x164, 0x165, 0x166, 0x167 };

  /// <summary>
  /// Twelve bits of millivolts, (hi × 16 + lo / 16) mV, times the slot's divider: 12 V on slot 0,
  /// 5 V on slot 1, DRAM (×2) on slot 4.
  /// </summary>
  internal static float EcVoltage(int slot, byte high, byte low)
  {
    float volts = 0.001f * ((high << 4) | (low >> 4));
    return volts * slot switch { 0 => 12f, 1 => 5f, 4 => 2f, _ => 1f };
  }

  /// <summary>Whole degrees in the signed high byte, a half degree in bit 7 of the low byte.</summary>
  internal static float EcTemperature(byte high, byte low) => (sbyte)high + ((low & 0x80) != 0 ? 0.5f : 0f);

  /// <summary>The tach word in rpm; 0xFFFF means no speed.</summary>
  internal static int EcFanRpm(byte high, byte low) => (high << 8) | low;

  /// <summary>The PWM output byte as a duty in percent.</summary>
  internal static float EcFanControl(byte duty) => duty * 100f / 255f;
}
