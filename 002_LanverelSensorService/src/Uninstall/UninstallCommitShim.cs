/*
 * Keeps a copy of the running service executable beside it under a staging file name, and later
 * deletes that copy. Keep replaces any earlier copy and reports success as a bool. Remove rebuilds
 * the same path from the staging folder, so both calls must be given the same folder to reach the
 * same file. Failures are written to the log instead of being thrown.
 */
using System;
using System.IO;

namespace Lanverel.SensorService.Uninstall;

/// <summary>
/// The copy-and-stage mechanism behind the uninstall's commit step: a COPY of the service exe is
/// kept under a staging name beside it, and msi-commit deletes that copy afterwards.
/// </summary>
internal static class UninstallCommitShim
{
    /// <summary>The staging file name: the service's name and <c>.exe</c> bracket the staging folder.</summary>
    internal static string FileName(string stagingFolder) =>
        "Lanverel.SensorService." + stagingFolder + ".exe";

    /// <summary>Keeps a copy of the running binary as the commit step.</summary>
    internal static bool Keep(string stagingFolder, TextWriter log) => Keep(OwnExecutable, stagingFolder, log);

    /// <summary>
    /// The service's own executable: the process's when it runs as itself, else the app host beside
    /// the assembly (run as <c>dotnet Lanverel.SensorService.dll</c>, the process is the dotnet host,
    /// which is never copied); null when there is none.
    /// </summary>
    internal static string? OwnExecutable
    {
        get
        {
            var name = typeof(UninstallCommitShim).Assembly.GetName().Name;
            if (Path.GetFileNameWithoutExtension(Environment.ProcessPath) == name) return Environment.ProcessPath;
            var host = Path.Combine(AppContext.BaseDirectory, name + (OperatingSystem.IsWindows() ? ".exe" : ""));
            return File.Exists(host) ? host : null;
        }
    }

    internal static bool Keep(string? exe, string stagingFolder, TextWriter log)
    {
        if (string.IsNullOrEmpty(exe))
        {
            log.WriteLine("msi-commit: the service exe's own path is not known; the commit step is not kept.");
            return false;
        }

        // For example, exe C:\Svc\Lanverel.SensorService.exe with folder abc gives
        // C:\Svc\Lanverel.SensorService.abc.exe.
        var stagingFile = Path.Combine(Path.GetDirectoryName(exe)!, FileName(stagingFolder));
        try
        {
            // File.Copy without overwrite throws if the target exists, so an earlier copy is
            // deleted first.
            if (File.Exists(stagingFile)) { File.Delete(stagingFile); }
            File.Copy(exe, stagingFile);
            log.WriteLine("msi-commit: kept a copy of the service exe as " + stagingFile + " for the commit step.");
            return true;
        }
        catch (Exception exception)
        {
            log.WriteLine($"msi-commit: could not keep the service exe as {stagingFile} ({exception.GetType().Name}: {exception.Message}).");
            return false;
        }
    }

    /// <summary>msi-commit removes the copy once a removal has left it behind.</summary>
    internal static void Remove(string stagingFolder, TextWriter log)
    {
        var exe = OwnExecutable;
        // Without a process path the staging file cannot be located, so nothing is removed or
        // logged.
        if (string.IsNullOrEmpty(exe)) { return; }
        var stagingFile = Path.Combine(Path.GetDirectoryName(exe)!, FileName(stagingFolder));
        try
        {
            if (File.Exists(stagingFile)) { File.Delete(stagingFile); }
        }
        catch (Exception exception)
        {
            log.WriteLine($"msi-commit: could not remove {stagingFile} ({exception.GetType().Name}: {exception.Message}); the next uninstall replaces it.");
        }
    }
}
