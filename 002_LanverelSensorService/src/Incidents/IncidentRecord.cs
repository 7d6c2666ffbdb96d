/*
 * Holds one incident in memory before the store writes it. The record bundles three things: the
 * metadata, the sensor columns and the sample frames. The metadata covers the triggers, the start
 * and end times in Unix milliseconds, the window in which control was held, gaps, notes, notable
 * moves and the sample and column counts. The shared serializer options use the web defaults, so
 * property names are camelCase and reading ignores case. They also leave out null properties and
 * write compact JSON.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Lanverel.SensorService.Incidents;

/// <summary>What one incident is.</summary>
internal sealed class IncidentMeta
{
    /// <summary>History dialect of the wire shape.</summary>
    public int Schema { get; set; } = 1;

    /// <summary>Client hint that matches the <c>ir:</c> npt id to the cache row.</summary>
    public string Id { get; set; } = "";

    /// <summary>What started it. At least one.</summary>
    public List<IncidentTrigger> Triggers { get; set; } = new();

    /// <summary>The run start first, if that opened it.</summary>
    public long StartMs { get; set; }

    /// <summary>Last sample folded in, or the instant those samples stopped. Unix milliseconds.</summary>
    public long EndMs { get; set; }

    /// <summary>When control first got held inside the window.</summary>
    public long? HeldFromMs { get; set; }

    /// <summary>When control finally went back to “let system decide”.</summary>
    public long? HeldToMs { get; set; }

    /// <summary>Gaps, out of band, oldest first.</summary>
    public List<IncidentGap> Gaps { get; set; } = new();

    /// <summary>The plain notes that explain the gaps and the cut-offs.</summary>
    public List<string> Notes { get; set; } = new();

    /// <summary>
    /// Changes that moved a lot more than anything else, for the optional found.notable
    /// cache string; the client rewrites it into prose. Already at most a handful: the
    /// engine only offers a change that stands out from the rest. Empty when nothing did.
    /// </summary>
    public List<IncidentMoved> Moved { get; set; } = new();

    /// <summary>How many samples are in the file.</summary>
    public int SampleCount { get; set; }

    /// <summary>How many sensor columns.</summary>
    public int ColumnCount { get; set; }

    /// <summary>Bytes the file holds, rounded down to the kilobyte.</summary>
    public long Bytes { get; set; }
}

/// <summary>One incident, ready to be written.</summary>
internal sealed record IncidentRecord(
    IncidentMeta Meta,
    IReadOnlyList<IncidentColumn> Columns,
    IReadOnlyList<IncidentFrame> Frames);

/// <summary>
/// Serializer settings for incidents: web naming, nulls left out, no indentation.
/// </summary>
internal static class IncidentJson
{
    /// <summary>
    /// WhenWritingNull drops a null HeldFromMs or HeldToMs from the output when control was never
    /// held, instead of writing null. Zero counts and empty lists are still written, because they
    /// are not null.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false
    };
}
