// Stand-in for the Windows service control manager as the program reaches it through sc.exe
// (query, qc, create, start, stop, delete, config): answers with sc.exe's exit codes and the lines
// of its output the callers read, in-process, because exit codes such as 1060 do not fit a Linux
// process's exit status. Reached from one OperatingSystem.IsWindows() branch at each sc.exe start.
//
// The registered services come from the stand-in machine file:
//   "services": {
//     "LanverelMsr": { "type": "kernel", "state": "running", "binPath": "/opt/x/LanverelMsr.sys" },
//     "LanverelSensor": { "type": "own", "state": "stopped", "binPath": "/opt/x/Lanverel.SensorService" }
//   }
// ("state" running or stopped; a service may be "stuck": true when it will not stop). What sc
// changes is kept in the state file services.json (see StandInState) as the same entries laid over
// the machine file, a deleted service set to null, so a later run sees it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using LibreHardwareMonitor.StandIn;

namespace Lanverel.StandIn;

internal static class ServiceControlManager
{
    private const string Store = "services";
    private const int ServiceDoesNotExist = 1060;
    private const int ServiceNotActive = 1062;
    private const int ServiceAlreadyRunning = 1056;
    private const int ServiceExists = 1073;
    private const int ServiceMarkedForDelete = 1072;
    private const int ServiceCannotAcceptControl = 1061;
    private const int FileNotFound = 2;
    private const int InvalidParameter = 87;

    /// <summary>Runs one sc.exe command line; returns its exit code and what it would print.</summary>
    internal static int Sc(string arguments, out string output)
    {
        var words = Split(arguments);
        var text = new StringBuilder();
        var code = words.Count < 2 ? InvalidParameter : StandInState.Update(Store, state => Run(words, state, text));
        if (code != 0 && text.Length == 0)
            text.AppendLine($"[SC] {words.FirstOrDefault()} FAILED {code}:");
        output = text.ToString();
        return code;
    }

    private static int Run(List<string> words, JsonObject state, StringBuilder text)
    {
        var verb = words[0].ToLowerInvariant();
        var name = words[1];
        var options = Options(words.Skip(2).ToList());
        var service = Find(name, state);
        if (verb == "create")
        {
            if (service is not null) return ServiceExists;
            var made = new JsonObject
            {
                ["type"] = options.GetValueOrDefault("type=", "own"),
                ["state"] = "stopped",
                ["binPath"] = options.GetValueOrDefault("binpath=", ""),
            };
            Services(state)[name] = made;
            text.AppendLine("[SC] CreateService SUCCESS");
            return 0;
        }
        if (service is null)
        {
            text.AppendLine($"[SC] OpenService FAILED {ServiceDoesNotExist}:");
            text.AppendLine("The specified service does not exist as an installed service.");
            return ServiceDoesNotExist;
        }
        var running = Str(service, "state") == "running";
        switch (verb)
        {
            case "query":
                text.AppendLine("SERVICE_NAME: " + name);
                text.AppendLine("        TYPE               : " + (Str(service, "type") == "kernel" ? "1  KERNEL_DRIVER" : "10  WIN32_OWN_PROCESS"));
                text.AppendLine("        STATE              : " + (running ? "4  RUNNING" : "1  STOPPED"));
                return 0;
            case "qc":
                text.AppendLine("[SC] QueryServiceConfig SUCCESS");
                text.AppendLine("SERVICE_NAME: " + name);
                text.AppendLine("        BINARY_PATH_NAME   : " + Str(service, "binPath"));
                return 0;
            case "config":
                if (options.TryGetValue("binpath=", out var path)) Keep(state, name, service, "binPath", path);
                text.AppendLine("[SC] ChangeServiceConfig SUCCESS");
                return 0;
            case "start":
                if (service["deletePending"]?.GetValue<bool>() == true) return ServiceMarkedForDelete;
                if (running) return ServiceAlreadyRunning;
                // A service whose image is not on the disk does not load.
                if (!File.Exists(Str(service, "binPath"))) return FileNotFound;
                Keep(state, name, service, "state", "running");
                text.AppendLine("        STATE              : 2  START_PENDING");
                return 0;
            case "stop":
                if (!running) return ServiceNotActive;
                if (service["stuck"]?.GetValue<bool>() == true) return ServiceCannotAcceptControl;
                Keep(state, name, service, "state", "stopped");
                // A service marked for deletion goes once it has stopped.
                if (service["deletePending"]?.GetValue<bool>() == true) Services(state)[Key(name, state)] = null;
                text.AppendLine("        STATE              : 3  STOP_PENDING");
                return 0;
            case "delete":
                if (service["deletePending"]?.GetValue<bool>() == true) return ServiceMarkedForDelete;
                // A running service is only marked; the manager removes it when it stops.
                if (running) Keep(state, name, service, "deletePending", true);
                else Services(state)[Key(name, state)] = null;
                text.AppendLine("[SC] DeleteService SUCCESS");
                return 0;
            default:
                return InvalidParameter;
        }
    }

    /// <summary>sc's "option= value" pairs, the option lower-cased.</summary>
    private static Dictionary<string, string> Options(List<string> rest)
    {
        var options = new Dictionary<string, string>();
        for (var i = 0; i + 1 < rest.Count; i += 2) options[rest[i].ToLowerInvariant()] = rest[i + 1];
        return options;
    }

    private static List<string> Split(string arguments)
    {
        var words = new List<string>();
        var word = new StringBuilder();
        var quoted = false;
        var any = false;
        foreach (var c in arguments)
        {
            if (c == '"') { quoted = !quoted; any = true; continue; }
            if (char.IsWhiteSpace(c) && !quoted)
            {
                if (any) words.Add(word.ToString());
                word.Clear();
                any = false;
                continue;
            }
            word.Append(c);
            any = true;
        }
        if (any) words.Add(word.ToString());
        return words;
    }

    private static JsonObject Services(JsonObject state)
    {
        if (state["services"] is JsonObject o) return o;
        var made = new JsonObject();
        state["services"] = made;
        return made;
    }

    private static string Key(string name, JsonObject state) =>
        Services(state).Select(p => p.Key).FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase)) ?? name;

    /// <summary>The service as the machine file and the kept changes describe it; null when not registered.</summary>
    private static JsonObject? Find(string name, JsonObject state)
    {
        JsonObject? found = null;
        foreach (var layer in new[] { StandInMachine.Section("services") as JsonObject, Services(state) })
        {
            if (layer is null) continue;
            foreach (var (key, value) in layer)
                if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase))
                    found = value is JsonObject o ? (JsonObject)o.DeepClone() : null;
        }
        return found;
    }

    private static void Keep(JsonObject state, string name, JsonObject service, string field, JsonNode value)
    {
        service[field] = value;
        Services(state)[Key(name, state)] = service.DeepClone();
    }

    private static string Str(JsonObject service, string field) => service[field]?.GetValue<string>() ?? "";
}
