/*
 * Reads what keeps the machine awake. Windows tells it through "powercfg /requests": one section
 * a request kind (DISPLAY:, SYSTEM:, AWAYMODE:, EXECUTION:, PERFBOOST:, ACTIVELOCKSCREEN:), each
 * holding "None." or one "[CALLERTYPE] caller" line a request, followed by the caller's reason.
 * Parse turns that text into one record a request; Read never throws.
 */
using System.Diagnostics;

namespace Lanverel.SensorService;

internal static class PowerRequestReader
{
    private static readonly TimeSpan PowerCfgTimeout = TimeSpan.FromSeconds(10);

    public static PowerRequestsResult Read()
    {
        try
        {
            // powercfg exists only on Windows; elsewhere the stand-in prints the same report.
            var text = OperatingSystem.IsWindows() ? RunPowerCfg() : Lanverel.StandIn.PowerCfg.Requests();
            return text is null
                ? new PowerRequestsResult(false, "powercfg_failed", [])
                : new PowerRequestsResult(true, null, Parse(text));
        }
        catch (Exception ex)
        {
            return new PowerRequestsResult(false, "powercfg_error:" + ex.GetType().Name, []);
        }
    }

    /// <summary>The report's text, or null when powercfg timed out or exited with an error.</summary>
    private static string? RunPowerCfg()
    {
        var start = new ProcessStartInfo("powercfg.exe", "/requests")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using var process = Process.Start(start);
        if (process is null) return null;
        var output = process.StandardOutput.ReadToEndAsync();
        if (!process.WaitForExit(PowerCfgTimeout))
        {
            process.Kill();
            return null;
        }
        return process.ExitCode == 0 ? output.Result : null;
    }

    internal static PowerRequest[] Parse(string text)
    {
        var requests = new List<PowerRequest>();
        string? kind = null;
        string? callerType = null;
        string? caller = null;
        var reason = new List<string>();

        void Flush()
        {
            if (kind is not null && caller is not null)
                requests.Add(new PowerRequest(kind, callerType!, caller, reason.Count == 0 ? null : string.Join(" ", reason)));
            callerType = null;
            caller = null;
            reason.Clear();
        }

        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line == "None.") continue;
            if (line.EndsWith(':') && line.Length > 1 && line[..^1].All(char.IsAsciiLetterUpper))
            {
                Flush();
                kind = KindName(line[..^1]);
                continue;
            }
            var close = line.IndexOf(']');
            if (line.StartsWith('[') && close > 1)
            {
                Flush();
                callerType = line[1..close];
                caller = line[(close + 1)..].Trim();
                continue;
            }
            // A line under a request is its reason; one outside any request is ignored.
            if (caller is not null) reason.Add(line);
        }
        Flush();
        return requests.ToArray();
    }

    private static string KindName(string section) => section switch
    {
        "DISPLAY" => "display",
        "SYSTEM" => "system",
        "AWAYMODE" => "awayMode",
        "EXECUTION" => "execution",
        "PERFBOOST" => "perfBoost",
        "ACTIVELOCKSCREEN" => "activeLockScreen",
        _ => section.ToLowerInvariant(),
    };
}
