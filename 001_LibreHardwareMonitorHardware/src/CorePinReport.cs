using System.Globalization;

namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// What one driver-task pass spent pinned to processors: pins made and refused, the waits and
/// driver time they took, the ceiling the pass ran under and whether it was spent.
/// </summary>
public sealed record CorePinReport(
  int Pins,
  double WaitMs,
  double MaxWaitMs,
  int Skipped,
  int RefusedReads,
  int DriverCalls,
  double DriverMs,
  double BudgetMs,
  bool Tripped)
{
  /// <summary>The report of a pass that never began.</summary>
  public static readonly CorePinReport None = new(0, 0, 0, 0, 0, 0, 0, 0, false);

  /// <summary>One line for the pass timer's notes.</summary>
  public string Describe() => string.Format(CultureInfo.InvariantCulture,
    "core-pin budget {0:0} ms {1}: {2} pins ({3:0.0} ms wait, longest {4:0.0} ms), {5} skipped, {6} reads refused, {7} driver calls ({8:0.0} ms)",
    BudgetMs, Tripped ? "tripped" : "held", Pins, WaitMs, MaxWaitMs, Skipped, RefusedReads, DriverCalls, DriverMs);
}
