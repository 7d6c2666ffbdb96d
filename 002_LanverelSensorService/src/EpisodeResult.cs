/*
 * Immutable records describing an episode's time span, frame count, peak and median times,
 * attribution, and any coinciding metric events.
 */
namespace Lanverel.SensorService;

internal sealed record CoincidenceResult(
    string Kind,
    string MetricId,
    string Detail,
    double Strength);

internal sealed record EpisodeResult(
    long StartMs,
    long EndMs,
    int Frames,
    double PeakMs,
    double MedianMs,
    string Attribution,
    CoincidenceResult[] Coincidences,
    bool Explained);
