namespace Lanverel.SensorService.Lhm;

/// <summary>Whether the diagnostics run.</summary>
internal static class EcRamFamily
{
    /// <summary>The one gate for the diagnostics build family, taken from the build flags.</summary>
    public static bool DiagnosticsOn => BuildFlags.EcRamTest;

    /// <summary>Whether the product reading path is on.</summary>
    public static readonly bool ReadingsOn = true;
}
