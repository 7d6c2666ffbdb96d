namespace Lanverel.SensorService.Sampling;

/// <summary>
/// A source of readings the sampler appends to every slow sample. Called on the sampler's
/// thread, once a pass, with the pass's monotonic timestamp.
/// </summary>
internal interface IReadingContributor
{
    SensorReadingResult[] Contribute(long qpcTicks);
}
