/*
 * Declares records for evidence about a leftover service registration, such as its file and hash,
 * and for the verdict: an action, a reason and definiteness.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.Maintenance;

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

internal sealed record OrphanVerdict(OrphanAction Action, string Reason, bool Definitive);
