namespace Lanverel.SensorService.Fans.Calibration;

/// <summary>What a calibration run asks to be done to the channel.</summary>
internal readonly record struct CalibrationAction(CalibrationActionKind Kind, int DutyPercent);
