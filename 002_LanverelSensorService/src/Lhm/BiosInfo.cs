/*
 * Holds optional BIOS details; each property is nullable and set only at initialization.
 */
namespace Lanverel.SensorService.Lhm;

public sealed class BiosInfo
{
    public string? Manufacturer { get; init; }
    public string? Version { get; init; }
    public string? ReleaseDate { get; init; }
    public string? SecureBoot { get; init; }
}
