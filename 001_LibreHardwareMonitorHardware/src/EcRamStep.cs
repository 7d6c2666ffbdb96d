namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// One step of an EC RAM transaction: an operation, with its address, value, mask and timeout.
/// </summary>
public readonly record struct EcRamStep(
  byte Op,
  ushort Address = 0,
  byte Value = 0,
  byte Mask = 0,
  uint TimeoutMs = 0)
{
  /// <summary>
  /// The high byte of the 16-bit address selects the page, the low byte the offset; e.g. 0x12A4 is
  /// page 0x12, offset 0xA4.
  /// </summary>
  public byte Page => (byte)(Address >> 8);

  public byte Offset => (byte)Address;

  public static EcRamStep Read(ushort address) => new(Op: 0, address);

  public static EcRamStep Write(ushort address, byte value) => new(Op: 1, address, value);

  /// <summary>
  /// A verb carries its code in Value and uses no address.
  /// </summary>
  public static EcRamStep Verb(byte verb) => new(Op: 2, Value: verb);

  public static EcRamStep Wait(uint ms) => new(Op: 3, TimeoutMs: ms);

  /// <summary>
  /// Value and mask are the condition polled for at address, within ms.
  /// </summary>
  public static EcRamStep Poll(ushort address, byte value, byte mask, uint ms) =>
    new(Op: 4, address, value, mask, ms);

  public static EcRamStep HandBack() => new(Op: 5);
  public static EcRamStep Restore(ushort address) => new(Op: 6, address);
}
