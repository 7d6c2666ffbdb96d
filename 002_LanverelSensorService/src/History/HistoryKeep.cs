/*
 * Accepts only the three retention values and turns the two bounded ones into a span of seconds.
 */
namespace Lanverel.SensorService.History;

/// <summary>
/// Single source of truth for the retention values: `all`, `1y`, `30d`.
/// Anything else is rejected.
/// </summary>
internal static class HistoryKeep
{
    public const string All = "all";
    public const string Year = "1y";
    public const string Month = "30d";

    public static bool IsValid(string keep) =>
        keep == All || keep == Year || keep == Month;

    /// <summary>
    /// Year gives 31,536,000 seconds and Month 2,592,000; All and any other string give null,
    /// meaning no age limit.
    /// </summary>
    public static long? Seconds(string keep) => keep switch
    {
        Year => 365L * 24 * 3600,
        Month => 30L * 24 * 3600,
        _ => null,
    };
}
