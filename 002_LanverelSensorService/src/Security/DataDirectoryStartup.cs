/*
 * The start's securing of the data folder, composed from DataDirectoryTakeBack's steps: clear the
 * root (move aside what another account made or linked there), create it, take it back with users
 * reading and adding files, carry the verifying licence files over from a root moved aside, and
 * sweep out the folders in it that are not the service's; then the same for SensorService, which
 * users may only read. The outcome is recorded for DataDirectorySecurity and said in the log.
 */
using Lanverel.SensorService.Licensing;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.Security;

internal static class DataDirectoryStartup
{
    internal const string SensorFolderName = "SensorService";

    /// <summary>The folders the service itself makes directly in the data root; SweepRoot leaves these.</summary>
    internal static readonly string[] OwnFolders =
    [
        SensorFolderName,
        History.HistoryStore.DirectoryName,
        "FanControl",
        Alerts.AlertStore.DirectoryName,
        Stability.GpuSleepSettings.DirectoryName,
        "EcRamLab",
        "clutch",
        Uninstall.UninstallDataPurge.FpsFolderName,
        Incidents.IncidentStore.DirectoryName,
        Uninstall.UninstallDataPurge.StagingFolderName,
        Uninstall.UninstallTierShortcuts.StagingFolderName,
    ];

    /// <summary>Secures the data root and then SensorService in it.</summary>
    internal static StartupFolders Secure(string root, ILogger logger, ITakeBackNative native)
    {
        var rootSecured = SecureRoot(root, logger, native);
        DataDirectorySecurity.Record(root, rootSecured);
        if (!rootSecured)
        {
            logger.LogError("the data folder {Root} could not be secured; nothing in it is used on this start", root);
            return new StartupFolders(false, false);
        }
        logger.LogInformation("secured the data folder {Root}", root);
        return new StartupFolders(true, SecureSensorFolder(root, logger, native));
    }

    /// <summary>Secures SensorService in the (secured) data root: users may read it, nothing more.</summary>
    internal static bool SecureSensorFolder(string root, ILogger logger, ITakeBackNative native)
    {
        var dir = Path.Combine(root, SensorFolderName);
        try
        {
            if (!DataDirectoryTakeBack.ClearTheWay(dir, logger, native))
            {
                logger.LogError("{Dir} could not be cleared; the handshake key is kept in memory", dir);
                return false;
            }
            Directory.CreateDirectory(dir);
            if (!DataDirectoryTakeBack.TakeBack(dir, DataDirectorySecurity.Dacl(DataDirectorySecurity.UserAccess.ReadOnly),
                    lookInside: true, logger, native))
            {
                logger.LogError("{Dir} could not be secured; the handshake key is kept in memory", dir);
                return false;
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "could not secure {Dir}; the handshake key is kept in memory", dir);
            return false;
        }
        logger.LogInformation("secured the service folder {Dir}", dir);
        return true;
    }

    private static bool SecureRoot(string root, ILogger logger, ITakeBackNative native)
    {
        try
        {
            var clearing = DataDirectoryTakeBack.ClearTheRoot(root, logger, native);
            if (!clearing.Ok)
                return false;
            if (clearing.Make)
                Directory.CreateDirectory(root);
            var dacl = DataDirectorySecurity.Dacl(DataDirectorySecurity.UserAccess.ReadAndAddFiles);
            if (!DataDirectoryTakeBack.TakeBack(root, dacl, lookInside: false, logger, native))
                return false;
            if (clearing.MovedAside is { } aside)
            {
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                DataDirectoryTakeBack.CarryLicences(aside, root, dacl,
                    bytes => LicenseGate.VerifyBytes(bytes, now, logger).Status is 0 or 1, logger, native);
            }
            return DataDirectoryTakeBack.SweepRoot(root, OwnFolders, logger, native);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "could not secure the data folder {Root}", root);
            return false;
        }
    }
}
