using Lanverel.SensorService.History;

/// <summary>
/// DTOs for the recorded-sessions IPC verbs. Kept out of IpcMessages.cs so we
/// don't keep growing that monolith; the dispatcher resolves by type name and
/// the JSON property naming is camelCase, so the addition is purely additive on
/// the wire.
/// </summary>
namespace Lanverel.SensorService
{
    /// <summary>Flat per-session summary row.</summary>
    internal sealed record SessionInfoResult(
        long Id,
        long StartedUnixMs,
        long? EndedUnixMs,
        long AnchorUnixMs,
        long AnchorQpcTicks,
        long QpcFrequencyHz,
        string? Trigger,
        string? Label,
        long PointCount)
    {
        /// <summary>
        /// Arguments are positional and must follow the constructor order. Seven of the nine are
        /// long, so swapping two, such as AnchorUnixMs and AnchorQpcTicks, still compiles.
        /// </summary>
        public static SessionInfoResult From(SessionInfo s) => new(
            s.Id, s.StartedUnixMs, s.EndedUnixMs,
            s.AnchorUnixMs, s.AnchorQpcTicks, s.QpcFrequencyHz,
            s.Trigger, s.Label, s.PointCount);
    }

    /// <summary>Success envelope carrying a single session summary; the
    /// response type is supplied by the caller.</summary>
    internal sealed record SessionOk(
        string Type,
        string Id,
        SessionInfoResult Payload)
    {
        /// <summary>
        /// Unlike the pairing and calibration factories, Type is not fixed here. Whatever string
        /// the caller passes becomes the response type, so one envelope can serve several session
        /// verbs.
        /// </summary>
        public static SessionOk For(string type, string id, SessionInfoResult payload) =>
            new(type, id, payload);
    }
}
