/*
 * Table-checks InpOutOrphanCleanupService.Decide. Each kind of evidence about a leftover inpoutx64
 * registration is paired with the expected action and with whether the verdict is definitive.
 */
using Lanverel.SensorService.Maintenance;
using Xunit;

namespace Lanverel.SensorService.Tests.Start;

/// <summary>What the orphan cleanup decides for a leftover inpoutx64 registration.</summary>
public sealed class OrphanDriverTests
{
    /// <summary>
    /// The defaults describe a registered service whose driver file is absent, with no marker, no
    /// other service naming it and a finished look: the case that is removed. Setting file also
    /// sets the count that follows it to 1.
    /// </summary>
    private static OrphanEvidence Evidence(bool marker = false, bool service = true, bool file = false,
        bool foreign = false, string[]? others = null, bool complete = true) =>
        new(marker, service, @"\SystemRoot\System32\drivers\inpoutx64.sys", "/nowhere/inpoutx64.sys", file,
            file ? 1 : 0, null, foreign, others ?? [], complete);

    [Theory]
    [InlineData("dealt with on an earlier start", "None", true)]
    [InlineData("nothing registered", "None", true)]
    [InlineData("the look did not finish", "Defer", false)]
    [InlineData("another service names it", "Leave", true)]
    [InlineData("its driver file is still there", "Leave", true)]
    [InlineData("a registration whose file is gone", "Remove", true)]
    public void A_leftover_is_removed_only_when_nothing_else_may_use_it(string found, string action, bool definitive)
    {
        var evidence = found switch
        {
            "dealt with on an earlier start" => Evidence(marker: true),
            "nothing registered" => Evidence(service: false),
            "the look did not finish" => Evidence(complete: false),
            "another service names it" => Evidence(others: ["OtherTool"]),
            "its driver file is still there" => Evidence(file: true),
            _ => Evidence(),
        };

        var verdict = InpOutOrphanCleanupService.Decide(evidence);

        // Only an unfinished look gives a verdict that is not definitive, and it defers rather
        // than deciding.
        Assert.Equal((Enum.Parse<OrphanAction>(action), definitive), (verdict.Action, verdict.Definitive));
    }
}
