namespace Lanverel.SensorService;

/// <summary>Verb-response envelope (error path).</summary>
internal sealed record AlertVerbErr(string Type, string? Id, string Code, string Message);
