using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Lanverel.SensorService.Alerts;

// What a condition tests: one reading against a threshold, or the state of the
// hardware itself — a fan, a sensor's presence, a drive's health.
internal static class AlertKinds
{
    public const string Band = "band";              // at or above a band (the builtin default)
    public const string Value = "value";            // one reading past a threshold
    public const string FanStopped = "fan-stopped"; // a fan stopped turning
    public const string SensorLost = "sensor-lost"; // a reading went missing
    public const string SmartChange = "smart-change"; // the drive's SMART state changed
    public const string NvmeLimit = "nvme-limit";   // an NVMe drive near its limit

    // One shot: the change IS the condition, there is nothing to sustain.
    public static bool IsOneShot(string kind) => kind is SmartChange or HardwareError;
    public const string HardwareError = "hardware-error"; // a hardware component reports an error
}

// What a rule does when it fires, and whether it asks for confirmation.
internal sealed record AlertAction(string Kind, bool? Confirm)
{
    public string Kind { get; init; } = Kind;
    public bool? Confirm { get; init; } = Confirm;
}

// One alert rule as this service applies it.
internal sealed record AlertRule
{
    /// <summary>
    /// The bands a stored band rule may name. "stable" is left out, so a rule saved with it
    /// migrates to "high".
    /// </summary>
    private static readonly string[] Bands = { "elevated", "high", "critical" };

    // The rules the built-in band monitor runs when the user has saved none.
    public static readonly IReadOnlyList<AlertRule> Defaults = new AlertRule[]
    {
        new() { Id = "alert-cpu-high", Kind = AlertKinds.Band, Enabled = true,
            MetricId = AlertMetrics.CpuUsage, Band = "high",
            DurationMs = 30_000, Label = "CPU sustained high load" },
        new() { Id = "alert-cpu-temp-high", Kind = AlertKinds.Band, Enabled = true,
            MetricId = AlertMetrics.CpuTemperature, Band = "high",
            DurationMs = 15_000, Label = "CPU running hot" },
        new() { Id = "alert-memory-high", Kind = AlertKinds.Band, Enabled = true,
            MetricId = AlertMetrics.MemoryLoad, Band = "high",
            DurationMs = 60_000, Label = "Memory pressure sustained" },
        new() { Id = "alert-disk-load-critical", Kind = AlertKinds.Band, Enabled = false,
            MetricId = AlertMetrics.DiskSystemLoad, Band = "critical",
            DurationMs = 0, Label = "System drive nearly full" },
    };

    public string Id { get; init; } = "";
    public string Kind { get; init; } = AlertKinds.Band;
    public bool Enabled { get; init; } = true;
    public string Label { get; init; } = "";
    public AlertAction Action { get; init; }

    public string MetricId { get; init; }    // kind "band": the metric whose band is judged
    public string Band { get; init; }        // kind "band": the band rank at or above which it fires
    public string ReadingId { get; init; }   // kind "value" / "sensor-lost": the reading being tested
    public string Direction { get; init; }   // kind "value": "above" | "below"
    public double? Threshold { get; init; }  // kind "value": the onset boundary a sample must cross
    public double? ClearThreshold { get; init; } // kind "value": the boundary a sample must cross back
    public string FanId { get; init; }       // kind "fan-stopped": the fan
    public string Drive { get; init; }       // kind "smart-change" / "nvme-limit": the drive
    public long? DurationMs { get; init; }   // how long a condition must hold
    public long Duration => DurationMs ?? 0; // non-negative after Migrate

    public bool Above => Direction != "below"; // any other spelling is the default

    // Migrate normalizes one stored rule to the current contract. A rule is dropped
    // (null) when it is not an object, has no id, has an unknown or non-string kind,
    // is a band rule without a metric id, or is a value rule without a reading id or
    // a finite threshold. A missing or negative duration takes the kind's default.
    public static AlertRule Migrate(JsonElement raw)
    {
        if (raw.ValueKind != JsonValueKind.Object) return null;
        var id = Str(raw, "id");
        if (string.IsNullOrEmpty(id)) return null;
        // Enabled is false only for a literal JSON false. A missing key, the string "false" or the
        // number 0 all leave the rule enabled.
        var rule = new AlertRule
        {
            Id = id,
            Enabled = !raw.TryGetProperty("enabled", out var en) || en.ValueKind != JsonValueKind.False,
            Label = Str(raw, "label") ?? "", // label is string | null in the contract
            Action = ActionOf(raw),
        };
        // A kind key that holds anything but a string gives null, which falls to the default case
        // and drops the rule. Only an absent key means band.
        var kind = raw.TryGetProperty("kind", out var k)
            ? (k.ValueKind == JsonValueKind.String ? k.GetString() : null)
            : AlertKinds.Band; // the builtin omits kind
        switch (kind)
        {
            case AlertKinds.Band:
                var metricId = Str(raw, "metricId");
                if (string.IsNullOrEmpty(metricId)) return null; // corrupt
                // For band rules the "threshold" key holds a band name, unlike the number it holds
                // for value rules.
                var stored = Str(raw, "threshold");
                return rule with
                {
                    Kind = AlertKinds.Band,
                    MetricId = metricId,
                    Band = stored is not null && System.Array.IndexOf(Bands, stored) >= 0 ? stored : "high",
                    DurationMs = NonNegativeMs(raw, "durationMs", 0L),
                };
            case AlertKinds.Value:
                var readingId = Str(raw, "readingId");
                var thr = Finite(raw, "threshold");
                if (string.IsNullOrEmpty(readingId) || thr is null) return null; // corrupt (direction default)
                // Any direction other than "below", none included, becomes "above".
                var direction = Str(raw, "direction") == "below" ? "below" : "above";
                var storedClear = Finite(raw, "clearThreshold") ?? thr.Value; // absent: point hysteresis
                // The clear point may not lie past the onset threshold.
                var clear = direction == "above" ? Math.Min(storedClear, thr.Value) : Math.Max(storedClear, thr.Value);
                // For "above" with threshold 90, a stored clear point of 95 is pulled down to 90,
                // while one of 80 stays 80.
                return rule with
                {
                    Kind = AlertKinds.Value, ReadingId = readingId,
                    Direction = direction,
                    Threshold = thr, ClearThreshold = clear,
                    DurationMs = NonNegativeMs(raw, "durationMs", 0L),
                };
            // Fan, sensor-lost, SMART and NVMe rules are kept even without a subject, which is
            // then null. Default durations are 20 s for a fan, 60 s for a lost sensor, 30 s for
            // NVMe, and 0 for band and value rules.
            case AlertKinds.FanStopped:
                return rule with
                {
                    Kind = AlertKinds.FanStopped, FanId = Subject(raw, "fanId"),
                    DurationMs = NonNegativeMs(raw, "durationMs", 20_000L),
                };
            case AlertKinds.SensorLost:
                return rule with
                {
                    Kind = AlertKinds.SensorLost, ReadingId = Subject(raw, "readingId"),
                    DurationMs = NonNegativeMs(raw, "durationMs", 60_000L),
                };
            case AlertKinds.SmartChange:
                // A SMART change is one-shot, so no duration is read, and ToJson writes none.
                return rule with { Kind = AlertKinds.SmartChange, Drive = Subject(raw, "drive") };
            case AlertKinds.NvmeLimit:
                return rule with
                {
                    Kind = AlertKinds.NvmeLimit, Drive = Subject(raw, "drive"),
                    DurationMs = NonNegativeMs(raw, "durationMs", 30_000L),
                };
            case AlertKinds.HardwareError:
                // A hardware-error rule is one-shot and carries only the shared fields.
                return rule with { Kind = AlertKinds.HardwareError };
            default:
                return null; // corrupt: an unknown kind
        }
    }

    // The stored alert-rules document, migrated: a JSON array of rule objects.
    // Null when the document is not an array; entries Migrate drops are left out.
    public static List<AlertRule> MigrateList(JsonElement saved)
    {
        // A non-array gives null while an empty array gives an empty list, so a corrupt document
        // stays distinct from one with no rules. Entries with duplicate ids are all kept.
        if (saved.ValueKind != JsonValueKind.Array) return null;
        var rules = new List<AlertRule>();
        foreach (var entry in saved.EnumerateArray())
        {
            var migrated = Migrate(entry);
            if (migrated is not null) rules.Add(migrated);
        }
        return rules;
    }

    // This rule as one JSON object: four shared keys plus the active kind's own
    // fields. Action is emitted only when present.
    public JsonObject ToJson()
    {
        var o = new JsonObject
        {
            ["id"] = Id, ["kind"] = Kind, ["enabled"] = Enabled, ["label"] = Label,
        };
        // The action kind is written as held. When it is read back, Migrate keeps only "notify"
        // and "kill-process".
        if (Action is { } a)
        {
            var ao = new JsonObject { ["kind"] = a.Kind };
            if (a.Confirm is { } c) ao["confirm"] = c;
            o["action"] = ao;
        }
        // The keys match the names Migrate reads. A hardware-error rule, or a kind not listed
        // here, gets only the shared keys.
        switch (Kind)
        {
            case AlertKinds.Band:
                o["metricId"] = MetricId;
                o["threshold"] = Band;
                // A null DurationMs is written as 0, not left out.
                o["durationMs"] = Duration;
                break;
            case AlertKinds.Value:
                o["readingId"] = ReadingId;
                o["direction"] = Direction;
                o["threshold"] = Threshold;
                o["clearThreshold"] = ClearThreshold;
                o["durationMs"] = Duration;
                break;
            case AlertKinds.FanStopped:
                o["fanId"] = FanId;
                o["durationMs"] = Duration;
                break;
            case AlertKinds.SensorLost:
                o["readingId"] = ReadingId;
                o["durationMs"] = Duration;
                break;
            case AlertKinds.SmartChange:
                o["drive"] = Drive;
                break;
            case AlertKinds.NvmeLimit:
                o["drive"] = Drive;
                o["durationMs"] = Duration;
                break;
        }
        return o;
    }

    // The rule list for the wire: a JSON array of rule objects, inner order preserved.
    public static JsonArray ToJson(IEnumerable<AlertRule> rules)
    {
        var a = new JsonArray();
        foreach (var rule in rules) a.Add(rule.ToJson());
        return a;
    }

    // The rules a client can see: all of them with control, otherwise only the band
    // rules that carry a default rule's id.
    public static List<AlertRule> ForTier(IEnumerable<AlertRule> rules, bool control)
    {
        if (control) return rules.ToList();
        // Without control, a rule is shown when its kind is band and its id matches a default. Its
        // other fields are not compared with the default's.
        var defaultIds = Defaults.Select(d => d.Id).ToHashSet(StringComparer.Ordinal);
        return rules.Where(r => r.Kind == AlertKinds.Band && defaultIds.Contains(r.Id)).ToList();
    }

    /// <summary>
    /// A value of any other JSON type is treated as absent, the same as a missing key.
    /// </summary>
    private static string Str(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static double? Finite(JsonElement o, string name)
    {
        // Only JSON numbers count, so a numeric string such as "90" is treated as missing.
        return o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number &&
            v.TryGetDouble(out var d) && double.IsFinite(d) ? d : null;
    }

    // A duration the gate can carry: finite and non-negative; the default otherwise.
    private static long NonNegativeMs(JsonElement o, string name, long fallback) =>
        Finite(o, name) is { } d && d >= 0 ? (long)Math.Round(d, MidpointRounding.AwayFromZero) : fallback;

    // A hardware rule's subject: the stored string, or none when missing or empty.
    private static string Subject(JsonElement o, string name) =>
        Str(o, name) is { Length: > 0 } s ? s : null;

    // Action migration: only the kinds "notify" and "kill-process" are kept; the
    // confirm field is carried when it is a boolean and dropped otherwise. Null = no action.
    private static AlertAction ActionOf(JsonElement o)
    {
        if (!o.TryGetProperty("action", out var a) || a.ValueKind != JsonValueKind.Object) return null;
        var kind = Str(a, "kind");
        if (kind is not ("notify" or "kill-process")) return null;
        bool? confirm = a.TryGetProperty("confirm", out var c) &&
            c.ValueKind is JsonValueKind.True or JsonValueKind.False ? c.GetBoolean() : null;
        return new AlertAction(kind, confirm);
    }
}
