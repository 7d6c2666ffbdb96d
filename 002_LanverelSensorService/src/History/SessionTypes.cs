/*
 * Defines the records that carry recorded sessions and history ranges to their callers.
 */
namespace Lanverel.SensorService.History;

/// <summary>One recorded session.</summary>
internal sealed record SessionInfo(long Id, long StartedUnixMs, long? EndedUnixMs, long AnchorUnixMs,
    long AnchorQpcTicks, long QpcFrequencyHz, string Trigger, string? Label, long PointCount);

/// <summary>One metric's samples for a session, in order, either every recorded point or a decimated selection.</summary>
internal sealed record SessionSeriesData(long[] TsMs, double[] Values, bool Decimated);

/// <summary>One metric's history over a range, in order, one array per requested track, plus where the record was absent: <c>Asleep</c> holds each track's unpowered spans, <c>Unavailable</c> the maximal runs a track was absent for without power lost, and <c>Gaps</c> the intervals of store faults, downtime or other unexplained gaps, which no track covers. A point is dropped only for a decimation bucket with no proven point, and every track shares the one absence timeline.</summary>
internal sealed record HistoryRangeData(long[] Ts, double[] Values, long? RecordedSinceUnix, bool Decimated)
{
    /// <summary>
    /// One array per requested track. The null! initializer leaves all three properties null unless
    /// the creator sets them in its object initializer.
    /// </summary>
    public long?[][] Asleep { get; init; } = null!;

    /// <summary>
    /// These runs exclude sleep, which Asleep records per track instead.
    /// </summary>
    public ReadingGap[] Unavailable { get; init; } = null!;

    /// <summary>
    /// Intervals no track covers, such as store faults or downtime, shared by every track.
    /// </summary>
    public long[][] Gaps { get; init; } = null!;
}

/// <summary>A maximal absence the seam attributed to a named cause other than sleep.</summary>
internal sealed record ReadingGap(long From, long? To, string Reason);
