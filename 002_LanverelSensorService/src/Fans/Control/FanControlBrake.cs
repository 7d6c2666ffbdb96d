/*
 * The restart brake: fan control that ends the service twice within a short window to hand the
 * fans back stays off after the restart, every fan with the board, until the user switches it on
 * again or a day has passed. The record is a file of its own in the fan-control folder, because
 * the process that writes it is about to end.
 */
using System.Text.Json;

namespace Lanverel.SensorService.Fans.Control;

internal sealed class FanControlBrake
{
    private const string FileName = "fan-control-brake.json";

    /// <summary>Two self-restarts within this window switch fan control off.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(10);

    /// <summary>A brake that has stood this long lifts itself at the next start.</summary>
    private static readonly TimeSpan LiftsAfter = TimeSpan.FromDays(1);

    private readonly ILogger _logger;
    private readonly string? _filePath;
    private readonly object _lock = new();
    private Record _record = new(null, null);

    private sealed record Record(DateTime? LastSelfRestartUtc, DateTime? SinceUtc);

    public FanControlBrake(ILogger logger)
        : this(logger, Path.Combine(FanControlStore.DefaultDirectoryPath, FileName))
    {
    }

    /// <summary>Test seam: the file the record is kept in, or null to keep it in memory only.</summary>
    internal FanControlBrake(ILogger logger, string? filePath)
    {
        _logger = logger;
        _filePath = filePath;
        if (filePath is null) return;
        try
        {
            if (File.Exists(filePath))
                _record = JsonSerializer.Deserialize<Record>(File.ReadAllText(filePath)) ?? _record;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "the fan-control restart brake record is unreadable; starting without it");
        }
    }

    /// <summary>A brake that is never persisted, for an engine built without one.</summary>
    public static FanControlBrake InMemory(ILogger logger) => new(logger, null);

    /// <summary>When the brake switched fan control off, while it stands.</summary>
    public DateTime? Since
    {
        get { lock (_lock) return _record.SinceUtc; }
    }

    /// <summary>
    /// Records that fan control is ending the service; true when this is the second time within
    /// the window, and the brake then stands from this moment.
    /// </summary>
    public bool RecordSelfRestart(DateTime at)
    {
        lock (_lock)
        {
            var second = _record.LastSelfRestartUtc is { } last && at - last <= Window && at >= last;
            _record = second ? new Record(at, at) : _record with { LastSelfRestartUtc = at };
            Persist();
            return second;
        }
    }

    /// <summary>
    /// Read once at a service start: the time the brake has stood since, and whether it has just
    /// lifted itself after a day.
    /// </summary>
    public (DateTime? Since, bool SwitchedOn) AtStart(DateTime now)
    {
        lock (_lock)
        {
            if (_record.SinceUtc is not { } since) return (null, false);
            if (now - since < LiftsAfter) return (since, false);
            _record = _record with { SinceUtc = null };
            Persist();
            return (since, true);
        }
    }

    /// <summary>The user switched fan control on again.</summary>
    public void Lift()
    {
        lock (_lock)
        {
            if (_record.SinceUtc is null) return;
            _record = _record with { SinceUtc = null };
            Persist();
        }
    }

    private void Persist()
    {
        if (_filePath is null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            var tempPath = _filePath + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(_record));
            File.Move(tempPath, _filePath, overwrite: true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "the fan-control restart brake record could not be written");
        }
    }
}
