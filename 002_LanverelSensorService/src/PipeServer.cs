/*
 * Runs a hosted accept loop that creates one named-pipe server instance per connection, hands each
 * connected client to a session task bounded by a slot semaphore, and drops it unless it signs a
 * fresh nonce within a few seconds. Each session then reads JSON messages and dispatches on their
 * type field, answering cheap reads from sampler caches and guarding costly hardware reads with
 * in-flight latches or gates plus tick-count cooldowns shared by every client. Changes pass a
 * per-client authorization check, and verbs that change or destroy history also pass an ownership
 * check against the licence file's owner. Alert, incident, GPU-sleep and FPS verbs are decoded by
 * static answer methods that take no pipe, and collaborators attached after construction answer
 * "unavailable" while they are null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;

// Named-pipe server: authenticates clients with a handshake, then answers their
// sensor, history, fan-control, alert, incident, GPU-sleep and FPS requests.
namespace Lanverel.SensorService;

internal sealed partial class PipeServer : BackgroundService
{
    // One alertLog reply's byte budget.
    internal const int LogPageBytes = 192 * 1024;
    // Named-pipe instance serving the sensor protocol; override with LANVEREL_PIPE_NAME for isolated e2e tests.
    private const string PipeName = "lanverel-sensor-v1";
    // Concurrent client cap: the service is multi-client, bounded here.
    private const int MaxConcurrentClients = 16;

    /// <summary>
    /// Source of the on-demand reads (bundle, SMART, CPU boost, SPD, fan snapshot, system specs).
    /// Each session task calls it from its own thread, so two clients can reach it at once except
    /// where a verb's latch or gate serializes the call.
    /// </summary>
    private readonly ISnapshotProvider _provider;
    private readonly ILogger<PipeServer> _logger;
    // Answers the raw lane; null only in unit wiring before the composition root sets it.
    private readonly Sampling.SensorSampler? _sampler;
    /// <summary>
    /// A null gate counts as unlicensed: recorderStatus reports a "gate_unavailable" snapshot,
    /// licenceVerdict answers no_gate, and the FPS and incident verbs see Control as not licensed.
    /// </summary>
    private readonly Licensing.LicenseGate? _licenseGate;
    /// <summary>
    /// Mutable because AttachHistoryStore can set it after construction. While it is null the
    /// history reads answer empty results, and the recorder writes, which also require IsOpen,
    /// answer no_store.
    /// </summary>
    private History.HistoryStore? _historyStore;
    /// <summary>
    /// Serves pairing, calibration, take-back and status. While it is null, fanControlStatus
    /// answers a default status and the other fan-engine verbs answer "unavailable".
    /// </summary>
    private Fans.Control.FanControlEngine? _fanControl;
    /// <summary>
    /// While it is null, the board-chip verbs answer an "unavailable" chunk or status with
    /// "not_in_this_build" instead of an error reply.
    /// </summary>
    private readonly Lhm.EcRamDiagnosticsService? _ecRamDiagnostics;
    /// <summary>
    /// fanControlApply saves validated settings here and fanControlReset deletes them; the apply
    /// engine is not called directly by either verb.
    /// </summary>
    private Fans.Control.FanControlStore? _fanControlStore;
    /// <summary>
    /// While it is null, every alert verb gets an "unavailable" reply from AnswerAlertVerb, after
    /// the client guard has passed.
    /// </summary>
    private Alerts.AlertService? _alerts;
    /// <summary>
    /// Both the default and the ceiling for a historyRange maxPoints. A client value is clamped
    /// into 10..1500, so 5 becomes 10, 4000 becomes 1500, and an absent field gives 1500.
    /// </summary>
    private const int HistoryRangeMaxPoints = 1500;
    /// <summary>
    /// Brackets each cpuBoost read with TryEnter and Exit. A busy gate refuses the request at once
    /// instead of queueing it behind the running test.
    /// </summary>
    private readonly Checks.CpuLoadGate _cpuLoadGate;
    /// <summary>
    /// Mutable so AttachCheckEngine can set it later. AttachGpuSleep reads it when called, so the
    /// check's standing GPU lease is registered only if the engine is already attached; the
    /// production constructor assigns it first for that reason.
    /// </summary>
    private Checks.CheckEngine? _checkEngine;

    /// <summary>
    /// Calm after each CPU boost completion. The retry hint rounds down and adds one: 12,345 ms
    /// after completion gives (60,000 - 12,345) / 1000 + 1 = 48 s.
    /// </summary>
    private const long CpuBoostCooldownMs = 60_000L;
    /// <summary>
    /// Environment.TickCount64 at the last completion, zero before the first run, which skips the
    /// cooldown test. It is stamped in a finally block, so a failed read starts the cooldown too.
    /// </summary>
    private long _cpuBoostLastCompletedTicks;
    // One SMART read per completion plus this much calm.
    private const long SmartCooldownMs = 5_000L;
    // Last completed read, success or failure; only SMART reads consult/advance it.
    private long _smartLastCompletedTicks;
    // Set around each read so a second client's request is refused rather than queued.
    private int _memorySpdInFlight;
    // A SPD read per completion plus this much calm.
    private const long MemorySpdCooldownMs = 3_000L;
    /// <summary>
    /// Completion tick of the last SPD read, success or failure; zero means no read has run and the
    /// cooldown test is skipped.
    /// </summary>
    private long _memorySpdLastCompletedTicks;
    /// <summary>
    /// A 0/1 latch taken with CompareExchange. Fan snapshots have no cooldown, so this only refuses
    /// a second snapshot while one is still being built.
    /// </summary>
    private int _fanSnapshotInFlight;

    // Power-request read: one per completion plus this much calm, and a read already in flight is not raced.
    private int _powerRequestsInFlight;
    /// <summary>
    /// Within 5 s of the last completion, a request receives the cached result instead of starting
    /// another read, provided a result has been cached.
    /// </summary>
    private const long PowerRequestsCooldownMs = 5_000L;
    /// <summary>
    /// Stamped on every completion, including failures. A failed read does not overwrite the cache,
    /// so a request inside the next window receives the earlier cached result.
    /// </summary>
    private long _powerRequestsLastCompletedTicks;
    /// <summary>
    /// Volatile so a session thread sees a result stored by another session without a lock. It
    /// stays null until the first successful read and is only ever replaced, never cleared.
    /// </summary>
    private volatile PowerRequestsResult? _powerRequestsCached;

    // Seconds of calm after one system-specs read completes before the next read is accepted.
    private const long SystemSpecsCooldownMs = 30_000L;

    // Completion Environment.TickCount64 of the system-specs cooldown window.
    private long _systemSpecsLastCompletedTicks;

    // Last successful snapshot for this owner SID during the cooldown window.
    private Lhm.SystemInfoResult? _systemSpecsCached;
    /// <summary>
    /// The SID the cached specs were collected for. It is compared case-insensitively with the
    /// requesting client's SID, and a client without a SID never matches, so it always collects
    /// fresh.
    /// </summary>
    private string? _systemSpecsCachedSid;
    // Failed-accept pacing: clock-injected, reset on success.
    private PipeAcceptBackoff? _acceptBackoffField;
    // The pipe instance name; PipeName in production.
    private readonly string _pipeName;

    // Environment override for the pipe instance name (multi-deploy coexistence, isolated e2e tests).
    internal const string PipeNameEnvVar = "LANVEREL_PIPE_NAME";

    // Foreground-lane activity signal: one enter/exit per accepted connection.
    private readonly Sampling.ClientPresence? _presence;

    // HRESULT ERROR_BROKEN_PIPE: the client closed its read end mid-reply.
    private const int HResultBrokenPipe = unchecked((int)0x8007006D);

    // HRESULT ERROR_NO_DATA: the pipe's client end is closed.
    private const int HResultNoData = unchecked((int)0x800700E8);

    // HRESULT ERROR_PIPE_NOT_CONNECTED: the client closed between accept and the first read.
    private const int HResultPipeNotConnected = unchecked((int)0x800700E9);

    // COR_E_IO: how a broken pipe surfaces where the pipe is a Unix socket (EPIPE carries no code of its own).
    private const int HResultIo = unchecked((int)0x80131620);

    // Sessions reported per fps list.
    internal const int FpsRunsPerList = 50;

    // Cap on one decimated frame series per reply.
    internal const int FpsSeriesMaxPoints = 20_000;

    // Hardware metrics returned per sessionHardware reply.
    internal const int FpsHardwareMetricsPerReply = 200;

    internal const int MaxForegroundTitleChars = 256;
    /// <summary>
    /// Set by AttachFps; each FPS verb copies it into a local once, so a verb sees one page for its
    /// whole answer.
    /// </summary>
    private Fps.FpsPage? _fps;
    /// <summary>
    /// Set by AttachGpuSleep. While it is null, AnswerGpuSleepVerb answers every graphics-card verb
    /// as "unavailable".
    /// </summary>
    private Stability.GpuSleepGuard? _gpuSleep;

    // At most this many incidents travel in one incidentList reply.
    internal const int IncidentsPerPage = 50;
    // The byte cap of one incidentList reply.
    internal const int IncidentPageBytes = 192 * 1024;
    // The byte budget of one incidentFrames reply's frames (columns only when the window starts at row zero).
    internal const int IncidentFrameBudgetBytes = 160 * 1024;
    /// <summary>
    /// Besides the incident verbs, it supplies ThrottleHeld to snapshot replies, and recorderClear
    /// empties it together with the history samples.
    /// </summary>
    private Incidents.IncidentRecorder? _incidents;

    // One alert verb: the session gate, then the store's answer framed and written.
    private async Task ServeAlertVerbAsync(Stream pipe, Security.ClientAuthorization client, JsonElement root, string verb, string id, CancellationToken ct)
    {
        // Every alert verb, reads included, needs MayMutate. A refusal has already written its err
        // reply, so the method simply returns.
        if (await RefusedAsUnauthorizedAsync(pipe, client, verb + ".err", id, verb, ct)) return;
        object reply;
        try
        {
            // The answer is computed synchronously. Any store exception becomes an alerts_error
            // reply carrying the exception message, so the session keeps running instead of
            // ending.
            reply = AnswerAlertVerb(_alerts, verb, id, root);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "{Verb} failed", verb);
            reply = new AlertVerbErr(verb + ".err", id, "alerts_error", ex.Message);
        }
        // Exactly one frame is written per request, either the ok or the err reply, so a client
        // can pair replies to requests in order.
        await WireProtocol.WriteMessageAsync(pipe, reply, ct);
    }

    // The verb decoding without the pipe, so a unit test drives it against a real
    // store; a null alert service answers unavailable.
    internal static object AnswerAlertVerb(
        Alerts.AlertService? alerts, string verb, string id, JsonElement root)
    {
        // Checked before Store is read, so a missing service never dereferences a null store.
        if (alerts is null) return new AlertVerbErr(verb + ".err", id, "unavailable", "alerts are not present in this service");
        var store = alerts.Store;
        // These local helpers stamp the reply type from the verb and echo the request id, so
        // "alertRules" answers as "alertRules.ok" or "alertRules.err".
        AlertVerbOk Ok(JsonObject payload) => new(verb + ".ok", id, payload);
        AlertVerbErr Bad(string message) => new(verb + ".err", id, "bad_request", message);
        switch (verb)
        {
            case "alertEvents":
            {
                // An absent since reads as the alerter's current spot.
                var since = root.TryGetProperty("since", out var s) && s.ValueKind == JsonValueKind.Number &&
                            s.TryGetInt64(out var sv) ? sv : -1L;
                // EventsSince gives the next sequence value, the events and per-rule statuses,
                // whether more are waiting, and whether events were missed; the seq field of the
                // reply carries that next value.
                var (next, events, statuses, more, missed) = alerts.EventsSince(since);
                return Ok(new JsonObject
                {
                    ["seq"] = next,
                    ["missed"] = missed,
                    ["more"] = more,
                    ["events"] = new JsonArray(events.Select(e => (JsonNode?)e).ToArray()),
                    ["statuses"] = StatusesJson(statuses),
                    ["control"] = alerts.ControlLicensed,
                });
            }
            // "rules" lists what the alert service holds, while "stored" tells whether the store
            // keeps a rule list of its own (a non-null Rules).
            case "alertRules":
                return Ok(new JsonObject
                {
                    ["rules"] = Alerts.AlertRule.ToJson(alerts.Rules),
                    ["stored"] = store.Rules != null,
                });
            case "alertRulesPut":
            {
                // MigrateList yields null for anything it cannot read as a rule list, and an
                // absent field fails TryGetProperty first; both cases answer bad_request and
                // nothing is saved.
                if (!root.TryGetProperty("rules", out var r) ||
                    Alerts.AlertRule.MigrateList(r) is not { } rules)
                    return Bad("rules is a list of alert rules");
                // The whole request is refused above 200 rules, so 201 rules save none rather than
                // the first 200.
                if (rules.Count > 200) return Bad("at most 200 rules");
                // The reply echoes what PutRules returns, so the client sees the service's copy of
                // the rules rather than its own request.
                var sent = alerts.PutRules(rules);
                return Ok(new JsonObject
                {
                    ["rules"] = Alerts.AlertRule.ToJson(sent),
                    ["stored"] = true,
                });
            }
            // A "from" that is absent, not a number, outside Int32 or not positive reads as 0, so
            // -5 starts the page at the first entry.
            case "alertLog":
            {
                var from = root.TryGetProperty("from", out var f) && f.ValueKind == JsonValueKind.Number &&
                           f.TryGetInt32(out var fv) && fv > 0 ? fv : 0;
                return Ok(LogJson(store, from));
            }
            case "alertLogWrite":
            {
                JsonObject? entry;
                // The raw entry is reparsed into a mutable JsonObject. A non-object value, or one
                // that fails IsEntry, is refused before the store is touched.
                if (!root.TryGetProperty("entry", out var e) ||
                    (entry = JsonNode.Parse(e.GetRawText()) as JsonObject) is null ||
                    !Alerts.AlertStore.IsEntry(entry)) return Bad("entry is one alert log entry");
                // "persisted" is true only while the store is persisting and reports no problem,
                // so a client can tell a write that is held only in memory.
                store.Upsert(entry);
                return Ok(new JsonObject { ["persisted"] = store.Persisting && store.Problem == null });
            }
            case "alertLogClear":
                // The clear answers with the same "persisted" rule as a single entry write.
                store.ClearLog();
                return Ok(new JsonObject { ["persisted"] = store.Persisting && store.Problem == null });
            case "alertLogImport":
            {
                // Only an array is accepted. Items that do not parse as objects are dropped by the
                // filter, so [1, {…}] sends one candidate entry to Import.
                if (!root.TryGetProperty("entries", out var set) ||
                    set.ValueKind != JsonValueKind.Array)
                    return Bad("entries is a list of alert log entries");
                var entries = set.EnumerateArray()
                    .Select(x => JsonNode.Parse(x.GetRawText()) as JsonObject)
                    .Where(x => x != null).Cast<JsonObject>().ToList();
                Alerts.AlertLogState? sent = null;
                // The state is optional and deserialized only when it is a JSON object; anything
                // else passes null to Import.
                if (root.TryGetProperty("state", out var s1) &&
                    s1.ValueKind == JsonValueKind.Object)
                    sent = JsonSerializer.Deserialize<Alerts.AlertLogState>(s1, WireProtocol.JsonOptions);
                // "added" is Import's own count, which can be smaller than the number of entries
                // sent.
                var added = store.Import(entries, sent);
                return Ok(new JsonObject { ["added"] = added, ["persisted"] = store.Persisting && store.Problem == null });
            }
            default:
                // The dispatcher sends only AlertVerbs here; this branch answers a direct call
                // from a test with an unknown verb.
                return new AlertVerbErr(verb + ".err", id, "unknown_type", "unrecognised alert verb " + verb);
        }
    }

    // The subscription-fault statuses, one object per rule.
    private static JsonArray StatusesJson(IEnumerable<Alerts.AlertRuleStatus> statuses)
    {
        // Detail and Focused are deep-cloned because a System.Text.Json node can have only one
        // parent; adding the status's own nodes would attach them to this array.
        var array = new JsonArray();
        foreach (var s in statuses)
            array.Add(new JsonObject
            {
                ["ruleId"] = s.RuleId,
                ["phase"] = s.Phase,
                ["since"] = s.Since,
                ["detail"] = s.Detail?.DeepClone(),
                ["focused"] = s.Focused?.DeepClone(),
                ["unit"] = s.Unit,
            });
        return array;
    }

    // One page of the alert log from the given index, held to LogPageBytes; next is
    // the index to ask for, or null when the page reached the end.
    internal static JsonObject LogJson(Alerts.AlertStore store, int from)
    {
        var entries = store.Entries;
        var page = new JsonArray();
        var bytes = 0;
        // A "from" beyond the log is clamped to its length, so the page comes back empty with next
        // null.
        var index = Math.Min(from, entries.Count);
        for (; index < entries.Count; index++)
        {
            // Each entry is measured in UTF-8 JSON bytes, the same form it takes inside the reply.
            var size = Encoding.UTF8.GetByteCount(entries[index].ToJsonString());
            // The first entry is always taken, even when it alone exceeds LogPageBytes, so one
            // large entry cannot stall paging. Two 100 KB entries: the first is taken, 200 KB
            // would pass 192 KB, so the page ends and next is 1.
            if (page.Count > 0 && bytes + size > LogPageBytes) break;
            bytes += size;
            page.Add(entries[index]);
        }
        // next is the index of the first entry not sent, or null once the loop reached the end of
        // the log.
        return new JsonObject
        {
            ["entries"] = page,
            ["next"] = index < entries.Count ? (JsonNode)index : null,
            ["total"] = entries.Count,
            ["persisted"] = store.Persisting && store.Problem == null,
            ["control"] = store.Persisting,
            ["problem"] = store.Problem,
        };
    }

    /// <summary>
    /// Only replaces the engine. The standing GPU lease is registered by AttachGpuSleep alone, so
    /// attaching the engine afterwards does not add one.
    /// </summary>
    internal void AttachCheckEngine(Checks.CheckEngine engine) => _checkEngine = engine;

    /// <summary>
    /// Created lazily because AcceptClock is an init property set after the constructor has run;
    /// building the backoff in the constructor would capture the default clock instead of a test's
    /// clock.
    /// </summary>
    private PipeAcceptBackoff AcceptBackoff => _acceptBackoffField ??= new PipeAcceptBackoff(AcceptClock);

    /// <summary>
    /// The production constructor chains to the test constructor with the pipe name resolved from
    /// the environment, then fills in the remaining collaborators. _checkEngine is assigned before
    /// AttachGpuSleep so the running check's standing lease is registered.
    /// </summary>
    public PipeServer(
        ISnapshotProvider provider,
        ILogger<PipeServer> logger,
        Licensing.LicenseGate? licenseGate,
        History.HistoryStore? historyStore,
        Sampling.SensorSampler sampler,
        Sampling.ClientPresence presence,
        Fans.Control.FanControlEngine fanControl,
        Fans.Control.FanControlStore fanControlStore,
        Checks.CheckEngine checkEngine,
        Checks.CpuLoadGate cpuLoadGate,
        Lhm.EcRamDiagnosticsService ecRamDiagnostics,
        Alerts.AlertService alerts,
        Smart.SmartReadGate smartGate,
        Incidents.IncidentRecorder incidents,
        Stability.GpuSleepGuard gpuSleep,
        Fps.FpsPage fps)
        : this(provider, logger, ResolvePipeName(), sampler, presence, cpuLoadGate, ecRamDiagnostics, null)
    {
        // Installs a static hook on WireProtocol that logs a warning for an oversized outbound
        // frame; being static, the most recently constructed server owns it.
        WireProtocol.LargeFrameNoticed = (type, bytes) => _logger.LogWarning(
            "an outbound pipe frame of {Bytes} bytes ({Type}) passed the 64 KB the frame was capped at " +
            "before 1.2.1; the cap is now {Cap} bytes", bytes, type, 262144);
        _checkEngine = checkEngine;
        _licenseGate = licenseGate;
        _historyStore = historyStore;
        _fanControl = fanControl;
        _fanControlStore = fanControlStore;
        _alerts = alerts;
        // Replaces the default gate created with the field, so this server shares the injected
        // SMART gate.
        _smartGate = smartGate;
        _incidents = incidents;
        AttachGpuSleep(gpuSleep);
        AttachFps(fps);
    }

    // Bounds concurrent pipe sessions; released in each session's finally.
    private readonly SemaphoreSlim _clientSlots = new(MaxConcurrentClients, MaxConcurrentClients);
    // At most one SMART read at a time: contention is refused, never queued.
    private Smart.SmartReadGate _smartGate = new();
    // Serializes complete system-specs handouts while the cache re-check awaits.
    private readonly SemaphoreSlim _systemSpecsGate = new(1, 1);

    // True only for the first server instance, which is created with FirstPipeInstance
    // so a second service process cannot take the pipe; every later instance connects normally.
    private bool _firstInstance = true;

    // Injected so the backoff is testable with a manual clock; production reads the system clock.
    internal TimeProvider AcceptClock { get; init; } = TimeProvider.System;

    // Test seam for the fps timing: production reads the wall clock.
    internal Func<DateTime> FpsUtcNow { get; init; } = () => DateTime.UtcNow;

    // The constructor the tests use; optional collaborators stay null when not supplied.
    internal PipeServer(ISnapshotProvider provider, ILogger<PipeServer> logger, string pipeName,
        Sampling.SensorSampler? sampler = null,
        Sampling.ClientPresence? presence = null,
        // Null builds a private gate; the composition root injects the one per-process gate.
        Checks.CpuLoadGate? cpuLoadGate = null,
        Lhm.EcRamDiagnosticsService? ecRamDiagnostics = null,
        Licensing.LicenseGate? licenseGate = null)
    {
        // Without an injected gate, a private one is built, so busy refusals then apply only among
        // this server's own sessions.
        _cpuLoadGate = cpuLoadGate ?? new Checks.CpuLoadGate();
        _ecRamDiagnostics = ecRamDiagnostics;
        _provider = provider;
        _logger = logger;
        // Taken verbatim: the test constructor does not consult LANVEREL_PIPE_NAME.
        _pipeName = pipeName;
        _sampler = sampler;
        _presence = presence;
        _licenseGate = licenseGate;
    }

    // Attach the fan-control settings store.
    internal void AttachFanControlStore(Fans.Control.FanControlStore store) => _fanControlStore = store;

    // Attach the fan-control apply engine.
    internal void AttachFanControlEngine(Fans.Control.FanControlEngine engine) => _fanControl = engine;

    // Test seam: a fixed client identity instead of reading the pipe.
    internal Func<NamedPipeServerStream, Security.ClientAuthorization>? ResolveClientOverride { get; init; }

    // Attach the history store; while it is absent the history reads answer empty.
    internal void AttachHistoryStore(History.HistoryStore store) => _historyStore = store;

    // Test seam for ownership of the history: null consults the real licence file.
    internal Func<string?>? LicenceOwnerOverride { get; init; }

    /// <summary>
    /// Read on every ownership check, so a change to the licence file takes effect on the next
    /// verb. A null owner is passed on to HistoryOwnership and logged as "unknown".
    /// </summary>
    private string? LicenceOwnerSid()
        => LicenceOwnerOverride is { } ownerOverride
            ? ownerOverride()
            : Security.HistoryOwnership.OwnerSidOf(Licensing.LicenseGate.LicensePath);

    // LANVEREL_PIPE_NAME may override the pipe name; null/empty/whitespace falls back to PipeName.
    private static string ResolvePipeName()
    {
        // Surrounding whitespace is trimmed, so " my-pipe " yields "my-pipe", while an unset or
        // whitespace-only value yields PipeName.
        var name = Environment.GetEnvironmentVariable(PipeNameEnvVar);
        return string.IsNullOrWhiteSpace(name) ? PipeName : name.Trim();
    }

    /// <summary>
    /// One loop pass per connection: create a server instance, wait for a client, hand the instance
    /// to a session task, and loop at once to create the next instance, so every connected client
    /// has its own instance.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Lanverel sensor service starting on pipe {PipeName}", _pipeName);
        // Fire-and-forget WMI pre-warm, so the first System Specs request does not pay the warm-up.
        _ = Task.Run(() =>
        {
            var sw = Stopwatch.StartNew();
            try
            {
                // Called with a null SID and the result discarded; nothing is stored in the specs
                // cache, so the first real request still collects and only the warm-up cost is
                // paid here.
                _provider.QuerySystemSpecs(null);
                _logger.LogInformation("system-specs WMI pre-warm completed in {Ms} ms", sw.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                _logger.LogInformation(ex, "system-specs WMI pre-warm failed after {Ms} ms (non-fatal); the first System Specs request pays the warm-up instead", sw.ElapsedMilliseconds);
            }
        }, stoppingToken);

        // The loop ends on shutdown, either at this test or through the breaks taken when a wait
        // is cancelled.
        while (!stoppingToken.IsCancellationRequested)
        {
            // Declared per pass and nulled on handoff, so the catch blocks dispose only an
            // instance this loop still owns.
            NamedPipeServerStream? server = null;
            try
            {
                // A failure to create the instance, including when another process already holds
                // the first instance, goes to the general catch and the backoff.
                server = CreateSecuredServer(_firstInstance);
                // Consumed only after CreateSecuredServer returns, so a failed
                // creation leaves the next attempt as the first-instance gate.
                _firstInstance = false;
                // On shutdown this throws OperationCanceledException, which breaks the loop.
                await server.WaitForConnectionAsync(stoppingToken);
                // A success resets the backoff and names the run of failures it ends.
                var (failuresEnded, outage) = AcceptBackoff.Accepted();
                // A non-zero count means this accept ended a run of failures, so the recovery is
                // logged once with its length.
                if (failuresEnded > 0)
                    _logger.LogWarning(
                        "the pipe is serving again after a run of failures: {Failures} over {Minutes:0.#} min",
                        failuresEnded, outage.TotalMinutes);
                // A non-blocking take: a full pool refuses immediately. The slot taken here is
                // released in ServeClientAsync's finally, so a rejected connection, which never
                // took one, releases nothing.
                if (!_clientSlots.Wait(0))
                {
                    _logger.LogWarning("Rejecting connection: {Max} concurrent clients already served", MaxConcurrentClients);
                    // The busy notice is bounded to RejectNoticeTimeout and never throws, so a
                    // refused client cannot hold up the accept loop for long.
                    await TryRejectAsBusyAsync(server, stoppingToken);
                    server.Dispose();
                    continue;
                }
                _logger.LogInformation("Client connected");
                // Paired with Leave in ServeClientAsync's finally, once per accepted connection.
                _presence?.Enter();
                // Early-warning log when the pool is nearly exhausted.
                var inUse = MaxConcurrentClients - _clientSlots.CurrentCount;
                // With 16 slots this warns from 13 in use upward: after taking a slot with 3 still
                // free, 16 - 3 = 13 meets the 16 - 3 threshold.
                if (inUse >= MaxConcurrentClients - 3)
                    _logger.LogWarning("Pipe slots nearly exhausted: {InUse}/{Max} in use", inUse, MaxConcurrentClients);
                var owned = server;
                // From here the session owns the instance; nulling the local stops a later catch
                // block from disposing a pipe the session is using.
                server = null; // handed off; the session disposes it
                _ = Task.Run(() => ServeClientAsync(owned, stoppingToken), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (IOException ex) when (ex.HResult == HResultNoData)
            {
                // The client connected and left before the accept finished. It does not count as a
                // failure, so the loop creates the next instance at once.
                server?.Dispose();
                // An expected, client-driven event, not a service fault.
                _logger.LogInformation(
                    "A client closed the pipe before it was accepted");
            }
            catch (Exception ex)
            {
                // Every other failure disposes the instance and goes through the backoff, which
                // decides the delay and how much of it to log.
                server?.Dispose();
                var (what, cause) = PipeAcceptBackoff.Describe(ex, _pipeName);
                // Failed yields the delay, the kind of report due, the failures in this run and
                // the count with this same cause.
                var failed = AcceptBackoff.Failed(what);
                // The first failure of a run is logged in full, with the processes holding the pipe.
                if (failed.Report == AcceptFailureReport.First)
                    _logger.LogError(ex,
                        "{What}; {Holders}; retrying after {Delay} s, the wait doubling to every {Max} s; " +
                        "failures so far: {Failures}",
                        cause, PipeAcceptBackoff.OtherHolders(), failed.Delay.TotalSeconds,
                        PipeAcceptBackoff.MaxDelay.TotalSeconds, failed.FailuresInRun);
                // Later in the run only an occasional summary line.
                else if (failed.Report == AcceptFailureReport.Summary)
                    _logger.LogError(
                        "{What}; still failing; {Holders}; retrying every {Delay} s; failures so far: {Failures}, " +
                        "{Count} of them with this cause",
                        cause, PipeAcceptBackoff.OtherHolders(), failed.Delay.TotalSeconds,
                        failed.FailuresInRun, failed.CauseCount);
                // Shutdown during the backoff wait ends the loop instead of creating another
                // instance.
                try
                {
                    // Slept through the injectable clock, so a test can drive the accept loop.
                    await Task.Delay(failed.Delay, AcceptClock, stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                continue;
            }
            server = null; // handed off to ServeClientAsync, which disposes it
        }

        _logger.LogInformation("Lanverel sensor service stopping");
    }

    /// <summary>
    /// Builds each instance's ACL: full control for SYSTEM, Administrators and the service account,
    /// data and attribute access for authenticated users, and a deny for network logons.
    /// Authenticated users get no CreateNewInstance or permission-change rights, so they can talk
    /// on the pipe but cannot open server instances of it or alter its ACL.
    /// </summary>
    private NamedPipeServerStream CreateSecuredServer(bool firstInstance)
    {
        var security = new PipeSecurity();
        // SYSTEM + BUILTIN\Administrators get explicit FullControl on the
        // pipe; the service process account's own SID is added alongside when known.
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl,
            System.Security.AccessControl.AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl,
            System.Security.AccessControl.AccessControlType.Allow));
        // When the process account's SID is unknown, no rule is added for it and the well-known
        // groups alone hold full control.
        var installerSid = Security.ProcessAccount.Current.Sid;
        if (installerSid is not null)
            security.AddAccessRule(new PipeAccessRule(
                installerSid, PipeAccessRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow));
        // Authenticated users are admitted to the transport; what each client may
        // change is decided per request from its resolved identity.
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadData | PipeAccessRights.WriteData |
            PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes |
            PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes |
            PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize,
            System.Security.AccessControl.AccessControlType.Allow));
        // Deny the network identity, so remote callers cannot use the pipe.
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.ReadWrite,
            System.Security.AccessControl.AccessControlType.Deny));

        // Asynchronous is needed for the accept, read and write calls to run as true overlapped
        // I/O that the cancellation tokens can stop.
        var options = PipeOptions.Asynchronous;
        // FirstPipeInstance makes creation fail if the pipe name already exists, so a second
        // service process cannot start serving the same name.
        if (firstInstance) options |= PipeOptions.FirstPipeInstance;

        // The OS instance count is left unbounded; concurrency is bounded by _clientSlots instead.
        // Byte mode means message framing is left to WireProtocol.
        return NamedPipeServerStreamAcl.Create(
            _pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, options,
            inBufferSize: 8192, outBufferSize: 8192, security);
    }

    // The connected client's identity, with its process id filled in from the pipe when the resolver had none.
    private Security.ClientAuthorization ResolveClient(NamedPipeServerStream server)
    {
        // A test override replaces resolution entirely; otherwise the resolver reads the identity
        // from the connected pipe.
        var identity = ResolveClientOverride?.Invoke(server)
            ?? Security.ClientAuthorizationResolver.Resolve(server, _logger);
        // The resolver's process id is kept when present; otherwise a copy is made with the pipe
        // client's process id filled in.
        return identity.ProcessId.HasValue
            ? identity
            : identity with { ProcessId = Security.PipeClientProcess.Of(server) };
    }

    /// <summary>
    /// The busy notice reuses the handshake error shape with a fresh id, because this client was
    /// never sent a challenge. Failures are logged at Debug and swallowed.
    /// </summary>
    private async Task TryRejectAsBusyAsync(NamedPipeServerStream server, CancellationToken ct)
    {
        try
        {
            // Bounded so a refused client that never reads cannot pin the write.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Half a second for the write, after which the linked token cancels it.
            cts.CancelAfter(RejectNoticeTimeout);
            await WireProtocol.WriteMessageAsync(server, HandshakeErr.For(
                Guid.NewGuid().ToString("N"),
                "busy",
                "Sensor service is already serving " + MaxConcurrentClients + " clients. " +
                "Try again in a moment."), cts.Token);
        }
        catch (Exception ex)
        {
            // A refused client that never reads the notice is entirely normal.
            _logger.LogDebug(ex, "Could not deliver busy notice to a refused client");
        }
    }

    /// <summary>
    /// One session: a timed handshake, identity resolution, then the request loop. Every exit,
    /// whether timeout, refusal, disconnect, shutdown or error, passes through the finally that
    /// frees the slot and ends presence.
    /// </summary>
    private async Task ServeClientAsync(NamedPipeServerStream server, CancellationToken ct)
    {
        // Selects the log wording for a disconnect: before the handshake finished, or while a
        // reply was being written.
        var served = false;
        Security.ClientAuthorization client;
        try
        {
            // Disposes the pipe on every exit from the session, before the outer finally releases
            // the slot.
            using (server)
            {
                using var handshakeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The whole handshake, challenge write and response read, must finish in
                // HandshakeTimeout.
                handshakeCts.CancelAfter(HandshakeTimeout);
                HandshakeOutcome outcome;
                try
                {
                    outcome = await PerformHandshakeAsync(server, handshakeCts.Token);
                }
                catch (OperationCanceledException) when (handshakeCts.IsCancellationRequested && !ct.IsCancellationRequested)
                {
                    _logger.LogWarning("Handshake timed out after {Timeout}s; closing connection", HandshakeTimeout.TotalSeconds);
                    return;
                }
                // A client that closed before answering is logged at Information, not as a failed
                // handshake.
                if (outcome == HandshakeOutcome.ClientClosed)
                {
                    _logger.LogInformation("Client closed the pipe before the handshake; closing connection");
                    return;
                }
                if (outcome != HandshakeOutcome.Ok)
                {
                    _logger.LogWarning("Handshake failed; closing connection");
                    return;
                }

                // Identity is resolved only after the signature verified, so an unverified
                // connection never has its identity looked up.
                client = ResolveClient(server);
                // One line per connection, not per verb.
                _logger.LogInformation(
                    "Client identity: user={User} sid={Sid} mayMutate={MayMutate}{Reason}",
                    client.Name, client.Sid, client.MayMutate,
                    client.DenyReason == null ? "" : " reason=" + client.DenyReason);
                _logger.LogInformation("Handshake complete; serving snapshot requests");
                // Set before the loop, so any later disconnect is logged as a client leaving
                // mid-reply.
                served = true;
                // Passing the invalid token handle runs the request loop under the service
                // process's own token rather than any impersonated one.
                await System.Security.Principal.WindowsIdentity.RunImpersonatedAsync(
                    SafeAccessTokenHandle.InvalidHandle,
                    () => ServeRequestLoopAsync(server, client, ct));
            }
        }
        catch (OperationCanceledException)
        {
            return; // clean server shutdown, no error
        }
        catch (Exception ex) when (ClientGone(ex, server))
        {
            // Disconnect codes on a closed pipe are expected client behaviour and are logged at
            // Information instead of as an error.
            _logger.LogInformation(served
                ? "Client closed the pipe before its reply was written; session ended"
                : "Client closed the pipe before the handshake; closing connection");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Client session ended with error");
        }
        finally
        {
            // Runs on every path, including early returns from the handshake, so the pool never
            // loses a slot and presence counts stay balanced.
            _presence?.Leave();
            _clientSlots.Release();
        }
    }

    // An I/O failure with one of the disconnect codes on a pipe whose client is gone.
    internal static bool ClientGone(Exception ex, Stream pipe)
    {
        // Only these disconnect codes qualify; any other IOException or exception type is a
        // real error.
        if (ex is not IOException { HResult: HResultBrokenPipe or HResultNoData or HResultPipeNotConnected or HResultIo })
            return false;
        // The pipe must also report that it is no longer connected, so the same code on a live
        // pipe, or on a non-pipe stream as used in tests, is still treated as an error.
        return pipe is PipeStream p && !p.IsConnected;
    }

    // Server sends a nonce challenge; the client must answer with a signature over it that verifies.
    private static async Task<HandshakeOutcome> PerformHandshakeAsync(Stream pipe, CancellationToken ct)
    {
        // A fresh nonce per connection; the challenge id is echoed in every handshake reply so the
        // client can match them.
        var nonce = Handshake.GenerateNonce();
        var challengeId = Guid.NewGuid().ToString("N");
        await WireProtocol.WriteMessageAsync(
            pipe,
            HandshakeChallenge.New(challengeId, nonce, Handshake.KeptBecause),
            ct);

        // A null message means the stream ended, which the caller logs as the client closing.
        using var reply = await WireProtocol.ReadMessageAsync(pipe, ct);
        if (reply == null)
        {
            return HandshakeOutcome.ClientClosed;
        }

        var root = reply.RootElement;
        // The response must be typed "handshake.response"; anything else is refused with bad_type
        // and the session ends.
        if (!root.TryGetProperty("type", out var typeEl) || typeEl.GetString() != "handshake.response")
        {
            await WireProtocol.WriteMessageAsync(pipe, HandshakeErr.For(challengeId, "bad_type", "expected handshake.response"), ct);
            return HandshakeOutcome.Refused;
        }
        if (!root.TryGetProperty("signature", out var sigEl))
        {
            await WireProtocol.WriteMessageAsync(pipe, HandshakeErr.For(challengeId, "missing_signature", "signature field missing"), ct);
            return HandshakeOutcome.Refused;
        }

        byte[] signature;
        try
        {
            // Text that is not valid base64 is refused with bad_signature_encoding instead of
            // throwing out of the handshake.
            signature = Convert.FromBase64String(sigEl.GetString() ?? string.Empty);
        }
        catch (FormatException)
        {
            await WireProtocol.WriteMessageAsync(pipe, HandshakeErr.For(challengeId, "bad_signature_encoding", "signature is not valid base64"), ct);
            return HandshakeOutcome.Refused;
        }

        // Verify checks the signature against this connection's nonce; a mismatch is refused and
        // the connection closes.
        if (!Handshake.Verify(nonce, signature))
        {
            await WireProtocol.WriteMessageAsync(pipe, HandshakeErr.For(challengeId, "signature_mismatch", "handshake signature did not verify"), ct);
            return HandshakeOutcome.Refused;
        }

        await WireProtocol.WriteMessageAsync(pipe, HandshakeOk.For(challengeId), ct);
        return HandshakeOutcome.Ok;
    }

    /// <summary>
    /// Turns the refusal code from a board-chip recording request into reply text; any code not
    /// listed gets the usage hint.
    /// </summary>
    private static string RecordingRefusal(string code) =>
        code switch
        {
            "already_recording" => "A recording is already running.",
            "not_recording" => "Nothing is recording.",
            _ => "Use start, mark, stop or status.",
        };

    /// <summary>
    /// Returns false when the client may change things. Otherwise it logs, writes a not_authorized
    /// reply in the RecorderErr shape under the caller's err type, and returns true, so the caller
    /// must stop without writing again.
    /// </summary>
    private async Task<bool> RefusedAsUnauthorizedAsync(
        Stream pipe, Security.ClientAuthorization client, string errType, string id, string verb, CancellationToken ct)
    {
        if (client.MayMutate) return false;
        _logger.LogWarning(
            "Refusing {Verb} from sid={Sid} user={User}: {Reason}",
            verb, client.Sid, client.Name, client.DenyReason ?? "unauthorized");
        await WireProtocol.WriteMessageAsync(pipe, RecorderErr.For(
            errType, id, "not_authorized",
            "This request must come from an interactive logon on this machine."), ct);
        return true;
    }

    // Deleting or changing history answers to the licence's owner or an administrator.
    private async Task<bool> RefusedAsNotHistoryOwnerAsync(
        Stream pipe, Security.ClientAuthorization client, string errType, string id, string verb, CancellationToken ct)
    {
        // Read per call, so a licence activated or changed while the service runs is honoured at
        // once.
        var owner = LicenceOwnerSid();
        // Refusal weighs the client's SID and administrator flag against the owner; RefusalCode
        // maps that to a reply code, or null when the client may proceed.
        var code = Security.HistoryOwnership.RefusalCode(
            Security.HistoryOwnership.Refusal(client.SidOrNull, client.IsAdministrator, owner), owner);
        if (code is null) return false;
        _logger.LogWarning(
            "Refusing {Verb} from sid={Sid} user={User}: {Reason} (licence owner {Owner})",
            verb, client.Sid, client.Name, code, owner ?? "unknown");
        // The elevated code explains that the licence belongs to the Administrators group; every
        // other refusal code gets the general owner-or-administrator text.
        await WireProtocol.WriteMessageAsync(pipe, RecorderErr.For(
            errType, id, code,
            code == "not_history_owner_elevated"
                ? "The Control licence file is owned by the Administrators group (activated from a window run as " +
                  "administrator), so only an elevated administrator can change or clear its recorded history."
                : "Only the account that activated Control on this PC, or an administrator, can change or clear its " +
                  "recorded history."), ct);
        return true;
    }

    // Find my fans: start, stop or poll a pairing run, mark or clear an output's
    // pump class, and revert a finished run.
    private async Task ServeFanPairingAsync(Stream pipe, Security.ClientAuthorization client, JsonElement root, string id, CancellationToken ct)
    {
        // A missing or non-string action reads as empty, which is not "status", so the guard
        // applies and an authorized client then gets the bad_request default.
        var action = root.TryGetProperty("action", out var a) && a.ValueKind == JsonValueKind.String
            ? a.GetString() ?? "" : "";
        // A write gets the client guard; a status read does not.
        if (action != "status" && await RefusedAsUnauthorizedAsync(pipe, client, "fanPairing.err", id, "fanPairing", ct)) return;
        if (_fanControl == null)
        {
            await WireProtocol.WriteMessageAsync(pipe, FanControlErr.For("fanPairing.err", id, "unavailable",
                "fan control is not available on this install"), ct);
            return;
        }
        Fans.Pairing.FanPairingStatus status;
        switch (action)
        {
            case "start":
                status = _fanControl.StartPairing(); break;
            case "stop":
                status = _fanControl.StopPairing(); break;
            case "status":
                status = _fanControl.PollPairing(); break;
            case "markPump":
            {
                // outputId must be a non-empty string and pump a JSON boolean; the string "true"
                // is refused.
                if (!root.TryGetProperty("outputId", out var oid) || oid.ValueKind != JsonValueKind.String ||
                    string.IsNullOrEmpty(oid.GetString()) ||
                    !root.TryGetProperty("pump", out var p) ||
                    (p.ValueKind is not JsonValueKind.True and not JsonValueKind.False))
                {
                    await WireProtocol.WriteMessageAsync(pipe, FanControlErr.For("fanPairing.err", id, "bad_request",
                        "markPump needs an outputId and pump"), ct);
                    return;
                }
                // A failed mark passes the engine's code and message through, with "unavailable"
                // and an empty message when it gave none.
                var result = _fanControl.MarkDeviceClass(oid.GetString(), p.GetBoolean());
                if (!result.Ok)
                {
                    await WireProtocol.WriteMessageAsync(pipe, FanControlErr.For(
                        "fanPairing.err", id, result.Code ?? "unavailable", result.Message ?? ""), ct);
                    return;
                }
                // After a mark or clear, the current pairing status is read rather than polled, so
                // the reply shows the state with the change applied.
                status = _fanControl.PairingStatus;   // replies carry the mark now set
                break;
            }
            case "clearMark":
            {
                if (!root.TryGetProperty("outputId", out var oid) || oid.ValueKind != JsonValueKind.String ||
                    string.IsNullOrEmpty(oid.GetString()))
                {
                    await WireProtocol.WriteMessageAsync(pipe, FanControlErr.For("fanPairing.err", id, "bad_request",
                        "clearMark needs an outputId"), ct);
                    return;
                }
                var result = _fanControl.ClearDeviceClass(oid.GetString());
                if (!result.Ok)
                {
                    await WireProtocol.WriteMessageAsync(pipe, FanControlErr.For(
                        "fanPairing.err", id, result.Code ?? "unavailable", result.Message ?? ""), ct);
                    return;
                }
                status = _fanControl.PairingStatus;   // replies carry the cleared mark now
                break;
            }
            case "revert":
            {
                // pairedUtc must be a string parseable with the invariant culture; RoundtripKind
                // keeps the kind that its offset or Z suffix implies.
                if (!root.TryGetProperty("pairedUtc", out var p) || p.ValueKind != JsonValueKind.String ||
                    !DateTime.TryParse(p.GetString(), CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind, out var dt))
                {
                    await WireProtocol.WriteMessageAsync(pipe, FanControlErr.For("fanPairing.err", id, "bad_request",
                        "revert needs the run's pairedUtc"), ct);
                    return;
                }
                // A timestamp with an offset parses as Local and is converted to UTC; one with Z
                // stays UTC; one with no zone is taken as already UTC rather than local time.
                var when = dt.Kind == DateTimeKind.Local ? dt.ToUniversalTime() : DateTime.SpecifyKind(dt, DateTimeKind.Utc);
                var result = _fanControl.RevertPairing(when);
                if (!result.Ok)
                {
                    await WireProtocol.WriteMessageAsync(pipe, FanControlErr.For(
                        "fanPairing.err", id, result.Code ?? "unavailable", result.Message ?? ""), ct);
                    return;
                }
                status = _fanControl.PairingStatus; break;
            }
            default:
                await WireProtocol.WriteMessageAsync(pipe, FanControlErr.For("fanPairing.err", id, "bad_request",
                    "action must be start, stop, status, markPump, clearMark or revert"), ct);
                return;
        }
        // Every successful action answers with the same ok shape carrying the status chosen above.
        await WireProtocol.WriteMessageAsync(pipe, FanPairingOk.For(id, status), ct);
    }

    // Channel calibration: start or stop measuring a channel, poll the run, and
    // revert a finished run.
    private async Task ServeFanCalibrationAsync(Stream pipe, Security.ClientAuthorization client, JsonElement root, string id, CancellationToken ct)
    {
        // As for pairing: a missing action reads as empty, gets the guard, and then the
        // bad_request default.
        var action = root.TryGetProperty("action", out var a) && a.ValueKind == JsonValueKind.String
            ? a.GetString() ?? "" : "";
        // A write gets the client guard; a status read does not.
        if (action != "status" && await RefusedAsUnauthorizedAsync(pipe, client, "fanCalibration.err", id, "fanCalibration", ct)) return;
        if (_fanControl == null)
        {
            await WireProtocol.WriteMessageAsync(pipe, FanControlErr.For("fanCalibration.err", id, "unavailable",
                "fan control is not available on this install"), ct);
            return;
        }
        // Only start and revert need channelId; stop and status ignore it, and a non-string value
        // reads as absent.
        var channelId = root.TryGetProperty("channelId", out var c) && c.ValueKind == JsonValueKind.String
            ? c.GetString() : null;
        Fans.Calibration.FanCalibrationStatus status;
        switch (action)
        {
            case "start":
                if (string.IsNullOrEmpty(channelId))
                {
                    await WireProtocol.WriteMessageAsync(pipe, FanControlErr.For("fanCalibration.err", id, "bad_request",
                        "start needs a channelId"), ct);
                    return;
                }
                status = _fanControl.StartCalibration(channelId);
                break;
            case "stop":
                status = _fanControl.StopCalibration(); break;
            case "status":
                status = _fanControl.PollCalibration(); break;
            case "revert":
            {
                if (string.IsNullOrEmpty(channelId) ||
                    !root.TryGetProperty("measuredUtc", out var m) || m.ValueKind != JsonValueKind.String ||
                    !DateTime.TryParse(m.GetString(), CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind, out var dt))
                {
                    await WireProtocol.WriteMessageAsync(pipe, FanControlErr.For("fanCalibration.err", id, "bad_request",
                        "revert needs a channelId and the run's measuredUtc"), ct);
                    return;
                }
                // The same normalisation as the pairing revert: offset timestamps converted,
                // zoneless ones taken as UTC.
                var when = dt.Kind == DateTimeKind.Local ? dt.ToUniversalTime() : DateTime.SpecifyKind(dt, DateTimeKind.Utc);
                var result = _fanControl.RevertCalibration(channelId, when);
                if (!result.Ok)
                {
                    await WireProtocol.WriteMessageAsync(pipe, FanControlErr.For(
                        "fanCalibration.err", id, result.Code ?? "unavailable", result.Message ?? ""), ct);
                    return;
                }
                // After a successful revert the reply carries the engine's current calibration
                // status.
                status = _fanControl.CalibrationStatus;
                break;
            }
            default:
                await WireProtocol.WriteMessageAsync(pipe, FanControlErr.For("fanCalibration.err", id, "bad_request",
                    "action must be start, stop, status or revert"), ct);
                return;
        }
        await WireProtocol.WriteMessageAsync(pipe, FanCalibrationOk.For(id, status), ct);
    }

    // The machine check over the pipe: a guarded start, the status read, the GPU mark, and the cancel.
    private async Task ServeCheckVerbAsync(Stream pipe, Security.ClientAuthorization client, JsonElement root, string verb, string id, CancellationToken ct)
    {
        var errType = verb + ".err";
        // Every check verb, checkStatus included, needs MayMutate.
        if (await RefusedAsUnauthorizedAsync(pipe, client, errType, id, verb, ct)) return;
        if (_checkEngine == null)
        {
            await WireProtocol.WriteMessageAsync(pipe, CheckErr.For(errType, id, "unavailable",
                "the machine check is not present"), ct);
            return;
        }
        switch (verb)
        {
            case "checkStart":
            {
                // minutes must be a JSON number that fits Int32; which values the check accepts is
                // decided by Start, whose code, message and retry-after are passed through.
                if (!root.TryGetProperty("minutes", out var m) || m.ValueKind != JsonValueKind.Number || !m.TryGetInt32(out var minutes))
                {
                    await WireProtocol.WriteMessageAsync(pipe, CheckErr.For(errType, id, "bad_request",
                        "minutes is 3, 5 or 15"), ct);
                    return;
                }
                var outcome = _checkEngine.Start(minutes);
                if (!outcome.Ok)
                    await WireProtocol.WriteMessageAsync(pipe, CheckErr.For(errType, id, outcome.Code,
                        outcome.Message, outcome.RetryAfterS), ct);
                else
                    await WireProtocol.WriteMessageAsync(pipe, CheckOk.For(verb + ".ok", id,
                        _checkEngine.Status()), ct);
                break;
            }
            case "checkGpu":
            {
                // mark is optional; a missing or non-string value passes null to MarkGpu.
                var mark = root.TryGetProperty("mark", out var g) && g.ValueKind == JsonValueKind.String
                    ? g.GetString() : null;
                var outcome = _checkEngine.MarkGpu(mark);
                if (!outcome.Ok)
                    await WireProtocol.WriteMessageAsync(pipe, CheckErr.For(errType, id, outcome.Code,
                        outcome.Message), ct);
                else
                    await WireProtocol.WriteMessageAsync(pipe, CheckOk.For(verb + ".ok", id,
                        _checkEngine.Status()), ct);
                break;
            }
            case "checkCancel":
                // The cancel's own result is the status sent back.
                await WireProtocol.WriteMessageAsync(pipe, CheckOk.For(verb + ".ok", id,
                    await _checkEngine.CancelAsync()), ct);
                break;
            // Reached by checkStatus, the only other verb routed here; it returns the current
            // status without changing anything.
            default:
                await WireProtocol.WriteMessageAsync(pipe, CheckOk.For(verb + ".ok", id,
                    _checkEngine.Status()), ct);
                break;
        }
    }

    /// <summary>
    /// Reads one message at a time and writes its reply before reading the next, so one client's
    /// requests are handled strictly in order. A provider error becomes an err reply and the loop
    /// continues; a vanished client ends the session.
    /// </summary>
    private async Task ServeRequestLoopAsync(Stream pipe, Security.ClientAuthorization client, CancellationToken ct)
    {
        // Read once for the session and used as the system-specs cache key.
        var clientSid = client.SidOrNull;
        while (!ct.IsCancellationRequested)
        {
            using var idleCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // A new idle timer per message: a client that sends nothing for IdleTimeout is
            // disconnected, and each request restarts the wait.
            idleCts.CancelAfter(IdleTimeout);
            JsonDocument? request;
            try
            {
                request = await WireProtocol.ReadMessageAsync(pipe, idleCts.Token);
            }
            catch (OperationCanceledException) when (idleCts.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                _logger.LogInformation("Client idle past {Timeout}s; closing connection", IdleTimeout.TotalSeconds);
                break;
            }
            // A null message means the client closed its end, so the session ends normally.
            if (request == null)
            {
                break;
            }

            using (request)
            {
                var root = request.RootElement;
                // A missing type falls through to the unknown_type reply; a missing id echoes as
                // an empty string.
                var type = root.TryGetProperty("type", out var typeEl) ? typeEl.GetString() : null;
                var id = root.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "" : "";
                if (type == "snapshot")
                {
                    // The sampler's cached bundle when present; otherwise an on-demand read.
                    try
                    {
                        var latest = _sampler?.Latest;
                        // When the sampler has a cached batch, a copy is made with the newest
                        // fast-lane reading and the incident recorder's throttle flag, leaving the
                        // cached bundle itself unchanged. A non-null latest implies the sampler is
                        // present.
                        var bundle = latest is null
                            ? _provider.ReadBundle()
                            // The newest fast-lane reading, not the batch's.
                            : latest with { FastLane = _sampler!.LatestFast, ThrottleHeld = _incidents?.ThrottleHeld };
                        await WireProtocol.WriteMessageAsync(pipe, SnapshotOk.For(id, bundle), ct);
                    }
                    catch (Exception ex) when (!ClientGone(ex, pipe))
                    {
                        _logger.LogWarning(ex, "snapshot read failed");
                        await WireProtocol.WriteMessageAsync(pipe, SnapshotErr.For(id, "provider_error", ex.Message), ct);
                    }
                }
                else if (type == "smart")
                {
                    // Not on the snapshot cadence; the client asks only when it wants SMART.
                    // Refused rather than queued.
                    if (!_smartGate.TryEnter())
                    {
                        await WireProtocol.WriteMessageAsync(pipe, SmartErr.For(id, "busy",
                            "a SMART scan is already running"), ct);
                        continue;
                    }
                    // Elapsed time is measured only after the gate is held, so two clients cannot
                    // both pass the cooldown test for the same window.
                    var smartElapsed = Environment.TickCount64 - Interlocked.Read(ref _smartLastCompletedTicks);
                    // Zero ticks means no scan has completed yet. Worked hint: 1,200 ms after
                    // completion gives (5,000 - 1,200) / 1000 + 1 = 4 s.
                    if (_smartLastCompletedTicks != 0 && smartElapsed < SmartCooldownMs)
                    {
                        // The gate is released before the cooldown reply is written, so it is
                        // never held across a pipe write that may stall.
                        _smartGate.Exit();
                        var retry = (SmartCooldownMs - smartElapsed) / 1000 + 1;
                        await WireProtocol.WriteMessageAsync(pipe, SmartErr.For(id, "cooldown",
                            $"SMART scan on cooldown; retry in ~{retry}s"), ct);
                        continue;
                    }
                    try
                    {
                        var disks = _provider.QuerySmart();
                        await WireProtocol.WriteMessageAsync(pipe, SmartOk.For(id, disks), ct);
                    }
                    catch (Exception ex) when (!ClientGone(ex, pipe))
                    {
                        _logger.LogWarning(ex, "smart read failed");
                        await WireProtocol.WriteMessageAsync(pipe, SmartErr.For(id, "provider_error", ex.Message), ct);
                    }
                    finally
                    {
                        // Stamped whether the scan succeeded, failed or the client vanished
                        // mid-write, and only then is the gate released.
                        Interlocked.Exchange(ref _smartLastCompletedTicks, Environment.TickCount64);
                        _smartGate.Exit();
                    }
                }
                else if (type == "cpuBoost")
                {
                    // The gate is shared with other users of the CPU load test;
                    // refused rather than queued, same rule as the SMART scan.
                    if (!_cpuLoadGate.TryEnter())
                    {
                        await WireProtocol.WriteMessageAsync(pipe, CpuBoostErr.For(id, "busy",
                            "a CPU load test is already running"), ct);
                        continue;
                    }
                    var boostElapsed = Environment.TickCount64 - Interlocked.Read(ref _cpuBoostLastCompletedTicks);
                    // The same test as SMART with the longer window: 12,345 ms after completion
                    // the hint is 48 s.
                    if (_cpuBoostLastCompletedTicks != 0 && boostElapsed < CpuBoostCooldownMs)
                    {
                        _cpuLoadGate.Exit();
                        var retry = (CpuBoostCooldownMs - boostElapsed) / 1000 + 1;
                        await WireProtocol.WriteMessageAsync(pipe, CpuBoostErr.For(id, "cooldown",
                            $"CPU boost test on cooldown; retry in ~{retry}s"), ct);
                        continue;
                    }
                    try
                    {
                        var boost = _provider.QueryCpuBoost();
                        await WireProtocol.WriteMessageAsync(pipe, CpuBoostOk.For(id, boost), ct);
                    }
                    catch (Exception ex) when (!ClientGone(ex, pipe))
                    {
                        _logger.LogWarning(ex, "cpu-boost read failed");
                        await WireProtocol.WriteMessageAsync(pipe, CpuBoostErr.For(id, "provider_error", ex.Message), ct);
                    }
                    finally
                    {
                        // Stamp first, then release, so the next holder of the gate always sees
                        // this completion.
                        Interlocked.Exchange(ref _cpuBoostLastCompletedTicks, Environment.TickCount64);
                        _cpuLoadGate.Exit();
                    }
                }
                else if (type == "memorySpd")
                {
                    // Refused rather than queued while another SPD read runs.
                    if (Interlocked.CompareExchange(ref _memorySpdInFlight, 1, 0) != 0)
                    {
                        await WireProtocol.WriteMessageAsync(pipe, MemorySpdErr.For(id, "busy",
                            "a memory SPD read is already running"), ct);
                        continue;
                    }
                    var memoryElapsed = Environment.TickCount64 - Interlocked.Read(ref _memorySpdLastCompletedTicks);
                    // Integer division rounds down and the +1 keeps the hint above zero: 2,999 ms
                    // elapsed gives 1 / 1000 + 1 = 1 s.
                    if (_memorySpdLastCompletedTicks != 0 && memoryElapsed < MemorySpdCooldownMs)
                    {
                        // Releases the in-flight latch even though no read ran.
                        Interlocked.Exchange(ref _memorySpdInFlight, 0);
                        var retry = (MemorySpdCooldownMs - memoryElapsed) / 1000 + 1;
                        await WireProtocol.WriteMessageAsync(pipe, MemorySpdErr.For(id, "cooldown",
                            $"memory SPD read on cooldown; retry in ~{retry}s"), ct);
                        continue;
                    }
                    try
                    {
                        var memory = _provider.QueryMemorySpd();
                        await WireProtocol.WriteMessageAsync(pipe, MemorySpdOk.For(id, memory), ct);
                    }
                    catch (Exception ex) when (!ClientGone(ex, pipe))
                    {
                        _logger.LogWarning(ex, "memory-spd read failed");
                        await WireProtocol.WriteMessageAsync(pipe, MemorySpdErr.For(id, "provider_error", ex.Message), ct);
                    }
                    finally
                    {
                        // The timestamp is written before the latch is cleared, so whoever wins
                        // the latch next sees this completion.
                        Interlocked.Exchange(ref _memorySpdLastCompletedTicks, Environment.TickCount64);
                        Interlocked.Exchange(ref _memorySpdInFlight, 0);
                    }
                }
                else if (type == "fanSnapshot")
                {
                    // Composed from the sampler's last fan read when there is one, otherwise read fresh.
                    if (Interlocked.CompareExchange(ref _fanSnapshotInFlight, 1, 0) != 0)
                    {
                        await WireProtocol.WriteMessageAsync(pipe, FanSnapshotErr.For(id, "busy",
                            "a fan snapshot is already running"), ct);
                        continue;
                    }
                    try
                    {
                        // The sampler's latest fan readings, when any exist, are composed into a
                        // snapshot without a fresh hardware read; with no sampler or no batch yet,
                        // a fresh read runs.
                        var fans = _sampler?.Latest?.Fans;
                        var snapshot = fans == null
                            ? _provider.QueryFanSnapshot()
                            : _provider.ComposeFanSnapshot(fans);
                        await WireProtocol.WriteMessageAsync(pipe, FanSnapshotOk.For(id, snapshot), ct);
                    }
                    catch (Exception ex) when (!ClientGone(ex, pipe))
                    {
                        _logger.LogWarning(ex, "fan snapshot read failed");
                        await WireProtocol.WriteMessageAsync(pipe, FanSnapshotErr.For(id, "provider_error", ex.Message), ct);
                    }
                    finally
                    {
                        Interlocked.Exchange(ref _fanSnapshotInFlight, 0);
                    }
                }
                else if (type == "systemSpecs")
                {
                    // Each handout holds the gate across the complete request, so a caller
                    // waiting during one receives a complete result instead of a refusal.
                    await _systemSpecsGate.WaitAsync(ct);
                    // The wait honours shutdown; it sits outside the try, so the finally releases
                    // only a gate this session actually took.
                    try
                    {
                        // Cached snapshots are owner-specific and last 30 s.
                        var sysSpecsElapsed = Environment.TickCount64 - Interlocked.Read(ref _systemSpecsLastCompletedTicks);
                        // Read into a local so the cache test and the reply use one reference.
                        var cachedSpecs = _systemSpecsCached;
                        // A cache hit needs a cached result, a completion within 30 s, and a
                        // non-null client SID equal to the one it was collected for. User A at 0
                        // s, then user B at 10 s: B collects fresh and takes the cache, so A at 20
                        // s collects again.
                        if (cachedSpecs is not null && _systemSpecsLastCompletedTicks != 0 &&
                            sysSpecsElapsed < SystemSpecsCooldownMs &&
                            clientSid is not null &&
                            string.Equals(_systemSpecsCachedSid, clientSid, StringComparison.OrdinalIgnoreCase))
                        {
                            _logger.LogInformation("system-specs served from cache ({AgeMs} ms old)", sysSpecsElapsed);
                            await WireProtocol.WriteMessageAsync(pipe, SystemSpecsOk.For(id, cachedSpecs), ct);
                            // Leaving through continue still runs the finally, so the gate is
                            // released.
                            continue;
                        }
                        // The timing lands in the log so the collection cost is measured.
                        var sw = Stopwatch.StartNew();
                        // Collected for the requesting user's SID, which is why the cache is keyed
                        // by owner.
                        var systemInfo = _provider.QuerySystemSpecs(clientSid);
                        _logger.LogInformation("system-specs collected in {Ms} ms", sw.ElapsedMilliseconds);
                        // Result, owner and timestamp are all written under the gate, so a waiting
                        // request never sees a result paired with another owner.
                        _systemSpecsCached = systemInfo;
                        _systemSpecsCachedSid = clientSid;
                        Interlocked.Exchange(ref _systemSpecsLastCompletedTicks, Environment.TickCount64);
                        await WireProtocol.WriteMessageAsync(pipe, SystemSpecsOk.For(id, systemInfo), ct);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException && !ClientGone(ex, pipe))
                    {
                        _logger.LogWarning(ex, "system-specs collection failed");
                        // Marks the completion even on a failure.
                        Interlocked.Exchange(ref _systemSpecsLastCompletedTicks, Environment.TickCount64);
                        await WireProtocol.WriteMessageAsync(pipe, SystemSpecsErr.For(id, "provider_error", ex.Message), ct);
                    }
                    finally
                    {
                        _systemSpecsGate.Release();
                    }
                }
                else if (type == "powerRequests")
                {
                    // A busy latch and a short cache of the last result.
                    if (Interlocked.CompareExchange(ref _powerRequestsInFlight, 1, 0) != 0)
                    {
                        // One read at a time across all clients; a second request while one runs
                        // is refused, not queued.
                        await WireProtocol.WriteMessageAsync(pipe, PowerRequestsErr.For(id, "busy",
                            "a power-request read is already running"), ct);
                        continue;
                    }
                    var prElapsed = Environment.TickCount64 - Interlocked.Read(ref _powerRequestsLastCompletedTicks);
                    var cached = _powerRequestsCached;
                    // Inside the window the cached result is replayed; the latch is released
                    // before the write because no read ran.
                    if (cached is not null && _powerRequestsLastCompletedTicks != 0 &&
                        prElapsed < PowerRequestsCooldownMs)
                    {
                        Interlocked.Exchange(ref _powerRequestsInFlight, 0);
                        await WireProtocol.WriteMessageAsync(pipe, PowerRequestsOk.For(id, cached), ct);
                        continue;
                    }
                    try
                    {
                        // The invalid token handle runs the reader under the service process's own
                        // token.
                        var result = System.Security.Principal.WindowsIdentity.RunImpersonated(
                            SafeAccessTokenHandle.InvalidHandle,
                            PowerRequestReader.Read);
                        // Only a successful read replaces the cache.
                        _powerRequestsCached = result;
                        await WireProtocol.WriteMessageAsync(pipe, PowerRequestsOk.For(id, result), ct);
                    }
                    catch (Exception ex) when (!ClientGone(ex, pipe))
                    {
                        _logger.LogWarning(ex, "power-requests read failed");
                        await WireProtocol.WriteMessageAsync(pipe, PowerRequestsErr.For(id, "provider_error", ex.Message), ct);
                    }
                    finally
                    {
                        // Stamp, then clear the latch, so the next reader sees the new completion
                        // time.
                        Interlocked.Exchange(ref _powerRequestsLastCompletedTicks, Environment.TickCount64);
                        Interlocked.Exchange(ref _powerRequestsInFlight, 0);
                    }
                }
                else if (type == "historyRange")
                {
                    // Stored samples for one metric between fromUnix and toUnix; answers empty when there is no store.
                    if (await RefusedAsUnauthorizedAsync(pipe, client, "historyRange.err", id, "historyRange", ct)) continue;
                    try
                    {
                        // A non-string metric throws inside the try and comes back as store_error
                        // rather than bad_request.
                        var metric = root.TryGetProperty("metric", out var m) ? m.GetString() : null;
                        // Both bounds must be integral JSON numbers; a present bound of another
                        // kind makes TryGetInt64 throw, which also answers store_error.
                        if (string.IsNullOrEmpty(metric) ||
                            !root.TryGetProperty("fromUnix", out var f) || !root.TryGetProperty("toUnix", out var to) ||
                            !f.TryGetInt64(out var fromUnix) || !to.TryGetInt64(out var toUnix))
                        {
                            await WireProtocol.WriteMessageAsync(pipe, HistoryRangeErr.For(id, "bad_request",
                                "metric/fromUnix/toUnix required"), ct);
                            continue;
                        }
                        var maxPoints = root.TryGetProperty("maxPoints", out var mp) && mp.TryGetInt32(out var maxVal)
                            ? Math.Clamp(maxVal, 10, HistoryRangeMaxPoints) : HistoryRangeMaxPoints;
                        // With no store the answer is an empty, undecimated range with no
                        // recorded-since time, not an error.
                        var data = _historyStore is null
                            ? new History.HistoryRangeData([], [], null, false)
                            : _historyStore.QueryRange(metric, fromUnix, toUnix, maxPoints);
                        await WireProtocol.WriteMessageAsync(pipe, HistoryRangeOk.For(id,
                            new HistoryRangeResult(metric, data.Ts, data.Values, data.RecordedSinceUnix,
                                data.Decimated, data.Asleep, data.Unavailable, data.Gaps)), ct);
                    }
                    catch (Exception ex) when (!ClientGone(ex, pipe))
                    {
                        _logger.LogWarning(ex, "history range read failed");
                        await WireProtocol.WriteMessageAsync(pipe,
                            HistoryRangeErr.For(id, "store_error", ex.Message), ct);
                    }
                }
                else if (type == "historyFans")
                {
                    // The fans the store recorded in a window.
                    if (await RefusedAsUnauthorizedAsync(pipe, client, "historyFans.err", id, "historyFans", ct)) continue;
                    try
                    {
                        if (!root.TryGetProperty("fromUnix", out var f) || !root.TryGetProperty("toUnix", out var to) ||
                            !f.TryGetInt64(out var fromUnix) || !to.TryGetInt64(out var toUnix))
                        {
                            // Reuses the range error shape and replaces its type, so the client
                            // receives historyFans.err.
                            await WireProtocol.WriteMessageAsync(pipe, HistoryRangeErr.For(id, "bad_request",
                                "fromUnix/toUnix required") with { Type = "historyFans.err" }, ct);
                            continue;
                        }
                        // With no store the reply lists no fans.
                        var ids = _historyStore?.RecordedFans(fromUnix, toUnix) ?? [];
                        await WireProtocol.WriteMessageAsync(pipe, HistoryFansOk.For(id,
                            new HistoryFansResult(ids.ToArray())), ct);
                    }
                    catch (Exception ex) when (!ClientGone(ex, pipe))
                    {
                        _logger.LogWarning(ex, "history fans read failed");
                        await WireProtocol.WriteMessageAsync(pipe,
                            HistoryRangeErr.For(id, "store_error", ex.Message) with { Type = "historyFans.err" }, ct);
                    }
                }
                else if (type == "historyChanges")
                {
                    // The clock and fan changes the store noticed.
                    if (await RefusedAsUnauthorizedAsync(pipe, client, "historyChanges.err", id, "historyChanges", ct)) continue;
                    try
                    {
                        // With no store the reply is the empty journal.
                        var journal = _historyStore?.ReadChanges() ?? History.ChangeJournalData.Empty;
                        await WireProtocol.WriteMessageAsync(pipe, HistoryChangesOk.For(id, journal), ct);
                    }
                    catch (Exception ex) when (!ClientGone(ex, pipe))
                    {
                        _logger.LogWarning(ex, "history changes read failed");
                        await WireProtocol.WriteMessageAsync(pipe,
                            HistoryRangeErr.For(id, "store_error", ex.Message) with { Type = "historyChanges.err" }, ct);
                    }
                }
                else if (type == "recorderStatus")
                {
                    try
                    {
                        // With no gate the status reads as unlicensed for the reason
                        // "gate_unavailable".
                        var licence = _licenseGate?.Current ?? Licensing.LicenseSnapshot.Unlicensed("gate_unavailable");
                        var storePresent = _historyStore?.IsOpen ?? false;
                        // The paused flag is read only when the store is open; otherwise it counts
                        // as not paused.
                        var paused = storePresent && _historyStore!.GetPaused();
                        // Recording is reported only when licensed, the store is open and not
                        // paused. LastOpenFailure is sent only when licensed but the store is not
                        // open, which is when it explains why nothing records.
                        await WireProtocol.WriteMessageAsync(pipe, RecorderStatusOk.For(id,
                            new RecorderStatusResult(
                                licence.ControlLicensed,
                                licence.InGrace,
                                licence.ControlLicensed && storePresent && !paused,
                                paused,
                                storePresent ? _historyStore!.RecordedSince : null,
                                storePresent ? _historyStore!.SampleCount : 0L,
                                storePresent ? _historyStore!.DatabaseBytes : null,
                                licence.Reason,
                                storePresent ? _historyStore!.GetKeep() : null,
                                storePresent || !licence.ControlLicensed ? null : _historyStore?.LastOpenFailure)), ct);
                    }
                    catch (Exception ex) when (!ClientGone(ex, pipe))
                    {
                        _logger.LogWarning(ex, "recorder status failed");
                        await WireProtocol.WriteMessageAsync(pipe,
                            RecorderErr.For("recorderStatus.err", id, "store_error", ex.Message), ct);
                    }
                }
                else if (type == "recorderPause")
                {
                    if (await RefusedAsUnauthorizedAsync(pipe, client, "recorderPause.err", id, "recorderPause", ct)) continue;
                    try
                    {
                        // Covers both a missing store and one that failed to open.
                        if (_historyStore?.IsOpen != true)
                        {
                            await WireProtocol.WriteMessageAsync(pipe,
                                RecorderErr.For("recorderPause.err", id, "no_store",
                                    "no history store on this install"), ct);
                            continue;
                        }
                        // An absent field resumes recording; a present non-boolean makes
                        // GetBoolean throw and comes back as store_error.
                        var paused = root.TryGetProperty("paused", out var p) && p.GetBoolean();
                        _historyStore.SetPaused(paused);
                        _logger.LogInformation(
                            "recorder {State} by {User} (sid={Sid})",
                            paused ? "paused" : "resumed", client.Name, client.Sid);
                        // Also recorded under the recorder-pause log category.
                        s_recorderPauseLog.LogInformation(
                            paused ? "Recording paused from Settings." : "Recording resumed from Settings.");
                        await WireProtocol.WriteMessageAsync(pipe,
                            RecorderAckOk.For("recorderPause.ok", id), ct);
                    }
                    catch (Exception ex) when (!ClientGone(ex, pipe))
                    {
                        _logger.LogWarning(ex, "recorder pause failed");
                        await WireProtocol.WriteMessageAsync(pipe,
                            RecorderErr.For("recorderPause.err", id, "store_error", ex.Message), ct);
                    }
                }
                else if (type == "licenceVerdict")
                {
                    // A signed licence verdict relayed by a client, applied by the licence gate.
                    if (await RefusedAsUnauthorizedAsync(pipe, client, "licenceVerdict.err", id, "licenceVerdict", ct)) continue;
                    try
                    {
                        var gate = _licenseGate;
                        if (gate is null)
                        {
                            await WireProtocol.WriteMessageAsync(pipe,
                                RecorderErr.For("licenceVerdict.err", id, "no_gate",
                                    "no licence gate on this install"), ct);
                            continue;
                        }
                        byte[] verdict;
                        try
                        {
                            // An absent field, a non-string, or text that is not valid base64 all
                            // become an empty array and are refused below as malformed.
                            verdict = root.TryGetProperty("verdict", out var v) && v.ValueKind == JsonValueKind.String
                                ? Convert.FromBase64String(v.GetString() ?? string.Empty)
                                : [];
                        }
                        catch (FormatException) { verdict = []; }
                        // Empty or over 2048 bytes is refused before the gate sees it; a 2049-byte
                        // verdict is malformed.
                        if (verdict.Length is 0 or > 2048)
                        {
                            await WireProtocol.WriteMessageAsync(pipe,
                                RecorderErr.For("licenceVerdict.err", id, "malformed",
                                    "verdict must be base64 of a signed verdict"), ct);
                            continue;
                        }
                        // The gate receives the relaying client's SID and administrator flag and
                        // decides itself whether the relayer may apply this verdict.
                        var outcome = gate.ApplyVerdict(verdict,
                            new Licensing.VerdictRelayer(client.SidOrNull, client.IsAdministrator));
                        if (outcome.Applied)
                            await WireProtocol.WriteMessageAsync(pipe,
                                LicenceVerdictOk.For(id, outcome.Outcome), ct);
                        else
                        {
                            // Only the not_licence_owner outcome gets an explanation; any other
                            // unapplied outcome is sent with a generic reason.
                            var reason = outcome.Outcome == "not_licence_owner"
                                ? "Only the account that activated it on this PC, or an administrator, can release " +
                                  "its seat from here."
                                : "verdict not applied";
                            await WireProtocol.WriteMessageAsync(pipe,
                                RecorderErr.For("licenceVerdict.err", id, outcome.Outcome, reason), ct);
                        }
                    }
                    catch (Exception ex) when (!ClientGone(ex, pipe))
                    {
                        _logger.LogWarning(ex, "licence verdict failed");
                        await WireProtocol.WriteMessageAsync(pipe,
                            RecorderErr.For("licenceVerdict.err", id, "verdict_error", ex.Message), ct);
                    }
                }
                else if (type == "recorderKeep")
                {
                    if (await RefusedAsUnauthorizedAsync(pipe, client, "recorderKeep.err", id, "recorderKeep", ct)) continue;
                    try
                    {
                        // A missing store and a closed store both answer no_store before the
                        // ownership check runs.
                        if (_historyStore?.IsOpen != true)
                        {
                            await WireProtocol.WriteMessageAsync(pipe,
                                RecorderErr.For("recorderKeep.err", id, "no_store",
                                    "no history store on this install"), ct);
                            continue;
                        }
                        // The keep period answers to the history's owner.
                        if (await RefusedAsNotHistoryOwnerAsync(pipe, client, "recorderKeep.err", id, "recorderKeep", ct)) continue;
                        var keep = root.TryGetProperty("keep", out var k) && k.ValueKind == JsonValueKind.String
                            ? k.GetString() : null;
                        if (!History.HistoryKeep.IsValid(keep))
                        {
                            await WireProtocol.WriteMessageAsync(pipe,
                                RecorderErr.For("recorderKeep.err", id, "bad_request",
                                    "keep is \"all\", \"1y\" or \"30d\""), ct);
                            continue;
                        }
                        // Compacting right after the change applies the new keep period to the
                        // stored samples now, using the current Unix time.
                        _historyStore.SetKeep(keep);
                        _historyStore.Compact(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                        _logger.LogInformation(
                            "recorder keep set to {Keep} by {User} (sid={Sid})",
                            keep, client.Name, client.Sid);
                        await WireProtocol.WriteMessageAsync(pipe,
                            RecorderAckOk.For("recorderKeep.ok", id), ct);
                    }
                    catch (Exception ex) when (!ClientGone(ex, pipe))
                    {
                        _logger.LogWarning(ex, "recorder keep failed");
                        await WireProtocol.WriteMessageAsync(pipe,
                            RecorderErr.For("recorderKeep.err", id, "store_error", ex.Message), ct);
                    }
                }
                else if (type == "recorderClear")
                {
                    if (await RefusedAsUnauthorizedAsync(pipe, client, "recorderClear.err", id, "recorderClear", ct)) continue;
                    try
                    {
                        if (_historyStore?.IsOpen != true)
                        {
                            await WireProtocol.WriteMessageAsync(pipe,
                                RecorderErr.For("recorderClear.err", id, "no_store",
                                    "no history store on this install"), ct);
                            continue;
                        }
                        // Only the licence's owner or an administrator clears the history.
                        if (await RefusedAsNotHistoryOwnerAsync(pipe, client, "recorderClear.err", id, "recorderClear", ct)) continue;
                        // Samples go first, then the incidents; the count of incidents removed is
                        // only logged, and is 0 without a recorder.
                        _historyStore.ClearSamples();
                        // Clearing the history takes the saved incidents with it.
                        var lessons = _incidents?.Clear() ?? 0;
                        _logger.LogInformation(
                            "recorder history cleared by {User} (sid={Sid}), {Incidents} incident(s) with it",
                            client.Name, client.Sid, lessons);
                        await WireProtocol.WriteMessageAsync(pipe,
                            RecorderAckOk.For("recorderClear.ok", id), ct);
                    }
                    catch (Exception ex) when (!ClientGone(ex, pipe))
                    {
                        _logger.LogWarning(ex, "recorder clear failed");
                        await WireProtocol.WriteMessageAsync(pipe,
                            RecorderErr.For("recorderClear.err", id, "store_error", ex.Message), ct);
                    }
                }
                else if (type == "fanControlStatus")
                {
                    try
                    {
                        // Without an engine a default status is sent instead of an error, so a
                        // status poll never fails for that reason.
                        var status = _fanControl?.Status ?? new Fans.Control.FanControlStatus();
                        await WireProtocol.WriteMessageAsync(pipe,
                            FanControlStatusOk.For(id, status), ct);
                    }
                    catch (Exception ex) when (!ClientGone(ex, pipe))
                    {
                        _logger.LogWarning(ex, "fan control status failed");
                        await WireProtocol.WriteMessageAsync(pipe,
                            FanControlErr.For("fanControlStatus.err", id, "engine_error", ex.Message), ct);
                    }
                }
                else if (type == "boardChipDiagnostics")
                {
                    // One chunk of a board & chip snapshot; the snapshot id pins every chunk to the same reading.
                    try
                    {
                        // The snapshot id is optional; a missing, non-number or non-Int32 chunk
                        // reads as 0, the first piece.
                        var snapshot = root.TryGetProperty("snapshot", out var sn) && sn.ValueKind == JsonValueKind.String
                            ? sn.GetString() : null;
                        var chunk = root.TryGetProperty("chunk", out var ck) && ck.ValueKind == JsonValueKind.Number && ck.TryGetInt32(out var cv)
                            ? cv : 0;
                        var piece = _ecRamDiagnostics is null
                            ? new Lhm.BoardChipChunk("unavailable", "not_in_this_build", null, 0, 0, 0, null)
                            : _ecRamDiagnostics.Chunk(snapshot, chunk);
                        // A null piece means the snapshot expired or the chunk index is out of
                        // range, so the client is told to start again from chunk 0.
                        if (piece is null)
                        {
                            await WireProtocol.WriteMessageAsync(pipe, BoardChipErr.For(
                                "boardChipDiagnostics.err", id, "snapshot_expired",
                                "That snapshot has gone, or has no such piece. Start again from chunk 0."), ct);
                            continue;
                        }
                        await WireProtocol.WriteMessageAsync(pipe, BoardChipDiagnosticsOk.For(id, piece), ct);
                    }
                    catch (Exception ex) when (!ClientGone(ex, pipe))
                    {
                        _logger.LogWarning(ex, "board chip diagnostics failed");
                        await WireProtocol.WriteMessageAsync(pipe,
                            BoardChipErr.For("boardChipDiagnostics.err", id, "engine_error", ex.Message), ct);
                    }
                }
                else if (type == "boardChipRecording")
                {
                    // A missing action reads as empty and so passes through the guard; only
                    // "status" is open to every client.
                    var action = root.TryGetProperty("action", out var ac) && ac.ValueKind == JsonValueKind.String
                        ? ac.GetString() ?? "" : "";
                    if (action != "status" && await RefusedAsUnauthorizedAsync(pipe, client,
                        "boardChipRecording.err", id, "boardChipRecording", ct)) continue;
                    // minutes defaults to 10 and is passed through unchecked for the service to
                    // judge.
                    var minutes = root.TryGetProperty("minutes", out var mn) && mn.ValueKind == JsonValueKind.Number && mn.TryGetInt32(out var mv)
                        ? mv : 10;
                    try
                    {
                        if (_ecRamDiagnostics is null)
                        {
                            await WireProtocol.WriteMessageAsync(pipe, BoardChipRecordingOk.For(id,
                                new Lhm.BoardChipRecordingStatus("unavailable", null, null, null, 0, 0,
                                    "not_in_this_build")), ct);
                            continue;
                        }
                        // Either a status or a refusal code comes back; a refusal is turned into
                        // text by RecordingRefusal.
                        var (status, refused) = _ecRamDiagnostics.Recording(action, minutes);
                        if (refused is not null)
                        {
                            await WireProtocol.WriteMessageAsync(pipe, BoardChipErr.For(
                                "boardChipRecording.err", id, refused, RecordingRefusal(refused)), ct);
                            continue;
                        }
                        await WireProtocol.WriteMessageAsync(pipe, BoardChipRecordingOk.For(id, status), ct);
                    }
                    catch (Exception ex) when (!ClientGone(ex, pipe))
                    {
                        _logger.LogWarning(ex, "board chip recording failed");
                        await WireProtocol.WriteMessageAsync(pipe,
                            BoardChipErr.For("boardChipRecording.err", id, "engine_error", ex.Message), ct);
                    }
                }
                else if (type == "fanControlApply")
                {
                    // The guarded settings save: the engine picks the config up from the store.
                    if (await RefusedAsUnauthorizedAsync(pipe, client, "fanControlApply.err", id, "fanControlApply", ct)) continue;
                    try
                    {
                        var store = _fanControlStore;
                        if (store is null)
                        {
                            await WireProtocol.WriteMessageAsync(pipe,
                                Fans.Control.FanControlRefusalReply.For("fanControlApply.err", id, "no_store",
                                    new Said("fans.service.unavailable", "fan control is not available on this install")), ct);
                            continue;
                        }
                        // The request must carry a config property; nothing is saved without one.
                        if (!root.TryGetProperty("config", out var raw))
                        {
                            await WireProtocol.WriteMessageAsync(pipe,
                                Fans.Control.FanControlRefusalReply.For("fanControlApply.err", id, "bad_request",
                                    new Said("fans.service.apply.noConfig", "no config in request")), ct);
                            continue;
                        }
                        Fans.Control.FanControlConfig? cfg;
                        try
                        {
                            // A JSON error and a literal null both end as a null config and the
                            // same bad_request reply.
                            cfg = System.Text.Json.JsonSerializer.Deserialize<Fans.Control.FanControlConfig>(raw.GetRawText(), WireProtocol.JsonOptions);
                        }
                        catch (System.Text.Json.JsonException)
                        {
                            cfg = null;
                        }
                        if (cfg is null)
                        {
                            await WireProtocol.WriteMessageAsync(pipe,
                                Fans.Control.FanControlRefusalReply.For("fanControlApply.err", id, "bad_request",
                                    new Said("fans.service.apply.notParsed", "config did not parse")), ct);
                            continue;
                        }
                        // Only a config that passes validation reaches the store; the problem's
                        // English text is logged and the full problem is sent back.
                        var validationProblem = Fans.Control.FanControlConfigValidator.ValidateSaid(cfg);
                        if (validationProblem is not null)
                        {
                            _logger.LogWarning("fan control config refused: {Problem}", validationProblem.En);
                            await WireProtocol.WriteMessageAsync(pipe,
                                Fans.Control.FanControlRefusalReply.For("fanControlApply.err", id, "bad_request", validationProblem), ct);
                            continue;
                        }
                        // Saving is all this verb does; the apply engine takes the settings from
                        // the store.
                        _fanControlStore.SaveSettings(cfg);
                        _logger.LogInformation("fan control config saved ({Channels} channels, enabled={Enabled})", cfg.Channels.Length, cfg.Enabled);
                        await WireProtocol.WriteMessageAsync(pipe,
                            FanControlAckOk.For("fanControlApply.ok", id), ct);
                    }
                    catch (Exception ex) when (!ClientGone(ex, pipe))
                    {
                        _logger.LogWarning(ex, "fan control apply failed");
                        // The failure carries the exception message both as plain text and inside
                        // the localisable message's "error" parameter.
                        await WireProtocol.WriteMessageAsync(pipe,
                            Fans.Control.FanControlRefusalReply.For("fanControlApply.err", id, "store_error", ex.Message,
                                new Said("fans.service.apply.notSaved", "the change could not be saved (" + ex.Message + ")").With("error", ex.Message)), ct);
                    }
                }
                else if (type == "fanControlReset")
                {
                    if (await RefusedAsUnauthorizedAsync(pipe, client, "fanControlReset.err", id, "fanControlReset", ct)) continue;
                    try
                    {
                        var store = _fanControlStore;
                        if (store is null)
                        {
                            await WireProtocol.WriteMessageAsync(pipe,
                                Fans.Control.FanControlRefusalReply.For("fanControlReset.err", id, "no_store",
                                    new Said("fans.service.unavailable", "fan control is not available on this install")), ct);
                            continue;
                        }
                        // Deletes the saved settings; the reply acknowledges only that the delete
                        // returned.
                        _fanControlStore.Delete();
                        _logger.LogInformation("fan control config reset by client request");
                        await WireProtocol.WriteMessageAsync(pipe,
                            FanControlAckOk.For("fanControlReset.ok", id), ct);
                    }
                    catch (Exception ex) when (!ClientGone(ex, pipe))
                    {
                        _logger.LogWarning(ex, "fan control reset failed");
                        await WireProtocol.WriteMessageAsync(pipe,
                            Fans.Control.FanControlRefusalReply.For("fanControlReset.err", id, "store_error", ex.Message,
                                new Said("fans.service.reset.notCleared", "the fan settings could not be cleared (" + ex.Message + ")").With("error", ex.Message)), ct);
                    }
                }
                else if (type == "fanControlTakeBack")
                {
                    if (await RefusedAsUnauthorizedAsync(pipe, client, "fanControlTakeBack.err", id, "fanControlTakeBack", ct)) continue;
                    try
                    {
                        // channelId must be a non-empty string, checked before engine
                        // availability.
                        if (!root.TryGetProperty("channelId", out var cidEl) || cidEl.ValueKind != JsonValueKind.String || string.IsNullOrEmpty(cidEl.GetString()))
                        {
                            await WireProtocol.WriteMessageAsync(pipe,
                                Fans.Control.FanControlRefusalReply.For("fanControlTakeBack.err", id, "bad_request",
                                    new Said("fans.service.takeBack.noChannel", "no channelId in request")), ct);
                            continue;
                        }
                        var engine = _fanControl;
                        if (engine is null)
                        {
                            await WireProtocol.WriteMessageAsync(pipe,
                                Fans.Control.FanControlRefusalReply.For("fanControlTakeBack.err", id, "unavailable",
                                    new Said("fans.service.unavailable", "fan control is not available on this install")), ct);
                            continue;
                        }
                        // A refusal passes the engine's code, defaulting to "failed", with its
                        // plain and localisable messages.
                        var result = _fanControl.TakeBack(cidEl.GetString());
                        if (result.Ok)
                            await WireProtocol.WriteMessageAsync(pipe,
                                FanControlAckOk.For("fanControlTakeBack.ok", id), ct);
                        else
                            await WireProtocol.WriteMessageAsync(pipe,
                                Fans.Control.FanControlRefusalReply.For("fanControlTakeBack.err", id, result.Code ?? "failed", result.Message ?? "", result.MessageSay), ct);
                    }
                    catch (Exception ex) when (!ClientGone(ex, pipe))
                    {
                        _logger.LogWarning(ex, "fan take-back failed");
                        await WireProtocol.WriteMessageAsync(pipe,
                            Fans.Control.FanControlRefusalReply.For("fanControlTakeBack.err", id, "engine_error", ex.Message,
                                new Said("fans.service.takeBack.engineError", "the service failed while sending it (" + ex.Message + ")").With("error", ex.Message)), ct);
                    }
                }
                else if (type == "fanPairing")
                {
                    // Failures the helper does not answer itself become engine_error; cancellation
                    // is excluded so shutdown still ends the session.
                    try { await ServeFanPairingAsync(pipe, client, root, id, ct); }
                    catch (Exception ex) when (ex is not OperationCanceledException && !ClientGone(ex, pipe))
                    {
                        _logger.LogWarning(ex, "Find my fans request failed");
                        await WireProtocol.WriteMessageAsync(pipe,
                            FanControlErr.For("fanPairing.err", id, "engine_error", ex.Message), ct);
                    }
                }
                else if (type == "fanCalibration")
                {
                    try { await ServeFanCalibrationAsync(pipe, client, root, id, ct); }
                    catch (Exception ex) when (ex is not OperationCanceledException && !ClientGone(ex, pipe))
                    {
                        _logger.LogWarning(ex, "calibration request failed");
                        await WireProtocol.WriteMessageAsync(pipe,
                            FanControlErr.For("fanCalibration.err", id, "engine_error", ex.Message), ct);
                    }
                }
                else if (type is "checkGpu" or "checkStatus" or "checkCancel" or "checkStart")
                {
                    // All four check verbs go to one handler, which guards each of them.
                    await ServeCheckVerbAsync(pipe, client, root, type, id, ct);
                }
                else if (AlertVerbs.Contains(type))
                {
                    // Contains matches only a listed, non-null verb, so the null-forgiving type is
                    // sound here.
                    await ServeAlertVerbAsync(pipe, client, root, type!, id, ct);
                }
                else if (type is "incidentList" or "incidentFrames" or "incidentDelete")
                {
                    await ServeIncidentVerbAsync(pipe, client, root, type!, id, ct);
                }
                else if (type is "gpuLease" or "gpuSleepSettingPut" or "gpuSleepSetting")
                {
                    await ServeGpuSleepVerbAsync(pipe, client, root, type!, id, ct);
                }
                else if (type is "fpsStatus" or "sessionStop" or "sessionList" or "framesOverSet"
                    or "sessionSeries" or "sessionDelete" or "sessionStart" or "sessionSummaries"
                    or "frameCaptureSet" or "sessionHardware" or "foreground" or "frameStrip"
                    or "hudKeyTake" or "hudKey" or "sessionRetentionSet" or "sessionStoreStats")
                {
                    // A verb missing from this list falls to unknown_type even if the FPS handlers
                    // know it, so new FPS verbs must be added here too.
                    await ServeFpsVerbAsync(pipe, client, root, type!, id, ct);
                }
                else
                {
                    // An unknown type is answered in the snapshot error shape and the session
                    // continues.
                    await WireProtocol.WriteMessageAsync(pipe, SnapshotErr.For(id, "unknown_type", "unrecognised message type " + type), ct);
                }
            }
        }
    }

    // Attach the FPS page after construction; null leaves the verbs answering unavailable.
    internal void AttachFps(Fps.FpsPage fps) => _fps = fps;

    // Test seam for the fps licence check: null consults the licence gate.
    internal Func<bool>? FpsControlOverride { get; init; }
    /// <summary>
    /// An override wins; otherwise the gate's current licence decides, and no gate means not
    /// licensed.
    /// </summary>
    private bool FpsControlLicensed() => FpsControlOverride?.Invoke() ?? _licenseGate?.Current.ControlLicensed ?? false;

    // The verbs that note the calling process as an application session.
    internal static bool IsAppVerb(string verb) =>
        verb is "frameStrip" or "framesOverSet" or "frameCaptureSet" or "hudKeyTake" ||
        verb.StartsWith("session", StringComparison.Ordinal);

    // status and the strip go to any client; every other fps verb needs the client guard.
    private static bool IsOpenFpsVerb(string verb) => verb is "fpsStatus" or "frameStrip";

    private async Task ServeFpsVerbAsync(Stream pipe, Security.ClientAuthorization client, JsonElement root, string verb, string id, CancellationToken ct)
    {
        // fpsStatus and frameStrip are open to any client; every other FPS verb must pass the
        // client guard first.
        if (!IsOpenFpsVerb(verb) && await RefusedAsUnauthorizedAsync(pipe, client, verb + ".err", id, verb, ct)) return;
        // Noted before the answer below, so the answer can consult this process's entry.
        var page = _fps;
        // The caller's process is noted before answering, so the answer for an application verb
        // already finds its entry.
        if (page is not null && IsAppVerb(verb))
            page.AppSessions.Note(client.ProcessId, Fps.RunOwner.Of(client));
        // The ownership check applies only when Control is licensed, and to frameCaptureSet only
        // when the request turns capture on.
        var control = FpsControlLicensed();
        // Deleting runs, changing retention or frames-over settings, and turning capture on answer to the history's owner.
        if (control &&
            (verb is "sessionDelete" or "sessionRetentionSet" or "framesOverSet" ||
             verb == "frameCaptureSet" && CaptureSetTurnsOn(root)) &&
            await RefusedAsNotHistoryOwnerAsync(pipe, client, verb + ".err", id, verb, ct)) return;
        object reply;
        try
        {
            // Only hudKeyTake awaits; every other verb is answered synchronously with one reading
            // of the FPS clock.
            if (verb == "hudKeyTake")
                reply = await AnswerHudKeyTakeAsync(page, client, id, root, ct);
            else
                reply = AnswerFpsVerb(page, control, client, verb, id, root, FpsUtcNow());
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so shutdown ends the session; every other failure becomes a
            // store_error reply.
            throw; // shutdown, not a failed verb
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "{Verb} failed", verb);
            reply = new AlertVerbErr(verb + ".err", id, "store_error", ex.Message);
        }
        await WireProtocol.WriteMessageAsync(pipe, reply, ct);
    }

    // Hands over the HUD key presses for the caller's session, waiting up to waitMs (capped) for one to arrive.
    private async Task<object> AnswerHudKeyTakeAsync(Fps.FpsPage? fps, Security.ClientAuthorization client, string id, JsonElement root, CancellationToken ct)
    {
        // Without an FPS page the caller gets the same unavailable reply as any other FPS verb.
        if (fps is null) return Unavailable("hudKeyTake", id);
        // Key presses are taken per session and SID, so a caller missing either is refused.
        if (client.SessionId is not { } session || client.SidOrNull is not { } sid)
            return new AlertVerbErr("hudKeyTake.err", id, "not_authorized", "the caller's session could not be read");
        var waitMs = root.TryGetProperty("waitMs", out var w) && w.ValueKind == JsonValueKind.Number && w.TryGetInt32(out var wv)
            ? wv : 0;
        // waitMs is clamped to 0..25,000 ms: 60,000 becomes 25,000, -5 becomes 0, and an absent or
        // non-number field gives 0.
        var wait = TimeSpan.FromMilliseconds(Math.Clamp(waitMs, 0, (int)HudKeyTakeMaxWait.TotalMilliseconds));
        // The clock function itself is passed, so the wait can read the time as it goes.
        var presses = await fps.Presses.TakeOrWaitAsync(session, sid, wait, FpsUtcNow, ct);
        var array = new JsonArray();
        foreach (var press in presses)
            array.Add(new JsonObject
            {
                ["seq"] = press.Seq,
                ["key"] = press.Key,
                ["atUnixMs"] = new DateTimeOffset(press.AtUtc).ToUnixTimeMilliseconds(),
            });
        return new AlertVerbOk("hudKeyTake.ok", id, new JsonObject { ["presses"] = array });
    }

    /// <summary>
    /// Only a JSON true counts; "on": "true" as a string does not, and so it skips the ownership
    /// check.
    /// </summary>
    private static bool CaptureSetTurnsOn(JsonElement root)
        => root.TryGetProperty("on", out var on) && on.ValueKind == JsonValueKind.True;

    private static AlertVerbErr Unavailable(string verb, string id)
        => new AlertVerbErr(verb + ".err", id, "unavailable", "the FPS page is not present in this service");

    /// <summary>
    /// Reads the sessionId field as a run id; false with 0 when it is absent, not a number, or not
    /// an Int64.
    /// </summary>
    private static bool TryRunId(JsonElement root, out long runId)
    {
        runId = 0L;
        return root.TryGetProperty("sessionId", out var s) && s.ValueKind == JsonValueKind.Number &&
               s.TryGetInt64(out runId);
    }

    internal static JsonObject GameNode(Fps.Capture.FpsGame game)
        => new() { ["pid"] = game.Pid, ["exe"] = game.Exe, ["title"] = game.Title };

    /// <summary>
    /// The kept flag is supplied by the caller; everything else is copied from the run.
    /// </summary>
    internal static JsonObject RunNode(Fps.RunInfo r, bool kept)
        => new()
        {
            ["id"] = r.Id, ["startedUnixMs"] = r.StartedUnixMs, ["endedUnixMs"] = r.EndedUnixMs,
            ["anchorUnixMs"] = r.AnchorUnixMs, ["anchorQpcTicks"] = r.AnchorQpcTicks, ["qpcFrequencyHz"] = r.QpcFrequencyHz,
            ["trigger"] = r.Trigger, ["label"] = r.Label, ["gameExe"] = r.GameExe, ["endReason"] = r.EndReason,
            ["hardwareRate"] = r.HardwareRate, ["hardwareIntervalMs"] = r.HardwareIntervalMs, ["pointCount"] = r.PointCount,
            ["kept"] = kept,
        };

    // The run store's size and retention figures.
    private static JsonObject StatsNode(Fps.RunStore store)
    {
        // When the store is not open, retentionPerGame reports the default 20; the limits sent are
        // fixed at 1..200.
        var stats = store.GetStats();
        return new JsonObject
        {
            ["open"] = store.IsOpen,
            ["sessions"] = stats.Runs,
            ["endedSessions"] = stats.EndedRuns,
            ["chunkBytes"] = stats.ChunkBytes,
            ["fileBytes"] = stats.FileBytes,
            ["oldestStartedUnixMs"] = stats.OldestStartedUnixMs,
            ["newestStartedUnixMs"] = stats.NewestStartedUnixMs,
            ["retentionPerGame"] = store.IsOpen ? Fps.RunRecorder.Retention(store) : 20,
            ["retentionDefault"] = 20,
            ["retentionMin"] = 1,
            ["retentionMax"] = 200,
            ["maxBytes"] = 2147483648L,
        };
    }

    // Attach the GPU sleep guard; a running machine check holds a standing lease.
    internal void AttachGpuSleep(Stability.GpuSleepGuard guard)
    {
        // Registers a standing lease that holds while the check runs, using the engine attached at
        // this moment; attaching an engine later adds no lease.
        _gpuSleep = guard;
        var check = _checkEngine;
        if (check != null)
            guard.Leases.AddStanding(() => check.IsRunning);
    }

    private async Task ServeGpuSleepVerbAsync(Stream pipe, Security.ClientAuthorization client, JsonElement root, string verb, string id, CancellationToken ct)
    {
        // Only the setting write is guarded; leases and the setting read go to any client.
        if (verb == "gpuSleepSettingPut" && await RefusedAsUnauthorizedAsync(pipe, client, verb + ".err", id, verb, ct)) return;
        JsonObject reply;
        try
        {
            // Answered synchronously; any exception becomes a store_error reply instead of ending
            // the session.
            reply = AnswerGpuSleepVerb(_gpuSleep, verb, id, root);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "{Verb} failed", verb);
            reply = GpuSleepErr(verb, id, "store_error", ex.Message);
        }
        await WireProtocol.WriteMessageAsync(pipe, reply, ct);
    }

    internal static JsonObject AnswerGpuSleepVerb(Stability.GpuSleepGuard? guard, string verb, string id, JsonElement root)
    {
        // Without a guard every graphics-card verb answers unavailable.
        if (guard is null) return GpuSleepErr(verb, id, "unavailable", "this service does not let the graphics card sleep");
        switch (verb)
        {
            case "gpuLease":
            {
                // A missing or non-string holder is null and fails IsValidHolder.
                var holder = root.TryGetProperty("holder", out var h) && h.ValueKind == JsonValueKind.String
                    ? h.GetString() : null;
                if (!Stability.GpuLeases.IsValidHolder(holder))
                    return GpuSleepErr(verb, id, "bad_request", "holder is 1 to 64 characters");
                // Only a JSON true releases; any other value, or none, takes or renews the lease.
                var release = root.TryGetProperty("release", out var r) && r.ValueKind == JsonValueKind.True;
                // Take returns false when the guard holds too many leases, which answers busy.
                if (release)
                    guard.Leases.Release(holder!);
                else if (!guard.Leases.Take(holder!))
                    return GpuSleepErr(verb, id, "busy", "too many leases are held");
                var reply = GpuSleepOk(verb, id);
                reply["holder"] = holder;
                // active tells whether this holder still holds a lease: false after a release,
                // true after a successful take.
                reply["active"] = guard.Leases.Holds(holder!);
                // The lease lifetime in milliseconds, read from GpuLeases.Ttl.
                reply["ttlMs"] = (long)Stability.GpuLeases.Ttl.TotalMilliseconds;
                return reply;
            }
            case "gpuSleepSetting":
                return SettingReply(verb, id, guard.Settings);
            case "gpuSleepSettingPut":
            {
                // mode is optional, but once present it must be a valid string; a non-string reads
                // as null and IsValidMode decides it.
                string? mode = null;
                if (root.TryGetProperty("mode", out var m))
                {
                    mode = m.ValueKind == JsonValueKind.String ? m.GetString() : null;
                    if (!Stability.GpuSleepSettings.IsValidMode(mode))
                        return GpuSleepErr(verb, id, "bad_request", "mode is letSleep or alwaysRead");
                }
                // announced is optional but must be a JSON boolean when present.
                bool? announced = null;
                if (root.TryGetProperty("announced", out var a))
                {
                    if (a.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                        return GpuSleepErr(verb, id, "bad_request", "announced is true or false");
                    announced = a.GetBoolean();
                }
                // At least one of the two must be given, or nothing would change.
                if (mode is null && announced is null)
                    return GpuSleepErr(verb, id, "bad_request", "give mode, announced or both");
                // False means the change applies in memory but was not saved, so it lasts only
                // until the service restarts.
                if (!guard.Settings.Update(mode, announced))
                    return GpuSleepErr(verb, id, "store_error", "the setting holds until the service restarts but could not be saved");
                return SettingReply(verb, id, guard.Settings);
            }
            default:
                return GpuSleepErr(verb, id, "bad_request", "unknown graphics card verb");
        }
    }

    private static JsonObject SettingReply(string verb, string id, Stability.GpuSleepSettings settings)
    {
        var reply = GpuSleepOk(verb, id);
        reply["mode"] = settings.Mode;
        reply["announced"] = settings.Announced;
        return reply;
    }

    /// <summary>
    /// Graphics-card replies are built as raw JsonObjects rather than typed records.
    /// </summary>
    private static JsonObject GpuSleepOk(string verb, string id)
        => new() { ["type"] = verb + ".ok", ["id"] = id };

    private static JsonObject GpuSleepErr(string verb, string id, string code, string message)
        => new() { ["type"] = verb + ".err", ["id"] = id, ["code"] = code, ["message"] = message };

    // One page of incidents from the given index: at most IncidentsPerPage, held to IncidentPageBytes.
    internal static (List<T>, JsonArray) IncidentPage<T>(IReadOnlyList<T> all, int from)
    {
        // Two caps apply: at most IncidentsPerPage items and IncidentPageBytes, and the first item
        // is always taken. Sixty small incidents from 0 give a page of 50.
        var page = new List<T>();
        var nodes = new JsonArray();
        var bytes = 0;
        for (var i = Math.Min(from, all.Count); i < all.Count && page.Count < IncidentsPerPage; i++)
        {
            // Each incident is serialized once, and the same node is both measured and sent, so
            // the byte count matches the reply.
            var node = JsonSerializer.SerializeToNode(all[i], Incidents.IncidentJson.Options);
            var size = node == null ? 0 : Encoding.UTF8.GetByteCount(node.ToJsonString());
            if (page.Count > 0 && bytes + size > IncidentPageBytes) break;
            bytes += size;
            page.Add(all[i]);
            nodes.Add(node);
        }
        return (page, nodes);
    }

    internal void AttachIncidentRecorder(Incidents.IncidentRecorder recorder) => _incidents = recorder;

    private async Task ServeIncidentVerbAsync(Stream pipe, Security.ClientAuthorization client, JsonElement root, string verb, string id, CancellationToken ct)
    {
        // Every incident verb, listing included, needs MayMutate; deletion also needs the
        // history's owner.
        if (await RefusedAsUnauthorizedAsync(pipe, client, verb + ".err", id, verb, ct)) return;
        if (verb == "incidentDelete" && await RefusedAsNotHistoryOwnerAsync(pipe, client, verb + ".err", id, verb, ct)) return;
        object reply;
        try
        {
            // Control licensing is read once per request and passed in, so the static answer needs
            // no gate.
            reply = AnswerIncidentVerb(_incidents, _licenseGate?.Current.ControlLicensed ?? false, verb, id, root);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "{Verb} failed", verb);
            reply = new AlertVerbErr(verb + ".err", id, "incidents_error", ex.Message);
        }
        await WireProtocol.WriteMessageAsync(pipe, reply, ct);
    }

    internal static object AnswerIncidentVerb(
        Incidents.IncidentRecorder? recorder, bool controlLicensed, string verb, string id, JsonElement root)
    {
        AlertVerbOk Ok(JsonObject payload) => new(verb + ".ok", id, payload);
        AlertVerbErr Bad(string message) => new(verb + ".err", id, "bad_request", message);
        if (recorder is null)
            return new AlertVerbErr(verb + ".err", id, "unavailable", "the incident recorder is not present in this service");
        var store = recorder.Store;
        // One "from" is shared by the list and frames verbs; absent, non-number or non-positive
        // values read as 0.
        var from = root.TryGetProperty("from", out var f) && f.ValueKind == JsonValueKind.Number &&
                   f.TryGetInt32(out var fv) && fv > 0 ? fv : 0;
        switch (verb)
        {
            case "incidentList":
            {
                var recording = recorder.Recording;
                var options = recorder.Options;
                var all = store.List();
                // The whole list is read and then paged; usedBytes and total describe all
                // incidents, not just this page.
                var (page, nodes) = IncidentPage(all, from);
                var dropped = store.Dropped();
                // reason is null while recording, "not_licensed" without Control, and
                // "not_recording" otherwise. next: 120 incidents from 50 gives a page of 50 and
                // next 100.
                return Ok(new JsonObject
                {
                    ["recording"] = recording,
                    ["reason"] = recording ? null : !controlLicensed ? "not_licensed" : "not_recording",
                    ["preMs"] = options.PreMs,
                    ["postMs"] = options.PostMs,
                    ["capBytes"] = options.CapBytes,
                    ["capCount"] = options.CapCount,
                    ["usedBytes"] = all.Sum(m => m.Bytes),
                    ["total"] = all.Count,
                    ["dropped"] = new JsonObject
                    {
                        ["count"] = dropped.Count,
                        ["lastAtMs"] = dropped.LastAtMs,
                        ["lastStartMs"] = dropped.LastStartMs,
                        ["unreadable"] = dropped.Unreadable,
                    },
                    ["incidents"] = nodes,
                    ["next"] = from + page.Count < all.Count ? (JsonNode)(from + page.Count) : null,
                });
            }
            case "incidentFrames":
            {
                // The incident is named by "incidentId", not the request "id"; SafeId is checked
                // before the store is touched.
                var incidentId = IncidentIdField(root);
                if (incidentId is null || !Incidents.IncidentStore.SafeId(incidentId))
                    return Bad("id names one incident");
                // Window returns null both for a missing incident and an unreadable one; the flag
                // chooses between not_found and unreadable.
                if (store.Window(incidentId, out var unreadable) is not { } window)
                    return unreadable
                        ? new AlertVerbErr(verb + ".err", id, "unreadable", "this incident's readings could not be read")
                        : new AlertVerbErr(verb + ".err", id, "not_found", "no such incident");
                // The first page carries the columns, so its frame budget is what they leave,
                // never below 16 KB. Columns of 20,000 bytes leave 163,840 - 20,000 = 143,840.
                var (columns, frames) = window;
                // The first page also carries the columns, so its frames get what the columns leave.
                var budget = from == 0
                    ? Math.Max(16 * 1024, IncidentFrameBudgetBytes - Encoding.UTF8.GetByteCount(columns.ToJsonString()))
                    : IncidentFrameBudgetBytes;
                // A "from" past the end gives an empty page with next null.
                var (paged, next) = PageFrames(frames, from, budget);
                var reply = new JsonObject
                {
                    ["id"] = incidentId,
                    ["total"] = frames.Count,
                    ["frames"] = paged,
                    ["next"] = next,
                };
                // Only the first page carries the columns, deep-cloned so the window keeps its
                // own.
                if (from == 0) reply["columns"] = columns.DeepClone();
                return Ok(reply);
            }
            case "incidentDelete":
            {
                var incidentId = IncidentIdField(root);
                if (incidentId is null || !Incidents.IncidentStore.SafeId(incidentId))
                    return Bad("id names one incident");
                // Deletion needs Control, checked after the id is validated.
                if (!controlLicensed)
                    return new AlertVerbErr(verb + ".err", id, "not_licensed", "deleting an incident is part of Control");
                // A false from the store means the incident was not found.
                if (!store.Delete(incidentId))
                    return new AlertVerbErr(verb + ".err", id, "not_found", "no such incident");
                return Ok(new JsonObject { ["id"] = incidentId, ["deleted"] = true });
            }
            default:
                return Bad("unknown incident verb");
        }
    }

    internal static string? IncidentIdField(JsonElement root)
        => root.TryGetProperty("incidentId", out var i) && i.ValueKind == JsonValueKind.String
            ? i.GetString() : null;

    // Frames from the given index, held to the byte budget; next is null when the page reached the end.
    internal static (JsonArray, int?) PageFrames(JsonArray frames, int from, int budget)
    {
        // Each frame costs its size plus one for a separating comma, and the first frame is always
        // taken. Budget 100 with 40-byte frames: 41, then 82, and a third would reach 122, so the
        // page holds two and next is 2.
        var page = new JsonArray();
        var bytes = 0;
        var index = from;
        for (; index < frames.Count; index++)
        {
            var frame = frames[index]!;
            var size = Encoding.UTF8.GetByteCount(frame.ToJsonString());
            if (page.Count > 0 && bytes + size > budget) break;
            // Frames are cloned because they stay in the window array.
            page.Add(frame.DeepClone());
            bytes += size + 1;
        }
        return (page, index >= frames.Count ? null : index);
    }

    /// <summary>
    /// The dispatcher routes exactly these verbs to ServeAlertVerbAsync.
    /// </summary>
    internal static readonly string[] AlertVerbs =
        ["alertEvents", "alertRules", "alertRulesPut", "alertLog", "alertLogWrite", "alertLogClear", "alertLogImport"];

    /// <summary>
    /// Covers the challenge write and the response read together.
    /// </summary>
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// The longest gap between requests before a session is closed.
    /// </summary>
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// A separate log category, so pause and resume lines can be found apart from the pipe server's
    /// own log.
    /// </summary>
    private static readonly ILogger s_recorderPauseLog = ServiceLog.For("Lanverel.SensorService.History.RecorderPause");
    /// <summary>
    /// Keeps a refused client from holding the accept loop while the busy notice is written.
    /// </summary>
    private static readonly TimeSpan RejectNoticeTimeout = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Caps a client's hudKeyTake wait, whatever waitMs it asks for.
    /// </summary>
    internal static readonly TimeSpan HudKeyTakeMaxWait = TimeSpan.FromSeconds(25);

    /// <summary>
    /// ClientClosed is logged at Information, Refused as a warning, and only Ok starts the request
    /// loop.
    /// </summary>
    internal enum HandshakeOutcome
    {
        Ok,
        ClientClosed,
        Refused,
    }
}
