using Lanverel.SensorService.History;

namespace Lanverel.SensorService.Forensics;

/// <summary>
/// Loads a captured session out of history.db and runs the forensics pass over it.
///
/// Kept separate from <see cref="SessionForensics"/> so that the analysis has no
/// database dependency: tests can feed it Series directly, without a HistoryStore
/// behind them.
/// </summary>
internal static class SessionForensicsLoader
{
    /// <summary>
    /// Pulls every series a session recorded and analyses it. Returns null when the
    /// session has no frame times, which is exactly the condition that would make the
    /// analysis meaningless rather than merely empty.
    /// </summary>
    public static SessionReport? Analyse(
        HistoryStore store,
        long sessionId,
        StutterOptions? stutter = null,
        CoincidenceOptions? coincidence = null)
    {
        var frametime = Load(store, sessionId, "present.0.frame.frametime", "frame");
        // Without frame times there are no late frames to look for, so the caller gets null rather
        // than an empty report.
        if (frametime.Count == 0) return null;

        // A session without GPU busy data loads as an empty series. It is passed on as null below,
        // which makes attribution Unknown.
        var gpuBusy = Load(store, sessionId, "present.0.frame.gpu_busy", "frame");

        var sensors = new List<Series>();
        foreach (var (metric, lane) in store.ListSessionMetrics(sessionId))
        {
            // Frame-lane and presentation metrics (frame times, GPU busy) are not
            // sensors. Everything else is.
            if (lane == "frame") continue;
            // The prefix test is ordinal, so it matches the literal metric name with no culture
            // rules applied.
            if (metric.StartsWith("present.", StringComparison.Ordinal)) continue;
            // The series keeps only the metric name as its Id, so the coincidence patterns see the
            // metric and never the lane.
            sensors.Add(Load(store, sessionId, metric, lane));
        }

        return SessionForensics.Analyse(frametime,
            gpuBusy.Count > 0 ? gpuBusy : null,
            sensors,
            stutter,
            coincidence);
    }

    private static Series Load(HistoryStore store, long sessionId, string metric, string lane)
    {
        var data = store.QuerySessionSeries(sessionId, metric, lane, null, null, 0);
        return Series.From(metric, data.TsMs, data.Values);
    }
}
