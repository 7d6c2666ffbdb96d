using Lanverel.SensorService.Fans.Pairing;

/// <summary>
/// DTOs for the fan-pairing IPC verbs. Kept out of IpcMessages.cs so we don't
/// keep growing that monolith; the dispatcher resolves by type name and the JSON
/// property naming is camelCase, so the addition is purely additive on the wire.
/// </summary>
namespace Lanverel.SensorService
{
    /// <summary>
    /// • Request: fanPairing — start, status, or cancel passive fan pairing.
    /// Action is the verb ("start" / "status" / "cancel"). OutputId names the
    /// motherboard output (e.g. "Qc2Output1") the cable is plugged into.
    /// Pump marks the paired fan as a pump.
    /// </summary>
    internal sealed record FanPairingRequest(
        string Type,
        string Id,
        string Action,
        string? OutputId,
        bool? Pump,
        string? PairedUtc = null);

    /// <summary>• Response: fanPairing.ok — success-enveloped status payload.</summary>
    internal sealed record FanPairingOk(
        string Type,
        string Id,
        FanPairingStatus Payload)
    {
        /// <summary>
        /// This factory always sets Type to "fanPairing.ok". The id passed in goes into the
        /// envelope unchanged, and the status payload is carried as given, not copied or checked.
        /// </summary>
        public static FanPairingOk For(string id, FanPairingStatus payload) =>
            new("fanPairing.ok", id, payload);
    }
}
