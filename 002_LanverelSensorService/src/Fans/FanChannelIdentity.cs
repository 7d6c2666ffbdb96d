namespace Lanverel.SensorService.Fans;

/// <summary>
///     Lookup identity for one fan channel: the parent LHM hardware id + the LHM fan label + how the
///     mapper should treat both — plus what the channel is cooling. LibreHardwareMonitor keys its own
///     name lookups by the exact full hardware id (no fuzzy matching), composes default LPC labels as
///     <c>FanName + (index + 1)</c>, and treats labels as opaque strings. Identity is therefore
///     hardware-derived where possible (<see cref="LabelBasis"/>) and never re-inferred from the label
///     text downstream — display decodes don't count.
/// </summary>
/// <param name="DeviceId"><see cref="FanHardwareDeviceId.PackOrdinaryParent"/> for fans on a hardware parent; <c>0</c> for top-level "Fans" sensors.</param>
/// <param name="Label">The LHM sensor name, verbatim.</param>
/// <param name="LabelBasis">How much the label tells us (see <see cref="DefinitionExtractor.ClassifyLabel"/>).</param>
/// <param name="Component">The classified cooled-thing (<see cref="DefinitionExtractor.ClassifyComponent"/>); <see cref="FanComponent.Unknown"/> for the <c>CBU{k}</c> synth rows (not taxonomy-eligible).</param>
/// <param name="ComponentBasis">How the <paramref name="Component"/> label was derived.</param>
internal sealed record FanChannelIdentity(
    uint DeviceId,
    string Label,
    LabelBasis LabelBasis,
    FanComponent Component,
    ComponentBasis ComponentBasis);
