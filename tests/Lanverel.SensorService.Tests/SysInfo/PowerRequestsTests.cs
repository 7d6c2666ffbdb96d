/*
 * Checks PowerRequestReader on the machine's live requests and on a fixed powercfg-style report.
 * In the report, each upper-case section header gives the kind of the requests below it, and
 * "None." yields nothing. A bracketed caller type starts a request, and the lines after it until
 * the next request or blank line form its reason.
 */
using Xunit;

namespace Lanverel.SensorService.Tests.SysInfo;

public sealed class PowerRequestsTests
{
    [Fact]
    public void PowerRequests_lists_the_machine_files_requests()
    {
        var result = PowerRequestReader.Read();

        Assert.True(result.Available);
        Assert.Contains(result.Requests, r => r.Kind == "display" && r.CallerType == "PROCESS"
            && r.Caller.EndsWith("chrome.exe") && r.Reason == "Video Wake Lock");
        Assert.Contains(result.Requests, r => r.Kind == "system" && r.CallerType == "DRIVER");
        Assert.Contains(result.Requests, r => r.Kind == "execution" && r.Caller.EndsWith("steam.exe"));
        // The live read has no away-mode request.
        Assert.DoesNotContain(result.Requests, r => r.Kind == "awayMode");
    }

    [Fact]
    public void Powercfg_report_parses_into_one_request_a_holder()
    {
        // The Realtek reason spans two lines, and the service and process callers have no reason
        // lines.
        const string report = "DISPLAY:\r\nNone.\r\n\r\nSYSTEM:\r\n[DRIVER] Realtek Audio (HDAUDIO\\FUNC_01)\r\n" +
                              "An audio stream is\r\ncurrently in use.\r\n[SERVICE] \\Device\\x\\svchost.exe (wuauserv)\r\n\r\n" +
                              "AWAYMODE:\r\nNone.\r\n\r\nEXECUTION:\r\n[PROCESS] \\Device\\x\\app.exe\r\n\r\nPERFBOOST:\r\nNone.\r\n";

        var requests = PowerRequestReader.Parse(report);

        // The two reason lines are joined with a single space, and the request order follows the
        // report.
        Assert.Equal(
            [
                new PowerRequest("system", "DRIVER", "Realtek Audio (HDAUDIO\\FUNC_01)", "An audio stream is currently in use."),
                new PowerRequest("system", "SERVICE", "\\Device\\x\\svchost.exe (wuauserv)", null),
                new PowerRequest("execution", "PROCESS", "\\Device\\x\\app.exe", null),
            ],
            requests);
    }
}
