namespace Lanverel.SensorService.Tests;

/// <summary>Tests that use the fixed data root (/usr/share/Lanverel) run one at a time.</summary>
[CollectionDefinition("DataRoot", DisableParallelization = true)]
public sealed class DataRootCollection
{
}
