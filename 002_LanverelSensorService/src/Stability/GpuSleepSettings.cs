/*
 * Holds the administrator's graphics-card mode, letSleep by default or alwaysRead, along with the
 * one-time acknowledgement flag, and mirrors both into a small camelCase JSON file. The
 * constructor loads the file once. Update validates and applies a command under the lock and then
 * rewrites the whole file; the getters read under the same lock. Both disk paths run through
 * ProcessAccount.Run and check the folder with the redirection and hardening callbacks first. With
 * no directory, as from InMemory, nothing is read and every save reports success, so the values
 * live only in memory.
 */
using System.Text.Json;
using Lanverel.SensorService.Security;

namespace Lanverel.SensorService.Stability;

/// <summary>
/// The graphics-card administrator switch, held in Gpu/gpu-sleep.json beside
/// gpu-state.json, the per-OS completed-update marker, the gpu-reset-seen snowball
/// water mark, the GPU log, and the Gpu/lease/ folder of per-consumer lease files. Two facts are
/// kept. Mode alternates letSleep and alwaysRead on the server's gpuPowerMode report;
/// there is no gpuPowerMode report path from a device or user, and a local edit lives
/// only until the next report. Announced is the administrator's one-time acknowledgement
/// that the service reads the card's power state at all: it is answered once, through
/// the command that completes the mode switch at a CLI terminal with preview-then-confirm,
/// and labels the terminal again on every later launch until the answer is recorded. The
/// mode's protection is the protected data root every authority file lives under.
/// Loaded once at construction and written on every change; a redirected directory, or one
/// that cannot be secured, leaves the default in force.
/// </summary>
internal sealed class GpuSleepSettings
{
    public const string LetSleep = "letSleep";
    public const string AlwaysRead = "alwaysRead";
    public const string DirectoryName = "Gpu";
    public const string FileName = "gpu-sleep.json";

    private static readonly JsonSerializerOptions JsonOptions =
        new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private readonly ILogger? _logger;
    /// <summary>
    /// Null in the in-memory form; FilePath is then null and both disk paths return at once.
    /// </summary>
    private readonly string? _directory;
    private readonly object _lock = new();
    /// <summary>
    /// Stays in force before Load runs and whenever the file is missing, unreadable or holds an
    /// unknown mode.
    /// </summary>
    private string _mode = LetSleep;
    private bool _announced;
    private readonly Func<string, bool> _secure;
    private readonly Func<string, bool> _redirected;

    /// <summary>Construction under the service's dependency injection; the written file is <see cref="DefaultDirectoryPath"/>.</summary>
    public GpuSleepSettings(ILogger<GpuSleepSettings> logger) : this(logger, DefaultDirectoryPath, null, null)
    {
    }

    /// <summary>Reads the directory's existing file if there is one and is not redirected.</summary>
    /// <param name="secure">Replaces the DataDirectorySecurity hardening, settable; null uses the service's hardening.</param>
    internal GpuSleepSettings(ILogger? logger, string? directory, Func<string, bool>? secure,
        Func<string, bool>? redirected)
    {
        _logger = logger;
        _directory = directory;
        // Here a missing logger counts as secured, so a logger-free instance with a directory
        // reads and writes without any hardening call.
        _secure = secure
            ?? (dir => logger == null || DataDirectorySecurity.Harden(dir, DataDirectorySecurity.UserAccess.None, logger));
        _redirected = redirected
            ?? (dir => logger != null && DataDirectorySecurity.IsRedirected(dir, logger));
        // Load runs from the constructor before the instance is shared, so it sets the fields
        // without taking the lock.
        Load();
    }

    /// <summary>Storage-free for tests: no file, the application of changes takes a healthy data folder.</summary>
    public static GpuSleepSettings InMemory() => new(null, null, _ => true, _ => false);

    /// <summary>
    /// Resolves under the machine-wide common application data folder, ending in Lanverel and the
    /// Gpu subfolder.
    /// </summary>
    public static string DefaultDirectoryPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lanverel", DirectoryName);

    /// <summary>The mode in force: <see cref="LetSleep"/> unless the administrator switched.</summary>
    public string Mode
    {
        get
        {
            lock (_lock)
            {
                return _mode;
            }
        }
    }

    public bool Announced
    {
        get
        {
            lock (_lock)
            {
                return _announced;
            }
        }
    }

    /// <summary>
    /// The comparison is exact and case-sensitive: "LetSleep", "letsleep" and null are all
    /// rejected.
    /// </summary>
    public static bool IsValidMode(string mode) => mode == LetSleep || mode == AlwaysRead;

    /// <summary>
    /// Applies one administrator command - a mode, an acknowledgement, or both - and writes
    /// the file. Returns whether the file now holds it: a failed write leaves the in-memory
    /// value changed.
    /// </summary>
    public bool Update(string? mode, bool? announced)
    {
        // The whole command, from validation to write, holds the lock, so concurrent Updates never
        // interleave and each write carries the values its own update produced.
        lock (_lock)
        {
            if (mode is not null)
            {
                // Validation happens before either field changes, so a bad mode throws with the
                // acknowledgement untouched too.
                if (!IsValidMode(mode))
                {
                    throw new ArgumentException($"mode is {LetSleep} or {AlwaysRead}", nameof(mode));
                }

                _mode = mode;
            }

            // Null leaves the flag as it is; false is applied and withdraws an earlier
            // acknowledgement.
            if (announced is { } acknowledged)
            {
                _announced = acknowledged;
            }

            // Save runs even when both arguments were null, rewriting the current values.
            return Save();
        }
    }

    private string? FilePath => _directory == null ? null : Path.Combine(_directory, FileName);

    private void Load()
    {
        // As in GpuState: the file is the service's, the protection extends to the
        // account while it is read, the restore waits behind the finally.
        ProcessAccount.Run(LoadAsTheService);
    }

    private void LoadAsTheService()
    {
        string? filePath = FilePath;
        if (filePath == null || _directory == null)
        {
            return;
        }

        try
        {
            if (_redirected(_directory))
            {
                _logger?.LogWarning(
                    $"[gpu-sleep] {_directory} is redirected; the graphics card setting is the default");
                return;
            }

            // As in GpuState: a folder at its unsecured default is hardened before the
            // file is read, so the switch a user would otherwise flip cannot be flipped.
            if (Directory.Exists(_directory) && !_secure(_directory))
            {
                _logger?.LogWarning(
                    $"[gpu-sleep] {_directory} could not be secured; the graphics card setting is the default");
                return;
            }

            if (!File.Exists(filePath))
            {
                return;
            }

            // JSON null yields a null record and leaves both defaults; malformed JSON throws into
            // the catch before either field is set.
            Saved? saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(filePath), JsonOptions);
            if (saved == null)
            {
                return;
            }

            // An unknown or missing mode keeps the default, but the stored acknowledgement is
            // still taken: {"mode":"sleepy","announced":true} yields letSleep with Announced true.
            if (IsValidMode(saved.Mode))
            {
                _mode = saved.Mode;
            }

            _announced = saved.Announced;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(
                $"[gpu-sleep] {filePath} could not be read ({ex.GetType().Name}); the graphics card setting is the default");
        }
    }

    private bool Save()
    {
        // As in GpuState: the file holds the administrator's switch and same-host processes.
        return ProcessAccount.Run(SaveAsTheService);
    }

    private bool SaveAsTheService()
    {
        string? filePath = FilePath;
        if (filePath == null || _directory == null)
        {
            // Without a directory there is nothing to write, and true lets Update report every
            // change as held.
            return true;
        }

        try
        {
            // The hardening check runs even before the folder exists on a first save. Either
            // refusal keeps the new values in memory and returns false.
            if (!_secure(_directory) || _redirected(_directory))
            {
                _logger?.LogWarning(
                    $"[gpu-sleep] {_directory} is not safe to write; the graphics card setting holds until the service restarts");
                return false;
            }

            Directory.CreateDirectory(_directory!);
            string temp = filePath + ".tmp";
            // Both fields are written together from the current values, and the temp-then-move
            // step replaces the file only with complete content.
            File.WriteAllText(temp, JsonSerializer.Serialize(new Saved(_mode, _announced), JsonOptions));
            File.Move(temp, filePath, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(
                $"[gpu-sleep] the graphics card setting was not saved: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Positional record: System.Text.Json binds mode and announced through the constructor, and a
    /// missing announced reads as false.
    /// </summary>
    private sealed record Saved(string Mode, bool Announced);
}
