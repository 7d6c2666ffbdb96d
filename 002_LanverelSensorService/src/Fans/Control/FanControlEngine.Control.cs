/*
 * The ordinary control pass: the tick that runs when neither wizard does. It stamps the clocks,
 * reads the settings, the driver and the licence, works out whether control may run at all, and
 * then either hands every fan back and publishes the block, or drives each channel whose mode is
 * not Auto from its temperature source, its curve and its floor, checking each write read back on
 * the next pass.
 */
using Lanverel.SensorService.Diagnostics;

namespace Lanverel.SensorService.Fans.Control;

internal sealed partial class FanControlEngine
{
    private void TickLocked()
    {
        // 1. Clocks and watchdog before any chip access; a sleep between ticks is noted.
        var (tickMs, qpcTicks) = ReadClocks();
        _watchdog.TickStarting(qpcTicks);
        var resumed = _resume.Observe(tickMs, qpcTicks);
        NoteSleepFromClocks();
        var at = IntervalClock.At(tickMs);
        var surface = Surface;

        // 2. Settings, driver and licence.
        var config = _store.Load();
        var generation = _store.SettingsGeneration;
        if (!_markerPruned)
        {
            // Once per start: the driven list keeps only channels still set to be driven.
            _markerPruned = true;
            var kept = (config.DrivenChannels ?? []).Where(id =>
                config.Channels.Any(c => c.ChannelId == id && c.Mode != FanChannelMode.Auto)).ToArray();
            if (kept.Length != (config.DrivenChannels ?? []).Length
                && _store.ReplaceDrivenChannels(config, config with { DrivenChannels = kept }) is { } pruned)
            {
                if (ReferenceEquals(_overriddenFor, config)) _overriddenFor = pruned;
                config = pruned;
            }
        }
        if (!ReferenceEquals(config, _overriddenFor))
        {
            // The settings changed: the channels the user changed are in force from now, a fixed
            // speed another program left on them may be taken back, and the out-of-band verdicts
            // on them are worked out afresh.
            var changed = _overriddenFor is { } previous
                ? ChangedChannels(previous, config)
                : new HashSet<string>(StringComparer.Ordinal);
            foreach (var id in changed)
            {
                _overridden.Remove(id);
                _appliedThisRun.Add(id);
                lock (_stateLock) _consent.Add(id);
                _verifier.Reset(id);
            }
            _overriddenFor = config;
        }
        var caps = ProbeCapabilities();
        var licensed = _gate.Current.ControlLicensed;
        var brakeHolds = BrakeHolds(config, generation);

        // 3. The foreign-writer scan, every ForeignScanInterval.
        if (at - _lastForeignScanAt >= ForeignScanInterval)
        {
            _foreign = ScanForeignWriters();
            _lastForeignScanAt = at;
        }

        // 4. The block: licence, driver, brake, the user's switch, another fan program.
        var block = !licensed ? "not_licensed"
            : surface is null ? "driver_absent"
            : DriverBlock(caps)
              ?? (brakeHolds ? "restart_brake" : null)
              ?? (!config.Enabled ? "disabled" : null)
              ?? (_foreign.Found && !_foreign.Advisory ? "foreign_writer" : null);

        // 5. The channels through the pair map; pending hand-backs are read back.
        var machine = surface?.DescribeMachine() ?? new FanControlMachine(null, null, Array.Empty<string>(), null, null);
        var pairing = PairingInUse(machine);
        SeedStoredFloors(machine);
        var channels = _pairMap.Apply(surface?.EnumerateChannels(WalkReadsChips(block != null, resumed))
            ?? Array.Empty<FanControlChannel>());
        lock (_stateLock) _softwareHeld = channels.Any(c => c.UnderSoftwareControl);
        ConfirmHandBacks(channels);
        ForgetConfirmedHandovers(channels);
        if (block is null && ChipHoldsEveryChannel(channels)) block = "chip_not_driven";
        var familyControllable = channels.Any(c => c.Controllable && c.OnBoard);
        var chips = surface?.DescribeChips() ?? Array.Empty<BoardChipNote>();

        // 6. Temperatures, and whether the emergency limit can see.
        var temps = ReadTemperatures();
        if (Hotter(temps.Cpu, temps.Gpu) is null)
        {
            if (_limitBlindTicks < MaxMissedTempReads) _limitBlindTicks++;
        }
        else
        {
            _limitBlindTicks = 0;
            _limitHasRead = true;
        }
        if (!_limitHasRead) _ticksBeforeFirstRead++;
        var limitCanSee = _limitBlindTicks < MaxMissedTempReads;

        // 7. Blocked: every fan goes back to the board.
        if (block != null)
        {
            if (_driving || AnyCommanded() || channels.Any(c => c.UnderSoftwareControl)) ReleaseAllLocked(block);
            // A fixed speed another program left on a channel this engine took is still handed
            // back to the board's own setting, once, while control stands down.
            if (surface != null && licensed && HandoverDue(channels))
            {
                foreach (var ch in channels)
                {
                    bool handingBack;
                    lock (_stateLock) handingBack = _handBacks.TryGetValue(ch.ChannelId, out var pending) && !pending.StandAside;
                    if (HeldElsewhere(ch, false, handingBack))
                        ForeignManual(surface, ch, new FanChannelState { ChannelId = ch.ChannelId });
                }
            }
            PublishBlockedStatus(config, caps, machine, familyControllable, pairing, licensed, block, channels, temps, chips);
            return;
        }

        // 8. Drive every channel whose mode is not Auto.
        var verdict = ObserveEmergency(temps.Cpu, temps.Gpu, tickMs);
        var emergency = verdict == EmergencyVerdict.Hold;
        var readingsLost = verdict == EmergencyVerdict.Lost;
        if (resumed || ReadBackDisagrees(channels))
        {
            // After a sleep, or a chip that no longer reads what was written, every write is
            // sent again even where the duty is unchanged.
            lock (_stateLock) _reassert.UnionWith(_commanded);
        }
        var calibrations = CalibrationsFor(config, machine);
        var driverFloor = Math.Max(caps.DutyFloorPercent, 1);
        var (floors, _, cpuSide) = FloorsFor(channels, calibrations, PairedWithAFan, driverFloor);
        var configById = new Dictionary<string, FanChannelConfig>(StringComparer.Ordinal);
        foreach (var c in config.Channels) configById[c.ChannelId] = c;
        var states = new Dictionary<string, FanChannelState>(StringComparer.Ordinal);
        // Sync channels follow their leaders' driven values, so the leaders go first.
        foreach (var ch in channels.OrderBy(c => configById.TryGetValue(c.ChannelId, out var cc) && cc.Mode == FanChannelMode.Sync ? 1 : 0))
        {
            var id = ch.ChannelId;
            var baseState = ChannelBase(ch, config, calibrations, floors, cpuSide, driverFloor, null);
            configById.TryGetValue(id, out var configured);
            var mode = configured?.Mode ?? FanChannelMode.Auto;
            bool commandedBefore, handingBack;
            lock (_stateLock)
            {
                commandedBefore = _commanded.Contains(id);
                handingBack = _handBacks.TryGetValue(id, out var pending) && !pending.StandAside;
            }
            if (HeldElsewhere(ch, commandedBefore, handingBack))
            {
                states[id] = ForeignManual(surface!, ch, baseState);
                continue;
            }
            if (configured is null || mode == FanChannelMode.Auto)
            {
                // Auto channels the engine had commanded go back to the board.
                if (commandedBefore) ReleaseChannel(surface!, ch);
                states[id] = baseState with { BlockReason = ChipsOwnBlock(ch) };
                continue;
            }

            var reason = ChipsOwnBlock(ch) ?? PairGate(ch).Item1 ?? ch.Unreadable;
            if (reason is null && _overridden.TryGetValue(id, out var overridden)) reason = overridden;
            if (reason is null && (readingsLost || !limitCanSee)) reason = "limit_temp_unavailable";
            if (reason is null && !(config.DrivenChannels ?? []).Contains(id) && !_appliedThisRun.Contains(id))
            {
                reason = "saved_not_applied";
                if (_savedNotApplied.Add(id))
                    _logger.LogInformation("{Channel}: its saved setting has not been driven since it was saved; the fan stays with the board until the setting is put in force", id);
            }
            else
            {
                _savedNotApplied.Remove(id);
            }
            if (reason != null)
            {
                ReleaseChannel(surface!, ch);
                states[id] = baseState with { ConfiguredMode = mode, BlockReason = reason };
                continue;
            }

            // The temperature the channel's source picks; three missed reads hand it back.
            var source = ResolveSource(configured, temps);
            var curveState = CurveStateFor(id);
            if (FanChannelModes.IsTemperatureDriven(mode) && source.TempC is null && !emergency)
            {
                int missed;
                lock (_stateLock) missed = Bump(_missedTempReads, id);
                if (missed >= MaxMissedTempReads || curveState.LastCommandedDuty is not double held)
                {
                    ReleaseChannel(surface!, ch);
                    states[id] = baseState with
                    {
                        ConfiguredMode = mode,
                        BlockReason = "no_temperature",
                        SourcesUnavailable = source.Unavailable,
                    };
                    continue;
                }
                // A missed read or two keeps the duty already written.
                states[id] = baseState with
                {
                    ConfiguredMode = mode,
                    ActiveMode = mode,
                    TargetDutyPercent = (int)Math.Round(held),
                    Behaviour = "holding",
                    SourcesUnavailable = source.Unavailable,
                    StopFloorPercent = curveState.StopFloorPercent,
                };
                continue;
            }
            lock (_stateLock) _missedTempReads.Remove(id);

            // The previous write, read back.
            var lastDuty = commandedBefore && curveState.LastCommandedDuty is double last ? (int?)(int)Math.Round(last) : null;
            var check = _verifier.Observe(ch, lastDuty, curveState.SpinUpStartedAt is not null);
            if (check.Verdict == FanWriteVerdict.Overridden)
            {
                _overridden[id] = "board_override";
                _logger.LogWarning("{Channel} does not hold what is written to it (chip reports {Measured}%, manual on chip {Manual}); it stays with the board until its setting changes",
                    id, ch.MeasuredDutyPercent?.ToString() ?? "-", ch.ManualOnChip?.ToString() ?? "unknown");
                ReleaseChannel(surface!, ch);
                states[id] = baseState with { ConfiguredMode = mode, BlockReason = "board_override" };
                continue;
            }

            // The duty: a Sync channel takes its leader's driven value, or its own.
            int? syncTarget = null;
            if (mode == FanChannelMode.Sync)
                syncTarget = LeaderTarget(configured, configById, states)
                    ?? (curveState.LastCommandedDuty is double own ? (int)Math.Round(own) : null);
            var kickBefore = curveState.SpinUpStartedAt;
            var raiseBefore = curveState.RaiseStartedAt;
            var stallBefore = curveState.StallDuty;
            var stopFloorBefore = curveState.StopFloorPercent;
            var commandedDuty = curveState.LastCommandedDuty;
            var decision = FanCurve.Evaluate(configured, curveState, source.TempC, ch.Rpm,
                floors[id].Percent, emergency, at, syncTarget);
            LogStallSteps(ch, curveState, kickBefore, raiseBefore, stallBefore, stopFloorBefore, commandedDuty,
                configured.SpinUpMilliseconds);

            // A tach that keeps not answering the duty's steps is not this header's fan.
            var follows = _follower.Observe(id, lastDuty, ch.Rpm, at,
                emergency || decision.SpinUpActive || decision.RaiseActive);
            if (follows == FanFollowVerdict.Refuted)
            {
                _overridden[id] = "tach_not_following";
                _logger.LogWarning("{Channel}: its speed reading has not followed {Misses} duty steps; the fan stays with the board until its setting changes",
                    id, FanTachFollower.MaxMisses);
                ReleaseChannel(surface!, ch);
                states[id] = baseState with { ConfiguredMode = mode, BlockReason = "tach_not_following" };
                continue;
            }

            _watchdog.Arm();
            bool reassert;
            lock (_stateLock) reassert = _reassert.Remove(id);
            var result = surface!.SetDuty(id, decision.DutyPercent, reassert);
            if (!result.Ok)
            {
                _logger.LogWarning("{Channel}: writing {Duty} % was refused ({Reason}); the fan goes back to the board",
                    id, decision.DutyPercent, result.FailureReason);
                ReleaseChannel(surface, ch, force: true);
                states[id] = baseState with { ConfiguredMode = mode, BlockReason = "write_refused" };
                continue;
            }
            lock (_stateLock)
            {
                _commanded.Add(id);
                _takenThisRun.Add(id);
            }
            states[id] = baseState with
            {
                ConfiguredMode = mode,
                ActiveMode = mode,
                TargetDutyPercent = decision.DutyPercent,
                CurveDutyPercent = decision.CurveDutyPercent,
                Behaviour = BehaviourOf(mode, emergency, decision),
                EmergencyOverride = emergency,
                DrivingTempC = source.TempC,
                FollowingSource = source.Following,
                SourcesUnavailable = source.Unavailable,
                Stalled = check.Stalled,
                StopFloorPercent = curveState.StopFloorPercent,
            };
        }

        // 9. Say what changed, keep the learnt floors, mark the driven settings, publish.
        var ordered = channels.Select(c => states[c.ChannelId]).ToArray();
        AnnounceEmergency(ordered);
        LogLimitBlind(ordered, limitCanSee);
        PersistStopFloors(machine);
        config = RecordDriven(config, ordered);
        var driving = ordered.Any(s => s.ActiveMode != FanChannelMode.Auto);
        if (driving && !_driving)
            _logger.LogInformation("fan control driving {Channels}", string.Join(", ", ordered.Where(s => s.ActiveMode != FanChannelMode.Auto).Select(s => s.ChannelId)));
        _driving = driving;
        PublishBlockedStatus(config, caps, machine, familyControllable, pairing, licensed, null, channels, temps, chips, states);
    }
}
