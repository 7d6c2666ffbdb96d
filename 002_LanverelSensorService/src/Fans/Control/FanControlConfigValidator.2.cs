/*
 * Checks a parsed fan-control configuration and returns the first reason to refuse it as a short
 * message, or null when every check passes. Validate checks the version and the channel list, runs
 * each channel through ValidateChannel (which calls ValidateSourceIds), makes a second pass over
 * the channels for chains of following fans, and then hands off to ValidateCalibrations, which
 * runs each stored result through ValidateCalibration. Each method returns at its first failure,
 * so a file with several faults reports only one. Outer methods add the channel id to the inner
 * message. The constants and the compiled sensor-id pattern are the only shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Lanverel.SensorService.Fans.Calibration;

namespace Lanverel.SensorService.Fans.Control
{
    /// <summary>
    /// Refuses a fan-control file the service should not run from.
    /// </summary>
    internal static class FanControlConfigValidator
    {
        /// <summary>Most channels one file may name.</summary>
        internal const int MaxChannels = 32;

        /// <summary>Fewest points a case fan's curve may hold. A curve
        /// is an interpolation across points, so one point is not a
        /// curve.</summary>
        internal const int MinCurvePoints = 2;

        /// <summary>Most curve points one channel may hold.</summary>
        internal const int MaxCurvePoints = 8;

        /// <summary>Coldest a curve point may go.</summary>
        internal const double MinCurveTempC = 20;

        /// <summary>Hottest a curve point may go.</summary>
        internal const double MaxCurveTempC = 100;

        /// <summary>Widest the dead band between speeding up and
        /// slowing down a channel's temperature may be.</summary>
        internal const double MaxHysteresisC = 10;

        /// <summary>Slowest a fan may be set to speed up: one percent
        /// a second, a hundred seconds from stopped to full power.</summary>
        internal const double MinRampPercentPerSecond = 1;

        /// <summary>Quickest a fan may change speed, 50% a second,
        /// which is 0 percent to full power in two seconds.
        /// </summary>
        internal const double MaxRampPercentPerSecond = 50;

        /// <summary>Longest the spin-up may run, in
        /// milliseconds: five seconds.</summary>
        internal const int MaxSpinUpMilliseconds = 5000;

        /// <summary>Longest the temperature sample may be averaged
        /// over, in seconds.</summary>
        internal const double MaxSmoothingSeconds = 30;

        /// <summary>Most sensors a curve may follow.</summary>
        internal const int MaxSourceIds = 8;

        /// <summary>Longest one sensor id may be.</summary>
        internal const int MaxSourceIdLength = 96;

        /// <summary>Longest the id of the fan one fan may follow, and
        /// of the speed reading a calibration names.</summary>
        internal const int MaxLeaderIdLength = 128;

        /// <summary>
        /// Most rows a calibration's table may hold.
        /// </summary>
        internal const int MaxCalibrationPoints = 120;

        /// <summary>
        /// Highest speed a calibration table row may show, in rpm.
        /// </summary>
        internal const int MaxCalibrationRpm = 30_000;

        /// <summary>Why a file must be ignored, or null if it is fit
        /// to run.
        /// </summary>
        public static string? Validate(FanControlConfig config)
        {
            // Any version other than exactly 1, higher or lower, is refused before the rest of the
            // file is read.
            if (config.Version != 1)
            {
                return $"config version {config.Version} is not 1";
            }
            if (config.Channels == null)
            {
                return "the channel list is missing";
            }
            FanChannelConfig[] channels = config.Channels;
            // The count is checked before the loop, so an oversized list is refused without
            // walking its entries.
            if (channels.Length > MaxChannels)
            {
                return $"{channels.Length} channels is more than {MaxChannels}";
            }
            // The comparison is ordinal, so ids that differ only in case, such as "Fan1" and
            // "fan1", count as two separate channels.
            HashSet<string> seenChannels = new HashSet<string>(StringComparer.Ordinal);
            foreach (FanChannelConfig c in channels)
            {
                // The null check must come before ChannelId is read. The blank-id check must come
                // before the id is added to the set.
                if (c == null)
                {
                    return "a channel entry is empty";
                }
                if (string.IsNullOrWhiteSpace(c.ChannelId))
                {
                    return "a channel has no id";
                }
                // Add returns false on the second occurrence, so the repeated id is reported. Its
                // first occurrence has already passed ValidateChannel.
                if (!seenChannels.Add(c.ChannelId))
                {
                    return "channel " + c.ChannelId + " appears twice";
                }
                // The inner reason gets the id as a prefix, for example "channel fan1: spin-up
                // duty is outside 0 to 100".
                string? reason = ValidateChannel(c);
                if (reason != null)
                {
                    return "channel " + c.ChannelId + ": " + reason;
                }
            }
            // ToDictionary would throw on a null or duplicate key. The first loop has already
            // refused both, so this line must stay after it.
            Dictionary<string, FanChannelConfig> byId = channels.ToDictionary(c => c.ChannelId, StringComparer.Ordinal);
            foreach (FanChannelConfig c in channels)
            {
                // A Sync channel whose leader is also Sync is refused. With A following B and B
                // following C, A is refused. A leader id that names no channel in the file is not
                // refused here. Self-following was already caught in ValidateChannel.
                if (c.Mode == FanChannelMode.Sync && c.LeaderChannelId != null && byId.TryGetValue(c.LeaderChannelId, out FanChannelConfig leader) && leader.Mode == FanChannelMode.Sync)
                {
                    return "channel " + c.ChannelId + ": the fan it follows is itself following another fan";
                }
            }
            // Calibrations are checked only after every channel passes. A calibration's channel id
            // is not required to match a configured channel.
            return ValidateCalibrations(config);
        }

        /// <summary>
        /// The first thing wrong with a file's calibrations, or null.
        /// </summary>
        private static string? ValidateCalibrations(FanControlConfig config)
        {
            // A missing calibration list is treated as empty and passes.
            FanChannelCalibration[] calibrations = config.Calibrations ?? Array.Empty<FanChannelCalibration>();
            if (calibrations.Length > MaxChannels)
            {
                return $"{calibrations.Length} calibrations is more than {MaxChannels}";
            }
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (FanChannelCalibration c in calibrations)
            {
                if (c == null)
                {
                    return "a calibration entry is empty";
                }
                if (string.IsNullOrWhiteSpace(c.ChannelId))
                {
                    return "a calibration has no channel";
                }
                if (!seen.Add(c.ChannelId))
                {
                    return "calibration for " + c.ChannelId + " appears twice";
                }
                // An entry must hold a current Result, a Replaced one, or both. Each one present
                // is checked against the entry's own channel id.
                if (c.Result == null && c.Replaced == null)
                {
                    return "calibration for " + c.ChannelId + " holds nothing";
                }
                if (c.Result != null)
                {
                    string? reason = ValidateCalibration(c.Result, c.ChannelId);
                    if (reason != null)
                    {
                        return "calibration for " + c.ChannelId + ": " + reason;
                    }
                }
                // When only the replaced result is wrong, the message says so, which tells the two
                // failures apart.
                if (c.Replaced != null)
                {
                    string? reason = ValidateCalibration(c.Replaced, c.ChannelId);
                    if (reason != null)
                    {
                        return "calibration for " + c.ChannelId + ", the replaced result: " + reason;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// One measured result, or the reason to refuse it.
        /// </summary>
        private static string? ValidateCalibration(FanCalibration c, string channelId)
        {
            // Plain string equality, which is ordinal, so the inner result must name the entry's
            // channel with the same case.
            if (c.ChannelId != channelId)
            {
                return "the result names another channel";
            }
            // The speed reading's id must be non-blank and at most 128 characters long.
            if (string.IsNullOrWhiteSpace(c.TachId) || c.TachId.Length > MaxLeaderIdLength)
            {
                return "the speed reading's id";
            }
            // Only the presence of the machine and its Chips list is checked. The chips themselves
            // are not inspected.
            if (c.Machine == null || c.Machine.Chips == null)
            {
                return "no machine";
            }
            if (!IsPercent(c.HoldDutyPercent))
            {
                return "the hold point is outside 0 to 100";
            }
            // When a stop point is given, it must be strictly below the hold point. With hold 30,
            // stop 30 is refused and stop 29 passes.
            if (c.StopDutyPercent.HasValue)
            {
                int stop = c.StopDutyPercent.Value;
                if (!IsPercent(stop) || stop >= c.HoldDutyPercent)
                {
                    return "the stop point is not under the hold point";
                }
            }
            // The start point is only range-checked. It is not compared with the hold or stop
            // point.
            if (c.StartDutyPercent.HasValue)
            {
                int start = c.StartDutyPercent.Value;
                if (!IsPercent(start))
                {
                    return "the start point is outside 0 to 100";
                }
            }
            // A fan held at the floor may carry neither a stop value nor a start value.
            if (c.HeldAtFloor && (c.StopDutyPercent.HasValue || c.StartDutyPercent.HasValue))
            {
                return "a fan held at the floor has no stop or start point";
            }
            // A missing table is treated as empty, and an empty table passes.
            FanCalibrationPoint[] table = c.Table ?? Array.Empty<FanCalibrationPoint>();
            if (table.Length > MaxCalibrationPoints)
            {
                return $"the table has more than {MaxCalibrationPoints} rows";
            }
            // Duties must be unique across rows. The rows need not be sorted, and rpm is not
            // required to rise with duty.
            HashSet<int> duties = new HashSet<int>();
            foreach (FanCalibrationPoint p in table)
            {
                if (p == null)
                {
                    return "a table row is empty";
                }
                if (!IsPercent(p.DutyPercent))
                {
                    return "a table row's duty is outside 0 to 100";
                }
                // Zero rpm is allowed, so a row can record a stopped fan.
                if (p.Rpm < 0 || p.Rpm > MaxCalibrationRpm)
                {
                    return $"a table row's speed is outside 0 to {MaxCalibrationRpm} rpm";
                }
                if (!duties.Add(p.DutyPercent))
                {
                    return "a table row's duty appears twice";
                }
            }
            return null;
        }

        /// <summary>The first thing wrong with one channel, or null.</summary>
        private static string? ValidateChannel(FanChannelConfig c)
        {
            // IsDefined catches numbers cast into the enum that have no named member, for example
            // a mode of 99 read from the file. The message shows the raw number.
            if (!Enum.IsDefined(c.Mode))
            {
                return $"mode {(int)c.Mode} is not defined";
            }
            if (!Enum.IsDefined(c.TempSource))
            {
                return $"temperature source {(int)c.TempSource} is not defined";
            }
            if (!Enum.IsDefined(c.SourceCombine))
            {
                return $"source combination {(int)c.SourceCombine} is not defined";
            }
            string? sourcesWrong = ValidateSourceIds(c);
            if (sourcesWrong != null)
            {
                return sourcesWrong;
            }
            // These range checks run whatever the mode. A curve channel must still hold a valid
            // fixed duty and valid trigger settings.
            if (!IsPercent(c.ManualDutyPercent))
            {
                return "fixed duty is outside 0 to 100";
            }
            if (!IsPercent(c.SpinUpDutyPercent))
            {
                return "spin-up duty is outside 0 to 100";
            }
            // Both ends are inclusive, so 0 ms, meaning no spin-up, is allowed.
            if (c.SpinUpMilliseconds < 0 || c.SpinUpMilliseconds > MaxSpinUpMilliseconds)
            {
                return $"spin-up time is outside 0 to {MaxSpinUpMilliseconds} ms";
            }
            // InRange uses inclusive comparisons. NaN fails both of them, so a NaN hysteresis is
            // refused as out of range.
            if (!InRange(c.HysteresisC, 0, MaxHysteresisC))
            {
                return $"hysteresis is outside 0 to {MaxHysteresisC} C";
            }
            // A rising ramp must be at least 1% a second. The falling ramp on the next check may
            // be 0.
            if (!InRange(c.MaxRampPercentPerSecond, MinRampPercentPerSecond, MaxRampPercentPerSecond))
            {
                return $"ramp is outside {MinRampPercentPerSecond} to {MaxRampPercentPerSecond} % per second";
            }
            if (!InRange(c.MaxRampDownPercentPerSecond, 0, MaxRampPercentPerSecond))
            {
                return $"falling ramp is outside 0 to {MaxRampPercentPerSecond} % per second";
            }
            if (!InRange(c.TemperatureSmoothingSeconds, 0, MaxSmoothingSeconds))
            {
                return $"temperature smoothing is outside 0 to {MaxSmoothingSeconds} s";
            }
            // On and off temperatures must each lie within 20 to 100 C, and off must be strictly
            // below on. With on at 60, an off of 60 is refused and 55 passes.
            if (!InRange(c.TriggerOnC, MinCurveTempC, MaxCurveTempC))
            {
                return $"the trigger's on temperature is outside {MinCurveTempC} to {MaxCurveTempC} C";
            }
            if (!InRange(c.TriggerOffC, MinCurveTempC, MaxCurveTempC))
            {
                return $"the trigger's off temperature is outside {MinCurveTempC} to {MaxCurveTempC} C";
            }
            if (c.TriggerOffC >= c.TriggerOnC)
            {
                return "the trigger's off temperature must be below its on temperature";
            }
            if (!IsPercent(c.IdleDutyPercent))
            {
                return "the trigger's idle speed is outside 0 to 100";
            }
            if (!IsPercent(c.LoadDutyPercent))
            {
                return "the trigger's load speed is outside 0 to 100";
            }
            // Load may equal idle, which gives a trigger that never changes speed.
            if (c.LoadDutyPercent < c.IdleDutyPercent)
            {
                return "the trigger's load speed is below its idle speed";
            }
            if (!InRange(c.TargetTempC, MinCurveTempC, MaxCurveTempC))
            {
                return $"the target temperature is outside {MinCurveTempC} to {MaxCurveTempC} C";
            }
            // A following channel needs a non-blank leader other than itself. Whether that leader
            // exists is not checked in this method.
            if (c.Mode == FanChannelMode.Sync)
            {
                if (string.IsNullOrWhiteSpace(c.LeaderChannelId))
                {
                    return "a following fan needs a fan to follow";
                }
                if (c.LeaderChannelId == c.ChannelId)
                {
                    return "a fan cannot follow itself";
                }
            }
            // A non-Sync channel may still carry a leader id, but its length is limited all the
            // same.
            if (c.LeaderChannelId != null && c.LeaderChannelId.Length > MaxLeaderIdLength)
            {
                return "the followed fan's id is too long";
            }
            // Missing points count as zero. Only Curve mode needs at least two, but every mode is
            // capped at eight, and every point present is range-checked.
            FanCurvePoint[] points = c.Points ?? Array.Empty<FanCurvePoint>();
            if (c.Mode == FanChannelMode.Curve && points.Length < MinCurvePoints)
            {
                return $"a curve needs at least {MinCurvePoints} points";
            }
            if (points.Length > MaxCurvePoints)
            {
                return $"a curve has at most {MaxCurvePoints} points";
            }
            // Points are not required to be in temperature order, and repeated temperatures are
            // not refused here.
            foreach (FanCurvePoint p in points)
            {
                if (p == null)
                {
                    return "a curve point is empty";
                }
                if (!InRange(p.TempC, MinCurveTempC, MaxCurveTempC))
                {
                    return $"a curve point's temperature is outside {MinCurveTempC} to {MaxCurveTempC} C";
                }
                if (!IsPercent(p.DutyPercent))
                {
                    return "a curve point's duty is outside 0 to 100";
                }
            }
            return null;
        }

        /// <summary>
        /// What is wrong with a channel's sensor ids, or null.
        /// </summary>
        private static string? ValidateSourceIds(FanChannelConfig c)
        {
            // A missing list counts as empty. Only the Sensors source needs at least one id, but
            // ids given under any source are still checked.
            string[] ids = c.SourceIds ?? Array.Empty<string>();
            if (c.TempSource == FanTempSource.Sensors && ids.Length == 0)
            {
                return "a sensors curve needs at least one sensor";
            }
            if (ids.Length > MaxSourceIds)
            {
                return $"a curve follows at most {MaxSourceIds} sensors";
            }
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string id in ids)
            {
                // A whitespace-only id gets past this check but fails the pattern below.
                if (id == null || id.Length == 0)
                {
                    return "a sensor id is empty";
                }
                if (id.Length > MaxSourceIdLength)
                {
                    return "a sensor id is too long";
                }
                // The pattern needs a first segment of lowercase letters or digits, then one or
                // more dot-led segments that may also hold hyphens. "cpu0.temperature" matches.
                // "CPU.temperature" and "cpu" do not.
                if (!SourceIdShape.IsMatch(id))
                {
                    return "sensor id '" + id + "' is not a sensor id";
                }
                // One dot-separated segment must be exactly "temperature". "gpu.temperature.core"
                // passes; "gpu.temperatures" fails.
                if (!id.Split('.').Contains("temperature"))
                {
                    return "sensor '" + id + "' is not a temperature";
                }
                // Duplicates are found only after the shape checks, so a malformed repeat is
                // reported as malformed.
                if (!seen.Add(id))
                {
                    return "sensor " + id + " appears twice";
                }
            }
            return null;
        }

        /// <summary>
        /// Both ends are inclusive, so 0 and 100 are valid percents.
        /// </summary>
        private static bool IsPercent(int v)
        {
            return v >= 0 && v <= 100;
        }

        private static bool InRange(double v, double min, double max)
        {
            return v >= min && v <= max;
        }

        /// <summary>
        /// A single compiled instance is shared by every call to ValidateSourceIds.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex SourceIdShape =
            new System.Text.RegularExpressions.Regex(@"^[a-z0-9]+(\.[a-z0-9-]+)+$", System.Text.RegularExpressions.RegexOptions.Compiled);
    }
}
