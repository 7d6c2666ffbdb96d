namespace Lanverel.SensorService.Fps;

/// <summary>
/// Metadata for one run as the Sensors command list shows it.
/// </summary>
internal sealed record RunInfo(
    long Id,
    long StartedUnixMs,
    long? EndedUnixMs,
    long AnchorUnixMs,
    long AnchorQpcTicks,
    long QpcFrequencyHz,
    string Trigger,
    string? Label,
    string? GameExe,
    string? EndReason,
    string HardwareRate,
    int HardwareIntervalMs,
    long PointCount,
    RunOwner? Owner = null);

/// <summary>
/// One decoded lane: frame times in milliseconds from the run's start
/// and parallel values. Decimated is true when an aggregate cap thinned
/// the series, loudly, per the decimation rule.
///
/// Complete is false when the list query's time budget ran out before
/// the requested span was decoded: the result is a prefix of the span
/// (Truncated on the wire) and a caller needing the whole window for a
/// number must not treat it as one. ScannedToMs is the chunk start the
/// walk reached, the same carry the paced driver resumes at.
/// </summary>
internal sealed record RunSeriesData(
    long[] TsMs,
    double[] Values,
    bool Decimated,
    bool Complete = true,
    long? ScannedToMs = null);
