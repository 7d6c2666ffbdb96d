/*
 * Holds the fixed thresholds and timings that a pairing sweep judges an output by, the record of
 * how one output's sweep ended, and a lookup of matches reused from a result already in use.
 * StartWithinFor is the one timing chosen per output: it lengthens the start window for outputs
 * flagged as slow to respond. PairingOutcome.Of builds an outcome from a single Said value, so its
 * English detail and its words come from the same source. EarlierMatch.From turns a saved
 * FanPairingResult into a dictionary keyed by output id, keeping only outputs that had both a tach
 * and a raised reading.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Lanverel.SensorService.Fans.Control;

namespace Lanverel.SensorService.Fans.Pairing;

/// <summary>
/// Pairing verdict constants and timings shared by the pairing sweep.
/// </summary>
internal static class PairingRules
{
    /// <summary>The pairing rules' version.</summary>
    public const int Version = 5;

    /// <summary>The band around the raised target a reading must sit in, as a fraction of that target.</summary>
    public const double SettleBand = 0.02;

    /// <summary>The band's minimum width in rpm, whatever the target.</summary>
    public const int SettleFloorRpm = 50;

    /// <summary>The fraction of its reading a fan must fall past to count as fallen.</summary>
    public const double FallFraction = 0.5;

    /// <summary>The fan must climb back to this fraction of its own reading to pass.</summary>
    public const double RecoverFraction = 0.5;

    /// <summary>The smallest rise in rpm that counts as a raise.</summary>
    public const int MinRiseRpm = 100;

    /// <summary>The smallest rise, as a fraction of the reading, that counts as a raise.</summary>
    public const double MinRiseFraction = 0.1;

    /// <summary>The multiple of a reading's noise a rise must clear.</summary>
    public const double NoiseFactor = 3.0;

    /// <summary>The smallest rise in rpm that counts as a raise from rest.</summary>
    public const int MinRiseFromRestRpm = 400;

    /// <summary>A fan clears this multiple of its own settled rest.</summary>
    public const double ClearRatio = 2.0;

    /// <summary>The raises each output gets.</summary>
    public const int RaisesPerOutput = 2;

    /// <summary>The retries an inconclusive reading gets.</summary>
    public const int RetriesPerOutput = 1;

    /// <summary>Read a fan back at or above this and it held the duty.</summary>
    public const int NearFullDutyPercent = 70;

    /// <summary>The duty written when raising an output.</summary>
    public const int RaiseDutyPercent = 80;

    /// <summary>How long an output has to start responding; longer for slow-responding outputs.</summary>
    public static TimeSpan StartWithinFor(FanControlChannel? output) =>
        output?.SlowResponse == true ? StartWithinSlow : StartWithin;

    /// <summary>
    /// These timings are static readonly fields rather than consts because C# cannot declare a
    /// TimeSpan as a constant, so each is set once when the type is first used.
    /// </summary>
    public static readonly TimeSpan Baseline = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan MinHold = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan HoldCap = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan SettleWindow = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan StartWithin = TimeSpan.FromSeconds(3);
    /// <summary>
    /// StartWithinFor picks this only when the output's SlowResponse is true; a null output, or one
    /// with SlowResponse false, gets StartWithin's 3 seconds instead.
    /// </summary>
    public static readonly TimeSpan StartWithinSlow = TimeSpan.FromSeconds(8);
    public static readonly TimeSpan FallCap = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan RecoverWithin = TimeSpan.FromSeconds(2.5);
    public static readonly TimeSpan ReadBackGrace = TimeSpan.FromSeconds(1);
    /// <summary>
    /// In 500 ms units, HoldCap and FallCap are each 30 steps, and RecoverWithin is 5.
    /// </summary>
    public static readonly TimeSpan Step = TimeSpan.FromMilliseconds(500);
}

/// <summary>
/// The outcome of one output's sweep, with its detail text and, where present, the words it was built from.
/// </summary>
internal sealed record PairingOutcome(
    string OutputId,
    PairingOutcomeKind Kind,
    string? TachId,
    int? BaselineRpm,
    int? RaisedRpm,
    string Detail,
    PairingWords? DetailSay = null)
{
    /// <summary>
    /// Copies detail.En into Detail and keeps PairingWords.Of(detail) as DetailSay, so both come
    /// from one Said value; the primary constructor lets callers pass plain text with DetailSay
    /// left null.
    /// </summary>
    public static PairingOutcome Of(
        string outputId,
        PairingOutcomeKind kind,
        string? tachId,
        int? baselineRpm,
        int? raisedRpm,
        Said detail) =>
        new(outputId, kind, tachId, baselineRpm, raisedRpm, detail.En, PairingWords.Of(detail));
}

/// <summary>The signals the pairing table speaks.</summary>
internal readonly record struct PairingAction(PairingActionKind Kind, string OutputId);

/// <summary>An earlier match of an output to a tach, taken from the result in use.</summary>
internal readonly record struct EarlierMatch(string TachId, int RaisedRpm)
{
    /// <summary>
    /// A null result or null Outputs gives an empty dictionary. Outputs missing either TachId or
    /// RaisedRpm are dropped. Keys compare ordinally, so ids differing only in case stay distinct,
    /// and a repeated OutputId makes ToDictionary throw ArgumentException.
    /// </summary>
    public static IReadOnlyDictionary<string, EarlierMatch> From(FanPairingResult? inUse) =>
        (inUse?.Outputs ?? Array.Empty<FanPairingOutput>())
        .Where(static o => o.TachId is not null && o.RaisedRpm is not null)
        .ToDictionary(
            static o => o.OutputId,
            static o => new EarlierMatch(o.TachId!, o.RaisedRpm!.Value),
            StringComparer.Ordinal);
}
