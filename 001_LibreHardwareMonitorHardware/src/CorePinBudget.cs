using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using System.Runtime.InteropServices;
using LibreHardwareMonitor.Interop;

namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// Bounds how much of a driver task's time per pass is spent pinned to a processor.
/// </summary>
/// <remarks>
/// Pin time is summed across every pin a pass makes, and once that sum passes the ceiling the pass is tripped: further
/// pins are refused and reads are refused for the rest of the pass.
/// </remarks>
public static class CorePinBudget
{
  public const string BudgetEnvVar = "LANVEREL_CORE_PIN_BUDGET_MS";
  public const double DefaultBudgetMsValue = 250.0;
  public const double MinBudgetMs = 1.0;
  public const double MaxBudgetMs = 10000.0;

  /// <summary>
  /// The ceiling named by the environment, or the default when it names none.
  /// </summary>
  public static readonly double DefaultBudgetMs = ResolveBudget(Environment.GetEnvironmentVariable(BudgetEnvVar));

  /// <summary>
  /// What the budget means per pass. Held per thread.
  /// </summary>
  private sealed class Pass
  {
    public double BudgetMs;
    public int Pins;
    public double WaitMs;
    public double MaxWaitMs;
    public int Skipped;
    public int RefusedReads;
    public int DriverCalls;
    public double DriverMs;
    public bool Tripped;
  }

  [ThreadStatic]
  private static Pass? _pass;

  /// <summary>
  /// True on this thread while between a successful <see cref="TryBeginPin"/> and its <see cref="LeavePin"/>.
  /// </summary>
  internal static bool InsidePin => _insidePin;

  [ThreadStatic]
  private static bool _insidePin;

  public static double ResolveBudget(string? envValue)
  {
    // Unset, non-numeric, zero, or negative: there is no way to switch the ceiling off from the environment.
    return double.TryParse(envValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var ms) && ms > 0
      ? Math.Clamp(ms, MinBudgetMs, MaxBudgetMs)
      : DefaultBudgetMsValue;
  }

  /// <summary>
  /// Starts the budget for one driver-task pass on <b>this</b> thread, which is the one that will make the accesses.
  /// </summary>
  public static void BeginPass(double budgetMs)
  {
    // A fresh pass always starts untripped with zeroed counters, and the budget is clamped to
    // 1–10000 ms, so 0 becomes 1 and 50000 becomes 10000.
    _pass = new Pass { BudgetMs = Math.Clamp(budgetMs, MinBudgetMs, MaxBudgetMs) };
    // Clears a stretch left open by an earlier pass on this thread, so InsidePin starts false.
    _insidePin = false;
  }

  /// <summary>
  /// Ends the pass and reports what it cost.
  /// </summary>
  public static CorePinReport EndPass()
  {
    var pass = _pass;
    // Cleared before reporting, so pins and reads after EndPass are neither counted nor refused.
    _pass = null;
    return pass is null
      ? CorePinReport.None
      : new CorePinReport(pass.Pins, pass.WaitMs, pass.MaxWaitMs, pass.Skipped, pass.RefusedReads, pass.DriverCalls,
          pass.DriverMs, pass.BudgetMs, pass.Tripped);
  }

  /// <summary>
  /// True once this pass has spent its ceiling.
  /// </summary>
  public static bool ReadsRefused => _pass is { Tripped: true };

  /// <summary>
  /// Whether pinning a hardware thread is allowed <b>right now</b> – marks the start of one such thread's full stretch
  /// (pin + access + unpin), and must pair with exactly one <see cref="LeavePin"/> on the same thread.
  /// </summary>
  internal static bool TryBeginPin()
  {
    var pass = _pass;
    // With no pass on this thread the pin is always allowed; only a tripped pass refuses it.
    if (pass is { Tripped: true })
    {
      pass.Skipped++;
      return false;
    }

    // Set only when the pin is allowed, so a refused pin must not be followed by LeavePin.
    _insidePin = true;
    return true;
  }

  /// <summary>
  /// Charges a finished pin against the pass this thread is running, and trips it once the ceiling is passed.
  /// </summary>
  internal static void EndPin(double waitMs)
  {
    var pass = _pass;
    if (pass is null)
    {
      return; // Not inside a pass on this thread.
    }

    pass.Pins++;
    pass.WaitMs += waitMs;
    if (waitMs > pass.MaxWaitMs)
    {
      pass.MaxWaitMs = waitMs;
    }

    // Strictly greater: with a 250 ms budget, pins of 100 and 150 ms total exactly 250 and do not
    // trip, but one more 0.1 ms pin does. The pin that crosses the ceiling is still counted in
    // full.
    if (pass.WaitMs > pass.BudgetMs)
    {
      pass.Tripped = true;
    }
  }

  /// <summary>
  /// Ends the stretch that <see cref="TryBeginPin"/> started on this thread.
  /// </summary>
  internal static void LeavePin() => _insidePin = false;

  /// <summary>
  /// True, and counted, when the pass is already over its ceiling, so a read must not be made.
  /// </summary>
  internal static bool RefuseRead()
  {
    var pass = _pass;
    // Reads are refused only after a pin has tripped the pass; driver time alone never trips it.
    if (pass is not { Tripped: true })
    {
      return false;
    }

    pass.RefusedReads++;
    return true;
  }

  /// <summary>
  /// Charges a call into the driver, and its duration, to the pass this thread is running.
  /// </summary>
  internal static void RecordDriverCall(double ms)
  {
    var pass = _pass;
    if (pass is null)
    {
      return;
    }

    pass.DriverCalls++;
    pass.DriverMs += ms;
  }

  /// <summary>
  /// Cumulative processor counts per group, so processor <c>i</c> of group <c>g</c> gets system index
  /// <c>GroupBase[g] + i</c>.
  /// </summary>
  private static int[]? _groupOffsets;

  /// <summary>
  /// The system processor index of the lowest processor <paramref name="affinity"/> names, or null if it names none.
  /// </summary>
  public static int? ProcessorIndexOf(GroupAffinity affinity)
  {
    // An empty mask names no processor, so TrailingZeroCount (which would be 64) is never used.
    if (affinity == GroupAffinity.Undefined || affinity.Mask == 0)
    {
      return null;
    }

    var offsets = GroupOffsets();
    // Example: with groups of 64 and 32 processors, offsets are [0, 64]; group 1, mask 0b100 gives
    // 64 + 2 = 66. A group past the cached count gives null.
    return affinity.Group >= offsets.Length ? null : offsets[affinity.Group] + BitOperations.TrailingZeroCount(affinity.Mask);
  }

  /// <summary>
  /// Which processor the caller is running on now, as a system-wide index.
  /// </summary>
  public static int CurrentProcessorIndex()
  {
    GetCurrentProcessorNumberEx(out var number);
    var offsets = GroupOffsets();
    // A group beyond the cached count falls back to offset 0, so the result is then the in-group
    // number alone.
    return (number.Group < offsets.Length ? offsets[number.Group] : 0) + number.Number;
  }

  /// <summary>
  /// Sets the calling thread's affinity to <paramref name="affinity"/> and returns the previous one.
  /// </summary>
  public static GroupAffinity Pin(GroupAffinity affinity) => ThreadAffinity.Set(affinity);

  /// <summary>
  /// Restores <paramref name="previous"/> on the calling thread – the value this same thread's
  /// <see cref="Pin"/> returned.
  /// </summary>
  public static GroupAffinity Unpin(GroupAffinity previous) => ThreadAffinity.Set(previous);

  private static int[] GroupOffsets()
  {
    // The offsets are computed once and kept for the process; concurrent first calls may each
    // build an array, and the arrays they build are identical.
    var cached = _groupOffsets;
    if (cached is not null)
    {
      return cached;
    }

    // Never 0, even where the OS reports none.
    var groups = Math.Max(1, (int)Kernel32.GetActiveProcessorGroupCount());
    var offsets = new int[groups];
    var baseIndex = 0;
    for (var group = 0; group < groups; group++)
    {
      offsets[group] = baseIndex;
      // Cumulative: each group's base is the sum of the active counts of all groups before it.
      baseIndex += (int)GetActiveProcessorCount((ushort)group);
    }

    _groupOffsets = offsets;
    return offsets;
  }

  [DllImport("kernel32.dll")]
  [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
  private static extern void GetCurrentProcessorNumberEx(out PROCESSOR_NUMBER processorNumber);

  [DllImport("kernel32.dll")]
  [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
  private static extern uint GetActiveProcessorCount(ushort groupNumber);

  /// <summary>
  /// Field layout matches the Win32 PROCESSOR_NUMBER struct: WORD group, BYTE number, BYTE
  /// reserved.
  /// </summary>
  private struct PROCESSOR_NUMBER
  {
    public ushort Group;
    public byte Number;
    public byte Reserved;
  }

  /// <summary>
  /// Milliseconds elapsed since a <see cref="Stopwatch.GetTimestamp"/> reading.
  /// </summary>
  internal static double ElapsedMs(long fromTimestamp) => Stopwatch.GetElapsedTime(fromTimestamp).TotalMilliseconds;
}
