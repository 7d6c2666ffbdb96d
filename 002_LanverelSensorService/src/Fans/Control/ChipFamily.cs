using System.Collections.Generic;

namespace Lanverel.SensorService.Fans.Control;

/// <summary>
/// A chip family with fan control.
/// </summary>
/// <param name="Id">The family's identifier.</param>
/// <param name="Name">The family's name.</param>
/// <param name="Chips">The enum names of the chips the family covers.</param>
/// <param name="BankSelect">Whether the family's registers are reached through a bank select.</param>
/// <param name="State">The family's evidence state.</param>
/// <param name="Evidence">What observation the family rests on, where one is recorded.</param>
internal sealed record ChipFamily(
    string Id,
    string Name,
    IReadOnlySet<string> Chips,
    bool BankSelect,
    FamilyState State,
    string Evidence)
{
    /// <summary>Whether the driver bounds the values written to these chips.</summary>
    public bool DriverBoundsWrites { get; init; }
}
