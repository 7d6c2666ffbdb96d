namespace Lanverel.SensorService.Lhm;

/// <summary>
/// One sample: monotonic timestamp, wall-clock time, optional mark number, flag and the
/// values read per range label.
/// </summary>
internal sealed record BoardChipSample(
    long QpcUs,
    string At,
    System.Nullable<int> Mark,
    string Flag,
    System.Collections.Generic.IReadOnlyDictionary<string, string> Ranges);
