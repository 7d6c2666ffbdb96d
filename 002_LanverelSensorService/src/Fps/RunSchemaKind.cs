namespace Lanverel.SensorService.Fps;

/// <summary>What a run database's schema marker says about the file.</summary>
internal enum RunSchemaKind
{
    /// <summary>No run data and no marker: a new store.</summary>
    New,
    /// <summary>A marker this build reads (1 up to <see cref="RunSchema.Current"/>).</summary>
    Known,
    /// <summary>A marker from a newer build.</summary>
    Newer,
    /// <summary>A marker that is no version, or run data without a marker.</summary>
    Unreadable,
}
