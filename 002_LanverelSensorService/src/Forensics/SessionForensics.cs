using Lanverel.SensorService.History;

namespace Lanverel.SensorService.Forensics;

/// <summary>
/// One late frame joined to whatever else was happening at that moment: the unit the
/// forensics layer reports on.
/// </summary>
internal sealed record EpisodeReport(
    StutterEpisode Episode,
    IReadOnlyList<Coincidence> Coincidences,
    Attribution Attribution)
{
    /// <summary>True when at least one sensor shifted here, which is the useful case.</summary>
    public bool Explained => Coincidences.Count > 0;
}

/// <summary>Everything <see cref="SessionForensics.Analyse"/> finds in one capture.</summary>
internal sealed record SessionReport(
    int Frames,
    int LateFrames,
    IReadOnlyList<EpisodeReport> Episodes,
    int Explained,
    int Unexplained,
    double DurationS,
    StutterOptions StutterRule,
    CoincidenceOptions CoincidenceRule);

/// <summary>
/// Runs the whole forensics pass over a captured session.
///
/// Pure with respect to its inputs: hand it frame times and the sensors alongside them
/// and it returns a report, which is what lets it be tested without a profiling app or a
/// database behind it.
/// </summary>
internal static class SessionForensics
{
    public static SessionReport Analyse(
        Series frametime,
        Series? gpuBusy,
        IReadOnlyList<Series> sensors,
        StutterOptions? stutter = null,
        CoincidenceOptions? coincidence = null)
    {
        var stutterOpts = stutter ?? StutterOptions.Default;
        var coincidenceOpts = coincidence ?? CoincidenceOptions.Default;

        var frames = StutterFinder.FindLateFrames(frametime, stutterOpts);
        // Episodes are built only from the late frames, so a session with no late frames reports
        // no episodes.
        var episodes = StutterFinder.Episodes(frames, stutterOpts);

        var reports = new List<EpisodeReport>(episodes.Count);
        foreach (var ep in episodes)
        {
            var found = CoincidenceFinder.Find(ep, sensors, coincidenceOpts);
            // A null gpuBusy makes every attribution Unknown, while coincidences are still found.
            var attribution = CoincidenceFinder.Attribute(ep, frametime, gpuBusy, coincidenceOpts);
            reports.Add(new EpisodeReport(ep, found, attribution));
        }

        // Explained and Unexplained always add up to the episode count.
        int explained = reports.Count(r => r.Explained);
        // The duration runs from the first frame point to the last, which assumes they are in time
        // order. For example, 1000 to 61000 ms gives 60.0 s.
        double durationS = frametime.Count < 2
            ? 0
            : (frametime.Points[^1].TMs - frametime.Points[0].TMs) / 1000.0;

        return new SessionReport(
            Frames: frametime.Count,
            LateFrames: frames.Count,
            Episodes: reports,
            Explained: explained,
            Unexplained: reports.Count - explained,
            DurationS: durationS,
            StutterRule: stutterOpts,
            CoincidenceRule: coincidenceOpts);
    }
}
