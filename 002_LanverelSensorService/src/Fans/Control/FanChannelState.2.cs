using System;

namespace Lanverel.SensorService.Fans.Control;

/// <summary>
/// One fan channel, reported the way the UI needs it, with its state spelled out rather
/// than left for the UI to infer.
/// </summary>
internal sealed record FanChannelState
{
    /// <example>3</example>
    public string ChannelId { get; init; } = "";

    /// <example>3</example>
    public string Label { get; init; } = "";

    /// <example>DA2100_1</example>
    public string Source { get; init; } = "";

    /// <summary>
    /// Nothing in this record ties Controllable to BlockReason or CanTakeBack; each is set on its
    /// own.
    /// </summary>
    public bool Controllable { get; init; }

    public string? DeviceClass { get; init; }

    public FanChannelPairing? Pairing { get; init; }

    /// <example>F_FAN/PWM3</example>
    public string? TachShownOn { get; init; }

    /// <summary>
    /// ActiveMode and ConfiguredMode are separate fields, so the reported mode need not match the
    /// configured one.
    /// </summary>
    public FanChannelMode ActiveMode { get; init; }

    public FanChannelMode ConfiguredMode { get; init; }

    /// <example>PWM3 is driven by CHA_FAN# on this board; writing the duty lands twice</example>
    public string? BlockReason { get; init; }

    /// <summary>
    /// Null means no target is reported, which is distinct from a duty of zero.
    /// </summary>
    public int? TargetDutyPercent { get; init; }

    public int? MeasuredDutyPercent { get; init; }

    public int? Rpm { get; init; }

    public string? Unreadable { get; init; }

    public string? DutyWithheld { get; init; }

    public int? StopFloorPercent { get; init; }

    public double? DrivingTempC { get; init; }

    public bool EmergencyOverride { get; init; }

    /// <summary>
    /// What the channel is doing in plain words (Maximum / Off / Following a sensor).
    /// Null when the mode has no fan behind it.
    /// </summary>
    /// <example>Following CPU temp</example>
    public string? Behaviour { get; init; }

    /// <summary>The sensor a Following channel is using.</summary>
    /// <example>CPU temp</example>
    public string? FollowingSource { get; init; }

    /// <summary>
    /// Record equality compares this array by reference, so two states listing the same sources are
    /// unequal unless they share one array.
    /// </summary>
    public string[]? SourcesUnavailable { get; init; }

    public int? CurveDutyPercent { get; init; }

    /// <summary>The duty is being asked for and the tach reads stopped.</summary>
    public bool Stalled { get; init; }

    /// <summary>True only while the fan can be handed back.</summary>
    public bool CanTakeBack { get; init; }

    /// <summary>The duty this fan actually stops at, measured on the fitted box.</summary>
    public int? CalibratedFloorPercent { get; init; }

    /// <summary>When the floor was measured.</summary>
    public DateTime? CalibratedUtc { get; init; }

    /// <summary>
    /// Set when the calibration has been trusted past its expiry, so a fan card can say so
    /// rather than drop the reading. Empty while it still applies.
    /// </summary>
    public string? CalibrationStale { get; init; }
}
