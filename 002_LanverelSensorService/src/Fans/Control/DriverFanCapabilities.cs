/*
 * Holds the driver's fan-control flags and raw duty floor as one immutable record. Absent marks a
 * driver that reported nothing, and DutyFloorPercent turns the raw floor into whole percent.
 */
namespace Lanverel.SensorService.Fans.Control;

/// <summary>
/// What the kernel driver says it can do for fan control, read from its
/// status page fields (ABI 1.5). Absent for a 1.0 driver or when the status
/// read fails. Present means the fields said so, including that this build
/// does not write: the single-writer flags still take effect, and the floor reads zero until a writing build supplies one.
/// </summary>
internal sealed record DriverFanCapabilities(
    bool Present,
    bool CanWriteFans,
    bool FailToAuto,
    bool SingleWriter,
    byte DutyFloorRaw,
    string Status)
{
    /// <summary>
    /// All flags are false and the floor is zero, so DutyFloorPercent reads 0. The conversion
    /// rounds up: raw 128 is 50.2 per cent and gives 51, raw 1 gives 1 and raw 255 gives 100.
    /// </summary>
    public static DriverFanCapabilities Absent(string status) =>
        new(false, false, false, false, 0, status);

    /// <summary>
    /// The driver's fan-duty floor in percent, rounded up: the value the
    /// driver enforces on every duty it applies, so rounding up is the
    /// refusal's safe direction. Zero when unpublished.
    /// </summary>
    public int DutyFloorPercent =>
        DutyFloorRaw == 0 ? 0 : (int)System.Math.Ceiling(DutyFloorRaw * 100.0 / 255.0);
}
