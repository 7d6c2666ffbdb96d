/*
 * Checks a fan control configuration and returns the first problem it finds as a Said receipt,
 * with a message key, English text and values, or null when the configuration is fit. ValidateSaid
 * checks the version and the channel list, then each channel through ValidateChannel and
 * ValidateSourceIds, then the follow links between channels, and last the calibrations through
 * ValidateCalibrations, ValidateCalibrationEntry and ValidateCalibration. A problem found inside a
 * channel or calibration is wrapped in an outer receipt that names the channel and carries the
 * inner one as "problem". WithoutBadCalibrations reuses the per-entry check to drop damaged
 * calibrations, then runs the whole validation again on the copy.
 */
using Lanverel.SensorService.Fans.Calibration;

namespace Lanverel.SensorService.Fans.Control;

/// <summary>
/// Turns a fan control configuration away at the door when it is nonsense, and
/// says why.
/// <para>Everything here is a pure function of the configuration.</para>
/// </summary>
internal static class FanControlConfigValidator
{
    /// <summary>Most fans one computer is believed to have.</summary>
    internal const int MaxChannels = 32;

    /// <summary>The fewest points a curve can have.</summary>
    internal const int MinCurvePoints = 2;

    /// <summary>The most points a curve may hold.</summary>
    internal const int MaxCurvePoints = 8;

    /// <summary>Coldest a point on a curve may be.</summary>
    internal const double MinCurveTempC = 20;

    /// <summary>Hottest a point on a curve may be.</summary>
    internal const double MaxCurveTempC = 100;

    /// <summary>Widest hysteresis a channel may have.</summary>
    internal const double MaxHysteresisC = 10;

    /// <summary>Slowest a fan is allowed to rise.</summary>
    internal const double MinRampPercentPerSecond = 1;

    /// <summary>Fastest a fan is allowed to change its speed.</summary>
    internal const double MaxRampPercentPerSecond = 50;

    /// <summary>Longest the writes may be paused to start a fan turning.</summary>
    internal const int MaxSpinUpMilliseconds = 5000;

    /// <summary>Longest a temperature is averaged over.</summary>
    internal const double MaxSmoothingSeconds = 30;

    /// <summary>Most temperatures one curve follows.</summary>
    internal const int MaxSourceIds = 8;

    /// <summary>Longest a source id may be.</summary>
    internal const int MaxSourceIdLength = 96;

    /// <summary>Longest a followed fan's id or a speed reading's id may be.</summary>
    internal const int MaxLeaderIdLength = 128;

    /// <summary>Most points a calibration's table may hold.</summary>
    internal const int MaxCalibrationPoints = 120;

    /// <summary>Most speed a calibration's table row may record.</summary>
    internal const int MaxCalibrationRpm = 30000;

    public static string? Validate(FanControlConfig config)
    {
        // Only the English text of the receipt is returned, so a null result still means the
        // configuration is fit.
        return ValidateSaid(config)?.En;
    }

    /// <summary>
    /// What is wrong with this configuration, the receipt and all — or nothing,
    /// when it is fit to drive a fan. The receipt is flat, so a nested one (the
    /// point inside a curve) is reached by holding the outer one <c>.With(…)</c>ed.
    /// </summary>
    public static Said? ValidateSaid(FanControlConfig config)
    {
        // The version is checked before anything else, so a configuration of another version is
        // refused without any of its channels being looked at.
        if (config.Version != 1)
        {
            return new Said("fans.service.config.version", $"config version {config.Version} is not {1}")
                .With("version", config.Version)
                .With("current", 1);
        }

        // A missing list is refused, but an empty one passes: its loops do nothing and validation
        // goes straight on to the calibrations.
        var channels = config.Channels;
        if (channels is null)
        {
            return new Said("fans.service.config.noChannels", "the channel list is missing");
        }

        // The count is checked before the loop, so an oversized list is refused without any of its
        // channels being looked at.
        if (channels.Length > MaxChannels)
        {
            return new Said("fans.service.config.tooManyChannels", $"{channels.Length} channels is more than {MaxChannels}")
                .With("count", channels.Length)
                .With("max", MaxChannels);
        }

        // Ordinal comparison, so ids that differ only in letter case count as two different
        // channels.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Each channel is checked for null, then for a blank id, then for a repeated id, then in
        // full; the first failure ends validation and later channels are not reached.
        foreach (var channel in channels)
        {
            if (channel is null)
            {
                return new Said("fans.service.config.emptyChannel", "a channel entry is empty");
            }

            if (string.IsNullOrWhiteSpace(channel.ChannelId))
            {
                return new Said("fans.service.config.noChannelId", "a channel has no id");
            }

            // Add returns false when the id is already in the set, which is how a repeated id is
            // caught.
            if (!seen.Add(channel.ChannelId))
            {
                return new Said("fans.service.config.channelTwice", "channel " + channel.ChannelId + " appears twice")
                    .With("channel", channel.ChannelId);
            }

            var problem = ValidateChannel(channel);
            if (problem is not null)
            {
                // The English text is the inner text prefixed with the channel id, and the inner
                // receipt rides along under "problem" so its own min and max values stay usable.
                return new Said("fans.service.config.channel", "channel " + channel.ChannelId + ": " + problem.En)
                    .With("channel", channel.ChannelId)
                    // Never again a line of prose for a client to cut apart: the
                    // receipt inside, its number still answering to {min} and {max}.
                    .With("problem", problem);
            }
        }

        // ToDictionary throws on a null or repeated key; it is safe here only because the loop
        // above has already refused both, so it must stay after that loop.
        var known = channels.ToDictionary(c => c.ChannelId, StringComparer.Ordinal);

        // A fan that follows may not also be followed. Chains and loops are
        // refused together: nothing is left to be in charge of either one.
        foreach (var channel in channels)
        {
            // Only following channels that name a leader are examined; a leader id that names no
            // listed channel passes this check.
            if (channel.Mode != FanChannelMode.Sync || channel.LeaderChannelId is null)
            {
                continue;
            }

            // For example, A follows B and B follows C: B is Sync, so A is refused. A loop where A
            // follows B and B follows A is refused the same way, at whichever of the two comes
            // first.
            if (known.TryGetValue(channel.LeaderChannelId, out var leader) && leader.Mode == FanChannelMode.Sync)
            {
                return new Said("fans.service.config.followsFollower", "channel " + channel.ChannelId + ": the fan it follows is itself following another fan")
                    .With("channel", channel.ChannelId);
            }
        }

        // Calibrations are only looked at once every channel has passed.
        return ValidateCalibrations(config);
    }

    /// <summary>
    /// The calibrations are wrong, if any one is. What is checked here is that
    /// each is about the channel it is filed under, says a sane thing, and is
    /// said once.
    /// </summary>
    private static Said? ValidateCalibrations(FanControlConfig config)
    {
        // A missing calibration list is treated as an empty one, which passes.
        var calibrations = config.Calibrations ?? Array.Empty<FanChannelCalibration>();

        // There is at most one calibration per channel, so the channel limit also caps the number
        // of calibrations.
        if (calibrations.Length > MaxChannels)
        {
            return new Said("fans.service.config.tooManyCalibrations", $"{calibrations.Length} calibrations is more than {MaxChannels}")
                .With("count", calibrations.Length)
                .With("max", MaxChannels);
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Each entry is validated before its ChannelId goes into the set, so a null entry or a
        // blank id is reported before any duplicate check could touch it.
        foreach (var entry in calibrations)
        {
            var problem = ValidateCalibrationEntry(entry);
            if (problem is not null)
            {
                return problem;
            }

            // Two entries for the same channel are refused even if each is fit on its own.
            if (!seen.Add(entry.ChannelId))
            {
                return new Said("fans.service.config.calibrationTwice", "calibration for " + entry.ChannelId + " appears twice")
                    .With("channel", entry.ChannelId);
            }
        }

        return null;
    }

    /// <summary>
    /// What is wrong with one calibration entry, or null when it is fit.
    /// </summary>
    private static Said? ValidateCalibrationEntry(FanChannelCalibration e)
    {
        // An entry needs at least one of Result and Replaced; each that is present must be fit and
        // must name the same channel as the entry.
        if (e is null)
        {
            return new Said("fans.service.config.emptyCalibration", "a calibration entry is empty");
        }

        if (string.IsNullOrWhiteSpace(e.ChannelId))
        {
            return new Said("fans.service.config.calibrationNoChannel", "a calibration has no channel");
        }

        if (e.Result is null && e.Replaced is null)
        {
            return new Said("fans.service.config.calibrationHoldsNothing", "calibration for " + e.ChannelId + " holds nothing")
                .With("channel", e.ChannelId);
        }

        // Result is checked before Replaced, so when both are damaged only the Result problem is
        // reported.
        if (e.Result is { } result)
        {
            var problem = ValidateCalibration(result, e.ChannelId);
            if (problem is not null)
            {
                return new Said("fans.service.config.calibration", "calibration for " + e.ChannelId + ": " + problem.En)
                    .With("channel", e.ChannelId)
                    // Never again a line of prose for a client to cut apart: the
                    // receipt inside, its number still answering to {min} and {max}.
                    .With("problem", problem);
            }
        }

        if (e.Replaced is { } replaced)
        {
            var problem = ValidateCalibration(replaced, e.ChannelId);
            if (problem is not null)
            {
                // This uses its own key so a client can tell a damaged replaced result from a
                // damaged current one.
                return new Said("fans.service.config.calibrationReplaced", "calibration for " + e.ChannelId + ", the replaced result: " + problem.En)
                    .With("channel", e.ChannelId)
                    .With("problem", problem);
            }
        }

        return null;
    }

    /// <summary>
    /// The configuration with any calibration entry that is damaged set aside, and
    /// which were — or null, when every entry is fit already or when the
    /// configuration is still not fit without them.
    /// </summary>
    public static FanControlConfig? WithoutBadCalibrations(FanControlConfig config, out List<(string, Said)> setAside)
    {
        // setAside is always a list, never null, even when the method returns null.
        setAside = new List<(string, Said)>();
        var calibrations = config.Calibrations;
        // With no calibrations there is nothing to set aside, so the caller gets null.
        if (calibrations is null || calibrations.Length == 0)
        {
            return null;
        }

        var good = new List<FanChannelCalibration>();
        foreach (var entry in calibrations)
        {
            var problem = ValidateCalibrationEntry(entry);
            if (problem is not null)
            {
                // A null entry has no channel, so it is recorded with an empty id next to its
                // problem.
                setAside.Add((entry?.ChannelId ?? "", problem));
            }
            else
            {
                // The null-forgiving operator holds because ValidateCalibrationEntry returns a
                // problem for a null entry, and such entries never reach this branch.
                good.Add(entry!);
            }
        }

        // When every entry passes, null tells the caller that the configuration needs no
        // stripping.
        if (setAside.Count == 0)
        {
            return null;
        }

        // The with expression makes a copy with only the calibration list replaced; the config
        // passed in is left unchanged.
        var stripped = config with { Calibrations = good.ToArray() };
        // The whole copy is validated again, so a channel problem, or two fit entries for the same
        // channel (which the per-entry check does not catch), still ends in null.
        return ValidateSaid(stripped) is null ? stripped : null;
    }

    /// <summary>
    /// Whether one calibration says a sane thing — about the channel it is filed
    /// under, with a machine and sane duties and speeds.
    /// </summary>
    private static Said? ValidateCalibration(FanCalibration c, string channelId)
    {
        // The calibration must name the channel of the entry it is filed under, compared with
        // ordinal string equality.
        if (c.ChannelId != channelId)
        {
            return new Said("fans.service.config.resultOtherChannel", "the result names another channel");
        }

        // The speed reading's id must be non-blank and at most MaxLeaderIdLength characters long.
        if (string.IsNullOrWhiteSpace(c.TachId) || c.TachId.Length > MaxLeaderIdLength)
        {
            return new Said("fans.service.config.resultTachId", "the speed reading's id");
        }

        if (c.Machine is null || c.Machine.Chips is null)
        {
            return new Said("fans.service.config.resultNoMachine", "no machine");
        }

        // Hold must be a percentage; the stop point, if there is one, must then lie strictly below
        // it.
        if (!IsPercent(c.HoldDutyPercent))
        {
            return new Said("fans.service.config.holdRange", "the hold point is outside 0 to 100%");
        }

        // For example, with hold 30 a stop of 29 passes and a stop of 30 is refused. With hold 0
        // every stop is refused, since a stop is never below 0.
        if (c.StopDutyPercent is { } stop)
        {
            if (!IsPercent(stop) || stop >= c.HoldDutyPercent)
            {
                return new Said("fans.service.config.stopAboveHold", "the stop point is not under the hold point");
            }
        }

        // The start point is only range-checked; nothing here orders it against hold or stop.
        if (c.StartDutyPercent is { } start && !IsPercent(start))
        {
            return new Said("fans.service.config.startRange", "the start point is outside 0 to 100%");
        }

        // A fan held at the floor may carry neither a stop nor a start point, not even one of
        // them.
        if (c.HeldAtFloor && (c.StopDutyPercent is not null || c.StartDutyPercent is not null))
        {
            return new Said("fans.service.config.floorStopStart", "a fan held at the floor has no stop or start point");
        }

        // A missing table counts as empty, and an empty table passes.
        var table = c.Table ?? Array.Empty<FanCalibrationPoint>();
        if (table.Length > MaxCalibrationPoints)
        {
            return new Said("fans.service.config.tableRows", $"the table has more than {MaxCalibrationPoints} rows")
                .With("max", MaxCalibrationPoints);
        }

        // Rows may come in any order and their speeds may repeat; only the duties must all differ.
        var seenDuty = new HashSet<int>();
        foreach (var p in table)
        {
            if (p is null)
            {
                return new Said("fans.service.config.tableRowEmpty", "a table row is empty");
            }

            if (!IsPercent(p.DutyPercent))
            {
                return new Said("fans.service.config.tableRowDuty", "a table row's duty is outside 0 to 100%");
            }

            // A speed of 0 rpm is allowed, and so is exactly MaxCalibrationRpm.
            if (p.Rpm < 0 || p.Rpm > MaxCalibrationRpm)
            {
                return new Said("fans.service.config.tableRowSpeed", $"a table row's speed is outside 0 to {MaxCalibrationRpm} rpm")
                    .With("max", MaxCalibrationRpm);
            }

            if (!seenDuty.Add(p.DutyPercent))
            {
                return new Said("fans.service.config.tableRowTwice", "a table row's duty appears twice");
            }
        }

        return null;
    }

    /// <summary>Why this channel would drive a fan wrongly, or null when it would not.</summary>
    private static Said? ValidateChannel(FanChannelConfig c)
    {
        // IsDefined refuses any value cast from a number outside the enum, such as a stored 99.
        if (!Enum.IsDefined(c.Mode))
        {
            return new Said("fans.service.config.mode", $"mode {(int)c.Mode} is not defined")
                .With("mode", (int)c.Mode);
        }

        if (!Enum.IsDefined(c.TempSource))
        {
            return new Said("fans.service.config.tempSource", $"temperature source {(int)c.TempSource} is not defined")
                .With("source", (int)c.TempSource);
        }

        if (!Enum.IsDefined(c.SourceCombine))
        {
            return new Said("fans.service.config.combine", $"source combination {(int)c.SourceCombine} is not defined")
                .With("combine", (int)c.SourceCombine);
        }

        // The sensor list is checked before the numeric fields, so a bad sensor id is reported
        // even when a duty is also out of range.
        if (ValidateSourceIds(c) is { } sourcesProblem)
        {
            return sourcesProblem;
        }

        // These fields are checked whatever the mode, so values a mode does not use, such as the
        // trigger's, must still be in range.
        if (!IsPercent(c.ManualDutyPercent))
        {
            return new Said("fans.service.config.fixedDuty", "fixed duty is outside 0 to 100%");
        }

        if (!IsPercent(c.SpinUpDutyPercent))
        {
            return new Said("fans.service.config.spinUpDuty", "spin-up duty is outside 0 to 100%");
        }

        // Both ends are inclusive: 0 and 5000 ms pass, and -1 and 5001 are refused.
        if (c.SpinUpMilliseconds is < 0 or > MaxSpinUpMilliseconds)
        {
            return new Said("fans.service.config.spinUpTime", $"spin-up time is outside 0 to {MaxSpinUpMilliseconds} ms")
                .With("max", MaxSpinUpMilliseconds);
        }

        // InRange compares with >= and <=, so a NaN value fails both comparisons and is refused.
        if (!InRange(c.HysteresisC, 0, MaxHysteresisC))
        {
            return new Said("fans.service.config.hysteresis", $"hysteresis is outside 0 to {MaxHysteresisC}°C")
                .With("max", MaxHysteresisC);
        }

        // The rising ramp must be at least 1% per second, while the falling ramp below may be 0.
        if (!InRange(c.MaxRampPercentPerSecond, MinRampPercentPerSecond, MaxRampPercentPerSecond))
        {
            return new Said("fans.service.config.ramp", $"ramp is outside {MinRampPercentPerSecond} to {MaxRampPercentPerSecond}% per second")
                .With("min", MinRampPercentPerSecond)
                .With("max", MaxRampPercentPerSecond);
        }

        if (!InRange(c.MaxRampDownPercentPerSecond, 0, MaxRampPercentPerSecond))
        {
            return new Said("fans.service.config.rampDown", $"falling ramp is outside 0 to {MaxRampPercentPerSecond}% per second")
                .With("max", MaxRampPercentPerSecond);
        }

        if (!InRange(c.TemperatureSmoothingSeconds, 0, MaxSmoothingSeconds))
        {
            return new Said("fans.service.config.smoothing", $"temperature smoothing is outside 0 to {MaxSmoothingSeconds} s")
                .With("max", MaxSmoothingSeconds);
        }

        // The trigger steps the fan to one speed or the other, and holds it there
        // until the temperature crosses back, so its off point must lie below its
        // on point.
        if (!InRange(c.TriggerOnC, MinCurveTempC, MaxCurveTempC))
        {
            // OutsideTemperatures attaches the curve's temperature range as min and max for the
            // client.
            return OutsideTemperatures(new Said("fans.service.config.triggerOn", $"the trigger's on temperature is outside {MinCurveTempC} to {MaxCurveTempC}°C"));
        }

        if (!InRange(c.TriggerOffC, MinCurveTempC, MaxCurveTempC))
        {
            return OutsideTemperatures(new Said("fans.service.config.triggerOff", $"the trigger's off temperature is outside {MinCurveTempC} to {MaxCurveTempC}°C"));
        }

        // Written as a negated less-than, so equal temperatures are refused: off 60 with on 60
        // fails, off 55 with on 60 passes.
        if (!(c.TriggerOffC < c.TriggerOnC))
        {
            return new Said("fans.service.config.triggerOrder", "the trigger's off temperature must be below its on temperature");
        }

        if (!IsPercent(c.IdleDutyPercent))
        {
            return new Said("fans.service.config.triggerIdle", "the trigger's idle speed is outside 0 to 100%");
        }

        if (!IsPercent(c.LoadDutyPercent))
        {
            return new Said("fans.service.config.triggerLoad", "the trigger's load speed is outside 0 to 100%");
        }

        // A load speed equal to the idle speed is allowed.
        if (c.LoadDutyPercent < c.IdleDutyPercent)
        {
            return new Said("fans.service.config.triggerLoadBelowIdle", "the trigger's load speed is below its idle speed");
        }

        if (!InRange(c.TargetTempC, MinCurveTempC, MaxCurveTempC))
        {
            return OutsideTemperatures(new Said("fans.service.config.target", $"the target temperature is outside {MinCurveTempC} to {MaxCurveTempC}°C"));
        }

        // A following channel must name a leader, and not itself; the check that the leader is not
        // itself following is done later, across the whole list.
        if (c.Mode == FanChannelMode.Sync)
        {
            if (string.IsNullOrWhiteSpace(c.LeaderChannelId))
            {
                return new Said("fans.service.config.followNone", "a following fan needs a fan to follow");
            }

            if (c.LeaderChannelId == c.ChannelId)
            {
                return new Said("fans.service.config.followSelf", "a fan cannot follow itself");
            }
        }

        // The length limit on the leader id applies in every mode, not only to following channels.
        var leader = c.LeaderChannelId;
        if (leader is { } l && l.Length > MaxLeaderIdLength)
        {
            return new Said("fans.service.config.followIdLong", "the followed fan's id is too long");
        }

        // A missing point list counts as empty; the minimum applies only to Curve mode, while the
        // maximum below applies in every mode.
        var points = c.Points ?? Array.Empty<FanCurvePoint>();
        if (c.Mode == FanChannelMode.Curve && points.Length < MinCurvePoints)
        {
            return new Said("fans.service.config.curveTooFew", $"a curve needs at least {MinCurvePoints} points")
                .With("min", MinCurvePoints);
        }

        if (points.Length > MaxCurvePoints)
        {
            return new Said("fans.service.config.curveTooMany", $"a curve has at most {MaxCurvePoints} points")
                .With("max", MaxCurvePoints);
        }

        // Each point is checked on its own; their order and any repeated temperatures are not
        // checked here.
        foreach (var point in points)
        {
            if (point is null)
            {
                return new Said("fans.service.config.pointEmpty", "a curve point is empty");
            }

            if (!InRange(point.TempC, MinCurveTempC, MaxCurveTempC))
            {
                return OutsideTemperatures(new Said("fans.service.config.pointTemp", $"a curve point's temperature is outside {MinCurveTempC} to {MaxCurveTempC}°C"));
            }

            if (!IsPercent(point.DutyPercent))
            {
                return new Said("fans.service.config.pointDuty", "a curve point's duty is outside 0 to 100%");
            }
        }

        return null;
    }

    /// <summary>The receipt with the curve's temperature range attached.</summary>
    private static Said OutsideTemperatures(Said said)
    {
        // The shared curve limits are attached under the same names that the message text uses.
        return said
            .With("min", MinCurveTempC)
            .With("max", MaxCurveTempC);
    }

    /// <summary>
    /// Checks a channel's sensor list: it must be non-empty when the source is Sensors, hold at
    /// most MaxSourceIds ids, and each id must be well formed, name a temperature and appear only
    /// once.
    /// </summary>
    private static Said? ValidateSourceIds(FanChannelConfig c)
    {
        var ids = c.SourceIds ?? Array.Empty<string>();

        // Only a Sensors source needs ids, but ids given with any other source are still checked
        // below.
        if (c.TempSource == FanTempSource.Sensors && ids.Length == 0)
        {
            return new Said("fans.service.config.sensorsNone", "a sensors curve needs at least one sensor");
        }

        if (ids.Length > MaxSourceIds)
        {
            return new Said("fans.service.config.sensorsTooMany", $"a curve follows at most {MaxSourceIds} sensors")
                .With("max", MaxSourceIds);
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in ids)
        {
            // Empty ids are caught here; an id made only of spaces gets past this check and fails
            // the shape check below.
            if (id is null || id.Length == 0)
            {
                return new Said("fans.service.config.sensorIdEmpty", "a sensor id is empty");
            }

            if (id.Length > MaxSourceIdLength)
            {
                return new Said("fans.service.config.sensorIdLong", "a sensor id is too long");
            }

            // The id must be a segment of lowercase letters or digits, followed by at least one
            // dot and a segment that may also hold dashes, with nothing else before or after.
            if (!SourceIdShape.IsMatch(id))
            {
                return new Said("fans.service.config.sensorIdShape", "sensor id '" + id + "' is not a sensor id")
                    .With("id", id);
            }

            // Only an id with a temperature segment is a temperature.
            if (!id.Split('.').Contains("temperature", StringComparer.Ordinal))
            {
                // Segments are compared whole, so "a.temperature.b" passes while "a.temperatures"
                // is refused.
                return new Said("fans.service.config.sensorNotTemperature", "sensor '" + id + "' is not a temperature")
                    .With("id", id);
            }

            // The duplicate check comes last, so a repeated id that is also malformed is reported
            // as malformed.
            if (!seen.Add(id))
            {
                return new Said("fans.service.config.sensorTwice", "sensor " + id + " appears twice")
                    .With("id", id);
            }
        }

        return null;
    }

    /// <summary>A dashboard id: reading segments of letters, digits and dashes.</summary>
    private static readonly System.Text.RegularExpressions.Regex SourceIdShape = new(@"^[a-z0-9]+(\.[a-z0-9-]+)+$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>Whether a percentage is one that exists.</summary>
    private static bool IsPercent(int v)
    {
        // Both ends are inclusive, so 0 and 100 are valid percentages.
        return v >= 0 && v <= 100;
    }

    /// <summary>Whether a reading is a number at all, and within a range.</summary>
    private static bool InRange(double v, double min, double max)
    {
        // Both bounds are inclusive, and a NaN value is always refused because every comparison
        // with it is false.
        return v >= min && v <= max;
    }
}
