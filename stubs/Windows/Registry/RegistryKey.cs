// Stand-in for Microsoft.Win32.Registry, RegistryKey, RegistryHive, RegistryView and
// RegistryValueKind (the Windows registry), with only the members this repository calls.
//
// What the machine starts with comes from the stand-in machine file's "registry" section:
//   "registry": {
//     "HKLM": {                                   // also "HKCU" and "HKU"
//       "SOFTWARE\\Jaltalia Technologies\\Lanverel": {   // a key's full path under the hive
//         "Arrival": "Control",                   // string            -> REG_SZ
//         "Count": 3,                             // whole number      -> REG_DWORD (REG_QWORD when too big)
//         "Blob": { "kind": "Binary", "hex": "0a0b" },            // REG_BINARY
//         "Size": { "kind": "QWord", "value": 8589934592 }        // also DWord, String
//       }
//     }
//   }
// A key exists when it is listed or lies above a listed key; an empty object is a key with no
// values. Paths and names compare without regard to case; the 32- and 64-bit views are one.
//
// What code writes (SetValue, DeleteValue, CreateSubKey, DeleteSubKey) is kept in the state file
// registry.json (see StandInState) in the same shape, laid over the machine file: a value set to
// null is deleted, a key set to null is deleted with everything below it. So a later run, or
// another process, sees the deletions and changes. Reads are made afresh on every call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Lanverel.StandIn;
using LibreHardwareMonitor.StandIn;

namespace Microsoft.Win32;

public enum RegistryHive
{
    LocalMachine = unchecked((int)0x80000002),
}

public enum RegistryView
{
    Registry64 = 0x100,
}

public enum RegistryValueKind
{
    String = 1,
    Binary = 3,
    DWord = 4,
    QWord = 11,
}

public static class Registry
{
    public static readonly RegistryKey LocalMachine = new("HKLM", "", writable: false);
    public static readonly RegistryKey CurrentUser = new("HKCU", "", writable: false);
    public static readonly RegistryKey Users = new("HKU", "", writable: false);
}

public sealed class RegistryKey : IDisposable
{
    private const string Store = "registry";
    private readonly string _hive;
    private readonly string _path;
    private readonly bool _writable;

    internal RegistryKey(string hive, string path, bool writable)
    {
        _hive = hive;
        _path = path;
        _writable = writable;
    }

    public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view) => hKey switch
    {
        RegistryHive.LocalMachine => new RegistryKey("HKLM", "", writable: true),
        _ => throw new ArgumentException("the stand-in registry has no hive " + hKey, nameof(hKey)),
    };

    public RegistryKey? OpenSubKey(string name) => OpenSubKey(name, writable: false);

    public RegistryKey? OpenSubKey(string name, bool writable)
    {
        var path = Combine(_path, name);
        return Exists(_hive, path) ? new RegistryKey(_hive, path, writable) : null;
    }

    public RegistryKey CreateSubKey(string subkey, bool writable)
    {
        RequireWritable();
        var path = Combine(_path, subkey);
        StandInState.Update(Store, state =>
        {
            var overlay = Hive(state, _hive);
            // Every key on the way is made, as Windows does.
            var parts = path.Split('\\');
            for (var i = 1; i <= parts.Length; i++)
            {
                var step = string.Join('\\', parts.Take(i));
                if (Exists(_hive, step, overlay)) continue;
                var fresh = new JsonObject();
                // A key made again after a deletion starts empty: what the machine file listed
                // under it stays deleted.
                foreach (var name in MachineValues(_hive, step).Keys) fresh[name] = null;
                foreach (var below in MachineKeys(_hive).Where(k => Under(k, step))) SetEntry(overlay, below, null);
                SetEntry(overlay, step, fresh);
            }
            return 0;
        });
        return new RegistryKey(_hive, path, writable);
    }

    public object? GetValue(string? name)
    {
        var values = Values(_hive, _path);
        return values.FirstOrDefault(v => Same(v.Key, name ?? "")).Value is { } node ? Decode(node).Value : null;
    }

    public RegistryValueKind GetValueKind(string? name)
    {
        var values = Values(_hive, _path);
        var node = values.FirstOrDefault(v => Same(v.Key, name ?? "")).Value;
        if (node is null) throw new System.IO.IOException("The specified registry value does not exist: " + name);
        return Decode(node).Kind;
    }

    public string[] GetValueNames() => Values(_hive, _path).Keys.ToArray();

    public string[] GetSubKeyNames() => SubKeys(_hive, _path).ToArray();

    public int ValueCount => Values(_hive, _path).Count;

    public int SubKeyCount => SubKeys(_hive, _path).Count;

    public void SetValue(string? name, object value, RegistryValueKind valueKind)
    {
        RequireWritable();
        var encoded = Encode(value, valueKind);
        StandInState.Update(Store, state =>
        {
            if (!Exists(_hive, _path)) throw new System.IO.IOException("Illegal operation attempted on a registry key that has been marked for deletion.");
            var entry = Entry(Hive(state, _hive), _path) ?? new JsonObject();
            SetEntry(Hive(state, _hive), _path, entry);
            SetMember(entry, name ?? "", encoded);
            return 0;
        });
    }

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        RequireWritable();
        StandInState.Update(Store, state =>
        {
            if (!Values(_hive, _path).Keys.Any(n => Same(n, name)))
            {
                if (throwOnMissingValue) throw new ArgumentException("No value exists with that name.", nameof(name));
                return 0;
            }
            var overlay = Hive(state, _hive);
            var entry = Entry(overlay, _path) ?? new JsonObject();
            SetEntry(overlay, _path, entry);
            SetMember(entry, name, null);
            return 0;
        });
    }

    public void DeleteSubKey(string subkey, bool throwOnMissingSubKey)
    {
        RequireWritable();
        var path = Combine(_path, subkey);
        StandInState.Update(Store, state =>
        {
            if (!Exists(_hive, path))
            {
                if (throwOnMissingSubKey) throw new ArgumentException("Cannot delete a subkey tree because the subkey does not exist.", nameof(subkey));
                return 0;
            }
            if (SubKeys(_hive, path).Count > 0)
                throw new InvalidOperationException("Registry key has subkeys and recursive removes are not supported by this method.");
            var overlay = Hive(state, _hive);
            // The keys above stay, even those that only stood above this one in the machine file.
            var parts = path.Split('\\');
            for (var i = 1; i < parts.Length; i++)
            {
                var above = string.Join('\\', parts.Take(i));
                if (!Has(overlay, above, out _)) SetEntry(overlay, above, new JsonObject());
            }
            foreach (var below in overlay.Select(p => p.Key).Where(k => Under(k, path)).ToList()) overlay.Remove(below);
            SetEntry(overlay, path, null);
            return 0;
        });
    }

    public void Dispose()
    {
    }

    private void RequireWritable()
    {
        if (!_writable) throw new UnauthorizedAccessException("Cannot write to the registry key.");
    }

    // The merged view: the machine file's keys and values with the state file laid over them.

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static string Combine(string path, string name)
    {
        var tail = name.Trim('\\');
        return path.Length == 0 ? tail : tail.Length == 0 ? path : path + "\\" + tail;
    }

    /// <summary>True when <paramref name="key"/> lies strictly below <paramref name="path"/>.</summary>
    private static bool Under(string key, string path) =>
        path.Length == 0 ? key.Length > 0 : key.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase);

    private static JsonObject Hive(JsonObject state, string hive)
    {
        if (state[hive] is JsonObject o) return o;
        var made = new JsonObject();
        state[hive] = made;
        return made;
    }

    private static JsonObject Overlay(string hive) => StandInState.Read(Store)[hive] as JsonObject ?? new JsonObject();

    private static JsonObject Machine(string hive) =>
        StandInMachine.Section("registry")?[hive] as JsonObject ?? new JsonObject();

    private static IEnumerable<string> MachineKeys(string hive) => Machine(hive).Select(p => p.Key.Trim('\\'));

    private static Dictionary<string, JsonNode?> MachineValues(string hive, string path)
    {
        var values = new Dictionary<string, JsonNode?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, node) in Machine(hive))
            if (Same(key.Trim('\\'), path) && node is JsonObject o)
                foreach (var (name, value) in o) values[name] = value;
        return values;
    }

    /// <summary>The overlay's entry for a key: absent (false), deleted (true, null), or its values.</summary>
    private static bool Has(JsonObject overlay, string path, out JsonObject? entry)
    {
        foreach (var (key, node) in overlay)
        {
            if (Same(key, path))
            {
                entry = node as JsonObject;
                return true;
            }
        }
        entry = null;
        return false;
    }

    private static JsonObject? Entry(JsonObject overlay, string path) => Has(overlay, path, out var e) ? e : null;

    private static void SetEntry(JsonObject overlay, string path, JsonObject? entry)
    {
        var existing = overlay.Select(p => p.Key).FirstOrDefault(k => Same(k, path));
        overlay[existing ?? path] = entry;
    }

    private static void SetMember(JsonObject entry, string name, JsonNode? value)
    {
        var existing = entry.Select(p => p.Key).FirstOrDefault(k => Same(k, name));
        entry[existing ?? name] = value;
    }

    /// <summary>A machine-file key is deleted when it, or a key above it, was deleted.</summary>
    private static bool MachineKeyLive(string key, JsonObject overlay)
    {
        var parts = key.Split('\\');
        for (var i = 1; i <= parts.Length; i++)
            if (Has(overlay, string.Join('\\', parts.Take(i)), out var e) && e is null) return false;
        return true;
    }

    private static bool Exists(string hive, string path) => Exists(hive, path, Overlay(hive));

    private static bool Exists(string hive, string path, JsonObject overlay)
    {
        if (path.Length == 0) return true;
        if (Has(overlay, path, out var entry)) return entry is not null;
        return MachineKeys(hive).Any(k => (Same(k, path) || Under(k, path)) && MachineKeyLive(k, overlay))
            || overlay.Any(p => p.Value is not null && Under(p.Key, path));
    }

    private static Dictionary<string, JsonNode?> Values(string hive, string path)
    {
        var overlay = Overlay(hive);
        var values = new Dictionary<string, JsonNode?>(StringComparer.OrdinalIgnoreCase);
        if (!Exists(hive, path, overlay)) return values;
        if (MachineKeyLive(path, overlay))
            foreach (var (name, value) in MachineValues(hive, path)) values[name] = value;
        if (Entry(overlay, path) is { } entry)
        {
            foreach (var (name, value) in entry)
            {
                if (value is null) values.Remove(name);
                else values[name] = value;
            }
        }
        // A null value in the machine file names no value.
        foreach (var name in values.Where(v => v.Value is null).Select(v => v.Key).ToList()) values.Remove(name);
        return values;
    }

    private static List<string> SubKeys(string hive, string path)
    {
        var overlay = Overlay(hive);
        var names = new List<string>();
        var candidates = MachineKeys(hive).Concat(overlay.Where(p => p.Value is not null).Select(p => p.Key));
        foreach (var key in candidates)
        {
            if (!Under(key, path)) continue;
            var rest = path.Length == 0 ? key : key[(path.Length + 1)..];
            var child = rest.Split('\\')[0];
            if (names.Any(n => Same(n, child))) continue;
            if (Exists(hive, Combine(path, child), overlay)) names.Add(child);
        }
        return names;
    }

    private static (object? Value, RegistryValueKind Kind) Decode(JsonNode node)
    {
        switch (node)
        {
            case JsonObject o:
                var kind = Enum.Parse<RegistryValueKind>(o["kind"]?.GetValue<string>() ?? "String", ignoreCase: true);
                return kind switch
                {
                    RegistryValueKind.Binary => (Convert.FromHexString(o["hex"]?.GetValue<string>() ?? ""), kind),
                    RegistryValueKind.DWord => (o["value"]!.GetValue<int>(), kind),
                    RegistryValueKind.QWord => (o["value"]!.GetValue<long>(), kind),
                    _ => (o["value"]?.GetValue<string>() ?? "", kind),
                };
            default:
                if (node.GetValueKind() == System.Text.Json.JsonValueKind.String) return (node.GetValue<string>(), RegistryValueKind.String);
                if (node.AsValue().TryGetValue<int>(out var dword)) return (dword, RegistryValueKind.DWord);
                return (node.GetValue<long>(), RegistryValueKind.QWord);
        }
    }

    private static JsonNode Encode(object value, RegistryValueKind kind) => kind == RegistryValueKind.String
        ? JsonValue.Create(Convert.ToString(value))!
        : throw new ArgumentException("the stand-in registry does not keep values of kind " + kind, nameof(kind));
}
