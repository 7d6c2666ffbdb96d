/*
 * Runs the program's non-public static Main through reflection with console output captured, and
 * checks exit codes, printed lines and the argument classifier. RunMain swaps Console.Out and
 * Console.Error for string writers, reads Environment.ExitCode after Main returns, and restores
 * all three in finally, so one test's output or exit code cannot leak into the next.
 */
using System.Reflection;
using Xunit;

namespace Lanverel.SensorService.Tests.Installer;

/// <summary>Program.Main as the installer runs it, and the command-line rules it rests on.</summary>
[Collection("DataRoot")]
public sealed class CommandLineTests
{
    private static (int ExitCode, string Out, string Error) RunMain(params string[] args)
    {
        // The binding flags find only a non-public Main; the null-forgiving operator means a
        // missing one fails as a null dereference.
        var main = typeof(global::Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        var (stdout, stderr) = (Console.Out, Console.Error);
        using var o = new StringWriter();
        using var e = new StringWriter();
        Console.SetOut(o);
        Console.SetError(e);
        try
        {
            // Main takes one string[] parameter, so args is wrapped in an object array; passed
            // bare, its elements would be spread as separate parameters.
            main.Invoke(null, new object[] { args });
            // The code comes from Environment.ExitCode, not from Invoke's return value, so a verb
            // must set it there to be seen.
            return (Environment.ExitCode, o.ToString(), e.ToString());
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
            // Resetting to 0 keeps a failing verb's code from becoming the test host's exit code.
            Environment.ExitCode = 0;
        }
    }

    [Fact]
    public void A_flag_the_program_does_not_know_ends_it_with_exit_code_2()
    {
        var (code, _, error) = RunMain("--msi-purge-histroy");
        Assert.Equal(2, code);
        Assert.Contains("'--msi-purge-histroy'", error);
    }

    [Fact]
    public void Wait_service_clear_returns_once_the_service_is_not_registered()
    {
        // This relies on no service named LanverelSensor being registered on the machine running
        // the tests.
        var (_, output, _) = RunMain("--msi-wait-service-clear");
        Assert.Contains("msi-wait: 'LanverelSensor' clear after", output);
    }

    [Fact]
    public void Fan_diag_prints_the_board_the_driver_and_a_line_a_channel()
    {
        var (_, output, _) = RunMain("--fan-diag");
        Assert.Contains("BOARD=Gigabyte | MODEL=Z790 AORUS ELITE AX | BIOS=F9", output);
        Assert.Contains("DRIVER=driver_absent | PRESENT=False | WRITE=False", output);
        // Splitting on '\n' can leave a '\r' at each line's end, which StartsWith does not mind.
        Assert.Equal(6, output.Split('\n').Count(line => line.StartsWith("CHANNEL=")));
        Assert.Contains("CHANNEL=/lpc/it8688e/0/1 | LABEL=Fan #2 | SOURCE=ITE IT8688E | CONTROLLABLE=True", output);
    }

    /// <summary>
    /// Empty args mean Service mode with no flag; a known verb first wins over whatever follows,
    /// even another verb, an empty string or [OLD]; matching is case-sensitive, so --SMART is
    /// refused, while after the known --smart the first unknown flag, --urls, is the one named.
    /// </summary>
    [Theory]
    [InlineData(new string[0], "Service", null)]
    [InlineData(new[] { "--msi-purge-history-stage", "--msi-purge-history" }, "Verb", "--msi-purge-history-stage")]
    [InlineData(new[] { "--msi-lock-install-folder", "-odd folder", "", "[OLD]" }, "Verb", "--msi-lock-install-folder")]
    [InlineData(new[] { "--SMART" }, "Refused", "--SMART")]
    [InlineData(new[] { "--smart", "--urls" }, "Refused", "--urls")]
    public void Known_verbs_match_whole_arguments_and_any_other_flag_is_refused(string[] args, string mode, string? flag) =>
        Assert.Equal(new ServiceCommandLine.Classification(Enum.Parse<ServiceCommandLine.Mode>(mode), flag), ServiceCommandLine.Classify(args));
}
