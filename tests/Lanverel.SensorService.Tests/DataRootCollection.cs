namespace Lanverel.SensorService.Tests;

/// <summary>Tests that use the fixed data root (/usr/share/Lanverel) or the stand-in machine's fixed
/// folders, or time calls on the clock, run one at a time, after the others.</summary>
[CollectionDefinition("DataRoot", DisableParallelization = true)]
public sealed class DataRootCollection
{
}
