/*
 * Retries securing the root data folder and the sensor folder after start, for as long as either
 * was left unsecured. The host runs ExecuteAsync. It returns at once when both folders were
 * secured at start. Otherwise it waits, calls TryOnce, and repeats until both flags are true or
 * the service stops. The app's retry button calls the same TryOnce, so both callers read and set
 * the same _root and _sensor flags. The work itself is done by the callbacks handed to the
 * constructor, while the loop decides only when to try and what to log.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Lanverel.SensorService.Security;

/// <summary>
/// Keeps trying, once the service is up, while it could not secure the data folder when it began (<see cref="ServiceErrorLog"/>),
/// until it has: a member who only installs the app (which grants nobody write, so creates no services folder) is secured
/// here, well after the start.
///
/// The app waits in the meantime, up to five minutes; if the folders still are not secured by then it gives up and says so,
/// its trust-and-retry button under the notice. Hence the ticking at the start: the first tries are quick (one a minute for
/// ten) and the rest slow (one every five), so a member who has only installed the app is secured within a minute, while a
/// failure that will not go away costs no more running than that.
///
/// The tick is a background task that all it does is run the one take-back, once its time is up, and go back to waiting.
/// It is the same take-back the app's own button runs, so one test proves both.
/// </summary>
internal sealed class FolderRetake : BackgroundService
{
    /// <summary>The fast tries: once a minute for ten, then slower.</summary>
    internal const int FastTries = 10;

    /// <remarks>Once a minute at first, so a member who has only just installed the app is connected without waiting for the next boot.</remarks>
    internal static readonly TimeSpan FastEvery = TimeSpan.FromMinutes(1);

    /// <remarks>One every five after ten fast tries, so a failure that ten minutes did not clear costs little running.</remarks>
    internal static readonly TimeSpan SlowEvery = TimeSpan.FromMinutes(5);

    private readonly ILogger _logger;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Used while the root is still unsecured; it attempts both folders and reports each.
    /// </summary>
    private readonly Func<ILogger, StartupFolders> _secureAll;
    /// <summary>
    /// Used once the root is secured and only the sensor folder is left.
    /// </summary>
    private readonly Func<ILogger, bool> _secureSensorFolder;
    private readonly Action<bool> _keyFolderSecured;
    /// <summary>
    /// Called only after an attempt that went through _secureAll, because only that path put up the
    /// arrangement for both folders.
    /// </summary>
    private readonly Action _licenceFolderSecured;
    private bool _root;
    private bool _sensor;
    /// <summary>
    /// Counts attempts that threw; it serves only to thin out the warnings.
    /// </summary>
    private int _failures;
    /// <summary>
    /// Held for the whole of an attempt, so the tick and the app's button never run one at the same time.
    /// </summary>
    private readonly object _gate = new();

    internal FolderRetake(
        StartupFolders atStart,
        Func<ILogger, StartupFolders> secureAll,
        Func<ILogger, bool> secureSensorFolder,
        Action<bool> keyFolderSecured,
        Action licenceFolderSecured,
        ILogger logger,
        TimeProvider? clock = null)
    {
        // The flags start from what the startup pass achieved, so the loop retries only what is
        // still missing.
        _root = atStart.RootSecured;
        _sensor = atStart.SensorFolderSecured;
        _secureAll = secureAll;
        _secureSensorFolder = secureSensorFolder;
        _keyFolderSecured = keyFolderSecured;
        _licenceFolderSecured = licenceFolderSecured;
        _logger = logger;
        // An injected clock lets tests advance time instead of waiting out real minutes.
        _clock = clock ?? TimeProvider.System;
    }

    /// <remarks>True once both are secured; until then there is something to retry.</remarks>
    internal bool Done =>
        _root && _sensor;

    /// <summary>How long the tick waits before the <paramref name="tryNumber"/>-th attempt: once a minute for
    /// <see cref="FastTries"/>, then once every five.</summary>
    /// <remarks>Testable on its own, so the ten fast tries and the slow ones are checked without waiting them out.</remarks>
    internal static TimeSpan WaitBefore(int tryNumber) =>
        tryNumber > FastTries ? SlowEvery : FastEvery;

    /// <summary>Runs until both folders are secured, or the service stops.</summary>
    /// <remarks>The first tries are quick (see <see cref="FastTries"/>), so a member who has only installed the app is
    /// connected within a minute; after those it tries once every five.</remarks>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (Done)
        {
            return;
        }
        // When the root is already secured, only the sensor folder remains, so the message names
        // SensorService.
        _logger.LogWarning(
            "{What} could not be secured at start; the take-back is tried again every minute for ten minutes, then every five, so the app can connect once whatever holds it lets go",
            _root ? "SensorService" : "The data folder");
        // Tries 1 to 10 each wait one minute and later tries wait five, so the 11th attempt comes
        // about 15 minutes after start.
        var tryNumber = 1;
        while (!Done)
        {
            try
            {
                await Task.Delay(WaitBefore(tryNumber), _clock, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // A stop during the wait ends the loop quietly, with no attempt made.
                return;
            }
            try
            {
                // A false result just loops again; only an exception counts as a failure.
                TryOnce();
            }
            catch (Exception ex)
            {
                // Logs the first exception and every twelfth after it: with _failures at 0 it logs
                // "1 so far", and the next log comes at 12 with "13 so far", roughly an hour apart
                // in the slow phase.
                if (_failures++ % 12 == 0)
                {
                    _logger.LogWarning(ex, "a later take-back failed ({Failures} so far); it is tried again", _failures);
                }
            }
            tryNumber++;
        }
    }

    /// <summary>One attempt, from the service's tick, or from the app's own retry button.</summary>
    /// <remarks>
    /// What the attempt says is held until it succeeds, and only then written to the service's log.
    /// </remarks>
    /// <returns>True when this attempt secured the data folder; false when it did not, or nothing was left to do.</returns>
    internal bool TryOnce()
    {
        lock (_gate)
        {
            return TryOnceHeld();
        }
    }

    private bool TryOnceHeld()
    {
        if (Done)
        {
            // When nothing is left to do, false tells the button that this attempt changed
            // nothing.
            return false;
        }
        // Messages are captured rather than written, and a failed attempt returns before replaying
        // them, so repeated failing ticks leave nothing in the log.
        var log = new HeldLog(NullLogger.Instance);
        var mayVerify = false;
        bool sensorSecured;
        if (!_root)
        {
            StartupFolders both = _secureAll(log);
            if (!both.RootSecured)
            {
                // A root that is still unsecured leaves the flags untouched, so the next tick
                // tries both folders again.
                return false;
            }
            // The arrangement for both folders was put up here.
            mayVerify = true;
            sensorSecured = both.SensorFolderSecured;
        }
        else
        {
            if (!_secureSensorFolder(log))
            {
                return false;
            }
            sensorSecured = true;
        }
        // Replay comes first, then the callbacks, then the flags. If a callback throws, the flags
        // stay unset, and the tick counts a failure and retries the whole attempt.
        log.ReplayTo(_logger);
        _keyFolderSecured(sensorSecured);
        if (mayVerify)
        {
            _licenceFolderSecured();
        }
        _root = true;
        _sensor = sensorSecured;
        _logger.LogWarning(sensorSecured
            ? "the data folder and SensorService are now secured; the app can connect to the service"
            : "the data folder is now secured, SensorService not yet; the licence is read, and SensorService is tried again");
        return true;
    }
}
