using System;
using System.Collections.Generic;

using Lanverel.SensorService.Fans.Control;

namespace Lanverel.SensorService.Fans.Pairing;

/// <summary>
/// The fan-pairing store at rest. Pure data — no I/O, no machine state — so the shape that reaches
/// the disk can be pinned here. What hangs off it is fixed elsewhere ("Data protection", "The file
/// on disk"): it is one DPAPI `LocalMachine` blob under `%ProgramData%\Lanverel\fan-pairing.bin`
/// beside the link file, wrong on any
/// other machine, and secrecy rests on the ACL — not on this blob.
///
/// <para><see cref="Version"/> is the gate. A file this build does not recognise is "not a fan
/// pairing" and is discarded with its own DEBUG reason ("Load: it must parse"): a fan-control file
/// left behind by an older build, or a partial write, must not steer a stage this build cannot read,
/// and the stage is learned again from scratch rather than inherited.</para>
/// </summary>
internal sealed record FanPairingFile
{
    /// <summary>
    /// The format this build reads and writes. A file whose version is anything else is discarded
    /// outright ("Data protection", "Versioned schema"). It is in the file and not only in the blob
    /// because the wrap the blob travels in is not ours to describe.
    /// </summary>
    public const int CurrentVersion = 2;

    /// <summary>
    /// Version defaults to CurrentVersion, so a record built in code is stamped with this build's
    /// format. A file read from disk keeps whatever version it was written with.
    /// </summary>
    public int            Version  { get; init; } = CurrentVersion;
    /// <summary>
    /// A default Machine has no chips, so it is not Known and its Matches never succeeds.
    /// </summary>
    public FanPairingMachine Machine  { get; init; } = new();
    /// <summary>
    /// A null Result means the file holds no finished pairing, and a null Previous means nothing
    /// earlier was retained.
    /// </summary>
    public FanPairingResult? Result    { get; init; }
    public FanPairingReplaced? Previous { get; init; }
    /// <summary>
    /// The floor each output was FIRST taken to stop at. Carried for an output whose latest attempt
    /// did not finish — its outcome there is the UNKNOWN that needs the absolute proof of stop to
    /// re-settle it, and that proof needs the floor the RPM reading was written at on both sides
    /// ("Data model", "Proof of stop and ascent"). Empty for any other outcome, including a
    /// DONE-BECAUSE-AT-FLOOR one: a duty that reads stopped because another controller stopped the
    /// fan outranks this build's floor, so a floor saved for it could later prove a stop no duty
    /// here ever produced.
    /// </summary>
    public Dictionary<string, int> StopFloors { get; init; } = new(StringComparer.Ordinal);
}
