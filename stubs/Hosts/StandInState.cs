// Stand-in: where the stand-ins of Windows' own stores (registry, event-log sources, the service
// control manager) keep what code wrote, so a later run sees the writes (Windows keeps them in
// its own databases). One JSON file a store, in the folder LANVEREL_STANDIN_STATE names, else in
// "standin-state" beside the stand-in machine file. The machine file says what the machine
// started with; the state file holds only what was written since (see each store's own header).
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using LibreHardwareMonitor.StandIn;

namespace Lanverel.StandIn;

internal static class StandInState
{
    private static readonly object Gate = new();

    /// <summary>The folder the state files are kept in.</summary>
    internal static string Folder =>
        Environment.GetEnvironmentVariable("LANVEREL_STANDIN_STATE") is { Length: > 0 } folder
            ? Path.GetFullPath(folder)
            : Path.Combine(Path.GetDirectoryName(StandInMachine.FilePath)!, "standin-state");

    /// <summary>The state file of one store.</summary>
    internal static string PathOf(string store) => Path.Combine(Folder, store + ".json");

    /// <summary>Reads a store's state, changes it and writes it back, under one lock of this process.</summary>
    internal static T Update<T>(string store, Func<JsonObject, T> change)
    {
        lock (Gate)
        {
            var state = Read(store);
            var result = change(state);
            var path = PathOf(store);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temp = path + ".tmp";
            File.WriteAllText(temp, state.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, path, overwrite: true);
            return result;
        }
    }

    /// <summary>A store's state as last written; an empty object where nothing was written.</summary>
    internal static JsonObject Read(string store)
    {
        lock (Gate)
        {
            var path = PathOf(store);
            return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject() : new JsonObject();
        }
    }
}
