namespace Lanverel.SensorService.Driver;

/// <summary>
/// What to remove of the driver — its service, its catalog entry — and why.
/// </summary>
internal readonly record struct DriverRemovalVerdict(
    bool RemoveService,
    bool RemoveCatalog,
    string Reason);
