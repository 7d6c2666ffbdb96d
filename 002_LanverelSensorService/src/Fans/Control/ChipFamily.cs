using System.Collections.Generic;

namespace Lanverel.SensorService.Fans.Control;

/// <summary>
/// A chip family with fan control.
/// </summary>
internal sealed record ChipFamily
{
    /// <param name="id">The family's identifier.</param>
    /// <param name="name">The family's name.</param>
    /// <param name="chips">The enum names of the chips the family covers.</param>
    /// <param name="bankSelect">Whether the family's registers are reached through a bank select.</param>
    /// <param name="state">The family's evidence state.</param>
    /// <param name="evidence">What observation the family rests on, where one is recorded.</param>
    public ChipFamily(string id, string name, IReadOnlySet<string> chips, bool bankSelect, FamilyState state, string evidence)
    {
        Id = id;
        Name = name;
        Chips = chips;
        BankSelect = bankSelect;
        State = state;
        Evidence = evidence;
    }

    public string Id { get; init; }
    public string Name { get; init; }
    public IReadOnlySet<string> Chips { get; init; }
    public bool BankSelect { get; init; }
    /// <summary>Whether the driver bounds the values written to these chips.</summary>
    public bool DriverBoundsWrites { get; init; }
    public FamilyState State { get; init; }
    public string Evidence { get; init; }
}
