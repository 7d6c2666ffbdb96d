/*
 * Puts the board maker's own header names on a board chip's header verdicts, from the fan name
 * table the library recorded for that chip on this board. A header with no verdict stays without
 * one, and a chip with no recorded table keeps its headers as they are.
 */
using LibreHardwareMonitor.Hardware.Motherboard;

namespace Lanverel.SensorService.Fans.Control;

internal static class BoardHeaderNames
{
    /// <summary>
    /// The verdicts with each header's name from the board's table, where the table names it.
    /// The device is the chip's identifier, such as /lpc/nct6687d/0; the pin answer decides
    /// nothing here, since a name says where a header is, not whether a fan is on it.
    /// </summary>
    public static IReadOnlyDictionary<int, FanHeader?> Apply(IReadOnlyDictionary<int, FanHeader?> headers,
        string device, (ChipPinState State, ChipPinAnswer? Answer) pins)
    {
        var chip = ChipToken(device);
        var set = chip is null ? null : BoardTableFanNames.Sets.FirstOrDefault(s =>
            s.Chip.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() is { } last
            && string.Equals(last.Replace("-", ""), chip, StringComparison.OrdinalIgnoreCase));
        if (set is null) return headers;
        return headers.ToDictionary(h => h.Key, h =>
            h.Value is { } header && set.Fans.FirstOrDefault(f => f.Index == h.Key) is { } named
                ? header with { Name = named.Name }
                : h.Value);
    }

    /// <summary>The chip segment of an identifier: /lpc/nct6687d/0 gives nct6687d.</summary>
    private static string? ChipToken(string device)
    {
        var parts = device.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2 ? parts[1].Replace("-", "") : null;
    }
}
