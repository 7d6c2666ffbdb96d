using System;

namespace Lanverel.SensorService.Fans.Pairing;

/// <summary>
/// What happened when one controllable output was given its chance — what the data model calls the
/// per-output outcome, and what every other fan surface state is derived from.
///
/// A record rather than a tuple: it compares by value, and a change to any of these fields is a
/// change to what the device finally does.
/// </summary>
internal sealed record FanPairingOutput
{
    /// <summary>
    /// Every field here is a string, number or DateTime, so record equality compares all of them by
    /// value and compares strings ordinally.
    /// </summary>
    public string  OutputId   { get; init; } = "";
    public string  Outcome    { get; init; } = "";
    public string? TachId     { get; init; }
    /// <summary>
    /// Both RPM fields are nullable, so an outcome can be stored without one or both readings.
    /// </summary>
    public int?    BaselineRpm { get; init; }
    public int?    RaisedRpm   { get; init; }
    /// <summary>
    /// Detail defaults to empty rather than null, so it can be formatted without a null check.
    /// </summary>
    public string  Detail     { get; init; } = "";

    /// <summary>What the device is ALLOWED to do with this output ("Data model") — whether
    /// this build may drive it on an ascent and wait out its spin-up. Not what the device IS in
    /// general, because control has to be reachable from its configured spin-up floor for the
    /// classification to mean anything (§3.0): "a FAN whose floor the build cannot reach is
    /// `SPIN_UP_PRESERVED`, because what it is allowed to do is not what it can do."</summary>
    public string? DeviceClass      { get; init; }
    public string? DeviceClassFrom  { get; init; }
    /// <summary>When <see cref="DeviceClass"/> was last established where an OPERATOR can inspect it
    /// — UTC, as the rest of the file. A `PREVIOUSLY_PRESERVED` that never kept its evidence is
    /// indistinguishable from one that has just not been established yet, so whoever reads the
    /// file can neither verify nor classify it.</summary>
    public DateTime? KeptFromUtc    { get; init; }

    // The evidence a `PREVIOUSLY_PRESERVED` was carried on, kept with it rather than minted a
    // second after it and overwritten on the next poll. The evidence pair is one thing: neither
    // half of it means anything without the other, and none of it is rebuildable — the point you
    // saw yourself is gone, and the measurement behind a re-check only says what to ASK.
    public string?   KeptBecause   { get; init; }
    public string?   KeptDetail    { get; init; }
    public DateTime? AnswerKeptFromUtc { get; init; }
}
