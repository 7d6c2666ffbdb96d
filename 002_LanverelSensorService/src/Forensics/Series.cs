namespace Lanverel.SensorService.Forensics;

/// <summary>One timestamped value.</summary>
internal readonly record struct Point(long TMs, double Value);

/// <summary>
/// A piecewise-constant time series: the value holds from one point until the next.
///
/// The server drops no-change writes, so a raw sensor column is a sparse list of change
/// events rather than a regular sample. Reading it as a fixed-rate signal would smear an
/// event, so every query here asks the valid-since question instead: what was true at
/// time t.
/// </summary>
internal sealed class Series
{
    public Series(string id, IReadOnlyList<Point> points)
    {
        Id = id;
        Points = points;
    }

    public string Id { get; }

    public IReadOnlyList<Point> Points { get; }

    public int Count => Points.Count;

    public static Series From(string id, long[] tsMs, double[] values)
    {
        // Arrays of unequal length are cut to the shorter one, and the extra entries are dropped.
        int n = Math.Min(tsMs.Length, values.Length);
        var pts = new Point[n];
        for (int i = 0; i < n; i++) pts[i] = new Point(tsMs[i], values[i]);
        return new Series(id, pts);
    }

    /// <summary>
    /// Index of the last point at or before <paramref name="tMs"/>, or -1 when the series
    /// starts later than that.
    /// </summary>
    public int IndexAtOrBefore(long tMs)
    {
        // Points must be sorted by TMs. When several points share a timestamp, the search lands on
        // the last of them.
        int lo = 0, hi = Points.Count - 1, ans = -1;
        while (lo <= hi)
        {
            int mid = (lo + hi) >> 1;
            if (Points[mid].TMs <= tMs) { ans = mid; lo = mid + 1; } else hi = mid - 1;
        }
        return ans;
    }

    /// <summary>The value in force at <paramref name="tMs"/>.</summary>
    public double? ValueAt(long tMs)
    {
        int i = IndexAtOrBefore(tMs);
        return i >= 0 ? Points[i].Value : null;
    }

    /// <summary>
    /// Every point, in order, that falls within [from, to].
    ///
    /// It also yields the value already in force at
    /// <paramref name="fromMs"/>, because a state that held across the start of the
    /// window must count as present inside it.
    /// </summary>
    public IEnumerable<Point> InWindow(long fromMs, long toMs)
    {
        bool any = false;
        int i = IndexAtOrBefore(fromMs);
        // The window starts before the first point, so the scan begins at the start of the series.
        if (i < 0) i = 0;
        for (; i < Points.Count; i++)
        {
            var p = Points[i];
            if (p.TMs > toMs) break;
            // The point in force at fromMs is yielded at fromMs, since its value holds into the
            // window.
            any = true;
            yield return p.TMs < fromMs ? new Point(fromMs, p.Value) : p;
        }
        // When the series starts after fromMs, nothing is yielded and every query on the window
        // returns null.
        if (!any && ValueAt(fromMs) is { } v)
            yield return new Point(fromMs, v);
    }

    /// <summary>Largest value in force at any point in the window, or null when none.</summary>
    public double? MaxIn(long fromMs, long toMs)
    {
        double? best = null;
        foreach (var p in InWindow(fromMs, toMs))
            best = best is null ? p.Value : Math.Max(best.Value, p.Value);
        return best;
    }

    /// <summary>Smallest value in force at any point in the window, or null when none.</summary>
    public double? MinIn(long fromMs, long toMs)
    {
        double? best = null;
        foreach (var p in InWindow(fromMs, toMs))
            best = best is null ? p.Value : Math.Min(best.Value, p.Value);
        return best;
    }

    /// <summary>
    /// Mean of the points in the window, each point counted once, or null when none.
    /// </summary>
    public double? MeanIn(long fromMs, long toMs)
    {
        double sum = 0;
        int n = 0;
        foreach (var p in InWindow(fromMs, toMs))
        {
            sum += p.Value;
            n++;
        }
        // Each point counts once, whatever its hold time. A window with no change yields only the
        // held value, which then becomes the mean.
        return n == 0 ? null : sum / n;
    }

    /// <summary>
    /// Median of every value that occurred in the window, counting each value once
    /// however long it was held.
    /// </summary>
    /// <remarks>
    /// Used for "what was this reading before it changed", where the baseline should
    /// describe the typical reading rather than weight it by how long it lasted. Returns
    /// null when fewer than <paramref name="minPoints"/> occurred.
    /// </remarks>
    public double? MedianIn(long fromMs, long toMs, int minPoints = 2)
    {
        // Up to but not including toMs: in practice that is the episode start, and a
        // change that lands precisely on it is the event being measured, not part of
        // what came before.
        var vals = new List<double>();
        // The window bounds are inclusive, so ending at toMs - 1 excludes a point stamped exactly
        // at toMs.
        foreach (var p in InWindow(fromMs, toMs - 1))
            vals.Add(p.Value);
        if (vals.Count < minPoints) return null;
        vals.Sort();
        int mid = vals.Count / 2;
        // For example, the values 40, 42, 45 and 50 give (42 + 45) / 2 = 43.5.
        return vals.Count % 2 == 1 ? vals[mid] : (vals[mid - 1] + vals[mid]) / 2.0;
    }
}
