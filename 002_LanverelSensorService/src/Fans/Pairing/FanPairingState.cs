using System;
using System.Collections.Generic;

namespace Lanverel.SensorService.Fans.Pairing;

/// <summary>
/// What the store currently holds — the one object `FansUseCases` reads instead of being handed
/// a respond-time callback, and the only object that may give a reading a pairing-specific surface
/// state or be limited by one ("Ownership boundaries", "Using the store").
///
/// Two things travel together and are taken together: `Stale` is "using it NOW would be
/// wrong", and a stale state reads as NOTHING — not as "your old answers".
/// The consumer ("How a pairing is used once it is valid") owns turning a pairing into a state; this
/// type owns which pairing, if any, is in use and whether it may be used now.
/// </summary>
internal sealed record FanPairingState(
    FanPairingResult? Result,
    IReadOnlyDictionary<string, int> StopFloors,
    string? Stale
)
{
    // No store at all: first run, a restored or OS-wiped file, another OS user's, or the blob would
    // not open (that last one is `FatalStorageIssues`). Not an error — the firmware and BIOS are still
    // read-only, which is the whole situation ("Using the store"). Empty, so every
    // call site can read it without a null check.
    public static readonly FanPairingState None = new(
        Result: null,
        StopFloors: new Dictionary<string, int>(StringComparer.Ordinal),
        Stale: null
    );
}
