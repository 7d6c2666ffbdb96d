/*
 * Tests the alert service: listing and replacing rules through the pipe verb handler, the engine's
 * firing and clearing for value, sensor-lost and fan-stopped rules, the store's rules and log on
 * disk, and reading hardware-error event XML. Each test instance gets its own temporary directory,
 * removed in Dispose, so a store written by one test is never read by another. Verb replies go
 * through Answer, which fails the test on any reply that is not an AlertVerbOk. Engine tests pass
 * each evaluation's time in milliseconds explicitly, so durations such as the fan clearing follow
 * from the numbers given.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Lanverel.SensorService.Alerts;
using Lanverel.SensorService.Licensing;
using Lanverel.SensorService.Sampling;
using Lanverel.SensorService.Smart;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Lanverel.SensorService.Tests.Alerts;

public sealed class AlertsTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens; xUnit builds a new instance per test, so
    /// each test gets a fresh directory.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "lanverel-alerts-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // The check lets tests that never wrote here, such as those whose store has a null
        // directory, dispose without throwing.
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    /// <summary>The mock machine, its CPU package running at 97 C.</summary>
    private sealed class HotProvider : ISnapshotProvider
    {
        private readonly MockSnapshotProvider _mock = new();
        /// <summary>
        /// The with-expressions copy the bundle and replace only the CPU value, so every other
        /// reading stays as the wrapped provider gives it.
        /// </summary>
        public BundleResult ReadBundle()
        {
            var b = _mock.ReadBundle();
            return b with { Cpu = b.Cpu with { ValueCelsius = 97 } };
        }
        /// <summary>
        /// The remaining queries pass straight through to the wrapped provider unchanged.
        /// </summary>
        public SmartDiskResult[] QuerySmart() => _mock.QuerySmart();
        public CpuBoostResult QueryCpuBoost() => _mock.QueryCpuBoost();
        public MemorySpdResult QueryMemorySpd() => _mock.QueryMemorySpd();
        public FanSnapshotResult QueryFanSnapshot() => _mock.QueryFanSnapshot();
        public Lhm.SystemInfoResult QuerySystemSpecs(string clientUserSid) => _mock.QuerySystemSpecs(clientUserSid);
    }

    /// <summary>
    /// The "1" is passed as a fixed argument; Assert.IsType fails the test right here if the
    /// handler returned an error reply instead of AlertVerbOk.
    /// </summary>
    private static JsonObject Answer(AlertService alerts, string verb, string json)
    {
        using var doc = JsonDocument.Parse(json);
        var reply = PipeServer.AnswerAlertVerb(alerts, verb, "1", doc.RootElement);
        return Assert.IsType<AlertVerbOk>(reply).Payload!;
    }

    /// <summary>
    /// The id is repeated in the first two fields; a null value with a reason stands for a reading
    /// withheld rather than missing.
    /// </summary>
    private static AlertReading Reading(string id, double? value, string? reason = null) =>
        new(id, id, "C", value, reason, "/cpu/0");

    /// <summary>
    /// Because the parameter is a nullable params array, Inputs(null) passes a null readings list
    /// while Inputs([]) passes an empty one, which the sensor-lost test treats differently.
    /// </summary>
    private static AlertInputs Inputs(params AlertReading[]? readings) =>
        new(readings, [], AlertFanInput.None, AlertSmartInput.None, AlertWheaInput.None);

    [Fact]
    public async Task Hosted_alerts_list_the_defaults_and_fire_a_put_rule_into_the_feed_and_log()
    {
        var provider = new HotProvider();
        var sampler = new SensorSampler(provider, new ClientPresence(), NullLogger<SensorSampler>.Instance);
        var store = new AlertStore(NullLogger.Instance, _dir);
        var alerts = new AlertService(NullLogger<AlertService>.Instance, sampler, new LicenseGate(NullLogger.Instance),
            null, provider, store, new SmartReadGate());

        // With nothing stored yet, the listing is AlertRule.Defaults in the same order and
        // "stored" is false.
        var rules = Answer(alerts, "alertRules", "{}");
        Assert.Equal(AlertRule.Defaults.Select(r => r.Id), rules["rules"]!.AsArray().Select(r => (string)r!["id"]!));
        Assert.False((bool)rules["stored"]!);

        // A default rule's id keeps a band rule in force without Control.
        Answer(alerts, "alertRulesPut", """{"rules":[{"id":"alert-cpu-temp-high","kind":"band","metricId":"cpu-temperature","threshold":"high","durationMs":0,"label":"hot"}]}""");
        // One sample pass runs before StartAsync, so the 97 C reading is already in the sampler
        // when the service starts.
        sampler.SamplePass(TimeSpan.FromSeconds(1));
        await alerts.StartAsync(CancellationToken.None);
        try
        {
            JsonObject events = new();
            // Polls every 100 ms until the feed holds at least one event; after 30 seconds the
            // loop ends anyway and Assert.Single then fails.
            for (var until = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < until && events["events"] is not JsonArray { Count: > 0 };)
            {
                await Task.Delay(100);
                events = Answer(alerts, "alertEvents", """{"since":0}""");
            }
            var fired = Assert.Single(events["events"]!.AsArray());
            Assert.Equal("fired", (string)fired!["type"]!);
            Assert.False((bool)events["missed"]!);
            Assert.False((bool)events["more"]!);
            var log = Answer(alerts, "alertLog", "{}");
            Assert.Equal("alert-cpu-temp-high", (string)log["entries"]![0]!["ruleId"]!);
            // Without Control the log is kept in memory only.
            Assert.False((bool)log["persisted"]!);
        }
        finally
        {
            // Stopping in finally ends the service's background work even when an assertion above
            // fails.
            await alerts.StopAsync(CancellationToken.None);
        }
        // The put rule was saved to disk, but the log file was never written, matching the
        // in-memory-only log without Control.
        Assert.True(File.Exists(Path.Combine(_dir, AlertStore.RulesFileName)));
        Assert.False(File.Exists(Path.Combine(_dir, AlertStore.LogFileName)));
    }

    [Fact]
    public void A_value_rule_fires_under_Control_and_its_entry_survives_a_restart()
    {
        var store = new AlertStore(NullLogger.Instance, _dir);
        // Following a licence with Control makes this store write its rules and log to the
        // directory.
        store.FollowLicence(control: true, licenceGone: false);
        var rule = new AlertRule { Id = "hot", Kind = AlertKinds.Value, ReadingId = "cpu.0.package.temperature", Threshold = 80, ClearThreshold = 70 };
        store.SaveRules([rule]);
        var engine = new AlertEngine(store);

        // Without Control a value rule is not in force.
        Assert.Empty(engine.Evaluate([rule], false, Inputs(Reading(rule.ReadingId, 92)), 1_000));
        // At 2,000 ms the reading of 92 is above the threshold of 80, so the rule fires.
        var events = engine.Evaluate([rule], true, Inputs(Reading(rule.ReadingId, 92)), 2_000);
        Assert.Equal("fired", Assert.Single(events).Type);
        // Between the thresholds it stays active; below the clear threshold it clears the entry.
        Assert.Empty(engine.Evaluate([rule], true, Inputs(Reading(rule.ReadingId, 75)), 3_000));
        Assert.Equal("cleared", Assert.Single(engine.Evaluate([rule], true, Inputs(Reading(rule.ReadingId, 60)), 4_000)).Type);
        // Flush writes the log to disk, so a new store on the same directory can read it back.
        store.Flush();

        var restarted = new AlertStore(NullLogger.Instance, _dir);
        var entry = Assert.Single(restarted.Entries);
        Assert.Equal("hot", (string)entry["ruleId"]!);
        // The peak is 92 because the later readings of 75 and 60 are lower; clearedAt is the time
        // of the evaluation that cleared it.
        Assert.Equal(92.0, (double)entry["peakValue"]!);
        Assert.Equal(4_000L, (long)entry["clearedAt"]!);
        Assert.Equal("hot", Assert.Single(restarted.Rules!).Id);
    }

    [Fact]
    public void Log_write_clear_and_import_act_on_the_kept_log()
    {
        var store = new AlertStore(NullLogger.Instance, _dir);
        store.FollowLicence(control: true, licenceGone: false);
        JsonObject Entry(string id) => new() { ["id"] = id, ["ruleId"] = "r", ["firedAt"] = 5 };

        store.Upsert(Entry("al-1"));
        // Upserting the same id twice replaces the entry instead of adding a second one.
        store.Upsert(Entry("al-1"));
        Assert.Single(store.Entries);
        // An object without firedAt is not accepted as a log entry.
        Assert.False(AlertStore.IsEntry(new JsonObject { ["id"] = "al-2", ["ruleId"] = "r" }));

        var added = store.Import([Entry("al-1"), Entry("al-2")], new AlertLogState { HardwareErrorTotal = 3 });
        // al-1 is already in the log, so only al-2 counts as added.
        Assert.Equal(1, added);
        Assert.Equal(3, store.State.HardwareErrorTotal);
        // A fresh store on the same directory sees both entries, showing that Import is written
        // through to disk.
        Assert.Equal(2, new AlertStore(NullLogger.Instance, _dir).Entries.Count);

        store.ClearLog();
        // Clearing also empties the log on disk, not just in memory.
        Assert.Empty(new AlertStore(NullLogger.Instance, _dir).Entries);
    }

    [Fact]
    public void A_reading_seen_and_then_gone_is_lost_but_one_never_published_is_not()
    {
        var engine = new AlertEngine(new AlertStore(NullLogger.Instance, null));
        var rule = new AlertRule { Id = "lost", Kind = AlertKinds.SensorLost };
        var id = "cpu.0.package.temperature";

        // Nothing has been seen yet, so an empty list loses nothing.
        Assert.Empty(engine.Evaluate([rule], true, Inputs([]), 1_000));
        Assert.Empty(engine.Evaluate([rule], true, Inputs(Reading(id, 50)), 2_000));
        // A reading withheld with a reason is known, not lost; a null list says nothing.
        Assert.Empty(engine.Evaluate([rule], true, Inputs(Reading(id, null, "gpu_asleep")), 3_000));
        Assert.Empty(engine.Evaluate([rule], true, Inputs(null), 4_000));
        // The reading was seen at 2,000 ms and is now absent from a non-null list, so the rule
        // fires, focused on that reading.
        var fired = Assert.Single(engine.Evaluate([rule], true, Inputs([]), 5_000));
        Assert.Equal("fired", fired.Type);
        Assert.Equal(id, (string)fired.Focused!["readingId"]!);
    }

    [Fact]
    public void A_stopped_fan_that_leaves_the_snapshots_clears_as_gone_and_does_not_fire_again()
    {
        var engine = new AlertEngine(new AlertStore(NullLogger.Instance, null));
        var rule = new AlertRule { Id = "fan", Kind = AlertKinds.FanStopped };
        // Builds fan input whose snapshot time equals the evaluation time, with the channel "f1"
        // always listed even when no fan reading is given.
        AlertInputs Fans(long at, params AlertFan[] fans) => new([], [],
            new AlertFanInput(fans, at, [new AlertFanChannel("f1", true, false, null, null, null)], false),
            AlertSmartInput.None, AlertWheaInput.None);

        // A fan at 1,200 RPM is running, so nothing fires.
        Assert.Empty(engine.Evaluate([rule], true, Fans(100_000, new AlertFan("f1", "Fan #1", 1200)), 100_000));
        Assert.Equal("fired", Assert.Single(engine.Evaluate([rule], true, Fans(110_000, new AlertFan("f1", "Fan #1", 0)), 110_000)).Type);
        // The fan is no longer in the snapshots: a minute on, the rule clears, and stays clear.
        Assert.Equal("cleared", Assert.Single(engine.Evaluate([rule], true, Fans(175_000), 175_000)).Type);
        Assert.Empty(engine.Evaluate([rule], true, Fans(180_000), 180_000));
    }

    [Theory]
    [InlineData("<Data Name='ErrorSeverity'>1</Data>", 3, "fatal")]
    [InlineData("<Data Name='ErrorSeverity'>0</Data>", 3, "recoverable")]
    [InlineData("", 2, "fatal")]
    [InlineData("", 3, "corrected")]
    public void A_hardware_error_record_is_read_for_its_severity_and_time(string data, int level, string severity)
    {
        var xml = "<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><System>" +
                  "<Provider Name='Microsoft-Windows-WHEA-Logger'/><EventID>17</EventID><Level>" + level + "</Level>" +
                  "<TimeCreated SystemTime='2026-12-18T09:00:00.0000000Z'/></System><EventData>" + data + "</EventData></Event>";
        var record = WheaReader.Parse(xml)!;
        Assert.Equal(severity, record.Severity);
        // TimeMs is SystemTime as Unix milliseconds.
        Assert.Equal(DateTimeOffset.Parse("2026-12-18T09:00:00Z").ToUnixTimeMilliseconds(), record.TimeMs);
    }

    [Fact]
    public void A_hardware_error_record_that_is_not_xml_is_skipped() => Assert.Null(WheaReader.Parse("not xml"));
}
