namespace Lanverel.SensorService.Fps.Capture;

/// <summary>A presenting process: its pid, its exe grouping key and its display title.</summary>
internal sealed record FpsGame(int Pid, string Exe, string Title);
