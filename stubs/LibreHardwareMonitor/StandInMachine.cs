// Stand-in: the simulated Windows PC that every stand-in in stubs/ answers from (not part of the
// upstream library). Reads stubs/machine.json, copied beside the binaries by the build, or the file
// that the environment variable LANVEREL_STANDIN_MACHINE names. Read anew whenever the file changes,
// so a changed machine file changes what the stand-ins answer.
using System;
using System.IO;
using System.Text.Json.Nodes;

namespace LibreHardwareMonitor.StandIn;

public static class StandInMachine
{
    private static readonly object Gate = new();
    private static JsonObject _root = new();
    private static string? _loadedPath;
    private static DateTime _loadedStamp;

    /// <summary>The machine file's path: LANVEREL_STANDIN_MACHINE, else machine.json beside the binaries.</summary>
    public static string FilePath =>
        Environment.GetEnvironmentVariable("LANVEREL_STANDIN_MACHINE") is { Length: > 0 } p
            ? Path.GetFullPath(p)
            : Path.Combine(AppContext.BaseDirectory, "machine.json");

    /// <summary>The whole machine file (an empty object where there is none).</summary>
    private static JsonObject Root
    {
        get
        {
            lock (Gate)
            {
                string path = FilePath;
                DateTime stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
                if (path != _loadedPath || stamp != _loadedStamp)
                {
                    _root = stamp == DateTime.MinValue
                        ? new JsonObject()
                        : JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject();
                    Materialize(_root);
                    _loadedPath = path;
                    _loadedStamp = stamp;
                }
                return _root;
            }
        }
    }

    /// <summary>
    /// Builds every object and array of a parsed tree now, under the lock: a parsed node builds
    /// its children on first access, which is not safe from several threads at once.
    /// </summary>
    private static void Materialize(JsonNode? node)
    {
        if (node is JsonObject obj)
            foreach (var property in obj)
                Materialize(property.Value);
        else if (node is JsonArray array)
            foreach (JsonNode? item in array)
                Materialize(item);
    }

    /// <summary>One top-level section of the machine file, or null where the file has none.</summary>
    public static JsonNode? Section(string name) => Root[name];
}
