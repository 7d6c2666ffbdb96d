namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// Remembers, per control, how to resend what it last wrote to the chip.
/// </summary>
/// <remarks>
/// Held in a weak table, not a field: what is remembered must not keep its control alive, so a control that nothing
/// else references is swept with its entry.
/// </remarks>
public static class ControlHandBack
{
  /// <summary>
  /// A second registration for the same control replaces the first, so only the latest pair of
  /// resends is kept.
  /// </summary>
  internal static void Register(IControl control, Func<ResendOutcome> resendModeWord, Func<ResendOutcome> resendDutyByte)
  {
    s_resend.AddOrUpdate(control, new Resends(resendModeWord, resendDutyByte));
  }

  /// <summary>
  /// A control that was never registered, or whose entry has been swept, gets NothingKept and
  /// nothing is sent.
  /// </summary>
  public static ResendOutcome Resend(IControl control) =>
    s_resend.TryGetValue(control, out var resends) ? resends.ModeWord() : ResendOutcome.NothingKept;

  public static ResendOutcome ResendDutyByte(IControl control) =>
    s_resend.TryGetValue(control, out var resends) ? resends.DutyByte() : ResendOutcome.NothingKept;

  private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<IControl, Resends> s_resend = new();

  private sealed record Resends(Func<ResendOutcome> ModeWord, Func<ResendOutcome> DutyByte);
}
