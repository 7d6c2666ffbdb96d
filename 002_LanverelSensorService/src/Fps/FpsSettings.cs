/*
 * The frame-rate page's two operator choices, kept across restarts in fps-settings.json in the FPS
 * folder: the frames-over threshold the live figures count against, and whether frame capture runs.
 * A file that is missing or unreadable gives the defaults; a write goes through a temporary file.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.Fps;

/// <summary>The persisted FPS settings: frames-over threshold and the capture switch.</summary>
internal sealed class FpsSettings
{
    /// <summary>The FPS folder's name under the data folder.</summary>
    public const string FolderName = "fps";
    public const string FileName = "fps-settings.json";
    public const int DefaultFramesOverMs = 50;
    public const int MinFramesOverMs = 1;
    public const int MaxFramesOverMs = 1000;

    /// <summary>The FPS folder: runs, Clarity's runs and these settings live under it.</summary>
    public static string DefaultDirectoryPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lanverel", FolderName);

    /// <summary>Whether <paramref name="ms"/> is a frames-over threshold the settings accept.</summary>
    public static bool IsFramesOverMs(int ms) => ms is >= MinFramesOverMs and <= MaxFramesOverMs;

    private readonly string _path;
    private readonly ILogger? _logger;
    private readonly object _lock = new();
    private Values _values;

    public FpsSettings(ILogger<FpsSettings> logger) : this(DefaultDirectoryPath, logger) { }

    internal FpsSettings(string dir, ILogger? logger = null)
    {
        _path = Path.Combine(dir, FileName);
        _logger = logger;
        _values = Load();
    }

    /// <summary>Frame times above this many milliseconds count as frames over.</summary>
    public int FramesOverMs { get { lock (_lock) return _values.FramesOverMs; } }

    /// <summary>Whether frame capture runs.</summary>
    public bool CaptureOn { get { lock (_lock) return _values.CaptureOn; } }

    /// <summary>Keeps a new threshold; false (nothing kept) for a value <see cref="IsFramesOverMs"/> refuses.</summary>
    public bool SetFramesOverMs(int ms)
    {
        if (!IsFramesOverMs(ms)) return false;
        lock (_lock) Save(_values with { FramesOverMs = ms });
        return true;
    }

    /// <summary>Keeps the capture switch.</summary>
    public void SetCaptureOn(bool on)
    {
        lock (_lock) Save(_values with { CaptureOn = on });
    }

    private Values Load()
    {
        try
        {
            if (!File.Exists(_path)) return new Values(DefaultFramesOverMs, true);
            var read = JsonSerializer.Deserialize<Values>(File.ReadAllText(_path), Json);
            if (read is null) return new Values(DefaultFramesOverMs, true);
            return IsFramesOverMs(read.FramesOverMs) ? read : read with { FramesOverMs = DefaultFramesOverMs };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger?.LogWarning(ex, "FPS settings not read from {Path}; the defaults apply", _path);
            return new Values(DefaultFramesOverMs, true);
        }
    }

    // Caller holds the lock. The new values apply even when the file cannot be written.
    private void Save(Values values)
    {
        _values = values;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(values, Json));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger?.LogWarning(ex, "FPS settings not kept in {Path}; they hold until the service stops", _path);
        }
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed record Values(int FramesOverMs, bool CaptureOn);
}
