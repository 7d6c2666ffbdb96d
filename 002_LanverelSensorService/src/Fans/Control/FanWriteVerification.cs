/*
 * Compares each channel's last commanded duty with what the chip reports, and flags a stall.
 * Observe is meant to be called once per refresh per channel. A disagreement extends that
 * channel's streak, and reaching MaxConsecutiveMismatches reports Overridden. An agreeing refresh,
 * or a channel with no command, clears the streak.
 */
using System;
using System.Collections.Generic;

namespace Lanverel.SensorService.Fans.Control;

/// <summary>
/// One verification sample: the verdict on the last command and whether the fan measured as stalled.
/// </summary>
/// <param name="Stalled">
/// True when, outside a spin-up, a duty of at least <see cref="FanWriteVerifier.StallDutyPercent"/>
/// is commanded while the fan measures zero RPM.
/// </param>
internal readonly record struct FanWriteCheck(FanWriteVerdict Verdict, bool Stalled);

/// <summary>
/// Checks whether a channel's last command reads back on the chip, counting how many refreshes a
/// mismatch survived.
/// </summary>
internal sealed class FanWriteVerifier
{
    /// <summary>
    /// Keyed ordinally by channel id; an entry exists only while a mismatch streak is running.
    /// </summary>
    private readonly Dictionary<string, int> _mismatches = new(StringComparer.Ordinal);

    /// <summary>Largest difference between commanded and read-back duty that still counts as the same.</summary>
    internal const int DutyTolerancePercent = 3;

    /// <summary>Consecutive mismatching refreshes after which the channel counts as overridden.</summary>
    internal const int MaxConsecutiveMismatches = 3;

    /// <summary>Commanded duty from which a zero RPM reading counts as a stall.</summary>
    internal const int StallDutyPercent = 20;

    /// <summary>
    /// When the chip agrees, the verdict is Confirmed only if a read-back duty exists; without one,
    /// and with manual mode not denied, it is NotCommanded.
    /// </summary>
    public FanWriteCheck Observe(FanControlChannel channel, int? lastCommandedDuty, bool inSpinUp)
    {
        if (lastCommandedDuty is not { } commanded)
        {
            _mismatches.Remove(channel.ChannelId);
            return new FanWriteCheck(FanWriteVerdict.NotCommanded, false);
        }

        var stalled = !inSpinUp && commanded >= StallDutyPercent && channel.Rpm == 0;

        FanWriteVerdict verdict;
        if (Disagrees(channel, commanded))
        {
            verdict = CountMismatch(channel.ChannelId);
        }
        else
        {
            _mismatches.Remove(channel.ChannelId);
            verdict = channel.MeasuredDutyPercent.HasValue ? FanWriteVerdict.Confirmed : FanWriteVerdict.NotCommanded;
        }

        return new FanWriteCheck(verdict, stalled);
    }

    /// <summary>
    /// True when the chip reports the channel is not in manual mode, or its read-back duty is off the
    /// command by more than the tolerance.
    /// </summary>
    internal static bool Disagrees(FanControlChannel channel, int commanded)
    {
        // Only an explicit false counts; an unknown manual flag is not a disagreement.
        if (channel.ManualOnChip == false)
        {
            return true;
        }

        // The tolerance is inclusive: a command of 50 agrees with any read-back from 47 to 53, and
        // no read-back at all never disagrees.
        return channel.MeasuredDutyPercent is { } measured
            && Math.Abs(measured - commanded) > DutyTolerancePercent;
    }

    /// <summary>Clear one channel's mismatch count.</summary>
    public void Reset(string channelId) => _mismatches.Remove(channelId);

    /// <summary>Clear every channel's mismatch count.</summary>
    public void ResetAll() => _mismatches.Clear();

    private FanWriteVerdict CountMismatch(string channelId)
    {
        // A missing entry starts the count at zero, so the first and second mismatches return
        // Mismatch and the third returns Overridden.
        _mismatches.TryGetValue(channelId, out var count);
        count++;
        _mismatches[channelId] = count;
        return count >= MaxConsecutiveMismatches ? FanWriteVerdict.Overridden : FanWriteVerdict.Mismatch;
    }
}
