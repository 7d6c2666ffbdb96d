/*
 * Persists one UTC moment, the high-water mark of GPU resets already counted, as a single
 * camelCase JSON field in a file under the given directory. Load and Save each do their real work
 * inside ProcessAccount.Run. Before touching the file, each one checks the directory with the
 * redirection and hardening callbacks. Every failure on either side ends in a logged warning and a
 * null or false result, never an exception, so the caller keeps relying on what it holds in
 * memory. Load is meant to run once at startup, and Save whenever the mark advances.
 */
using System.Globalization;
using System.Text.Json;
using Lanverel.SensorService.Security;

namespace Lanverel.SensorService.Stability;

/// <summary>
/// How far back we have already taken the state our restart logged about a lost GPU,
/// kept in the service's data folder in gpu-reset-seen.json. The GPU reset throttle sits with
/// the detector and was there only, in memory; in the tray the detector is created anew on
/// every reverse connect, so the throttle never held and every tray retick over a live
/// restart-reason counted it under the same two reasons and moved the same circuit again,
/// pushing the status to the server each time. The skip evidence allready had this shape, a
/// class held by both and persisted beside the tray settings; this one is loaded once at
/// startup and written whenever the high-water mark moves, so a restart of the service or the
/// tray no longer resets the count either.
/// </summary>
internal sealed class GpuResetSeen
{
    public const string FileName = "gpu-reset-seen.json";

    /// <summary>
    /// Camel case writes the record's TakenUpToUtc property as takenUpToUtc; Load and Save share
    /// these options so the field round-trips.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private readonly Microsoft.Extensions.Logging.ILogger? _logger;
    private readonly string _directory;
    private readonly Func<string, bool> _secure;
    private readonly Func<string, bool> _redirected;

    internal GpuResetSeen(
        Microsoft.Extensions.Logging.ILogger? logger,
        string directory,
        Func<string, bool>? secure = null,
        Func<string, bool>? redirected = null)
    {
        _logger = logger;
        _directory = directory;
        // With no logger the default hardening answer is false, so a logger-free instance gets
        // null from Load whenever the folder exists and false from every Save; tests reach the
        // file by passing their own callbacks.
        _secure = secure ?? (dir => logger != null && DataDirectorySecurity.Harden(dir,
            DataDirectorySecurity.UserAccess.None, logger));
        _redirected = redirected ?? (dir => logger != null && DataDirectorySecurity.IsRedirected(dir, logger));
    }

    private string FilePath => Path.Combine(_directory, FileName);

    /// <summary>
    /// The reset-moment already taken up, or null when there is none on disk or it
    /// cannot be read - no file yet, anything else unreadable, or data folder the
    /// service cannot be sure of. That last answer holds the throttle back rather than
    /// open; from the tray the folder is the one the service wrote, resolved at the
    /// service's own association via ServicePaths, and everything else - this process in
    /// the tests, an override set in the service's environment but not on the tray's
    /// machine account - restrains itself at going on with, the reading's throttle simply
    /// behaving as it did before this existed.
    /// </summary>
    public DateTime? Load()
    {
        // Under the tray's machine account the token is elevated while the system
        // stands away from it and the data folder holds no local administrators, so
        // existing and opening the file passes the service's protection into the
        // account rather than inheriting it; the tray had taken no such read before,
        // and that was the whole of why the restart reasons came back on every tick
        // - the throttle held on the record of the moment but could never find it
        // again, reading the account's own empty copy.
        return ProcessAccount.Run(LoadAsTheService);
    }

    private DateTime? LoadAsTheService()
    {
        string filePath = FilePath;

        try
        {
            // On the read side redirection is checked first, so a redirected folder returns here
            // without reaching the hardening call and nothing stored in it is believed.
            if (_redirected(_directory))
            {
                _logger?.LogWarning(
                    $"[gpu-reset] {_directory} is redirected; no GPU reset is on record as already counted");
                return null;
            }

            // A folder that does not exist yet skips hardening and falls through to the
            // missing-file branch, which logs only at information level.
            if (Directory.Exists(_directory) && !_secure(_directory))
            {
                _logger?.LogWarning(
                    $"[gpu-reset] {_directory} could not be secured; no GPU reset is on record as already counted");
                return null;
            }

            if (!File.Exists(filePath))
            {
                _logger?.LogInformation(
                    $"[gpu-reset] {filePath} is not there yet; no GPU reset is on record as already counted");
                return null;
            }

            // JSON null or an object without takenUpToUtc gives a null record or field and ends at
            // the "holds no time" warning below; malformed JSON throws into the catch.
            Saved? saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(filePath), JsonOptions);
            string? takenUpToUtc = saved?.TakenUpToUtc;
            // AssumeUniversal takes a string with no offset, or with a trailing Z, as UTC, and
            // AdjustToUniversal converts one with an offset, so a stored value ending in +02:00
            // comes back two hours earlier on the UTC clock.
            if (takenUpToUtc != null
                && DateTime.TryParse(
                    takenUpToUtc,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out DateTime moment))
            {
                // The Kind is pinned to Utc so callers can compare the result with other UTC
                // moments directly.
                return DateTime.SpecifyKind(moment, DateTimeKind.Utc);
            }

            _logger?.LogWarning(
                $"[gpu-reset] {filePath} holds no time; no GPU reset is on record as already counted");
            return null;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(
                $"[gpu-reset] {filePath} could not be read ({ex.GetType().Name}); no GPU reset is on record as already counted");
            return null;
        }
    }

    /// <summary>
    /// Writes the moment memento up to which the service has the bugcheck story.
    /// Best-effort on every failure, the log line carrying it: the high-water mark then
    /// only lives in memory once more, which is where it was before this file existed;
    /// a full disk does not stop the reading.
    /// </summary>
    public bool Save(DateTime takenUpToUtc)
    {
        // See Load above for the bracket's reason; the reading holds nothing when the
        // write did not land, so from the tray the throttle then only lives in memory,
        // where it is now under the tray's own member and lost with the process.
        return ProcessAccount.Run(() => SaveAsTheService(takenUpToUtc));
    }

    private bool SaveAsTheService(DateTime takenUpToUtc)
    {
        string filePath = FilePath;

        try
        {
            // Unlike Load, the write path runs the hardening check first, even before the folder
            // is created below, and then refuses a redirected folder; either refusal leaves the
            // mark only in the caller's memory.
            if (!_secure(_directory) || _redirected(_directory))
            {
                _logger?.LogWarning(
                    $"[gpu-reset] {_directory} is not safe to write; the GPU reset already counted is kept until the service restarts");
                return false;
            }

            Directory.CreateDirectory(_directory);
            // The JSON goes to a sibling .tmp file and is then moved over the real name with
            // overwrite, so the target is only ever replaced by complete content; a .tmp left by
            // an earlier failure is simply overwritten.
            string temp = filePath + ".tmp";
            // SpecifyKind relabels rather than converts: a Local or Unspecified value keeps its
            // clock reading and gains a Z, so callers must already pass UTC. The round-trip "o"
            // format keeps every tick, which Load parses back to the same instant.
            string moment = DateTime.SpecifyKind(takenUpToUtc, DateTimeKind.Utc)
                .ToString("o", CultureInfo.InvariantCulture);

            File.WriteAllText(temp, JsonSerializer.Serialize(new Saved(moment), JsonOptions));
            File.Move(temp, filePath, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(
                $"[gpu-reset] the GPU reset already counted was not saved: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Positional record, so System.Text.Json binds the takenUpToUtc property through the
    /// constructor.
    /// </summary>
    private sealed record Saved(string TakenUpToUtc);
}
