/*
 * Immutable pair of an optional sample and the sensor readings taken with it.
 */
namespace Lanverel.SensorService;

internal sealed record FastLaneResult(
    SampleInfo? Sample,
    SensorReadingResult[] Readings);
