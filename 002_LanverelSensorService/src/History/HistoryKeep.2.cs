namespace Lanverel.SensorService.History;

/// <summary>
/// The retention options of the Control history: all, one year and thirty days.
/// </summary>
internal static class HistoryKeep
{
    public const string All = "all";
    public const string Year = "1y";
    public const string Month = "30d";

    public static bool IsValid(string keep) =>
        keep is All or Year or Month;

    /// <summary>
    /// Year is 31,536,000 seconds and Month is 2,592,000 seconds; All, and any other string, give
    /// null.
    /// </summary>
    public static long? Seconds(string keep) => keep switch
    {
        Year => 365L * 24 * 3600,
        Month => 30L * 24 * 3600,
        _ => null
    };
}
