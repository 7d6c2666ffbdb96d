/*
 * Gathers the pairing run's thresholds, timings and counts as compile-time constants and static
 * read-only TimeSpans, so the class holds no mutable state and needs no setup or call order.
 */
namespace Lanverel.SensorService.Fans.Pairing;

/// <summary>
/// The rules of the pairing run: the thresholds and timings it is built from.
/// </summary>
internal static class PairingRules
{
    public const int Version = 5;

    /// <summary>±2%: the band within which a fan counts as settled.</summary>
    public const double SettleBand = 0.02;

    /// <summary>
    /// For scale, the ±2% band above is ±24 RPM at 1200 RPM, while this value is a flat 50 RPM.
    /// </summary>
    public const int SettleFloorRpm = 50;

    public const double FallFraction = 0.5;

    public const double RecoverFraction = 0.5;

    public const int MinRiseRpm = 100;

    public const double MinRiseFraction = 0.10;

    public const double NoiseFactor = 3.0;

    public const double ClearRatio = 2.0;

    public const int MinRiseFromRestRpm = 400;

    /// <summary>
    /// Three seconds is six Step intervals of 500 ms.
    /// </summary>
    public static readonly TimeSpan Baseline = TimeSpan.FromSeconds(3);

    public static readonly TimeSpan MinHold = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Fifteen seconds is thirty Step intervals; FallCap has the same length.
    /// </summary>
    public static readonly TimeSpan HoldCap = TimeSpan.FromSeconds(15);

    public static readonly TimeSpan SettleWindow = TimeSpan.FromSeconds(3);

    public static readonly TimeSpan StartWithin = TimeSpan.FromSeconds(3);

    public static readonly TimeSpan FallCap = TimeSpan.FromSeconds(15);

    public static readonly TimeSpan RecoverWithin = TimeSpan.FromSeconds(2.5);

    public static readonly TimeSpan ReadBackGrace = TimeSpan.FromSeconds(1);

    public static readonly TimeSpan Step = TimeSpan.FromMilliseconds(500);

    public const int RaisesPerOutput = 2;

    public const int RetriesPerOutput = 1;

    public const int NearFullDutyPercent = 70;

    public const int RaiseDutyPercent = 80;
}
