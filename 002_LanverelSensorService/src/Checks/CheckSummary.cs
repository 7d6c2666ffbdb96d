/*
 * What the machine check keeps of each bundle and what it makes of it at the end: the readings it
 * follows (temperatures, clocks, power, load and fan speeds), and per phase window, per reading,
 * the sample count, the first, highest, last and typical (median) value, and the typical value
 * over the CheckpointWindowS seconds before each checkpoint the window reached.
 */
using System.Text.RegularExpressions;

namespace Lanverel.SensorService.Checks;

internal static class CheckReadings
{
    private static readonly Regex Kept = new(@"(^|\.)(temperature|clock|power|load)(\.|$)|\.rpm$", RegexOptions.CultureInvariant);
    private static readonly Regex CpuPackage = new(@"^cpu\.\d+\.package\.temperature$", RegexOptions.CultureInvariant);

    /// <summary>Whether the check follows this reading.</summary>
    public static bool IsKept(string id) => Kept.IsMatch(id);

    /// <summary>A CPU package temperature, the reading the CPU phase stops on.</summary>
    public static bool IsCpuPackageTemperature(string id) => CpuPackage.IsMatch(id);
}

internal static class CheckSummary
{
    public static CheckResult Summarise(
        int minutes,
        long startedUnixMs,
        long endedUnixMs,
        IEnumerable<CheckReadingInfo> readings,
        List<CheckSample> samples,
        List<PhaseWindow> windows)
    {
        var infos = readings.ToArray();
        var byId = samples.GroupBy(s => s.Id).ToDictionary(g => g.Key, g => g.OrderBy(s => s.TS).ToList(), StringComparer.Ordinal);
        var phases = windows.Select(w => new CheckPhaseResult(
            w.Phase,
            w.PlannedS,
            w.EndS - w.StartS,
            w.Reason,
            infos.Select(r => Reading(r.Id, byId.TryGetValue(r.Id, out var list) ? list : [], w)).ToArray())).ToArray();
        return new CheckResult(minutes, startedUnixMs, endedUnixMs, infos, phases);
    }

    private static CheckPhaseReading Reading(string id, List<CheckSample> samples, PhaseWindow w)
    {
        var inWindow = samples.Where(s => s.TS >= w.StartS && s.TS <= w.EndS).ToList();
        var values = inWindow.Where(s => s.Value is not null).Select(s => s.Value!.Value).ToList();
        var at = CheckPlan.CheckpointsFor(w.EndS - w.StartS);
        var points = at.Select(c => inWindow
            .Where(s => s.Value is not null && s.TS >= w.StartS + c - CheckPlan.CheckpointWindowS && s.TS <= w.StartS + c)
            .Select(s => s.Value!.Value).ToList()).ToList();
        var checkpoints = new CheckCheckpoints(at, points.Select(Typical).ToArray(), points.Select(p => p.Count).ToArray());
        if (values.Count == 0)
            // Nothing read: the last reason the samples gave, or no_reading when there were none.
            return new CheckPhaseReading(id, 0, null, null, null, null, checkpoints,
                inWindow.LastOrDefault().Reason ?? "no_reading");
        return new CheckPhaseReading(id, values.Count, values[0], values.Max(), values[^1], Typical(values), checkpoints, null);
    }

    /// <summary>The median; null for no values.</summary>
    internal static float? Typical(List<float> values)
    {
        if (values.Count == 0) return null;
        var sorted = values.Order().ToList();
        var mid = sorted.Count / 2;
        return sorted.Count % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2f;
    }
}
