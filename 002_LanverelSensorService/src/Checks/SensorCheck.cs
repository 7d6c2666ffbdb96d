/*
 * Immutable records nest into one check result: CheckResult holds reading descriptors and phase
 * results, each phase result holds per-reading summaries, and each summary carries a
 * CheckCheckpoints.
 */
namespace Lanverel.SensorService.Checks;

internal sealed record PhaseWindow(string Phase, int PlannedS, double StartS, double EndS, string? Reason);
internal sealed record CheckReadingInfo(string Id, string Kind, string Unit, string Label, string Source);
/// <summary>
/// Record equality compares these arrays by reference, so copies with equal elements in separate
/// arrays are unequal.
/// </summary>
internal sealed record CheckCheckpoints(int[] AtS, float?[] Values, int[] Samples);
internal sealed record CheckPhaseReading(string Id, int Samples, float? Start, float? Highest, float? End, float? Typical, CheckCheckpoints Checkpoints, string? Reason);
internal sealed record CheckPhaseResult(string Phase, int PlannedS, double MeasuredS, string? Reason, CheckPhaseReading[] Readings);
internal sealed record CheckResult(int Minutes, long StartedUnixMs, long EndedUnixMs, CheckReadingInfo[] Readings, CheckPhaseResult[] Phases);
