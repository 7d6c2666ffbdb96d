namespace Lanverel.SensorService.Lhm;

/// <summary>
/// What the AMD vendor path looks like on this machine: whether the driver's library loads and
/// whether it lists an adapter. VendorSensorsExpected is true when it does both, so an AMD node
/// without the card's own telemetry is then a missed reading rather than a missing path.
/// </summary>
internal sealed record AmdVendorPathReport(bool VendorSensorsExpected, string Reason, bool LibraryLoads, int AdaptersListed)
{
    public IEnumerable<string> Lines(string prefix)
    {
        yield return $"{prefix}vendor library atiadlxx.dll: {(LibraryLoads ? "loads" : "does not load")}";
        yield return $"{prefix}adapters the vendor library lists: {AdaptersListed}";
        yield return $"{prefix}diagnosis: {Reason}";
    }
}

/// <summary>Probes the AMD vendor path once per process and keeps the answer.</summary>
internal static class AmdVendorPathDiagnostics
{
    private static readonly Lazy<AmdVendorPathReport> s_report = new(Probe);

    public static AmdVendorPathReport ProbeOnce() => s_report.Value;

    private static AmdVendorPathReport Probe()
    {
        if (!AdlReader.LibraryPresent)
            return new AmdVendorPathReport(false, "amd_driver_library_missing", false, 0);
        int adapters = AdlReader.ReadPerAdapter().Count;
        return adapters == 0
            ? new AmdVendorPathReport(false, "amd_driver_lists_no_adapter", true, 0)
            : new AmdVendorPathReport(true, "no_reading", true, adapters);
    }
}
