/*
 * Stores one history sample: a Unix timestamp and its value.
 */
using System.Security.Cryptography;

namespace Lanverel.SensorService.History; 

/// <summary>
/// Records with equal timestamp and value compare equal.
/// </summary>
internal sealed record HistoryPoint(long TsUnix, double Value);
