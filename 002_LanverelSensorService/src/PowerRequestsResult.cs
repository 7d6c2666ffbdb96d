/*
 * Holds one read of the machine's power requests: whether the read worked, why not, and each
 * request that keeps the display or the system awake, with its kind and who holds it.
 */
namespace Lanverel.SensorService;

/// <summary>
/// Kind is display, system, awayMode, execution, perfBoost or activeLockScreen; CallerType is the
/// holder's kind as Windows names it (PROCESS, SERVICE, DRIVER...); Reason is the holder's own text.
/// </summary>
internal sealed record PowerRequest(
    string Kind,
    string CallerType,
    string Caller,
    string? Reason);

internal sealed record PowerRequestsResult(
    bool Available,
    string? FailureReason,
    PowerRequest[] Requests);
