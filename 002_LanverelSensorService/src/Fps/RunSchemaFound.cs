namespace Lanverel.SensorService.Fps;

/// <summary>
/// A persisted run store whose schema is not what this build wrote.
/// </summary>
/// <param name="Kind">The store the schema was found in.</param>
/// <param name="Version">The schema version the store held.</param>
/// <param name="Raw">A sample of the incompatible store's content.</param>
internal sealed record RunSchemaFound(RunSchemaKind Kind, int Version, string? Raw);
