/*
 * Declares three immutable records for history data: session metadata with a time anchor and point
 * count, plus timestamped value series that flag decimation.
 */
namespace Lanverel.SensorService.History;

internal sealed record SessionInfo(
    long Id,
    long StartedUnixMs,
    long? EndedUnixMs,
    long AnchorUnixMs,
    long AnchorQpcTicks,
    long QpcFrequencyHz,
    string Trigger,
    string? Label,
    long PointCount);

internal sealed record SessionSeriesData(long[] TsMs, double[] Values, bool Decimated);

internal sealed record HistoryRangeData(long[] Ts, double[] Values, long? RecordedSinceUnix, bool Decimated);
