/*
 * Tracks, per channel id, plateaus of roughly constant commanded duty and the RPM they settle at,
 * and judges each settled step against the previous settled one. A step is followed when the
 * settled RPM moves the same way as the duty by enough. Unfollowed steps count up from Ambiguous
 * to Refuted, and any followed step resets the count. Missing input drops the channel's track. A
 * transient phase or a non-turning reading clears the plateau and the settled reference, so no
 * step is judged across the interruption.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanverel.SensorService.Fans.Control;

/// <summary>Judges whether a fan's settled RPM follows the steps of its commanded duty.</summary>
internal sealed class FanTachFollower
{
    /// <summary>
    /// Keys are ordinal, so channel ids that differ only in case are tracked separately.
    /// </summary>
    private readonly Dictionary<string, Track> _tracks = new(StringComparer.Ordinal);

    /// <summary>
    /// Misses survive a transient or zero-RPM reading; only a followed step, a null input, or Reset
    /// clears them.
    /// </summary>
    private sealed class Track
    {
        public Plateau? Current { get; set; }

        /// <summary>The last duty observed as settled, with the RPM at that plateau.</summary>
        public (int Duty, double Rpm)? LastSettled { get; set; }

        /// <summary>Consecutive judged steps whose RPM did not move the way the duty moved.</summary>
        public int Misses { get; set; }
    }

    private sealed class Plateau
    {
        public Plateau(int duty, DateTime since)
        {
            Duty = duty;
            Since = since;
        }

        public int Duty { get; }
        public DateTime Since { get; }

        /// <summary>Set once the plateau has been judged or given up on.</summary>
        public bool Done { get; set; }

        /// <summary>(at, rpm) pairs, oldest first, ageing out after <see cref="SettleCap"/>.</summary>
        public List<(DateTime At, int Rpm)> Samples { get; } = new();
    }

    /// <summary>How long a duty must hold before its plateau is judged.</summary>
    internal static readonly TimeSpan MinPlateau = TimeSpan.FromSeconds(4.0);

    /// <summary>Window of recent samples that must be steady for the plateau to count as settled.</summary>
    internal static readonly TimeSpan SettleWindow = TimeSpan.FromSeconds(3.0);

    /// <summary>A plateau that has not settled within this time is given up on.</summary>
    internal static readonly TimeSpan SettleCap = TimeSpan.FromSeconds(15.0);

    /// <summary>The smallest commanded step the test is asked about.</summary>
    internal const int MinStepPercent = 10;

    /// <summary>The lower duty of a judged step must be at or below this.</summary>
    internal const int MaxLowerEndPercent = 80;

    /// <summary>Duty changes within this band stay on the same plateau.</summary>
    internal const int PlateauBandPercent = 2;

    /// <summary>Spread of the settled readings as a fraction of their mean that still counts steady.</summary>
    internal const double SettleBandFraction = 0.02;

    /// <summary>A settled step must change the RPM by at least this fraction to count as followed.</summary>
    internal const double MinRpmChangeFraction = 0.05;

    /// <summary>Absolute floor on that change, so a slow fan's percentage never asks for a nominal change.</summary>
    internal const int MinRpmChange = 40;

    /// <summary>Consecutive misses at which a step is reported as refuted.</summary>
    internal const int MaxMisses = 3;

    /// <summary>
    /// Records one reading of a channel and judges the step between its last two settled plateaus.
    /// </summary>
    public FanFollowVerdict Observe(string channelId, int? commandedDuty, int? rpm, DateTime at, bool transient)
    {
        // A null duty or RPM removes the whole track, miss count included.
        if (commandedDuty is not { } duty || rpm is not { } reading)
        {
            _tracks.Remove(channelId);
            return FanFollowVerdict.NoEvidence;
        }

        if (!_tracks.TryGetValue(channelId, out var track))
        {
            track = new Track();
            _tracks[channelId] = track;
        }

        // A transient or zero-RPM reading keeps the track and its miss count but discards the
        // plateau and the settled reference.
        if (transient || reading <= 0)
        {
            track.Current = null;
            track.LastSettled = null;
            return FanFollowVerdict.NoEvidence;
        }

        var plateau = track.Current;
        // The band is measured from the plateau's starting duty, not the latest reading, so a
        // drift of 1 percent per reading opens a new plateau on the third reading.
        if (plateau is null || Math.Abs(duty - plateau.Duty) > PlateauBandPercent)
        {
            track.Current = plateau = new Plateau(duty, at);
        }

        plateau.Samples.Add((at, reading));
        // Samples older than SettleCap are dropped, which keeps the list bounded on a long
        // plateau.
        plateau.Samples.RemoveAll(s => at - s.At > SettleCap);

        // A plateau is judged at most once, and only after MinPlateau has passed since it began.
        if (plateau.Done || at - plateau.Since < MinPlateau)
        {
            return FanFollowVerdict.NoEvidence;
        }

        var recent = plateau.Samples.Where(s => at - s.At <= SettleWindow).Select(s => s.Rpm).ToArray();
        // Steady means at least two samples in the last SettleWindow spanning no more than 2
        // percent of their mean; a mean of 1200 RPM allows a spread of 24.
        var settled = recent.Length >= 2 && recent.Max() - recent.Min() <= SettleBandFraction * recent.Average();
        if (!settled)
        {
            // A plateau still unsettled at SettleCap is closed and also forgets the settled
            // reference, so the next plateau cannot be compared across it.
            if (at - plateau.Since >= SettleCap)
            {
                plateau.Done = true;
                track.LastSettled = null;
            }
            return FanFollowVerdict.NoEvidence;
        }

        plateau.Done = true;
        var settledRpm = recent.Average();
        var result = FanFollowVerdict.NoEvidence;
        // Only steps of at least MinStepPercent whose lower end is at most MaxLowerEndPercent are
        // judged; an unjudged plateau still becomes the new reference.
        if (track.LastSettled is { } prior
            && Math.Abs(plateau.Duty - prior.Duty) >= MinStepPercent
            && Math.Min(plateau.Duty, prior.Duty) <= MaxLowerEndPercent)
        {
            var direction = Math.Sign(plateau.Duty - prior.Duty);
            // The change is multiplied by the duty's direction, so RPM moving the wrong way counts
            // as negative. Example: a step from 40 to 60 percent at 1000 RPM needs max(40, 50) =
            // 50 more RPM, so settling at 1030 is a miss.
            var change = (settledRpm - prior.Rpm) * direction;
            var needed = Math.Max(MinRpmChange, MinRpmChangeFraction * prior.Rpm);
            if (change >= needed)
            {
                track.Misses = 0;
                result = FanFollowVerdict.Follows;
            }
            else
            {
                track.Misses++;
                result = track.Misses >= MaxMisses ? FanFollowVerdict.Refuted : FanFollowVerdict.Ambiguous;
            }
        }

        // Every settled plateau becomes the reference for the next step, whether or not it was
        // judged.
        track.LastSettled = (plateau.Duty, settledRpm);
        return result;
    }

    /// <summary>Clear one channel's history after a phase that would mislead it.</summary>
    public void Reset(string channelId) => _tracks.Remove(channelId);

    /// <summary>Forget every track, for a new round of measurements.</summary>
    public void ResetAll() => _tracks.Clear();
}
