/*
 * Compares identities kept in the history with those just read and builds identity reads from raw
 * inventory values. Text normalises every raw value, and GpuDriver, Windows and Bios use it to
 * fill the fields of a ChangeIdentity or to give a named failure reason. InstanceIdFromInterface
 * and OnPci turn a device interface path into the instance id that GpuDriver takes as its subject.
 * Diff then matches kept and read identities of one kind by subject.
 */
using System.Globalization;

namespace Lanverel.SensorService.History;

/// <summary>
/// Decides what counts as a change in the identity of something the machine
/// possesses, and turns the raw values read by the hardware library into the
/// acts of reading them that the journal records.
/// </summary>
internal static class ChangeIdentities
{
    /// <summary>
    /// The changes from the identities the history held to the ones reported
    /// this time, for one kind. A subject present only in the history is
    /// reported with no <c>To</c>, one present only in this read with no
    /// <c>From</c>, and one present in both only when its fields differ.
    /// </summary>
    public static List<IdentityChange> Diff(string kind, IReadOnlyList<ChangeIdentity> kept, IReadOnlyList<ChangeIdentity> read)
    {
        // ToDictionary throws if two identities of this kind share a subject, so each kind must
        // hold at most one identity per subject.
        var kept_by_subject = kept.Where(i => i.Kind == kind).ToDictionary(i => i.Subject, StringComparer.Ordinal);
        var read_by_subject = read.Where(i => i.Kind == kind).ToDictionary(i => i.Subject, StringComparer.Ordinal);
        var changes = new List<IdentityChange>();
        // Subjects are visited in ordinal order, so the result order does not depend on input
        // order. For example, kept A and B with read B and C gives A with no To, then B only if
        // its fields differ, then C with no From.
        foreach (var subject in kept_by_subject.Keys.Union(read_by_subject.Keys, StringComparer.Ordinal).Order(StringComparer.Ordinal))
        {
            kept_by_subject.TryGetValue(subject, out var from);
            read_by_subject.TryGetValue(subject, out var to);
            // A subject missing on one side always counts as a change. When both sides are
            // present, only SameAs decides.
            if (from is null || to is null || !from.SameAs(to))
            {
                changes.Add(new IdentityChange(kind, subject, from, to));
            }
        }

        return changes;
    }

    /// <summary>
    /// The part of a device interface name that names the device rather than the
    /// interface: for example
    /// <c>\\?\PCI#VEN_1002&amp;DEV_744C&amp;SUBSYS_...#4&amp;2231b40a&amp;0&amp;0000001B#{5b45201d-...}</c>
    /// becomes <c>PCI\VEN_1002&amp;DEV_744C&amp;SUBSYS_...\4&amp;2231b40a&amp;0&amp;0000001B</c>.
    /// <c>null</c> when the name does not have that shape.
    /// </summary>
    public static string? InstanceIdFromInterface(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        var trimmed = path.Trim();
        if (trimmed.StartsWith(@"\\?\", StringComparison.Ordinal) || trimmed.StartsWith(@"\??\", StringComparison.Ordinal))
        {
            // Both prefixes are four characters long, so one slice removes either of them.
            trimmed = trimmed[4..];
        }

        // The interface class GUID comes last and is not part of the device:
        // PCI#ven_..#4&2231b40a&0&0000001B#{5b45201d-f2f2-4f3b-85bb-30ff1f953599}
        var cut = trimmed.LastIndexOf("#{", StringComparison.Ordinal);
        // A cut at index 0 would leave an empty device part, so it is rejected along with a
        // missing GUID.
        if (cut <= 0)
        {
            // Without the GUID nothing says where the device part ends.
            return null;
        }

        trimmed = trimmed[..cut];
        var parts = trimmed.Split('#');
        // The bus, the device id and the instance part must all be present and non-empty. A path
        // such as "PCI##x#{...}" fails here.
        if (parts.Length < 3 || parts.Any(string.IsNullOrEmpty))
        {
            return null;
        }

        // Rejoining with backslashes turns the interface's '#' separators into the instance id's
        // path separators.
        return string.Join('\\', parts);
    }

    /// <summary>Whether the instance id names a device on the PCI bus.</summary>
    public static bool OnPci(string instanceId) =>
        instanceId.StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase);

    /// <summary>The driver of a GPU as the service's inventory reads it, or <c>null</c> when it cannot say which driver that is.</summary>
    public static ChangeIdentity? GpuDriver(string instanceId, IReadOnlyDictionary<string, object> values)
    {
        // Without a driver version there is no identity at all, so the GPU gives no entry for Diff
        // to compare.
        var version = Text(values, "DriverVersion");
        if (version is null)
        {
            return null;
        }

        // Only a short text of digits and dots is taken as the release.
        var release = Text(values, "RadeonSoftwareVersion");
        // A release that fails the check is only dropped; the identity is still built with the
        // other fields.
        if (release is not null && (release.Length > 20 || !release.All(c => char.IsAsciiDigit(c) || c == '.')))
        {
            release = null;
        }

        // The subject is upper-cased because Diff compares subjects ordinally, so the same id read
        // in different case still matches.
        return new ChangeIdentity("gpuDriver", instanceId.ToUpperInvariant(), ChangeIdentity.FieldsOf(
            ("device", Text(values, "MatchingDeviceId")?.ToLowerInvariant()),
            ("name", Text(values, "DriverDesc")),
            ("provider", Text(values, "ProviderName")),
            ("version", version),
            ("date", Text(values, "DriverDate")),
            ("release", release)));
    }

    /// <summary>The Windows build from an inventory read of the registry.</summary>
    public static IdentityRead Windows(IReadOnlyDictionary<string, object>? values)
    {
        if (values is null)
        {
            return IdentityRead.Failed("windows", "registry_unreadable");
        }

        // The second build name is used only when the first is missing or blank.
        var build = Text(values, "CurrentBuild") ?? Text(values, "CurrentBuildNumber");
        if (build is null)
        {
            return IdentityRead.Failed("windows", "not_recorded");
        }

        return IdentityRead.Ok("windows", new[]
        {
            new ChangeIdentity("windows", "", ChangeIdentity.FieldsOf(
                ("build", build),
                ("revision", Text(values, "UBR")),
                ("displayVersion", Text(values, "DisplayVersion")))),
        });
    }

    /// <summary>The system firmware from an inventory read of the registry.</summary>
    public static IdentityRead Bios(IReadOnlyDictionary<string, object>? values)
    {
        // The BIOSVersion key must exist even if its value turns out blank; a null reading also
        // counts as not recorded.
        if (values is null || !values.ContainsKey("BIOSVersion"))
        {
            return IdentityRead.Failed("bios", "not_recorded");
        }

        var version = Text(values, "BIOSVersion");
        var date = Text(values, "BIOSReleaseDate");
        // Here the key is present, but Text found both the version and the date missing or blank.
        if (version is null && date is null)
        {
            return IdentityRead.Failed("bios", "nothing");
        }

        return IdentityRead.Ok("bios", new[]
        {
            new ChangeIdentity("bios", "", ChangeIdentity.FieldsOf(
                ("vendor", Text(values, "BIOSVendor")),
                ("version", version),
                ("date", date))),
        });
    }

    /// <summary>The value in an inventory reading, trimmed, or <c>null</c> when it is absent.</summary>
    internal static string? Text(IReadOnlyDictionary<string, object> values, string name)
    {
        // A missing name and a null value are treated alike.
        if (!values.TryGetValue(name, out var raw) || raw is null)
        {
            return null;
        }

        // A multi-string value is read by its first entry; a 32-bit number is
        // read as unsigned.
        var text = raw switch
        {
            string value => value,
            string[] entries => entries.FirstOrDefault(),
            int number => ((uint)number).ToString(CultureInfo.InvariantCulture),
            long number => number.ToString(CultureInfo.InvariantCulture),
            _ => null,
        };
        // An empty string array gives null from FirstOrDefault, which passes through here
        // unchanged.
        text = text?.Trim();
        // Blank or whitespace-only text counts as absent, so callers never see an empty value.
        return string.IsNullOrEmpty(text) ? null : text;
    }
}
