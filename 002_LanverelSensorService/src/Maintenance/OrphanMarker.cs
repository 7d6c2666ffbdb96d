namespace Lanverel.SensorService.Maintenance;

/// <summary>
/// A decided action plus the reason behind it. The reason is the primary
/// triage artifact when a decision needs explaining.
/// </summary>
internal sealed record OrphanVerdict(
    OrphanAction Action,
    string Reason,
    bool Definitive);

/// <summary>
/// Everything the decision reads, gathered once.
/// </summary>
internal sealed record OrphanEvidence(
    bool MarkerExists,
    bool ServiceExists,
    string? ImagePath,
    string? ResolvedPath,
    bool FileExists,
    long FileLength,
    string? FileSha256,
    bool ForeignRegistryMarks,
    IReadOnlyList<string> OtherReferences,
    bool ScanComplete);
