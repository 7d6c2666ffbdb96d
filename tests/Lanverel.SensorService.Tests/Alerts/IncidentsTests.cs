/*
 * Drives the incident recorder through the same pipe-verb answer that clients get, both with and
 * without Control. Each test builds a recorder, feeds it samples and triggers, and moves it
 * forward with Pump at chosen times. It then reads the outcome through incidentList,
 * incidentFrames and incidentDelete.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Lanverel.SensorService.Incidents;
using Lanverel.SensorService.Sampling;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Lanverel.SensorService.Tests.Alerts;

public sealed class IncidentsTests : IDisposable
{
    /// <summary>
    /// A fresh GUID-named folder under the temp path; xUnit makes a new instance for each test, so
    /// no two tests share recordings.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "lanverel-incidents-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Recursive, so any incident files the test wrote go with the folder.
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Parses the JSON arguments and hands them, with the fixed id "1", to the static verb answer;
    /// the JsonDocument is disposed on return.
    /// </summary>
    private static object Answer(IncidentRecorder recorder, bool control, string verb, string json)
    {
        using var doc = JsonDocument.Parse(json);
        return PipeServer.AnswerIncidentVerb(recorder, control, verb, "1", doc.RootElement);
    }

    [Fact]
    public void Without_Control_the_recorder_records_nothing_and_says_why()
    {
        // No data folder and no Control: a trigger that is raised and pumped must still leave the
        // list empty, with the reason given as not_licensed.
        var recorder = new IncidentRecorder(NullLogger.Instance, () => null, () => null, IncidentOptions.Default);
        recorder.Raise(new IncidentTrigger("alert", "alert:r", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        recorder.Pump(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

        var list = Assert.IsType<AlertVerbOk>(Answer(recorder, false, "incidentList", "{}")).Payload!;
        Assert.False((bool)list["recording"]!);
        Assert.Equal("not_licensed", (string)list["reason"]!);
        Assert.Empty(list["incidents"]!.AsArray());
        // Deleting is refused with the same not_licensed code, not with not_found.
        Assert.Equal("not_licensed", Assert.IsType<AlertVerbErr>(Answer(recorder, false, "incidentDelete", """{"incidentId":"inc-1-1"}""")).Code);
    }

    [Fact]
    public void Behind_the_licence_a_trigger_is_recorded_listed_paged_and_deleted()
    {
        Directory.CreateDirectory(_dir);
        // Here the folder exists, and every verb below passes control as true.
        var recorder = new IncidentRecorder(NullLogger.Instance, () => _dir, () => null, IncidentOptions.Default);
        var sampler = new SensorSampler(new MockSnapshotProvider(), new ClientPresence(), NullLogger<SensorSampler>.Instance);
        // Subscribing to SampleReady gives the recorder the sample it keeps as frames; one pass at
        // a one-second interval produces it.
        sampler.SampleReady += recorder.OnSample;
        sampler.SamplePass(TimeSpan.FromSeconds(1));
        // The trigger is stamped at the sample's own time.
        var at = sampler.Latest!.Sample!.UnixMs;
        recorder.Raise(new IncidentTrigger("alert", "alert:r", at, Label: "hot", RuleId: "r"));
        recorder.Pump(at);
        Assert.True(recorder.Recording);
        // Past the post window the case is finished and written.
        recorder.Pump(at + IncidentOptions.Default.PostMs + IncidentOptions.Default.GapMs + 1_000);

        var list = Assert.IsType<AlertVerbOk>(Answer(recorder, true, "incidentList", "{}")).Payload!;
        var incident = Assert.Single(list["incidents"]!.AsArray())!;
        var id = (string)incident["id"]!;
        // The list yields the id; frames for that id must be non-empty, and after the delete the
        // same request answers not_found.
        var frames = Assert.IsType<AlertVerbOk>(Answer(recorder, true, "incidentFrames", $$"""{"incidentId":"{{id}}"}""")).Payload!;
        Assert.NotEmpty(frames["frames"]!.AsArray());

        Assert.IsType<AlertVerbOk>(Answer(recorder, true, "incidentDelete", $$"""{"incidentId":"{{id}}"}"""));
        Assert.Equal("not_found", Assert.IsType<AlertVerbErr>(Answer(recorder, true, "incidentFrames", $$"""{"incidentId":"{{id}}"}""")).Code);
    }
    [Theory]
    [InlineData(110_000L, "woke_recently")]
    [InlineData(0L, "seen_late")]
    public void A_lead_in_missing_across_a_sleep_is_put_down_to_the_wake(long sleptAcross, string note)
    {
        Directory.CreateDirectory(_dir);
        long slept = 0;
        // sleptMs reads the captured local, so raising slept between two samples reports that
        // sleep to the recorder.
        var recorder = new IncidentRecorder(NullLogger.Instance, () => _dir, () => null, IncidentOptions.Default, sleptMs: () => slept);
        var sampler = new SensorSampler(new MockSnapshotProvider(), new ClientPresence(), NullLogger<SensorSampler>.Instance);
        sampler.SamplePass(TimeSpan.FromSeconds(1));
        var bundle = sampler.Latest!;
        var t0 = bundle.Sample!.UnixMs;
        // Copies the one real bundle with only its timestamp changed, so samples can be placed at
        // any time.
        BundleResult At(long ms) => bundle with { Sample = bundle.Sample with { UnixMs = ms } };
        recorder.OnSample(At(t0));
        recorder.Pump(t0);
        // Two minutes pass between two samples, slept through or not.
        slept += sleptAcross;
        // Samples at t0 and t0+120000 leave a 120 s gap; with 110000 of it slept the incident is
        // noted woke_recently, and with none slept it is noted seen_late.
        recorder.OnSample(At(t0 + 120_000));
        recorder.Raise(new IncidentTrigger("alert", "alert:r", t0 + 125_000, Label: "hot", RuleId: "r"));
        recorder.Pump(t0 + 125_000);
        // The trigger came at t0+125000, five seconds after the last sample; this pump goes past
        // the post window and the gap, so the case is written.
        recorder.Pump(t0 + 125_000 + IncidentOptions.Default.PostMs + IncidentOptions.Default.GapMs + 1_000);

        var incident = Assert.Single(Assert.IsType<AlertVerbOk>(Answer(recorder, true, "incidentList", "{}")).Payload!["incidents"]!.AsArray())!;
        Assert.Contains(note, incident["notes"]!.AsArray().Select(n => (string)n!));
    }
}
