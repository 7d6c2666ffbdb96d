using System;
using System.Collections.Generic;

namespace Lanverel.SensorService.Fans.Control;

/// <summary>
/// What one tick's verification concluded about one channel.
/// </summary>
/// <param name="Verdict">How the evidence agrees with the write.</param>
/// <param name="Stalled">The commanded duty is high and the tach reads 0 outside a spin-up.</param>
internal readonly record struct FanWriteCheck(FanWriteVerdict Verdict, bool Stalled);

/// <summary>
/// Judges whether a channel's own reports show the machine board does not answer to
/// application writes. Pure: no I/O, no clock, no hardware.
///
/// The check is the board's own ManualControl flag in its state report, with the measured
/// duty against what was commanded for backends that report it.
/// </summary>
internal sealed class FanWriteVerifier
{
    /// <summary>The measured duty may differ from the last written duty by this much and still be the board tracking the write.</summary>
    internal const int DutyTolerancePercent = 3;

    /// <summary>Consecutive mismatching ticks before the board is called overridden.</summary>
    internal const int MaxConsecutiveMismatches = 3;

    /// <summary>A commanded duty at least this high with the tach reading 0 is stall evidence.</summary>
    internal const int StallDutyPercent = 20;

    private readonly Dictionary<string, int> _mismatches = new(StringComparer.Ordinal);

    /// <summary>
    /// Feed one tick's report: the last written duty (null on a tick with nothing to judge)
    /// and whether the channel's spin was still settling.
    /// </summary>
    public FanWriteCheck Observe(FanControlChannel channel, int? lastCommandedDuty, bool inSpinUp)
    {
        // A tick with nothing commanded breaks the run, so mismatches count only across
        // consecutive commanded ticks.
        if (lastCommandedDuty is not { } commanded)
        {
            _mismatches.Remove(channel.ChannelId);
            return new FanWriteCheck(FanWriteVerdict.NotCommanded, Stalled: false);
        }

        // Stall is judged apart from the verdict, and a null tach never counts as stalled.
        var stalled = !inSpinUp
            && commanded >= StallDutyPercent
            && channel.Rpm is { } tach
            && tach == 0;

        FanWriteVerdict verdict;
        // In Disagrees, && binds tighter than ||, so a null ManualOnChip or a null measured duty
        // alone never disagrees. With 50 % commanded, 47 to 53 agree.
        if (Disagrees(channel, commanded))
        {
            verdict = CountMismatch(channel.ChannelId);
        }
        else
        {
            _mismatches.Remove(channel.ChannelId);
            // Without a reported duty the agreement rests on the manual flag alone, so the verdict
            // is Unverified.
            verdict = channel.MeasuredDutyPercent is null
                ? FanWriteVerdict.Unverified
                : FanWriteVerdict.Accepted;
        }

        return new FanWriteCheck(verdict, stalled);
    }

    /// <summary>
    /// Whether this tick's report contradicts the written duty: the board left manual mode,
    /// or a reported duty differs from the commanded one by more than tolerance. Static so it
    /// can be judged without moving a channel's mismatch count.
    /// </summary>
    internal static bool Disagrees(FanControlChannel channel, int commanded) =>
        channel.ManualOnChip is false
        || channel.MeasuredDutyPercent is { } measured
        && Math.Abs(measured - commanded) > DutyTolerancePercent;

    /// <summary>Forgets a channel's mismatch count, for example around a probe tick that ends early.</summary>
    public void Reset(string channelId) => _mismatches.Remove(channelId);

    /// <summary>Drops every count.</summary>
    public void ResetAll() => _mismatches.Clear();

    /// <summary>
    /// Counts one mismatching tick. Returns Overridden on the tick that reaches the
    /// threshold and on every tick after, and Mismatch before it.
    /// </summary>
    private FanWriteVerdict CountMismatch(string channelId)
    {
        // A missing entry reads as 0. The count keeps rising past the threshold until an agreeing
        // tick, an uncommanded tick or Reset clears it.
        _mismatches.TryGetValue(channelId, out var count);
        count++;
        _mismatches[channelId] = count;

        return count >= MaxConsecutiveMismatches ? FanWriteVerdict.Overridden : FanWriteVerdict.Mismatch;
    }
}
