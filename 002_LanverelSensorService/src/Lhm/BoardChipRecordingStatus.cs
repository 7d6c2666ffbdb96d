/*
 * Defines two immutable positional records that get value equality from record syntax; nullable
 * members may be absent.
 */
namespace Lanverel.SensorService.Lhm;

internal sealed record BoardChipRecordingStatus(
    string State, int? Id, long? ElapsedMs, long? LimitMs, int Marks, int Kept, string? Reason);

/// <summary>
/// Data, unlike Reason and Snapshot, is declared non-nullable, so every instance carries a string.
/// </summary>
internal sealed record BoardChipChunk(
    string Status, string? Reason, string? Snapshot, int Chunk, int Chunks, int TotalBytes, string Data);
