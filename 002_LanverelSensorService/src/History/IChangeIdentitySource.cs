namespace Lanverel.SensorService.History;

/// <summary>Where the change journal reads the current identities of one change class from.</summary>
internal interface IChangeIdentitySource
{
    /// <summary>The class's identities read whole, or the reason they could not be read.</summary>
    IdentityRead Read(string kind);
}
