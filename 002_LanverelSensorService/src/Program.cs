/*
 * Runs either as a one-shot console tool or as the Windows service. Main narrows the DLL search,
 * classifies the command line, then checks the diagnostic and installer verbs in order; the first
 * verb present runs and returns, so later verbs and the host are never reached. With no verb it
 * secures the data folders and loads the handshake key, and a failure there stops startup. It then
 * registers sampling, history, fan control, checks, alerts, incidents, frame-rate capture and the
 * pipe server on a generic host, replays held startup logging once host logging exists, starts the
 * licence and tier-naming objects, and runs the host until shutdown.
 */
using System.Diagnostics;
using System.Linq;
using Lanverel.SensorService;
using Lanverel.SensorService.Alerts;
using Lanverel.SensorService.Checks;
using Lanverel.SensorService.Driver;
using Lanverel.SensorService.Fans.Control;
using Lanverel.SensorService.Fans.Pairing;
using Lanverel.SensorService.History;
using Lanverel.SensorService.Incidents;
using Lanverel.SensorService.Lhm;
using Lanverel.SensorService.Licensing;
using Lanverel.SensorService.Maintenance;
using Lanverel.SensorService.Sampling;
using Lanverel.SensorService.Smart;
using Lanverel.SensorService.Security;
using Lanverel.SensorService.Stability;
using Lanverel.SensorService.Uninstall;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.EventLog;
using LibreHardwareMonitor.Hardware;
using Fps = Lanverel.SensorService.Fps;

internal class Program
{
    private static void Main(string[] args)
    {
        // LoadLibrary (P/Invoke, process-global, no managed event/module operation)
        // before anything loads one.
        var dllSearchRestricted = DllSearchPath.Restrict(out var dllSearchError);

        // The command line is read before anything is booted; a refused flag ends the process with exit code 2.
        var cl = ServiceCommandLine.Classify(args);
        // A refusal needs both the Refused mode and a detected flag; a Refused result without a
        // flag falls through to the verbs below.
        if (cl.Mode == ServiceCommandLine.Mode.Refused && cl.DetectedFlag is { } refusedFlag)
        {
            Console.Error.WriteLine(ServiceCommandLine.RefusalMessage(refusedFlag));
            Environment.ExitCode = 2;
            return;
        }

        // Verbs are matched as whole arguments, so "--msi-purge-history" never matches
        // "--msi-purge-history-stage"; when several verbs are passed, the first one checked wins.
        if (args.Contains("--smart"))
        {
            // Dev tool: dump S.M.A.R.T. disk health the way the sampler would see it.
            foreach (var d in SmartReader.Read())
                Console.WriteLine(
                    $"MODEL={d.Model} | BUS={d.BusType} | AVAIL={d.Available} | " +
                    $"WEAR={d.WearPercent?.ToString() ?? "null"} | WEARWHY={d.WearUnavailableReason ?? "-"} | " +
                    $"POH={d.PowerOnHours?.ToString() ?? "null"} | REALLOC={d.ReallocatedSectors?.ToString() ?? "null"} | " +
                    $"MEDIA={d.MediaErrors?.ToString() ?? "null"} | HEALTH={d.SmartHealthOk?.ToString() ?? "null"} | " +
                    $"REASON={d.FailureReason ?? "-"}");
            // Absent readings print "null" and absent reasons print "-", so a missing value stays
            // distinct from a zero.
            return;
        }

        if (args.Contains("--fan-diag"))
        {
            // The provider is disposed when this block returns. One bundle is read before the
            // describe, chip and channel queries that follow.
            using var tempSource = new LhmSnapshotProvider(ServiceLog.For<LhmSnapshotProvider>());
            tempSource.ReadBundle();
            var board = tempSource.DescribeMachine();
            // Pairing-store logging is discarded here; the entry for this machine is looked up
            // from the board description.
            var live = new PairingStore(Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance)
                .For(FanPairingMachine.Of(board));
            // live.Result may be null (see the PAIRED line), and then no channel in the map has a
            // pairing.
            var map = FanPairMap.From(live.Result);
            var driver = DriverCapabilities.Probe();
            var foreign = ForeignWriterDetector.Scan();
            Console.WriteLine($"BOARD={board.BoardVendor ?? "-"} | MODEL={board.BoardModel ?? "-"} | BIOS={board.BiosVersion ?? "-"}");
            Console.WriteLine($"PAIRED={(live.Result == null ? "no" : live.Result.FinishedUtc.ToString("u"))} | " +
                              $"STALE={live.Stale ?? "-"} | " +
                              $"IDENTITY={(board.ChipIdentities is { Length: > 0 } cs ? string.Join(",", cs) : "-")}");
            // A chip with a known family prints its family name and state; any other chip is
            // reported as read only.
            Console.WriteLine("CHIPS=" + (board.Chips.Length == 0
                ? "-"
                : string.Join(",", board.Chips.Select(c =>
                    ChipFamilies.Of(c) is { } f ? $"{c} ({f.Name}: {f.State})" : $"{c} (no family: read only)"))));
            // Chip IDs print as four hex digits and ports as two, e.g. ID 0x8688 at port 0x2E.
            var unrecognised = SuperIoInventory.NotRecognised;
            Console.WriteLine("UNRECOGNISED=" + (unrecognised.Count == 0
                ? "-"
                : string.Join(",", unrecognised.Select(u => $"{u.Vendor} 0x{u.ChipId:X4} @ port 0x{u.Port:X2}"))));
            var notRead = SuperIoInventory.IdentifiedNotRead;
            Console.WriteLine("NOT_READ=" + (notRead.Count == 0
                ? "-"
                : string.Join(",", notRead.Select(n => $"{n.Chip} 0x{n.ChipId:X4} @ port 0x{n.Port:X2}"))));
            var notes = tempSource.DescribeChips();
            Console.WriteLine("CHIP_NOTES=" + (notes.Length == 0
                ? "-"
                : string.Join(",", notes.Select(n => n.Name is { } name
                    ? $"{n.State} {name}{(n.Reason is { } r ? " (" + r + ")" : "")}"
                    : $"{n.State} {n.Vendor} {n.ChipId}{(n.Reason is { } r2 ? " (" + r2 + ")" : "")}"))));
            Console.WriteLine($"DRIVER={driver.Status} | PRESENT={driver.Present} | WRITE={driver.CanWriteFans} | FLOOR={driver.DutyFloorPercent}%");
            Console.WriteLine($"FOREIGN={(foreign.Found ? foreign.Name : "-")} | ADVISORY={foreign.Advisory}");
            foreach (var ch in tempSource.EnumerateChannels(refresh: true))
            {
                // A channel the map does not know prints "not tested".
                var paired = map.Output(ch.ChannelId);
                // With a tach match the text reads e.g. "<outcome> Fan2 800-1400 rpm unmarked" for
                // baseline 800, raised 1400 and no device class; without a tach only the outcome
                // prints.
                var pairing = paired == null
                    ? "not tested"
                    : paired.TachId == null
                        ? paired.Outcome
                        : $"{paired.Outcome} {paired.TachId} {paired.BaselineRpm}-{paired.RaisedRpm} rpm {paired.DeviceClass ?? "unmarked"}";
                // MODE is appended only when the channel reports a mode word, e.g. 5 prints " |
                // MODE=0x05".
                var mode = tempSource.ReadModeWord(ch.ChannelId) is { } m
                    ? $" | MODE=0x{m:X2}"
                    : "";
                Console.WriteLine($"CHANNEL={ch.ChannelId} | LABEL={ch.Label} | SOURCE={ch.Source} | " +
                                  $"CONTROLLABLE={ch.Controllable} | DUTY={ch.MeasuredDutyPercent?.ToString() ?? "null"} | " +
                                  $"RPM={ch.Rpm?.ToString() ?? "null"} | MANUAL={ch.ManualOnChip?.ToString() ?? "unknown"} | " +
                                  $"PAIRING={pairing}{mode}");
            }
            return;
        }

        // Waits for the installer until the service is unregistered, polling sc.exe once a second
        // for at most 90 s. No path here sets an exit code, so the installer step continues
        // whether or not the service cleared.
        if (args.Contains("--msi-wait-service-clear"))
        {
            var mw = Stopwatch.StartNew();
            var waitPhase = TimeSpan.FromSeconds(10);
            var waitBudget = TimeSpan.FromSeconds(90);
            while (mw.Elapsed < waitBudget)
            {
                int exit;
                try
                {
                    // Off Windows the service control manager is the stand-in's, asked in-process:
                    // sc.exe's exit codes such as 1060 do not fit a Linux exit status.
                    if (!OperatingSystem.IsWindows())
                    {
                        exit = Lanverel.StandIn.ServiceControlManager.Sc("query LanverelSensor", out _);
                    }
                    else
                    {
                        var sci = new ProcessStartInfo(
                            Path.Combine(Environment.SystemDirectory, "sc.exe"),
                            "query LanverelSensor");
                        // Output is redirected so the query's text does not reach this console; only
                        // the exit code is used.
                        sci.UseShellExecute = false; sci.CreateNoWindow = true;
                        sci.RedirectStandardOutput = true; sci.RedirectStandardError = true;
                        using var proc = Process.Start(sci)!;
                        proc.WaitForExit();
                        exit = proc.ExitCode;
                    }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("msi-wait: sc.exe probe failed: " + e.GetType().Name + ": " + e.Message);
                    // A failed probe stops the wait at once instead of retrying.
                    return;
                }

                // sc query exits with 1060 when no service by that name is registered.
                if (exit == 1060)
                {
                    Console.WriteLine($"msi-wait: 'LanverelSensor' clear after {mw.ElapsedMilliseconds} ms.");
                    return;
                }

                // After the first 10 s, every later pass kills any remaining process with the
                // service's executable name.
                if (mw.Elapsed > waitPhase)
                {
                    var me = Environment.ProcessId;
                    foreach (var pOld in Process.GetProcessesByName("Lanverel.SensorService"))
                    {
                        // This tool runs from the same executable, so its own process must be
                        // skipped.
                        if (pOld.Id == me) { pOld.Dispose(); continue; }
                        try
                        {
                            Console.WriteLine($"msi-wait: terminating lingering old service process pid {pOld.Id}.");
                            pOld.Kill(entireProcessTree: true);
                        }
                        catch (Exception e) { Console.Error.WriteLine($"msi-wait: kill pid {pOld.Id} failed: {e.GetType().Name}: {e.Message}"); }
                        finally { pOld.Dispose(); }
                    }
                }

                Thread.Sleep(1000);
            }

            Console.Error.WriteLine($"msi-wait: 'LanverelSensor' still registered after {waitBudget.TotalSeconds:0} s; proceeding.");
            return;
        }

        if (args.Contains("--msi-lock-install-folder"))
        {
            // Up to three arguments after the flag are passed on, each null when absent; e.g.
            // "--msi-lock-install-folder C:\X" gives "C:\X", null, null. The result becomes the
            // process exit code.
            int li = Array.IndexOf(args, "--msi-lock-install-folder");
            Environment.ExitCode = InstallFolderLock.Run(
                li + 1 < args.Length ? args[li + 1] : null,
                li + 2 < args.Length ? args[li + 2] : null,
                li + 3 < args.Length ? args[li + 3] : null, Console.Out);
            return;
        }

        // Data purge: stage, restore and commit, each its own verb.
        if (args.Contains("--msi-purge-history-stage"))
        {
            // The callback passes each name Stage picks to the commit shim, so a later commit or
            // restore can find it.
            UninstallDataPurge.Stage(
                UninstallDataPurge.MachineDataPath,
                Console.Out,
                name => UninstallCommitShim.Keep(name, Console.Out));
            return;
        }

        if (args.Contains("--msi-purge-history-restore"))
        {
            UninstallDataPurge.Restore(UninstallDataPurge.MachineDataPath, Console.Out);
            // Restore undoes the staging and then removes the "uninstall-purge" shim, the same
            // name the commit verb is given.
            UninstallCommitShim.Remove("uninstall-purge", Console.Out);
            return;
        }

        if (args.Contains("--msi-purge-history-commit"))
        {
            UninstallDataPurge.Commit(
                UninstallDataPurge.MachineDataPath,
                "uninstall-purge",
                "msi-purge",
                Console.Out);
            return;
        }

        if (args.Contains("--msi-purge-history"))
        {
            // Deletes the data in place without the stage and commit steps.
            UninstallDataPurge.DeleteInPlace(UninstallDataPurge.MachineDataPath, Console.Out);
            return;
        }

        // Shortcut removal: stage, restore and commit, each its own verb.
        if (args.Contains("--msi-remove-tier-shortcuts-stage"))
        {
            // The product code is read from the remaining arguments; commit reads it the same way.
            UninstallTierShortcuts.StageMachine(Console.Out, TierNaming.ProductCodeArgument(args));
            return;
        }

        if (args.Contains("--msi-remove-tier-shortcuts-restore"))
        {
            UninstallTierShortcuts.RestoreMachine(Console.Out);
            UninstallCommitShim.Remove("uninstall-shortcuts", Console.Out);
            return;
        }

        if (args.Contains("--msi-remove-tier-shortcuts-commit"))
        {
            UninstallTierShortcuts.CommitMachine(Console.Out, TierNaming.ProductCodeArgument(args));
            return;
        }

        if (args.Contains("--msi-remove-tier-shortcuts"))
        {
            TierNaming.RemoveTierShortcuts(Console.Out, productCode: TierNaming.ProductCodeArgument(args));
            return;
        }

        if (args.Contains("--msi-remove-driver"))
        {
            LanverelDriverInstaller.RemoveForUninstall(Console.Out);
            return;
        }

        if (args.Contains("--msi-remove-event-sources"))
        {
            EventSourceCleanup.RemoveForUninstall(Console.Out);
            return;
        }

        var builder = Host.CreateApplicationBuilder(args);
        ServiceLog.RouteLicenceChanges(builder.Logging);
        builder.Services.AddWindowsService(options => options.ServiceName = "LanverelSensor");
        HeldLog dataSecurityLogger;
        StartupFolders folders;
        // Host logging does not exist yet, so startup diagnostics go to a console-only factory,
        // disposed after this block, and are held for later replay.
        using (var boot = LoggerFactory.Create(b => b.AddConsole()))
        {
            dataSecurityLogger = new HeldLog(boot.CreateLogger("DataDirectorySecurity"));
            folders = DataDirectoryStartup.Secure(
                LicenseGate.MachineDataDir,
                dataSecurityLogger,
                TakeBackNative.Instance);
        }
        var dataSecurityCategory = typeof(DataDirectorySecurity).FullName!;
        // Startup continues without a secured root; the handshake key is then kept only in memory.
        if (!folders.RootSecured)
            Console.Error.WriteLine(
                "[host] the data folder could not be secured; starting without it (the handshake key is kept in memory).");
        try
        {
            // The marker depends only on the root: with the root secured, the failure can only be
            // the sensor folder.
            Handshake.EnsureLoaded(
                programDataSecured: folders.SensorFolderSecured,
                keptBecause: folders.RootSecured ? "service_folder_unsecured" : "data_folder_unsecured");
        }
        catch (Exception e)
        {
            // Print immediately, then replay the held startup diagnostics to the event log.
            Console.Error.WriteLine(
                "[host] handshake key load failed: " + e.GetType().Name + ": " + e.Message);
            dataSecurityLogger.LogError(e, "the service did not start: the handshake key could not be loaded");
            // Host logging is never built on this path, so the held diagnostics go to a separate
            // event-log factory before the exception is rethrown and stops the process.
            dataSecurityLogger.ReplayBeforeRefusal(CreateEventLogFactory, dataSecurityCategory);
            throw;
        }

        // A cleanup failure is kept until host logging exists and is then logged as a warning, not
        // thrown.
        Exception? dllCleanupError = null;
        try { LegacyDriverCleanup.Run(); }
        catch (Exception e) { dllCleanupError = e; }

        if (BuildFlags.EcRamTest)
            Console.Error.WriteLine("[host] build: EC-RAM chip family under test (release.ps1 -EcRamTest, D124)");

        builder.Services.AddSingleton<ISnapshotProvider, LhmSnapshotProvider>();
        builder.Services.AddSingleton<GpuSleepSettings>();
        builder.Services.AddSingleton(_ => new GpuLeases());
        builder.Services.AddSingleton(sp => new GpuSleepGuard(sp.GetRequiredService<GpuSleepSettings>(), sp.GetRequiredService<GpuLeases>()));
        builder.Services.AddSingleton<ClientPresence>();
        // Registering a singleton and then a hosted service that resolves it lets the host start
        // the same instance other services receive; the same pattern repeats below.
        builder.Services.AddSingleton<SensorSampler>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<SensorSampler>());
        builder.Services.AddSingleton(sp => new LicenseGate(sp.GetRequiredService<ILogger<LicenseGate>>()));
        builder.Services.AddSingleton(sp => new TierNaming(sp.GetRequiredService<LicenseGate>(), sp.GetRequiredService<ILogger<TierNaming>>()));
        builder.Services.AddSingleton(sp => new HistoryStore(sp.GetRequiredService<ILogger<HistoryStore>>()));
        // Recorder is only a hosted service, so nothing else can resolve it.
        builder.Services.AddHostedService<Recorder>();
        // Fan control: store, pairing and brake.
        builder.Services.AddSingleton(sp => new FanControlStore(sp.GetRequiredService<ILogger<FanControlStore>>()));
        builder.Services.AddSingleton(sp => new PairingStore(sp.GetRequiredService<ILogger<PairingStore>>()));
        builder.Services.AddSingleton(sp => new FanControlBrake(sp.GetRequiredService<ILogger<FanControlBrake>>()));
        builder.Services.AddSingleton<EcRamDiagnosticsService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<EcRamDiagnosticsService>());
        builder.Services.AddSingleton<FanControlEngine>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<FanControlEngine>());
        builder.Services.AddHostedService<PowerNotifications>();
        builder.Services.AddSingleton<FanControlReadings>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<FanControlReadings>());
        // Orphan cleanup is registered only when the sensor folder was secured at startup.
        if (folders.SensorFolderSecured)
            builder.Services.AddHostedService<InpOutOrphanCleanupService>();
        // Checks: the load gate, then the engine.
        builder.Services.AddSingleton<CpuLoadGate>();
        builder.Services.AddSingleton<CheckEngine>();
        // SMART reads: the gate.
        builder.Services.AddSingleton<SmartReadGate>();
        builder.Services.AddSingleton<AlertStore>();
        builder.Services.AddSingleton<AlertService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<AlertService>());
        builder.Services.AddSingleton<IncidentRecorder>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<IncidentRecorder>());
        builder.Services.AddSingleton<Fps.FpsSettings>();
        builder.Services.AddSingleton<Fps.CaptureSupervisor>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<Fps.CaptureSupervisor>());
        builder.Services.AddSingleton<Fps.RunRecorder>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<Fps.RunRecorder>());
        builder.Services.AddSingleton<Fps.FpsPage>();
        // The host starts hosted services in registration order, so the pipe server starts after
        // the services registered above it.
        builder.Services.AddHostedService<PipeServer>();
        // If a folder could not be secured at startup, retry it while the service runs.
        if (!folders.RootSecured || !folders.SensorFolderSecured)
        {
            // The startup state is copied for the factory below, which runs when the host builds
            // its services.
            var atStart = folders;
            // FolderRetake gets the startup state, the two securing steps to retry and the two
            // callbacks that report a folder as secured.
            builder.Services.AddHostedService(sp => new FolderRetake(
                atStart,
                log => DataDirectoryStartup.Secure(LicenseGate.MachineDataDir, log, TakeBackNative.Instance),
                log => DataDirectoryStartup.SecureSensorFolder(
                    LicenseGate.MachineDataDir, log, TakeBackNative.Instance),
                Lanverel.SensorService.Handshake.FolderSecured,
                () => sp.GetRequiredService<LicenseGate>().FolderSecured(),
                sp.GetRequiredService<ILogger<FolderRetake>>()));
        }
        var host = builder.Build();
        // ServiceLog switches to the host's logger factory here; earlier messages went to held or
        // console loggers.
        ServiceLog.Use(host.Services.GetRequiredService<ILoggerFactory>());
        // Replays held startup diagnostics into the host's logging.
        dataSecurityLogger.ReplayTo(ServiceLog.For(typeof(DataDirectorySecurity)));

        if (!dllSearchRestricted)
        {
            // The DLL search failure was recorded before any logging existed and is reported now.
            ServiceLog.For(typeof(DllSearchPath)).LogWarning(
                "Windows refused to narrow the DLL search (error {Error}); libraries named without a path use Windows' default search",
                dllSearchError);
        }
        var cleanupLog = ServiceLog.For(typeof(LegacyDriverCleanup));
        if (dllCleanupError == null)
            cleanupLog.LogInformation("[host] legacy WinRing0 cleanup: done");
        else
            cleanupLog.LogWarning("[host] legacy WinRing0 cleanup skipped: {Type}: {Message}",
                dllCleanupError.GetType().Name, dllCleanupError.Message);
        // Neither object is a hosted service, so each is started by hand before the host runs.
        host.Services.GetRequiredService<LicenseGate>().Start();
        host.Services.GetRequiredService<TierNaming>().Start();
        // Blocks until the host shuts down.
        host.Run();
    }

    /// <summary>
    /// Used only to replay held diagnostics when the handshake key fails to load; entries are
    /// written under the service's own event source.
    /// </summary>
    internal static ILoggerFactory CreateEventLogFactory() =>
        LoggerFactory.Create(b => b.AddEventLog(new EventLogSettings { SourceName = "Lanverel.SensorService" }));
}
