namespace Lanverel.SensorService.Fans;

/// <summary>
/// Identifies the physical assembly behind each of the ASUS ACPI fan device IDs.
/// </summary>
/// <remarks>
/// <para>
/// A fan gets a validated label only when the board's vendor and model match a
/// known profile; otherwise it is named by its position among the present
/// devices.
/// </para>
///
/// <para>
/// Component is orthogonal to name. Positional names don't encode function, so
/// Component is what the consumer can act on.
/// </para>
/// </remarks>
internal static class AsusFanProfile
{
    /// <summary>What each known device ID is.</summary>
    private static readonly IReadOnlyDictionary<uint, FanComponent> DeclaredComponents =
        new Dictionary<uint, FanComponent>
        {
            [0x110013] = FanComponent.Cpu,
            [0x110014] = FanComponent.Gpu,
            [0x110015] = FanComponent.System,
        };

    /// <summary>
    /// Validated labels, keyed by (board vendor, board model).
    /// </summary>
    private static readonly IReadOnlyDictionary<(string Vendor, string Model), IReadOnlyDictionary<uint, string>>
        ValidatedProfiles =
            new Dictionary<(string, string), IReadOnlyDictionary<uint, string>>
            {
                // Keys are matched trimmed and ordinal case-insensitive against Win32_BaseBoard
                // Manufacturer and Product.
                [("ASUSTeK COMPUTER INC.", "GL504GM")] = new Dictionary<uint, string>
                {
                    [0x110013] = "CPU fan",
                    [0x110014] = "GPU fan",
                    [0x110015] = "System fan",
                },
            };

    /// <summary>
    /// Resolves identities for the present devices, lowest device ID first.
    /// </summary>
    public static IReadOnlyList<FanChannelIdentity> Resolve(
        string? boardVendor,
        string? boardModel,
        IReadOnlyList<uint> presentDeviceIds)
    {
        IReadOnlyDictionary<uint, string>? profile = LookupProfile(boardVendor, boardModel);
        var sorted = new List<uint>(presentDeviceIds);
        // Sorting makes positional names independent of the order in which devices were reported.
        sorted.Sort();

        var identities = new List<FanChannelIdentity>(sorted.Count);
        int position = 0;
        foreach (uint deviceId in sorted)
        {
            // Positions are 1-based and count only present devices, so with the CPU fan absent the
            // GPU fan becomes "Fan 1".
            position++;
            // Component comes from the device ID alone, whether or not the board matched a
            // profile.
            FanComponent component = DeclaredComponents.TryGetValue(deviceId, out FanComponent declared)
                ? declared
                : FanComponent.Unknown;

            // A matched profile lacking this ID still falls through to a positional name for it.
            if (profile is not null && profile.TryGetValue(deviceId, out string? validatedLabel))
            {
                identities.Add(new FanChannelIdentity(
                    deviceId,
                    validatedLabel,
                    LabelBasis.Validated,
                    component,
                    component == FanComponent.Unknown ? ComponentBasis.None : ComponentBasis.Validated));
                continue;
            }

            identities.Add(new FanChannelIdentity(
                deviceId,
                $"Fan {position}",
                LabelBasis.Positional,
                component,
                component == FanComponent.Unknown ? ComponentBasis.None : ComponentBasis.Positional));
        }

        return identities;
    }

    private static IReadOnlyDictionary<uint, string>? LookupProfile(string? vendor, string? model)
    {
        // Missing or blank identity never matches, so every fan is named by position.
        if (string.IsNullOrWhiteSpace(vendor) || string.IsNullOrWhiteSpace(model))
        {
            return null;
        }

        foreach (var ((knownVendor, knownModel), labels) in ValidatedProfiles)
        {
            // Inputs are trimmed because firmware strings may carry padding; profile keys are
            // stored without it.
            if (string.Equals(knownVendor, vendor.Trim(), StringComparison.OrdinalIgnoreCase) &&
                string.Equals(knownModel, model.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return labels;
            }
        }

        return null;
    }
}
