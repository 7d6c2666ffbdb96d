namespace Lanverel.SensorService.Fps;

/// <summary>Disk summary of stored runs.</summary>
internal sealed record RunStoreStats(
    int Runs,
    int EndedRuns,
    long ChunkBytes,
    long FileBytes,
    long? OldestStartedUnixMs,
    long? NewestStartedUnixMs);
