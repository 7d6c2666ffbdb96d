namespace Lanverel.SensorService.Lhm;

/// <summary>
/// Numbered mark event with its wall-clock time and monotonic timestamp.
/// </summary>
internal sealed record BoardChipMark(int N, string At, long QpcUs);
