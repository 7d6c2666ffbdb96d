/*
 * Pairs one device instance with its vendor, optional LUID and the power state number reported for
 * it.
 */
namespace Lanverel.SensorService.Stability;

/// <summary>One enumerated display device stack and the driver's current power state for it.</summary>
internal sealed record DisplayDevicePower(
    string InstanceId,
    string Vendor,
    int? PowerState,
    string? Luid)
{
    /// <summary>The power state number for fully on.</summary>
    public const int D0 = 1;

    /// <summary>The power state number for off.</summary>
    public const int D3 = 4;

    /// <summary>
    /// A null PowerState makes both InD3 and InD0 false.
    /// </summary>
    public bool InD3 => PowerState == D3;

    public bool InD0 => PowerState == D0;
}
