// Stand-in for System.Management's objects (ManagementBaseObject, ManagementObject,
// ManagementObjectCollection): the rows WmiRows answers from the stand-in machine file, with the
// members the service calls (property indexer, method call, related objects, enumeration).
using System.Collections;
using System.Text.Json.Nodes;

namespace System.Management;

/// <summary>A WMI object: its property values, read through the indexer.</summary>
public class ManagementBaseObject : IDisposable
{
    private readonly Dictionary<string, object?> _values;
    private readonly string[]? _projection;
    private readonly bool _lenient;

    internal ManagementBaseObject(Dictionary<string, object?> values, string[]? projection, bool lenient)
    {
        _values = values;
        _projection = projection;
        _lenient = lenient;
    }

    /// <summary>
    /// A property's value. A selected property the row lacks reads null; a property the query did
    /// not select, or a class does not have, throws "Not found" as WMI does.
    /// </summary>
    public object? this[string propertyName]
    {
        get
        {
            if (_projection is not null && !_projection.Contains(propertyName, StringComparer.OrdinalIgnoreCase))
                throw new ManagementException(ManagementStatus.NotFound, "Not found");
            if (_values.TryGetValue(propertyName, out var value)) return value;
            if (_projection is not null || _lenient) return null;
            throw new ManagementException(ManagementStatus.NotFound, "Not found");
        }
        set => _values[propertyName] = value;
    }

    internal IReadOnlyDictionary<string, object?> Values => _values;

    public void Dispose() => GC.SuppressFinalize(this);
}

/// <summary>A WMI class instance: a row of the machine file.</summary>
public class ManagementObject : ManagementBaseObject
{
    private readonly string _namespace;
    private readonly string _class;
    private readonly JsonObject _row;

    internal ManagementObject(string ns, string cls, JsonObject row, Dictionary<string, object?> values, string[]? projection)
        : base(values, projection, lenient: false)
    {
        _namespace = ns;
        _class = cls;
        _row = row;
    }

    /// <summary>An empty in-parameter object for the named method; the caller sets its values.</summary>
    public ManagementBaseObject GetMethodParameters(string methodName) =>
        new(new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase), null, lenient: true);

    /// <summary>Calls a method: the row's "__methods" entry whose "in" values match gives the out-parameters.</summary>
    public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject? inParameters, object? options)
    {
        if (_row["__methods"]?[methodName] is not JsonArray answers)
            throw new ManagementException(ManagementStatus.InvalidMethod, "Invalid method");
        foreach (var answer in answers.OfType<JsonObject>())
        {
            var wanted = answer["in"] as JsonObject ?? new JsonObject();
            var matches = wanted.All(p => WmiRows.SameValue(WmiRows.Value(p.Value, null),
                inParameters is null ? null : inParameters.Values.GetValueOrDefault(p.Key)));
            if (!matches) continue;
            var outValues = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var (name, node) in answer["out"] as JsonObject ?? new JsonObject())
                outValues[name] = WmiRows.Value(node, null);
            return new ManagementBaseObject(outValues, null, lenient: true);
        }
        throw new ManagementException(ManagementStatus.NotFound, "Not found");
    }

    /// <summary>The instances of the related class that carry this instance's DeviceId.</summary>
    public ManagementObjectCollection GetRelated(string relatedClass)
    {
        var related = new List<ManagementBaseObject>();
        var deviceId = WmiRows.Properties(_class, _row).GetValueOrDefault("DeviceId");
        foreach (var row in WmiRows.Rows(_namespace, relatedClass) ?? [])
        {
            var values = WmiRows.Properties(relatedClass, row);
            if (deviceId is not null && WmiRows.SameValue(values.GetValueOrDefault("DeviceId"), deviceId))
                related.Add(new ManagementObject(_namespace, relatedClass, row, values, null));
        }
        return new ManagementObjectCollection(related);
    }
}

/// <summary>The objects a query answered.</summary>
public class ManagementObjectCollection : IEnumerable, IDisposable
{
    private readonly List<ManagementBaseObject> _objects;

    internal ManagementObjectCollection(List<ManagementBaseObject> objects) => _objects = objects;

    public ManagementObjectEnumerator GetEnumerator() => new(_objects);

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose()
    {
        foreach (var o in _objects) o.Dispose();
    }

    public class ManagementObjectEnumerator : IEnumerator, IDisposable
    {
        private readonly List<ManagementBaseObject> _objects;
        private int _at = -1;

        internal ManagementObjectEnumerator(List<ManagementBaseObject> objects) => _objects = objects;

        public ManagementBaseObject Current => _objects[_at];

        object IEnumerator.Current => Current;

        public bool MoveNext() => ++_at < _objects.Count;

        public void Reset() => _at = -1;

        public void Dispose() => _at = _objects.Count;
    }
}
