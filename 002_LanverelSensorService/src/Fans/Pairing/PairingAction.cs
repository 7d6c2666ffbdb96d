namespace Lanverel.SensorService.Fans.Pairing;

/// <summary>
/// The kinds an action can take; its OutputId may be null.
/// </summary>
internal enum PairingActionKind { Raise, RaiseNear, Lower, Fall, Recover }

/// <summary>One action asked of the actuator for one output.</summary>
internal readonly record struct PairingAction(PairingActionKind Kind, string? OutputId);
