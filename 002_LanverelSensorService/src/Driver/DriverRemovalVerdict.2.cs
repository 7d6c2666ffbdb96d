namespace Lanverel.SensorService.Driver;

/// <summary>
/// What to take out of the machine when the service is removed: the driver's
/// service, its catalogue entry, or both, and why.
/// </summary>
internal readonly record struct DriverRemovalVerdict(bool RemoveService, bool RemoveCatalog, string Reason);
