// Stand-in for the Windows program powercfg.exe, "powercfg /requests": prints the report that
// program prints, built per call from the machine file's "powerRequests" section:
//   "powerRequests": { "display": [ { "callerType": "PROCESS", "caller": "\\Device\\...\\app.exe",
//                      "reason": "Video Wake Lock" } ], "system": [...], "awayMode": [...],
//                      "execution": [...], "perfBoost": [...], "activeLockScreen": [...] }
// A kind that is absent or empty prints "None.", as powercfg does.
using System.Text;
using System.Text.Json.Nodes;
using LibreHardwareMonitor.StandIn;

namespace Lanverel.StandIn;

internal static class PowerCfg
{
    private static readonly (string Key, string Section)[] Kinds =
    [
        ("display", "DISPLAY"), ("system", "SYSTEM"), ("awayMode", "AWAYMODE"),
        ("execution", "EXECUTION"), ("perfBoost", "PERFBOOST"), ("activeLockScreen", "ACTIVELOCKSCREEN"),
    ];

    public static string Requests()
    {
        var section = StandInMachine.Section("powerRequests") as JsonObject;
        var text = new StringBuilder();
        foreach (var (key, name) in Kinds)
        {
            text.Append(name).Append(":\n");
            var entries = section?[key] as JsonArray;
            if (entries is null || entries.Count == 0) text.Append("None.\n");
            foreach (var entry in entries ?? [])
            {
                text.Append('[').Append((string?)entry?["callerType"] ?? "PROCESS").Append("] ")
                    .Append((string?)entry?["caller"] ?? "").Append('\n');
                if ((string?)entry?["reason"] is { Length: > 0 } reason) text.Append(reason).Append('\n');
            }
            text.Append('\n');
        }
        return text.ToString();
    }
}
