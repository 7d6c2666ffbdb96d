using Lanverel.SensorService.Fans.Control;

namespace Lanverel.SensorService.Fans.Calibration;

/// <summary>
/// How the last calibration attempt went, as it is reported to the front end.
///
/// <para><c>idle</c> before anything has been attempted since the service last
/// started.</para>
/// </summary>
internal sealed record FanCalibrationStatus
{
    /// <summary>No calibration this session.</summary>
    public static readonly FanCalibrationStatus Idle = new();

    /// <summary>
    /// One of <c>idle</c>, <c>running</c>, <c>complete</c>, <c>refused</c>,
    /// <c>aborted</c>.
    /// </summary>
    public string State { get; init; } = "idle";

    /// <summary>The channel being calibrated.</summary>
    public string? ChannelId { get; init; }

    /// <summary>Which part of the run this is.</summary>
    public string? Phase { get; init; }

    /// <summary>The duty of the step in progress.</summary>
    public int? StepDutyPercent { get; init; }

    /// <summary>The latest tachometer reading.</summary>
    public int? Rpm { get; init; }

    /// <summary>How far through, for the progress bar.</summary>
    public int StepIndex { get; init; }

    /// <summary>And of how many in all.</summary>
    public int StepCount { get; init; }

    /// <summary>Why there will be no calibration at all.</summary>
    public string? Refused { get; init; }

    /// <summary>Why the run was abandoned instead of finished.</summary>
    public string? AbortReason { get; init; }

    /// <summary>When it started.</summary>
    public DateTime? StartedUtc { get; init; }

    /// <summary>And when it finished, one way or the other.</summary>
    public DateTime? EndedUtc { get; init; }

    /// <summary>Every step the sweep has confirmed so far.</summary>
    public FanCalibrationPoint[] Table { get; init; } = Array.Empty<FanCalibrationPoint>();

    /// <summary>Present once <c>State</c> is <c>complete</c>.</summary>
    public FanCalibration? Result { get; init; }
}
