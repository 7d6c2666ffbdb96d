namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// Reads the fan-mode word a control's chip holds for its channel, for chips whose mode lives in
/// one register per channel (the bank-select Nuvoton chips).
/// </summary>
/// <remarks>
/// Held in a weak table, as <see cref="ControlHandBack"/> is, so a swept control takes its reader with it.
/// </remarks>
public static class ControlModeWord
{
	/// <summary>
	/// The chip registers, per control, how to read its mode word; a second registration replaces the first.
	/// </summary>
	internal static void Register(IControl control, Func<byte?> readModeWord) =>
		s_readers.AddOrUpdate(control, readModeWord);

	/// <summary>
	/// The mode word as the chip reads it now, or null for a control whose chip keeps none, or a
	/// read that failed.
	/// </summary>
	public static byte? Read(IControl control) =>
		s_readers.TryGetValue(control, out var read) ? read() : null;

	private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<IControl, Func<byte?>> s_readers = new();
}
