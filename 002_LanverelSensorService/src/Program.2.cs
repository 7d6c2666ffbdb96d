/*
 * Main is the whole process: a Windows service host that also runs as a one-shot command-line
 * tool. It first narrows the DLL search, then checks the flags in a fixed order; each recognised
 * flag runs its task and returns, so only the first match takes effect and the host is never built
 * in those modes. The modes are a S.M.A.R.T. dump, a fan diagnostic and several uninstall helpers.
 * With no recognised flag, it secures the data directories, loads the handshake keys, removes the
 * legacy driver and registers the services. It then connects ServiceLog to the host's logging,
 * starts LicenseGate and TierNaming, and blocks in host.Run. Singletons that must also run in the
 * background are registered as hosted services through a factory, so the instance the host runs is
 * the one other services receive.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Diagnostics;
using Lanverel.SensorService.Alerts;
using Lanverel.SensorService.Capture;
using Lanverel.SensorService.Checks;
using Lanverel.SensorService.Driver;
using Lanverel.SensorService.Fans.Control;
using Lanverel.SensorService.Fans.Pairing;
using Lanverel.SensorService.History;
using Lanverel.SensorService.Licensing;
using Lanverel.SensorService.Lhm;
using Lanverel.SensorService.Maintenance;
using Lanverel.SensorService.Sampling;
using Lanverel.SensorService.Security;
using Lanverel.SensorService.Sessions;
using Lanverel.SensorService.Smart;

namespace Lanverel.SensorService;

internal class Program
{
    /// <summary>
    /// The outcome of the DLL narrowing is held in narrowed and lastError until host logging
    /// exists; only the service path reports a refusal (see 319), while the command-line modes
    /// ignore it.
    /// </summary>
    private static void Main(string[] args)
    {
        // Narrow the DLL search before anything else loads; a refusal is
        // logged once logging is available.
        var narrowed = DllSearchPath.Restrict(out var lastError);

        // Print one line per disk with its S.M.A.R.T. summary.
        if (args.Contains("--smart"))
        {
            // Each nullable reading prints as "null" rather than 0, so an unreported value stays
            // distinct from a real zero, for example WEAR=null versus WEAR=0.
            foreach (var disk in SmartReader.Read())
            {
                Console.WriteLine($"MODEL={disk.Model} | BUS={disk.BusType} | AVAIL={disk.Available} | " +
                    $"WEAR={disk.WearPercent?.ToString() ?? "null"} | POH={disk.PowerOnHours?.ToString() ?? "null"} | " +
                    $"REALLOC={disk.ReallocatedSectors?.ToString() ?? "null"} | MEDIA={disk.MediaErrors?.ToString() ?? "null"} | " +
                    $"HEALTH={disk.SmartHealthOk?.ToString() ?? "null"} | REASON={disk.FailureReason ?? "-"}");
            }
            // Returning here keeps the S.M.A.R.T. dump from falling through to the service host.
            return;
        }

        // Fan diagnostics: board, chips, driver, foreign writers and every
        // fan channel with its pairing result.
        if (args.Contains("--fan-diag"))
        {
            // The provider is disposed when this branch returns; its bundle is read once, before
            // the machine, chip and channel queries below.
            using var provider = new LhmSnapshotProvider(ServiceLog.For<LhmSnapshotProvider>());
            provider.ReadBundle();
            var machine = provider.DescribeMachine();
            // NullLogger discards the store's logging in this console mode; For selects the
            // pairing record that matches this machine's identity.
            var pairing = new PairingStore(NullLogger.Instance).For(FanPairingMachine.Of(machine));
            // The map built from the pairing result is looked up by channel id in the loop below.
            var pairMap = FanPairMap.From(pairing.Result);
            var driver = DriverCapabilities.Probe();
            var foreign = ForeignWriterDetector.Scan();
            Console.WriteLine($"BOARD={machine.BoardVendor ?? "-"} | MODEL={machine.BoardModel ?? "-"} | BIOS={machine.BiosVersion ?? "-"}");
            var identities = machine.ChipIdentities;
            // FinishedUtc prints in the "u" universal sortable format, and "no" is printed when no
            // pairing result exists.
            Console.WriteLine($"PAIRED={pairing.Result?.FinishedUtc.ToString("u") ?? "no"} | STALE={pairing.Stale ?? "-"} | " +
                $"IDENTITY={(identities != null && identities.Length > 0 ? string.Join(",", identities) : "-")}");
            Console.WriteLine("CHIPS=" + (machine.Chips.Length == 0 ? "-" : string.Join(",", machine.Chips.Select(c =>
            {
                // A chip without a known family is still listed, marked read only, so every
                // detected chip appears in CHIPS.
                var family = ChipFamilies.Of(c, null);
                if (family is not null)
                    return $"{c} ({family.Name}: {family.State})";
                return c + " (no family: read only)";
            }))));
            // In both inventory lines the chip id is padded to four hex digits and the port to
            // two, so ChipId 4660 at port 46 prints as 0x1234 @ port 0x2E.
            var unrecognised = LibreHardwareMonitor.Hardware.SuperIoInventory.NotRecognised;
            Console.WriteLine("UNRECOGNISED=" + (unrecognised.Count == 0 ? "-" : string.Join(",",
                unrecognised.Select(u => $"{u.Vendor} 0x{u.ChipId:X4} @ port 0x{u.Port:X2}"))));
            var notRead = LibreHardwareMonitor.Hardware.SuperIoInventory.IdentifiedNotRead;
            Console.WriteLine("NOT_READ=" + (notRead.Count == 0 ? "-" : string.Join(",",
                notRead.Select(n => $"{n.Chip} 0x{n.ChipId:X4} @ port 0x{n.Port:X2}"))));
            var chipNotes = provider.DescribeChips();
            Console.WriteLine("CHIP_NOTES=" + (chipNotes.Length == 0 ? "-" : string.Join(",", chipNotes.Select(n =>
            {
                var name = n.Name;
                // A note with no name falls back to its vendor and raw chip id, so an unnamed chip
                // still gets a readable entry.
                if (name == null)
                    return $"{n.State} {n.Vendor} {n.ChipId}";
                return n.State + " " + name;
            }))));
            Console.WriteLine($"DRIVER={driver.Status} | PRESENT={driver.Present} | WRITE={driver.CanWriteFans} | FLOOR={driver.DutyFloorPercent}%");
            Console.WriteLine($"FOREIGN={(foreign.Found ? foreign.Name : "-")} | ADVISORY={foreign.Advisory}");
            foreach (var channel in provider.EnumerateChannels())
            {
                // There are three outcomes: no entry gives "not tested", an entry without a tach
                // gives only its outcome, and a full entry with baseline 600 and raised 1200
                // prints as "<outcome> <tach> 600-1200 rpm <class>", with "unmarked" when no
                // device class is set.
                var output = pairMap.Output(channel.ChannelId);
                string pairingText;
                if (output is null)
                    pairingText = "not tested";
                else if (output.TachId == null)
                    pairingText = output.Outcome;
                else
                    pairingText = $"{output.Outcome} {output.TachId} {output.BaselineRpm}-{output.RaisedRpm} rpm {output.DeviceClass ?? "unmarked"}";
                Console.WriteLine($"CHANNEL={channel.ChannelId} | LABEL={channel.Label} | SOURCE={channel.Source} | CONTROLLABLE={channel.Controllable} | " +
                    $"DUTY={channel.MeasuredDutyPercent?.ToString() ?? "null"} | RPM={channel.Rpm?.ToString() ?? "null"} | " +
                    $"MANUAL={channel.ManualOnChip?.ToString() ?? "unknown"} | " +
                    $"PAIRING={pairingText}");
            }
            return;
        }

        // Uninstall guard: block until no 'LanverelSensor' service is
        // registered.
        if (args.Contains("--msi-wait-service-clear"))
        {
            // Past 10 s lingering service processes are killed; past 90 s
            // give up and PROCEED rather than denying the removal forever.
            var limit = TimeSpan.FromSeconds(10);
            var giveUp = TimeSpan.FromSeconds(90);
            var waited = Stopwatch.StartNew();
            // The loop sleeps one second per pass (157), so it makes about 90 probes at most
            // before giving up.
            while (waited.Elapsed < giveUp)
            {
                int status;
                try
                {
                    // sc.exe is taken from the system directory by full path rather than through a
                    // search-path lookup.
                    var exe = Path.Combine(Environment.SystemDirectory, "sc.exe");
                    using var probe = Process.Start(new ProcessStartInfo(exe, "query LanverelSensor")
                    {
                        UseShellExecute = false, CreateNoWindow = true,
                        RedirectStandardOutput = true, RedirectStandardError = true
                    })!;
                    probe.WaitForExit();
                    status = probe.ExitCode;
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"[msi-wait] sc.exe probe failed: {ex.GetType().Name}: {ex.Message}");
                    // A failed probe ends the wait at once, and the uninstall carries on without
                    // further checks.
                    return;
                }
                // 1060 is the Windows ERROR_SERVICE_DOES_NOT_EXIST code; any other exit code,
                // including 0 for a service that still exists, keeps the loop polling.
                if (status == 1060)
                {
                    Console.WriteLine($"[msi-wait] 'LanverelSensor' clear after {waited.ElapsedMilliseconds} ms.");
                    return;
                }
                // Past the limit, kill any lingering service process other
                // than this one and carry on.
                if (waited.Elapsed > limit)
                {
                    var selfId = Environment.ProcessId;
                    foreach (var p in System.Diagnostics.Process.GetProcessesByName("Lanverel.SensorService"))
                    {
                        // This process is skipped by its id so the guard never kills itself; every
                        // Process object from the lookup is disposed, whether skipped, killed or
                        // failed.
                        if (p.Id == selfId) { p.Dispose(); continue; }
                        try
                        {
                            Console.WriteLine($"[msi-wait] terminating lingering old service process pid {p.Id}.");
                            p.Kill(entireProcessTree: true);
                        }
                        catch (Exception ex)
                        {
                            Console.Error.WriteLine($"[msi-wait] kill pid {p.Id} failed: {ex.GetType().Name}: {ex.Message}");
                        }
                        finally
                        {
                            p.Dispose();
                        }
                    }
                }
                Thread.Sleep(1000);
            }
            // Giving up is reported only on stderr; like the other branches of this mode, it
            // returns normally.
            Console.Error.WriteLine($"[msi-wait] 'LanverelSensor' still registered after {giveUp.TotalSeconds:0} s; proceeding.");
            return;
        }

        // Remove-all step: delete what the service wrote under ProgramData —
        // the history, the fan control directory and the alerts directory.
        if (args.Contains("--msi-purge-history"))
        {
            // One try block covers all three deletions, so an exception in any step skips the
            // steps after it and is reported at 213.
            try
            {
                var history = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonApplicationData), "Lanverel", "history");
                if (Directory.Exists(history) && File.GetAttributes(history).HasFlag(FileAttributes.ReparsePoint))
                {
                    // A reparse point makes Directory.Delete resolve through it
                    // and recurse OUTSIDE ProgramData. Refuse.
                    Console.Error.WriteLine($"[msi-purge] {history} is a reparse point, not a real directory - refusing to delete through it.");
                    // Returning here also skips the fan control and alerts directories, whereas a
                    // reparse point at either of those skips only that directory.
                    return;
                }
                if (Directory.Exists(history))
                {
                    Directory.Delete(history, recursive: true);
                    Console.WriteLine($"[msi-purge] removed {history}");
                }
                else Console.WriteLine("[msi-purge] no history directory present.");
                // Despite its name, pairMap holds the fan control store's directory path.
                var pairMap = FanControlStore.DefaultDirectoryPath;
                if (Directory.Exists(pairMap))
                {
                    if (File.GetAttributes(pairMap).HasFlag(FileAttributes.ReparsePoint))
                    {
                        Console.Error.WriteLine($"[msi-purge] {pairMap} is a reparse point, not a real directory - refusing to delete through it.");
                    }
                    else
                    {
                        Directory.Delete(pairMap, recursive: true);
                        Console.WriteLine($"[msi-purge] removed {pairMap}");
                    }
                }
                var alertsDir = AlertStore.DefaultDirectoryPath;
                if (Directory.Exists(alertsDir))
                {
                    if (File.GetAttributes(alertsDir).HasFlag(FileAttributes.ReparsePoint))
                    {
                        Console.Error.WriteLine($"[msi-purge] {alertsDir} is a reparse point, not a real directory - refusing to delete through it.");
                    }
                    else
                    {
                        Directory.Delete(alertsDir, recursive: true);
                        Console.WriteLine($"[msi-purge] removed {alertsDir}");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[msi-purge] failed: {ex.GetType().Name}: {ex.Message}");
            }
            // The purge returns whatever happened, so the host never starts from this mode.
            return;
        }

        // Teardown step: remove the tier Start-Menu shortcuts.
        if (args.Contains("--msi-remove-tier-shortcuts"))
        {
            // Progress from the static removal is written to standard output.
            TierNaming.RemoveTierShortcuts(Console.Out);
            return;
        }

        // Uninstall backstop: remove the service's driver.
        if (args.Contains("--msi-remove-driver"))
        {
            // The driver removal reports its progress to standard output.
            LanverelDriverInstaller.RemoveForUninstall(Console.Out);
            return;
        }

        // Teardown step: deregister the Event Log sources.
        if (args.Contains("--msi-remove-event-sources"))
        {
            // The Event Log source removal reports to standard output.
            EventSourceCleanup.RemoveForUninstall(Console.Out);
            return;
        }

        // This point is reached only when no maintenance flag matched; args is passed through so
        // the command line reaches the host configuration.
        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(options =>
        {
            // Keep this exactly equal to the registered service name; with no
            // explicit ServiceName the executable name would be used.
            options.ServiceName = "LanverelSensor";
        });

        // Secure the machine data directory before anything else; refuse to
        // run if it cannot be secured.
        using (var installLogFactory = LoggerFactory.Create(b => b.AddConsole()))
        {
            // A temporary console logger is used because host logging does not exist yet; it is
            // disposed when the using block ends.
            var hardeningLog = installLogFactory.CreateLogger(nameof(DataDirectorySecurity));
            var machineDir = LicenseGate.MachineDataDir;
            // A false result from hardening the machine directory throws, so startup stops before
            // the host is built; the SensorService subdirectory below is hardened afterwards, and
            // its result does not stop startup.
            if (!DataDirectorySecurity.Harden(machineDir, DataDirectorySecurity.UserAccess.ReadAndAddFiles, hardeningLog))
            {
                Console.Error.WriteLine($"[host] refusing to start: {machineDir} could not be secured.");
                throw new InvalidOperationException($"{machineDir} could not be secured");
            }
            // The service's own data directory is read-only for users.
            DataDirectorySecurity.Harden(
                Path.Combine(machineDir, "SensorService"),
                DataDirectorySecurity.UserAccess.ReadOnly,
                hardeningLog);
        }
        // Load the handshake keys up front, so a missing keystore fails
        // loudly here.
        try { Handshake.EnsureLoaded(); }
        catch (Exception ex)
        {
            // The exception is rethrown after logging, which ends startup with the original stack
            // trace.
            Console.Error.WriteLine($"[host] handshake key load failed: {ex.GetType().Name}: {ex.Message}");
            throw;
        }
        // Remove the legacy WinRing0 driver; a failure only skips the cleanup.
        try { LibreHardwareMonitor.Hardware.LegacyDriverCleanup.Run(); Console.Error.WriteLine("[host] legacy WinRing0 cleanup: done"); }
        catch (Exception ex) { Console.Error.WriteLine($"[host] legacy WinRing0 cleanup skipped: {ex.GetType().Name}: {ex.Message}"); }
        // The EC-RAM test build flag only adds a notice to stderr here.
        if (BuildFlags.EcRamTest)
            Console.Error.WriteLine("[host] build: EC-RAM chip family under test (release.ps1 -EcRamTest, D124)");
        builder.Services.AddSingleton<ISnapshotProvider, LhmSnapshotProvider>();
        builder.Services.AddSingleton<ClientPresence>();
        builder.Services.AddSingleton<SensorSampler>();
        // Registering through GetRequiredService makes the host run the same SensorSampler
        // singleton that other services receive; AddHostedService<SensorSampler> would create a
        // second instance.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<SensorSampler>());
        // LicenseGate and TierNaming are built through explicit factories, and TierNaming receives
        // the shared LicenseGate instance.
        builder.Services.AddSingleton(sp => new LicenseGate(sp.GetRequiredService<ILogger<LicenseGate>>()));
        builder.Services.AddSingleton(sp => new TierNaming(
            sp.GetRequiredService<LicenseGate>(),
            sp.GetRequiredService<ILogger<TierNaming>>()));
        // Sample history, kept by the service.
        builder.Services.AddSingleton(sp => new HistoryStore(
            sp.GetRequiredService<ILogger<HistoryStore>>()));
        // Recorder is registered only as a hosted service, so nothing can inject it.
        builder.Services.AddHostedService<Recorder>();
        // Fan control: store and engine.
        builder.Services.AddSingleton(sp => new FanControlStore(
            sp.GetRequiredService<ILogger<FanControlStore>>()));
        // Fan pairing store.
        builder.Services.AddSingleton(sp => new PairingStore(
            sp.GetRequiredService<ILogger<PairingStore>>()));
        // On-demand EC-RAM diagnostics.
        builder.Services.AddSingleton<EcRamDiagnosticsService>();
        // The same singleton-plus-factory pattern is used for each background service down to
        // AlertService, so each runs as a single shared instance.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<EcRamDiagnosticsService>());
        builder.Services.AddSingleton<FanControlEngine>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<FanControlEngine>());
        builder.Services.AddSingleton<Fans.Control.FanControlReadings>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<Fans.Control.FanControlReadings>());
        builder.Services.AddSingleton<SessionRecorder>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<SessionRecorder>());
        // The InpOut orphan cleanup has no singleton registration; the host alone creates and runs
        // it.
        builder.Services.AddHostedService<InpOutOrphanCleanupService>();
        builder.Services.AddSingleton<FrameCaptureService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<FrameCaptureService>());
        // on-demand checks, CPU load gate, S.M.A.R.T. read gate.
        builder.Services.AddSingleton<CpuLoadGate>();
        // CheckEngine and the two gates are plain singletons; none of them runs as a hosted
        // service.
        builder.Services.AddSingleton<CheckEngine>();
        builder.Services.AddSingleton<SmartReadGate>();
        // persistent alerts: store and service.
        builder.Services.AddSingleton<AlertStore>();
        builder.Services.AddSingleton<AlertService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<AlertService>());
        // PipeServer is registered last, and hosted services start in registration order, so the
        // pipe server starts after the services above it.
        builder.Services.AddHostedService<PipeServer>();

        var host = builder.Build();
        // ServiceLog is switched to the host's logger factory only once the host is built; the fan
        // diagnostic mode above used ServiceLog before this point.
        ServiceLog.Use(host.Services.GetRequiredService<ILoggerFactory>());
        // A refused DLL narrowing is logged here as a warning instead of stopping startup.
        if (!narrowed)
            ServiceLog.For(typeof(DllSearchPath)).LogWarning(
                "Windows refused to narrow the DLL search (error {Error}); libraries named without a path use Windows' default search", lastError);
        // Resolving LicenseGate and TierNaming creates their singletons, and both are started
        // before the host runs.
        host.Services.GetRequiredService<LicenseGate>().Start();
        host.Services.GetRequiredService<TierNaming>().Start();
        // Run blocks until the host shuts down, for example when the Windows service is stopped.
        host.Run();
    }
}
