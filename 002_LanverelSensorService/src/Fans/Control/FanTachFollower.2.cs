using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanverel.SensorService.Fans.Control;

/// <summary>
/// Decides whether a channel's actuator answers to measured RPM, from the plateaus the
/// floor ratchet reports each tick. Pure: no I/O, no clock, no hardware.
///
/// A channel that settles at a duty different from its last settled plateau by at least
/// <see cref="MinStepPercent"/> is a step. A step whose RPM moves with the duty means the
/// actuator answers. A step whose RPM does not is a miss; <see cref="MaxMisses"/> misses in a
/// row are reported apart from a single one.
/// </summary>
internal sealed class FanTachFollower
{
    /// <summary>Shortest stay at one duty that counts as the channel having settled.</summary>
    internal static readonly TimeSpan MinPlateau = TimeSpan.FromSeconds(4);

    /// <summary>Trailing window of samples that judges whether a plateau has settled.</summary>
    internal static readonly TimeSpan SettleWindow = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Longest judgement window for a plateau. Samples older than this are dropped, and a
    /// plateau whose trailing samples never look tight is closed once it has lasted this long.
    /// </summary>
    internal static readonly TimeSpan SettleCap = TimeSpan.FromSeconds(15);

    /// <summary>The smallest duty change a step is.</summary>
    internal const int MinStepPercent = 10;

    /// <summary>
    /// A step counts only when its lower plateau is at or below this duty.
    /// </summary>
    internal const int MaxLowerEndPercent = 80;

    /// <summary>
    /// How close a duty must be to the current plateau's duty to belong to the same plateau.
    /// </summary>
    internal const int PlateauBandPercent = 2;

    /// <summary>Maximum RPM variation (as a fraction of the mean) for a settled plateau.</summary>
    internal const double SettleBandFraction = 0.02;

    /// <summary>Smallest RPM move with the duty that counts as an answer.</summary>
    internal const double MinRpmChangeFraction = 0.05;

    /// <summary>Smallest absolute RPM move that counts as an answer, beside the fraction.</summary>
    internal const int MinRpmChange = 40;

    /// <summary>Consecutive missed steps before the stronger verdict is reported.</summary>
    internal const int MaxMisses = 3;

    private readonly Dictionary<string, Track> _tracks = new(StringComparer.Ordinal);

    /// <summary>
    /// Feed one observed tick: the duty the tick wrote and the reported speed, null each
    /// along with their absence. Transient ticks and ticks without a spinning count are not
    /// evidence and clear the settled state.
    /// </summary>
    public FanFollowVerdict Observe(string channelId, int? commandedDuty, int? rpm, DateTime at, bool transient)
    {
        // A missing duty or reading forgets the channel, miss count included. A transient or
        // stopped tick keeps the count.
        if (commandedDuty is not { } duty || rpm is not { } reading)
        {
            _tracks.Remove(channelId);
            return FanFollowVerdict.NoEvidence;
        }

        var track = _tracks.TryGetValue(channelId, out var existing)
            ? existing
            : _tracks[channelId] = new Track();

        if (transient || reading <= 0)
        {
            track.Current = null;
            track.LastSettled = null;
            return FanFollowVerdict.NoEvidence;
        }

        var plateau = track.Current;
        // The band is measured from the plateau's first duty. At 50 %, a duty of 52 % stays and 53
        // % opens a new plateau with a fresh start time.
        if (plateau is null || Math.Abs(duty - plateau.Duty) > PlateauBandPercent)
        {
            track.Current = plateau = new Plateau(duty, at);
        }

        plateau.Samples.Add((at, reading));
        plateau.Samples.RemoveAll(s => at - s.at > SettleCap);

        // A plateau gives at most one verdict, and only after MinPlateau at its duty.
        if (plateau.Done || at - plateau.Since < MinPlateau)
        {
            return FanFollowVerdict.NoEvidence;
        }

        var recent = plateau.Samples.Where(s => at - s.at <= SettleWindow).Select(s => s.rpm).ToArray();
        // Settled needs at least two samples in the last 3 s, spread by no more than 2 % of their
        // mean: 20 RPM at 1000 RPM.
        var settled = recent.Length >= 2 && recent.Max() - recent.Min() <= SettleBandFraction * recent.Average();
        if (!settled)
        {
            if (at - plateau.Since >= SettleCap)
            {
                // The window elapsed without a tight stretch: close the plateau so the track
                // stops pinning samples, and forget the last settled level.
                plateau.Done = true;
                // Clearing the level keeps the next settled plateau from being judged against a
                // stale one.
                track.LastSettled = null;
            }

            return FanFollowVerdict.NoEvidence;
        }

        plateau.Done = true;
        var mean = recent.Average();

        var verdict = FanFollowVerdict.NoEvidence;
        // A step needs 10 % of duty and a lower end at or below 80 %. A pair outside that still
        // updates LastSettled below.
        if (track.LastSettled is { } previous && Math.Abs(plateau.Duty - previous.duty) >= MinStepPercent
            && Math.Min(plateau.Duty, previous.duty) <= MaxLowerEndPercent)
        {
            var direction = Math.Sign(plateau.Duty - previous.duty);
            // The change is signed by direction, so RPM moving against the duty counts as a miss.
            // The threshold is the larger of 40 RPM and 5 %: 60 RPM from 1200.
            var change = (mean - previous.mean) * direction;
            var needed = Math.Max(MinRpmChange, MinRpmChangeFraction * previous.mean);
            if (change >= needed)
            {
                track.Misses = 0;
                verdict = FanFollowVerdict.Follows;
            }
            else
            {
                track.Misses++;
                // The first two misses give Fails. The third and later give DoesNotFollow until a
                // Follows resets the count.
                verdict = track.Misses >= MaxMisses
                    ? FanFollowVerdict.DoesNotFollow
                    : FanFollowVerdict.Fails;
            }
        }

        track.LastSettled = (plateau.Duty, mean);
        return verdict;
    }

    /// <summary>Forgets a channel's evidence, for example around a probe tick.</summary>
    public void Reset(string channelId) => _tracks.Remove(channelId);

    /// <summary>Drops every track.</summary>
    public void ResetAll() => _tracks.Clear();

    private sealed class Plateau(int duty, DateTime since)
    {
        public int Duty { get; } = duty;
        public DateTime Since { get; } = since;
        public bool Done { get; set; }
        public List<(DateTime at, int rpm)> Samples { get; } = [];
    }

    private sealed class Track
    {
        public Plateau? Current { get; set; }
        public (int duty, double mean)? LastSettled { get; set; }
        public int Misses { get; set; }
    }
}
