using System;
using System.Collections.Generic;

namespace Lanverel.SensorService.Alerts;

// The metric ids the service publishes, their band ladders, and the judge all
// passes share.
//
// A metric sits in one of four ordered bands (stable, elevated, high, critical)
// and a band rule fires when the metric's band ranks at or above the rule's.
//
// Callers pass the live CPU ladder top, TjMax less the throttle offset (see
// CpuLimitC). Without it the CPU temperature ladder falls back to 80 / 95.
//
// No clear level and no activation delay live here. Where a metric clears is a
// rule's business, and how long it must sit there is the duration gate.
internal static class AlertMetrics
{
    public const string CpuUsage = "cpu-usage";
    public const string MemoryLoad = "memory-load";
    public const string GpuUsage = "gpu-usage";
    public const string CpuTemperature = "cpu-temperature";
    public const string GpuTemperature = "gpu-temperature";
    public const string DiskSystemLoad = "disk-system-load";

    public const string CpuTjMaxId = "cpu.0.package.temperature.tjmax";
    public const string CpuTjMaxOffsetId = "cpu.0.package.temperature.tjmax-offset";

    // A dashboard id carries no dot; a sensor reading's id does.
    public static bool IsDashboardId(string id) => !id.Contains('.');

    // The service's own metric ids.
    public static readonly IReadOnlySet<string> ServiceIds = new HashSet<string>(StringComparer.Ordinal)
    {
        CpuUsage,
        MemoryLoad,
        GpuUsage,
        CpuTemperature,
        GpuTemperature,
        DiskSystemLoad,
    };

    // Who judges the metric behind a rule: a dashboard id that is not one of the
    // service's own metrics is the window's; everything else, including a rule
    // with no id, is the service's.
    public static string JudgedBy(AlertRule rule)
    {
        var id = rule.Kind switch
        {
            AlertKinds.Band => rule.MetricId,
            AlertKinds.Value or AlertKinds.SensorLost => rule.ReadingId,
            _ => null,
        };
        // Only a dotless id outside ServiceIds goes to the window. A dotted reading id such as
        // CpuTjMaxId, and any kind other than band, value and sensor-lost, stays with the service.
        return id is null ? "service" : (IsDashboardId(id) ? (ServiceIds.Contains(id) ? "service" : "window") : "service");
    }

    // The unit of one of the six service metrics; null for any other id, where the
    // caller falls back to a fixed phrase.
    public static string UnitOf(string id) => id switch
    {
        CpuUsage or MemoryLoad or GpuUsage or DiskSystemLoad => "%",
        CpuTemperature or GpuTemperature => "C",
        _ => null,
    };

    // The CPU ladder top in C: TjMax less the throttle offset. Null when TjMax is
    // absent or non-positive; an absent or out-of-range offset counts as 0.
    public static double? CpuLimitC(IEnumerable<AlertReading> readings)
    {
        if (readings is null) return null;
        AlertReading tj = null, off = null;
        // When an id appears more than once, the last reading with it wins.
        foreach (var r in readings)
        {
            if (r.Id == CpuTjMaxId) tj = r;
            else if (r.Id == CpuTjMaxOffsetId) off = r;
        }
        var tjMax = tj?.Value;
        if (tjMax is not { } limit || limit <= 0) return null;
        // An offset that is negative or not below TjMax counts as 0, so the result is always above
        // 0 and at most TjMax. TjMax 100 with offset 5 gives 95; the CPU temperature is then high
        // from 90 and elevated from 75.
        var throttleOffset = off?.Value is { } o && o >= 0 && o < limit ? o : 0;
        return limit - throttleOffset;
    }

    // The band of a service metric's value; null when the id is not one of the six.
    public static string Band(string id, double value, double? cpuLimitC) => id switch
    {
        CpuUsage or GpuUsage => Ladder(value, 60, 85, 95),
        DiskSystemLoad => Ladder(value, 70, 85, 95),
        MemoryLoad => value < 70 ? "stable" : value < 85 ? "elevated" : "critical",
        CpuTemperature => value >= (cpuLimitC ?? 100) - 5 ? "high" : value >= (cpuLimitC ?? 100) - 20 ? "elevated" : "stable",
        GpuTemperature => value >= 90 ? "high" : value >= 80 ? "elevated" : "stable",
        _ => null,
    };

    /// <summary>
    /// Every boundary is inclusive: a CPU usage of exactly 85 is high, not elevated. Memory skips
    /// high and goes straight to critical at 85, and neither temperature ever reaches critical.
    /// </summary>
    private static string Ladder(double v, double elevated, double high, double critical) =>
        v >= critical ? "critical" : v >= high ? "high" : v >= elevated ? "elevated" : "stable";

    /// <summary>
    /// Any other string, null included, ranks -1. Used as a rule's threshold, that lets every real
    /// band meet it, so Meets("stable", an unknown threshold) is true.
    /// </summary>
    private static int Rank(string band) => band switch
    {
        "stable" => 0,
        "elevated" => 1,
        "high" => 2,
        "critical" => 3,
        _ => -1,
    };

    // A metric meets a rule when its band ranks at or above the rule's. A status
    // that is no band at all ranks below every band, so it meets none.
    public static bool Meets(string status, string threshold) =>
        Rank(status) >= 0 && Rank(status) >= Rank(threshold);
}
