namespace Lanverel.SensorService;

/// <summary>
/// What the build was asked for. ECRAM_TEST is defined when the project is built with
/// -p:EcRamTest=true; release builds leave it out.
/// </summary>
internal static class BuildFlags
{
    /// <summary>The EC-RAM chip family under test: the board-chip diagnostics capture runs.</summary>
    public const bool EcRamTest =
#if ECRAM_TEST
        true;
#else
        false;
#endif
}
