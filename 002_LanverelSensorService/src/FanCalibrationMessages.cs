using Lanverel.SensorService.Fans.Calibration;

/// <summary>
/// DTOs for the fan-calibration IPC verbs. Kept out of IpcMessages.cs so we don't
/// keep growing that monolith; the dispatcher resolves by type name and the JSON
/// property naming is camelCase, so the addition is purely additive on the wire.
/// </summary>
namespace Lanverel.SensorService
{
    /// <summary>
    /// • Request: fanCalibration — start, status, or cancel one fan calibration.
    /// Action is the verb ("start" / "status" / "cancel"); ChannelId names the
    /// channel to calibrate.
    /// </summary>
    internal sealed record FanCalibrationRequest(
        string Type,
        string Id,
        string Action,
        string? ChannelId = null,
        string? MeasuredUtc = null);

    /// <summary>• Response: fanCalibration.ok — success-enveloped status payload.</summary>
    internal sealed record FanCalibrationOk(
        string Type,
        string Id,
        FanCalibrationStatus Payload)
    {
        /// <summary>
        /// This factory always sets Type to "fanCalibration.ok". The id and status payload go into
        /// the envelope unchanged, with no check on either.
        /// </summary>
        public static FanCalibrationOk For(string id, FanCalibrationStatus payload) =>
            new("fanCalibration.ok", id, payload);
    }
}
