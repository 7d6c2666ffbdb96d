// Stand-in for System.Diagnostics.EventLog (the Windows Event Log's source registrations), with
// only the members this repository calls: SourceExists and DeleteEventSource. The package
// Microsoft.Extensions.Logging.EventLog brings the framework's type along; this one shadows it
// for the service's own code (CS0436 is suppressed). Reading events is the Eventing.Reader
// stand-in's part.
//
// The registered sources come from the stand-in machine file:
//   "eventLog": { "sources": { "LanverelSensor": "Application", "Lanverel.SensorService": "Application" } }
// (source name -> the log it writes to). A deletion is kept in the state file eventlog.json (see
// StandInState) as { "sources": { "<name>": null } }, so a later run no longer finds the source.
using System.Linq;
using System.Text.Json.Nodes;
using Lanverel.StandIn;
using LibreHardwareMonitor.StandIn;

namespace System.Diagnostics;

public class EventLog
{
    private const string Store = "eventlog";

    /// <summary>Whether a source is registered on this machine (names compare without regard to case).</summary>
    public static bool SourceExists(string source) => LogOf(source) is not null;

    /// <summary>Removes a source's registration; the log and its events stay.</summary>
    public static void DeleteEventSource(string source)
    {
        StandInState.Update(Store, state =>
        {
            if (LogOf(source) is null)
                throw new ArgumentException($"The event log source '{source}' does not exist.", nameof(source));
            if (state["sources"] is not JsonObject sources)
            {
                sources = new JsonObject();
                state["sources"] = sources;
            }
            var name = sources.Select(p => p.Key).FirstOrDefault(k => string.Equals(k, source, StringComparison.OrdinalIgnoreCase));
            sources[name ?? source] = null;
            return 0;
        });
    }

    /// <summary>The log a source writes to, or null when it is not registered.</summary>
    private static string? LogOf(string source)
    {
        string? log = null;
        var machine = StandInMachine.Section("eventLog")?["sources"] as JsonObject;
        var kept = StandInState.Read(Store)["sources"] as JsonObject;
        foreach (var layer in new[] { machine, kept })
        {
            if (layer is null) continue;
            foreach (var (name, value) in layer)
                if (string.Equals(name, source, StringComparison.OrdinalIgnoreCase))
                    log = value?.GetValue<string>();
        }
        return log;
    }
}
