/*
 * The calibration walk's actions, timings and results: what a run asks of the channel, the
 * table it measures, the result kept per channel in the fan-control file with the machine it was
 * measured on, and the answer to a revert.
 */
using Lanverel.SensorService.Fans.Pairing;

namespace Lanverel.SensorService.Fans.Calibration;

/// <summary>What a calibration action does: write a duty, or hand the channel back to the board.</summary>
internal enum CalibrationActionKind { Write, HandBack }

/// <summary>
/// The walk's timings, on the pairing run's scale: the same settle window and read-back grace,
/// and the same cap on how long one hand-over or one rung may take.
/// </summary>
internal static class CalibrationRules
{
    /// <summary>How long the board is given to settle the fan before the sweep starts anyway.</summary>
    public static readonly TimeSpan HandOverCap = PairingRules.HoldCap;

    /// <summary>How long after a write the chip's read-back is not yet judged.</summary>
    public static readonly TimeSpan ReadBackGrace = PairingRules.ReadBackGrace;

    /// <summary>The longest one rung is held; a rung that never settles is taken at this cap.</summary>
    public static readonly TimeSpan StepCap = PairingRules.HoldCap;

    /// <summary>The window of readings a settled rung is judged over.</summary>
    public static readonly TimeSpan SettleWindow = PairingRules.SettleWindow;
}

/// <summary>One measured rung: the duty written and the speed it settled at.</summary>
internal sealed record FanCalibrationPoint(int DutyPercent, int Rpm);

/// <summary>
/// The machine a calibration was measured on, as the pairing identity names it.
/// </summary>
internal sealed record FanCalibrationMachine
{
    public string? BoardVendor { get; init; }
    public string? BoardModel { get; init; }
    public string? BiosVersion { get; init; }
    public string[] Chips { get; init; } = [];

    public static FanCalibrationMachine Of(FanPairingMachine machine) => new()
    {
        BoardVendor = machine.BoardVendor,
        BoardModel = machine.BoardModel,
        BiosVersion = machine.BiosVersion,
        Chips = [.. machine.Chips],
    };

    /// <summary>Whether the calibration was measured on this machine.</summary>
    public bool Matches(FanPairingMachine machine) =>
        new FanPairingMachine
        {
            BoardVendor = BoardVendor,
            BoardModel = BoardModel,
            BiosVersion = BiosVersion,
            Chips = Chips ?? [],
        }.Matches(machine);
}

/// <summary>
/// A finished calibration of one channel: the lowest duty it holds turning at, where it stops
/// and starts again, and the table measured on the way down.
/// </summary>
internal sealed record FanCalibration
{
    public string ChannelId { get; init; } = "";
    public string TachId { get; init; } = "";
    public int RulesVersion { get; init; }
    public FanCalibrationMachine? Machine { get; init; }
    public int HoldDutyPercent { get; init; }
    /// <summary>The fan still turned at the driver's floor, so the floor is its hold.</summary>
    public bool HeldAtFloor { get; init; }
    public int? StopDutyPercent { get; init; }
    public int? StartDutyPercent { get; init; }
    public FanCalibrationPoint[] Table { get; init; } = [];
    public DateTime MeasuredUtc { get; init; }

    /// <summary>The floor the channel is held at: its hold duty, never below the driver's floor.</summary>
    public int FloorFor(int driverFloor) => Math.Max(driverFloor, HoldDutyPercent);
}

/// <summary>A channel's calibration in use and the one it replaced, kept one generation for a revert.</summary>
internal sealed record FanChannelCalibration
{
    public string ChannelId { get; init; } = "";
    public FanCalibration? Result { get; init; }
    public FanCalibration? Replaced { get; init; }
}

/// <summary>What the calibration revert verb answers.</summary>
internal readonly record struct FanCalibrationRevertResult(bool Ok, string? Code, string? Message)
{
    public static FanCalibrationRevertResult Done => new(true, null, null);

    public static FanCalibrationRevertResult Refuse(string code, string message) => new(false, code, message);
}
