namespace Lanverel.SensorService;

// Wire messages for fan-control status and board chip diagnostics on the existing pipe.

/// <summary>Request the current fan-control page state.</summary>
internal sealed record FanControlStatusRequest(string Type, string Id);

/// <summary>Current fan-control-page state carried back to the editor.</summary>
internal sealed record FanControlStatusOk(string Type, string Id, Lanverel.SensorService.Fans.Control.FanControlStatus Payload)
{
    /// <summary>
    /// Building through this factory always sets Type to fanControlStatus.ok; Id and Payload are
    /// stored as passed, without any check here.
    /// </summary>
    public static FanControlStatusOk For(string id, Lanverel.SensorService.Fans.Control.FanControlStatus payload) =>
        new FanControlStatusOk("fanControlStatus.ok", id, payload);
}

/// <summary>
/// Request the cached board chip telemetry diagnostics, optionally for one chunk.
/// </summary>
internal sealed record BoardChipDiagnosticsRequest(
    string Type,
    string Id,
    string Snapshot,
    int? Chunk);
