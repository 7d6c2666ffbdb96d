using Lanverel.SensorService.Security;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.Fans.Control;

/// <summary>
/// <para>
/// The saved fan-control configuration, held as one JSON file in the shared data
/// directory so the background service reads exactly what the UI wrote.
/// </para>
/// <para>
/// What protects the file is that it lives in a directory that is hardened before
/// anything is written into it.
/// </para>
/// </summary>
internal sealed class FanControlStore
{
    private const string FileName = "fan-control.json";
    private const string DirectoryName = "FanControl";
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    private readonly ILogger _logger;
    private readonly object _lock = new();
    private readonly System.Func<string, bool> _secure;
    private readonly System.Func<string, bool> _redirected;

    private FanControlConfig _cached = new();
    private bool _loaded;
    // Why the file held on disk was refused, when it was. Kept past the first read so
    // later reads can still report it.
    private string? _loadProblem;
    private Said? _loadProblemSay;
    private long _settingsGeneration;

    /// <summary>
    /// Why the configuration on disk was not applied, or null when it was applied or
    /// when there was nothing to apply. Read after <see cref="Load"/>.
    /// </summary>
    public string? LoadProblem
    {
        get { lock (_lock) return _loadProblem; }
    }

    /// <summary>
    /// <see cref="LoadProblem"/> with its receipt, for a client that words it itself.
    /// </summary>
    public Said? LoadProblemSay
    {
        get { lock (_lock) return _loadProblemSay; }
    }

    /// <summary>
    /// Advanced by every settings save and every delete, so a reader can tell a genuine
    /// change of the user's settings from a re-read of the same ones.
    /// </summary>
    public long SettingsGeneration
    {
        get { lock (_lock) return _settingsGeneration; }
    }

    public FanControlStore(ILogger logger)
        : this(logger, DefaultDirectoryPath, null, null)
    {
    }

    /// <summary>
    /// Test seam. The directory and the two checks made on it can be replaced.
    /// </summary>
    internal FanControlStore(ILogger logger, string directoryPath,
        System.Func<string, bool>? secure, System.Func<string, bool>? redirected)
    {
        _logger = logger;
        DirectoryPath = directoryPath;
        FilePath = Path.Combine(directoryPath, FileName);
        // By default the directory is hardened with UserAccess.None.
        _secure = secure ?? (dir => DataDirectorySecurity.Harden(dir, DataDirectorySecurity.UserAccess.None, _logger));
        _redirected = redirected ?? (dir => DataDirectorySecurity.IsRedirected(dir, _logger));
    }

    /// <summary>
    /// Test seam. Treats a configuration as having come from disk, without touching
    /// what is on the machine.
    /// </summary>
    internal void UseInMemory(FanControlConfig config)
    {
        lock (_lock)
        {
            _cached = config;
            _loaded = true;
        }
    }

    public static string DefaultDirectoryPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lanverel", DirectoryName);
    public string DirectoryPath { get; }
    public string FilePath { get; }
    public bool Exists => File.Exists(FilePath);

    /// <summary>
    /// The configuration, read from disk once and afterwards returned from memory.
    /// </summary>
    public FanControlConfig Load()
    {
        lock (_lock)
        {
            if (_loaded) return _cached;
            // Marked loaded before anything can fail. A failed or refused read is not retried, and
            // later calls return the empty configuration cached here.
            _loaded = true;

            try
            {
                // A redirected directory is not read at all, and the redirection is recorded as
                // the problem.
                if (_redirected(DirectoryPath))
                {
                    _loadProblem = "the fan-control directory is redirected";
                    _loadProblemSay = new Said("fans.service.config.redirected", _loadProblem);
                    return _cached = new FanControlConfig();
                }
                // A missing file is not a problem: the result is an empty configuration and
                // LoadProblem stays null.
                if (!File.Exists(FilePath))
                    return _cached = new FanControlConfig();

                var json = File.ReadAllText(FilePath);
                var config = System.Text.Json.JsonSerializer.Deserialize<FanControlConfig>(json, JsonOptions);
                if (config is null)
                {
                    _logger.LogWarning("fan-control config parsed to null; treating as unconfigured");
                    _loadProblem = "the saved configuration is empty";
                    _loadProblemSay = new Said("fans.service.config.empty", _loadProblem);
                    return _cached = new FanControlConfig();
                }
                // Only version 1 is accepted.
                if (config.Version != 1)
                {
                    // A configuration this build does not understand is not safe to
                    // act from, and pretending it was would be worse than an empty one.
                    _logger.LogWarning("fan-control config version {Version} is not {Expected}; not applying it",
                        config.Version, 1);
                    _loadProblem = $"the saved configuration is version {config.Version}, which this build does not read";
                    _loadProblemSay = new Said("fans.service.config.version", _loadProblem).With("version", config.Version);
                    return _cached = new FanControlConfig();
                }

                // A file that does not validate is refused rather than applied, and
                // the reason is kept.
                var problemSay = FanControlConfigValidator.ValidateSaid(config);
                if (problemSay?.En is { } problem)
                {
                    _logger.LogWarning("fan-control config on disk is not acceptable ({Problem}); not applying it", problem);
                    _loadProblem = problem;
                    _loadProblemSay = problemSay;
                    return _cached = new FanControlConfig();
                }

                return _cached = config;
            }
            catch (Exception ex)
            {
                // Any failure, including malformed JSON, ends here. The fans are then left to the
                // firmware by returning an empty configuration.
                _logger.LogWarning(ex, "fan-control config unreadable; fans stay under firmware control");
                _loadProblem = "the saved configuration could not be read";
                _loadProblemSay = new Said("fans.service.config.unreadable", _loadProblem);
                return _cached = new FanControlConfig();
            }
        }
    }

    /// <summary>Writes the configuration and makes it the one <see cref="Load"/> returns.</summary>
    public void Save(FanControlConfig config)
    {
        lock (_lock)
        {
            // The cache is replaced and stamped as version 1 before any disk step. Load returns
            // this configuration for the rest of the process even when it is not persisted.
            _cached = config with { Version = 1 };
            _loaded = true;
            try
            {
                // Nothing is written unless the directory is both hardened and not redirected. On
                // either early return the change lives in memory only and LoadProblem keeps its
                // old value.
                if (!_secure(DirectoryPath))
                {
                    _logger.LogWarning("fan-control directory could not be secured; the change is not persisted");
                    return;
                }
                if (_redirected(DirectoryPath))
                {
                    _logger.LogWarning("fan-control directory is redirected; the change is not persisted");
                    return;
                }
                Directory.CreateDirectory(DirectoryPath);

                // Written beside and renamed rather than written in place: the UI and
                // the service both read this file, and a half-written one is not a
                // configuration to argue about.
                var tempPath = FilePath + ".tmp";
                var json = System.Text.Json.JsonSerializer.Serialize(_cached, JsonOptions);

                // A configuration that was refused is kept beside the one this replaces
                // rather than overwritten.
                if (_loadProblem is not null && File.Exists(FilePath))
                {
                    // Moved only when a refused file is actually on disk. Overwriting means only
                    // the most recent refused file is kept.
                    File.Move(FilePath, FilePath + ".rejected", overwrite: true);
                    _logger.LogInformation("refused fan-control config kept as {Path}", FilePath + ".rejected");
                }
                // What is being saved now is not what was refused.
                _loadProblem = null;
                _loadProblemSay = null;

                // A temp file left by an interrupted save is removed first, since CreateNew throws
                // when the file already exists.
                if (File.Exists(tempPath)) File.Delete(tempPath);
                using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var writer = new StreamWriter(stream))
                {
                    writer.Write(json);
                    writer.Flush();
                    // Forced to disk before the rename, so the rename never exposes a file whose
                    // content is still only in cache.
                    stream.Flush(flushToDisk: true);
                }
                File.Move(tempPath, FilePath, overwrite: true);
            }
            catch (Exception ex)
            {
                // Saved in memory regardless, so the running config still holds.
                _logger.LogWarning(ex, "fan-control config could not be persisted");
            }
        }
    }

    /// <summary>
    /// Replaces every preference but keeps the calibration map, which is owned by
    /// <see cref="SaveCalibration"/>, and the driven list, which the engine keeps.
    /// </summary>
    public void SaveSettings(FanControlConfig settings)
    {
        // Monitor locks are re-entrant, so Load and Save taking the same lock inside this one is
        // allowed.
        lock (_lock)
        {
            // Any calibrations carried in the settings argument are ignored; the stored map always
            // wins.
            var calibrations = Load().Calibrations ?? [];
            // The driven list is the engine's mark, not a preference: it is kept the same way.
            Save(settings with { Calibrations = calibrations, DrivenChannels = Load().DrivenChannels ?? [] });
            _settingsGeneration++;
        }
    }

    /// <summary>
    /// Saves <paramref name="marked"/>, the same settings with the driven channels listed,
    /// only while <paramref name="expected"/> is still the configuration in use; null when
    /// another save came between. The settings generation does not move: nothing the user
    /// set has changed.
    /// </summary>
    public FanControlConfig? ReplaceDrivenChannels(FanControlConfig expected, FanControlConfig marked)
    {
        lock (_lock)
        {
            if (!ReferenceEquals(Load(), expected)) return null;
            Save(marked);
            return _cached;
        }
    }

    /// <summary>
    /// Records the result of a calibration. Another channel's map and the preferences
    /// are kept, the replaced result is remembered for a revert, and the read and the
    /// write happen under one lock.
    /// </summary>
    public void SaveCalibration(Lanverel.SensorService.Fans.Calibration.FanCalibration result)
    {
        lock (_lock)
        {
            var config = Load();
            // Null entries are dropped and this channel's own entry is removed, so each channel
            // has at most one entry.
            var calibrations = (config.Calibrations ?? [])
                .Where(entry => entry is not null && entry.ChannelId != result.ChannelId)
                .ToList();
            // Only the immediately previous result is kept as Replaced. Its own Replaced is not
            // carried, so a revert can go back one step only.
            var previous = (config.Calibrations ?? [])
                .FirstOrDefault(entry => entry?.ChannelId == result.ChannelId)?.Result;
            calibrations.Add(new Lanverel.SensorService.Fans.Calibration.FanChannelCalibration
            {
                ChannelId = result.ChannelId,
                Result = result,
                Replaced = previous,
            });
            // Ordered, so the file is written the same way each time.
            Save(config with
            {
                Calibrations = calibrations.OrderBy(entry => entry.ChannelId, StringComparer.Ordinal).ToArray(),
            });
        }
    }

    /// <summary>
    /// Restores the result that was in use before; refused unless the named result is
    /// still the one in use, which is checked by its measured timestamp.
    /// </summary>
    public Lanverel.SensorService.Fans.Calibration.FanCalibrationRevertResult RevertCalibration(
        string channelId, DateTime measuredUtc)
    {
        lock (_lock)
        {
            var config = Load();
            var calibrations = (config.Calibrations ?? []).Where(entry => entry is not null).ToList();
            var index = calibrations.FindIndex(entry => entry.ChannelId == channelId);
            var current = index < 0 ? null : calibrations[index].Result;
            // Exact DateTime equality: a timestamp that differs even by a tick is refused.
            if (current is null || current.MeasuredUtc != measuredUtc)
                return Lanverel.SensorService.Fans.Calibration.FanCalibrationRevertResult.Refuse(
                    "not_in_use", "that run's result is not the one in use for this fan");

            var previous = calibrations[index].Replaced;
            // With no earlier result to restore, the channel's entry is removed entirely.
            if (previous is not null)
                calibrations[index] = new Lanverel.SensorService.Fans.Calibration.FanChannelCalibration
                {
                    ChannelId = channelId,
                    Result = previous,
                    Replaced = null,
                };
            else
                calibrations.RemoveAt(index);
            Save(config with { Calibrations = calibrations.ToArray() });
            return Lanverel.SensorService.Fans.Calibration.FanCalibrationRevertResult.Done;
        }
    }

    public void Delete()
    {
        lock (_lock)
        {
            // Memory is cleared before touching disk, so the empty configuration applies even when
            // the file cannot be removed.
            _cached = new FanControlConfig();
            _loaded = true;
            // A deleted configuration is not a refused one.
            _loadProblem = null;
            _loadProblemSay = null;
            _settingsGeneration++;
            try
            {
                // A redirected directory is left untouched, while memory is still empty.
                if (_redirected(DirectoryPath)) return;
                if (File.Exists(FilePath)) File.Delete(FilePath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "fan-control config could not be deleted");
            }
        }
    }
}
