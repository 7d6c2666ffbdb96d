namespace Lanverel.SensorService.History;

/// <summary>
/// One way the machine's identity differed between server polls. Kinds are
/// "gpuDriver", "windows" and "bios". <c>Subject</c> is the device's PnP
/// instance id for "gpuDriver", empty for "windows" and "bios".
/// </summary>
internal sealed record IdentityChange(string Kind, string Subject, ChangeIdentity? From, ChangeIdentity? To);
