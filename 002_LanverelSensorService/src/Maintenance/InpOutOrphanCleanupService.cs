/*
 * Once a start: looks for a leftover inpoutx64 kernel-driver service (a port-I/O driver that older
 * builds registered and never removed), gathers what the machine says of it into OrphanEvidence,
 * decides an OrphanVerdict, and acts on it: a registration whose driver file is gone and that
 * nothing else refers to is deleted; one that another program may use is left alone. A definitive
 * verdict is kept in SensorService\maintenance\inpoutx64-orphan.json, so later starts skip the
 * check; a scan that did not complete is tried again next start.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Lanverel.SensorService.Driver;
using Lanverel.SensorService.Licensing;
using Lanverel.SensorService.Security;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Lanverel.SensorService.Maintenance;

/// <summary>What to do with a leftover inpoutx64 registration.</summary>
internal enum OrphanAction
{
    /// <summary>Nothing is there, or it was dealt with on an earlier start.</summary>
    None,
    /// <summary>Left registered: another program may use it.</summary>
    Leave,
    /// <summary>Deleted: a registration whose driver nothing else refers to.</summary>
    Remove,
    /// <summary>Not decided: looked at again on the next start.</summary>
    Defer,
}

internal sealed class InpOutOrphanCleanupService : BackgroundService
{
    internal const string ServiceName = "inpoutx64";
    internal const string MarkerName = "inpoutx64-orphan.json";
    private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";
    private static readonly string[] StandardValues =
        ["Type", "Start", "ErrorControl", "ImagePath", "DisplayName", "Description", "Group", "Tag", "ObjectName"];

    private readonly ILogger<InpOutOrphanCleanupService> _logger;

    public InpOutOrphanCleanupService(ILogger<InpOutOrphanCleanupService> logger) => _logger = logger;

    internal static string MaintenanceDir => Path.Combine(LicenseGate.MachineDataDir, DataDirectoryStartup.SensorFolderName, "maintenance");

    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.Run(() =>
    {
        try
        {
            var marker = Path.Combine(MaintenanceDir, MarkerName);
            var evidence = Gather(File.Exists(marker));
            var verdict = Decide(evidence);
            _logger.LogInformation("inpoutx64 check: {Action} ({Reason})", verdict.Action, verdict.Reason);
            if (verdict.Action == OrphanAction.Remove && !Delete())
                return;
            if (verdict.Definitive && verdict.Action != OrphanAction.None
                && DataDirectorySecurity.Harden(MaintenanceDir, DataDirectorySecurity.UserAccess.None, _logger))
                File.WriteAllText(marker, JsonSerializer.Serialize(new { verdict.Action, verdict.Reason, evidence.ImagePath, evidence.FileSha256, AtUtc = DateTime.UtcNow }));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "the inpoutx64 check failed; it runs again on the next start");
        }
    }, stoppingToken);

    /// <summary>The decision, from the evidence alone.</summary>
    internal static OrphanVerdict Decide(OrphanEvidence e)
    {
        if (e.MarkerExists)
            return new OrphanVerdict(OrphanAction.None, "checked on an earlier start", true);
        if (!e.ServiceExists)
            return new OrphanVerdict(OrphanAction.None, "no inpoutx64 service is registered", true);
        if (!e.ScanComplete)
            return new OrphanVerdict(OrphanAction.Defer, "the look for other users of the driver did not finish", false);
        if (e.ForeignRegistryMarks || e.OtherReferences.Count > 0)
            return new OrphanVerdict(OrphanAction.Leave,
                "another program refers to it" + (e.OtherReferences.Count > 0 ? ": " + string.Join(", ", e.OtherReferences) : ""), true);
        if (e.FileExists)
            return new OrphanVerdict(OrphanAction.Leave, $"its driver file {e.ResolvedPath} is still there and may be another program's", true);
        return new OrphanVerdict(OrphanAction.Remove, "its driver file is gone and nothing else refers to it", true);
    }

    private OrphanEvidence Gather(bool markerExists)
    {
        var exit = LanverelDriverInstaller.Sc("qc " + ServiceName, out var output);
        var serviceExists = exit == 0;
        var image = LanverelDriverInstaller.ImagePathIn(output);
        var resolved = Resolve(image);
        var exists = resolved is not null && File.Exists(resolved);
        long length = 0;
        string? sha = null;
        if (exists)
        {
            var bytes = File.ReadAllBytes(resolved!);
            length = bytes.LongLength;
            sha = Convert.ToHexString(SHA256.HashData(bytes));
        }
        var foreign = false;
        var others = new List<string>();
        var complete = true;
        try
        {
            using var services = Registry.LocalMachine.OpenSubKey(ServicesKey);
            if (services is not null)
            {
                foreach (var name in services.GetSubKeyNames())
                {
                    using var key = services.OpenSubKey(name);
                    if (key is null) continue;
                    if (string.Equals(name, ServiceName, StringComparison.OrdinalIgnoreCase))
                    {
                        foreign = key.GetValueNames().Any(v => !StandardValues.Contains(v, StringComparer.OrdinalIgnoreCase));
                        continue;
                    }
                    if ((key.GetValue("ImagePath") as string)?.Contains(ServiceName, StringComparison.OrdinalIgnoreCase) == true)
                        others.Add(name);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "could not read the registered services");
            complete = false;
        }
        return new OrphanEvidence(markerExists, serviceExists, image, resolved, exists, length, sha, foreign, others,
            complete && (serviceExists || exit == 1060));
    }

    /// <summary>The driver's image path as a file path: "\SystemRoot\", "System32\" and "\??\" resolved.</summary>
    private static string? Resolve(string? image)
    {
        if (string.IsNullOrWhiteSpace(image)) return null;
        var path = image.Trim('"');
        if (path.StartsWith(@"\??\", StringComparison.Ordinal)) path = path[4..];
        var windows = InstallFolderLock.KnownFolder(Environment.SpecialFolder.Windows);
        if (path.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
            path = Path.Combine(windows, path[12..]);
        else if (path.StartsWith(@"System32\", StringComparison.OrdinalIgnoreCase))
            path = Path.Combine(windows, path);
        return path;
    }

    private bool Delete()
    {
        var exit = LanverelDriverInstaller.Sc("delete " + ServiceName, out var output);
        if (exit == 0)
        {
            _logger.LogWarning("removed the leftover inpoutx64 driver service");
            return true;
        }
        _logger.LogWarning("could not remove the leftover inpoutx64 driver service (sc exit {Exit}): {Output}", exit, output.Trim());
        return false;
    }
}
