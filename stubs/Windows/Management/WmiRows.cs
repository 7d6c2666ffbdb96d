// Stand-in for the Windows WMI service behind System.Management: answers a WQL query
// "SELECT * | p1, p2 ... FROM Class [WHERE p = value [AND p LIKE 'pat%'] ...]" from rows of the
// stand-in machine file, computed anew on every query (projection and WHERE applied per call).
//
// Machine file format (section "wmi"):
//   "wmi": {
//     "Win32_BIOS": [ { "Manufacturer": "AMI", "SMBIOSBIOSVersion": "1.20" } ],
//     "root\\wmi\\MSAcpi_ThermalZoneTemperature": [ { "InstanceName": "...", "CurrentTemperature": 3182 } ]
//   }
// - A key is a class name (found in any namespace) or "namespace\Class" (only in that namespace;
//   "root\cimv2" is the default namespace). A class no key names answers "Invalid class".
// - A row is an object of property values. Strings and booleans stay as they are. A number takes
//   the CIM type the class declares for that property where the table below lists one (uint64 ->
//   ulong, uint16 -> ushort, uint8 -> byte, uint8[] -> byte[]), else uint32 (uint) for a whole
//   number 0..4294967295, uint64 beyond, sint32 when negative, real64 when fractional.
// - Keys starting with "__" are not properties: "__methods" holds method answers,
//   "__methods": { "DSTS": [ { "in": { "Device_ID": 1114131 }, "out": { "device_status": 66560 } } ] },
//   the first entry whose "in" values all equal the call's in-parameters gives the out-parameters.
// - GetRelated("OtherClass") answers the rows of OtherClass whose DeviceId equals this row's
//   DeviceId (the reliability counter of a physical disk carries the disk's DeviceId).
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using LibreHardwareMonitor.StandIn;

namespace System.Management;

internal static class WmiRows
{
    internal const string DefaultNamespace = @"root\cimv2";

    // CIM types of the properties the service reads whose declared type is not uint32, string or
    // boolean (from the classes' published definitions).
    private static readonly Dictionary<string, string> CimTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Win32_PhysicalMemory.Capacity"] = "uint64",
        ["Win32_PhysicalMemory.FormFactor"] = "uint16",
        ["Win32_PhysicalMemoryArray.Use"] = "uint16",
        ["Win32_PhysicalMemoryArray.MemoryDevices"] = "uint16",
        ["Win32_VideoController.Availability"] = "uint16",
        ["Win32_OperatingSystem.TotalVisibleMemorySize"] = "uint64",
        ["Win32_DiskDrive.Size"] = "uint64",
        ["Win32_NetworkAdapter.Speed"] = "uint64",
        ["Win32_Processor.Architecture"] = "uint16",
        ["MSFT_PhysicalDisk.Size"] = "uint64",
        ["MSFT_PhysicalDisk.MediaType"] = "uint16",
        ["MSFT_PhysicalDisk.BusType"] = "uint16",
        ["MSFT_PhysicalDisk.HealthStatus"] = "uint16",
        ["MSFT_StorageReliabilityCounter.Wear"] = "uint8",
        ["MSStorageDriver_FailurePredictData.VendorSpecific"] = "uint8[]",
    };

    private static readonly Regex Select = new(
        @"^\s*SELECT\s+(?<props>.+?)\s+FROM\s+(?<cls>\w+)(?:\s+WHERE\s+(?<where>.+?))?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);

    private static readonly Regex Condition = new(
        @"\G\s*(?<p>\w+)\s*(?<op>=|LIKE\b)\s*(?<v>'(?:[^']|'')*'|""[^""]*""|[^\s]+)\s*(?:AND\b|$)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>"\\.\root\WMI" -> "root\wmi"; null or empty -> root\cimv2.</summary>
    internal static string NormaliseNamespace(string? path)
    {
        var p = (path ?? "").Replace('/', '\\').Trim();
        if (p.StartsWith(@"\\", StringComparison.Ordinal))
        {
            var slash = p.IndexOf('\\', 2);
            p = slash < 0 ? "" : p[(slash + 1)..];
        }
        p = p.Trim('\\');
        return p.Length == 0 ? DefaultNamespace : p.ToLowerInvariant();
    }

    /// <summary>Runs one query against the machine file's rows.</summary>
    internal static List<ManagementBaseObject> Query(string? scopePath, string wql)
    {
        var m = Select.Match(wql);
        if (!m.Success) throw new ManagementException(ManagementStatus.InvalidQuery, "Invalid query");
        var ns = NormaliseNamespace(scopePath);
        var cls = m.Groups["cls"].Value;
        var props = m.Groups["props"].Value.Trim();
        string[]? projection = props == "*"
            ? null
            : props.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
        var conditions = ParseWhere(m.Groups["where"].Success ? m.Groups["where"].Value : null);

        var rows = Rows(ns, cls) ?? throw new ManagementException(ManagementStatus.InvalidClass, "Invalid class");
        var result = new List<ManagementBaseObject>();
        foreach (var row in rows)
        {
            var all = Properties(cls, row);
            if (conditions.All(c => c.Matches(all))) result.Add(new ManagementObject(ns, cls, row, all, projection));
        }
        return result;
    }

    /// <summary>The rows of a class in a namespace, or null when the machine file has no such class.</summary>
    internal static List<JsonObject>? Rows(string ns, string cls)
    {
        if (StandInMachine.Section("wmi") is not JsonObject wmi) return null;
        List<JsonObject>? rows = null;
        foreach (var (key, value) in wmi)
        {
            var cut = key.LastIndexOf('\\');
            var keyClass = cut < 0 ? key : key[(cut + 1)..];
            if (!keyClass.Equals(cls, StringComparison.OrdinalIgnoreCase)) continue;
            if (cut >= 0 && NormaliseNamespace(key[..cut]) != ns) continue;
            rows ??= [];
            if (value is JsonArray array) rows.AddRange(array.OfType<JsonObject>());
        }
        return rows;
    }

    /// <summary>A row's properties as typed values, names compared ignoring case.</summary>
    internal static Dictionary<string, object?> Properties(string cls, JsonObject row)
    {
        var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, node) in row)
        {
            if (name.StartsWith("__", StringComparison.Ordinal)) continue;
            values[name] = Value(node, CimTypes.GetValueOrDefault(cls + "." + name));
        }
        return values;
    }

    /// <summary>One JSON value as the .NET value WMI hands out for its CIM type.</summary>
    internal static object? Value(JsonNode? node, string? cimType)
    {
        if (node is null) return null;
        if (node is JsonArray array)
        {
            var element = cimType is not null && cimType.EndsWith("[]", StringComparison.Ordinal) ? cimType[..^2] : null;
            var items = array.Select(n => Value(n, element)).ToArray();
            return element switch
            {
                "uint8" => items.Select(i => Convert.ToByte(i, CultureInfo.InvariantCulture)).ToArray(),
                _ when items.All(i => i is string) => items.Cast<string>().ToArray(),
                _ when items.All(i => i is uint) => items.Cast<uint>().ToArray(),
                _ => items,
            };
        }
        var value = node.AsValue();
        var kind = value.GetValueKind();
        if (kind is JsonValueKind.String) return cimType is null ? value.GetValue<string>() : ToCim(value.GetValue<string>(), cimType);
        if (kind is JsonValueKind.True or JsonValueKind.False) return value.GetValue<bool>();
        var number = value.GetValue<decimal>();
        if (cimType is not null) return ToCim(number, cimType);
        if (number != decimal.Truncate(number)) return (double)number;
        if (number < 0) return (int)number;
        return number <= uint.MaxValue ? (uint)number : (ulong)number;
    }

    private static object? ToCim(object raw, string cimType) => cimType switch
    {
        "uint8" => Convert.ToByte(raw, CultureInfo.InvariantCulture),
        "uint16" => Convert.ToUInt16(raw, CultureInfo.InvariantCulture),
        "uint64" => Convert.ToUInt64(raw, CultureInfo.InvariantCulture),
        _ => Convert.ToString(raw, CultureInfo.InvariantCulture),
    };

    private static List<WhereCondition> ParseWhere(string? where)
    {
        var list = new List<WhereCondition>();
        if (string.IsNullOrWhiteSpace(where)) return list;
        var at = 0;
        while (at < where.Length)
        {
            var c = Condition.Match(where, at);
            if (!c.Success || c.Length == 0) throw new ManagementException(ManagementStatus.InvalidQuery, "Invalid query");
            list.Add(new WhereCondition(c.Groups["p"].Value,
                c.Groups["op"].Value.Equals("LIKE", StringComparison.OrdinalIgnoreCase), c.Groups["v"].Value));
            at = c.Index + c.Length;
        }
        return list;
    }

    /// <summary>Values compared as WQL compares them: strings ignoring case, numbers by value.</summary>
    internal static bool SameValue(object? value, object? other)
    {
        if (value is null || other is null) return value is null && other is null;
        if (value is bool || other is bool)
            return bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out var a)
                && bool.TryParse(Convert.ToString(other, CultureInfo.InvariantCulture), out var b) && a == b;
        var left = Convert.ToString(value, CultureInfo.InvariantCulture);
        var right = Convert.ToString(other, CultureInfo.InvariantCulture);
        if (decimal.TryParse(left, NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
            && decimal.TryParse(right, NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
            return x == y;
        return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }

    private sealed record WhereCondition(string Property, bool Like, string Literal)
    {
        public bool Matches(Dictionary<string, object?> row)
        {
            row.TryGetValue(Property, out var value);
            var quoted = Literal.Length >= 2 && (Literal[0] == '\'' || Literal[0] == '"');
            var text = quoted ? Literal[1..^1].Replace("''", "'") : Literal;
            if (!quoted && text.Equals("NULL", StringComparison.OrdinalIgnoreCase)) return value is null;
            if (value is null) return false;
            if (!Like) return SameValue(value, text);
            var pattern = "^" + Regex.Escape(text).Replace("%", ".*").Replace("_", ".") + "$";
            return Regex.IsMatch(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "", pattern,
                RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        }
    }
}
