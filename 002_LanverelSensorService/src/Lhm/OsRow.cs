/*
 * Defines init-only data objects for network adapters, audio devices, the operating system and
 * startup entries; nullable fields stay null when a value is not set.
 */
namespace Lanverel.SensorService.Lhm;

public sealed class NetworkAdapterInfo
{
    /// <summary>
    /// Defaults to "physical" whenever an initializer leaves it out, so it is not null by default.
    /// </summary>
    public string Classification { get; init; } = "physical";
    public string? Name { get; init; }
    public string? Description { get; init; }
    public string? MacAddress { get; init; }
    public string? AdapterType { get; init; }
    public long? SpeedMbps { get; init; }
}

public sealed class AudioDeviceInfo
{
    public string? Name { get; init; }
    public string? Manufacturer { get; init; }
}

public sealed class OsInfo
{
    public string? Name { get; init; }
    public string? Version { get; init; }
    public string? Build { get; init; }
    public string? Architecture { get; init; }
}

public sealed class StartupAppInfo
{
    public string? Name { get; init; }
    public string? DisplayName { get; init; }
    public string? Publisher { get; init; }
    public string? Command { get; init; }
    public string? Location { get; init; }
    public string? User { get; init; }
    /// <summary>
    /// Not nullable, so an entry built without it reads as disabled.
    /// </summary>
    public bool Enabled { get; init; }
}
