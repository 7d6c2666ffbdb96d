/*
 * Defines the pipe messages for fan pairing and calibration. The tray sends a
 * FanCalibrationRequest, and the service answers with a FanPairingOk or FanCalibrationOk. Their
 * For factories fix the type string, so callers pass only the request id and the status payload.
 */
using System.Text.Json.Serialization;
using Lanverel.SensorService.Fans.Calibration;
using Lanverel.SensorService.Fans.Pairing;
namespace Lanverel.SensorService;

/// <summary>service -> tray, <c>"type": "fanPairing.ok"</c> — carries the fan-pairing status.</summary>
internal sealed record FanPairingOk(string Type, string Id, FanPairingStatus Payload)
{
    /// <summary>
    /// The type tag is fixed here, so every pairing reply carries the same discriminator whatever
    /// the caller passes.
    /// </summary>
    public static FanPairingOk For(string id, FanPairingStatus payload) =>
        new("fanPairing.ok", id, payload);
}

/// <summary>
/// tray -> service — a fan-calibration command. The <c>action</c> field carries the command verb;
/// the optional fields carry the arguments the verb needs.
/// </summary>
internal sealed record FanCalibrationRequest(
    string Type,
    string Id,
    string Action,
    string? ChannelId = null,
    string? MeasuredUtc = null);

/// <summary>service -> tray, <c>"type": "fanCalibration.ok"</c> — carries the fan-calibration status.</summary>
internal sealed record FanCalibrationOk(string Type, string Id, FanCalibrationStatus Payload)
{
    public static FanCalibrationOk For(string id, FanCalibrationStatus payload) =>
        new("fanCalibration.ok", id, payload);
}
