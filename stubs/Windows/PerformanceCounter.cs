// Stand-in for System.Diagnostics.PerformanceCounter and PerformanceCounterCategory (Windows
// performance counters): categories, instances and values come from CounterSource
// (PerformanceCounterSamples.cs), read from /proc or the stand-in machine file on every call.
namespace System.Diagnostics;

public sealed class PerformanceCounterCategory
{
    public PerformanceCounterCategory(string categoryName) => CategoryName = categoryName;

    public string CategoryName { get; }

    public static bool Exists(string categoryName) => CounterSource.CategoryExists(categoryName);

    /// <summary>Every instance any counter of the category has now.</summary>
    public string[] GetInstanceNames() =>
        CounterSource.Counters(CategoryName)
            .SelectMany(c => CounterSource.Samples(CategoryName, c)?.Keys ?? Enumerable.Empty<string>())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>One sample of every counter and instance of the category.</summary>
    public InstanceDataCollectionCollection ReadCategory()
    {
        var result = new InstanceDataCollectionCollection();
        foreach (var counter in CounterSource.Counters(CategoryName))
        {
            var collection = new InstanceDataCollection();
            foreach (var (instance, sample) in CounterSource.Samples(CategoryName, counter) ?? [])
                collection.Add(instance, new InstanceData(sample));
            result.Add(counter, collection);
        }
        return result;
    }
}

public sealed class PerformanceCounter : IDisposable
{
    private CounterSample? _last;

    public PerformanceCounter(string categoryName, string counterName, string instanceName, bool readOnly)
    {
        if (!CounterSource.CategoryExists(categoryName))
            throw new InvalidOperationException("Category does not exist.");
        if (!CounterSource.Counters(categoryName).Contains(counterName, StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException("Counter '" + counterName + "' does not exist in the specified Category.");
        CategoryName = categoryName;
        CounterName = counterName;
        InstanceName = instanceName;
    }

    public string CategoryName { get; }

    public string CounterName { get; }

    public string InstanceName { get; }

    /// <summary>
    /// The counter's value now: a time-based counter gives its value since the previous call (0 on
    /// the first), any other counter its current value.
    /// </summary>
    public float NextValue()
    {
        var samples = CounterSource.Samples(CategoryName, CounterName);
        if (samples is null || !samples.TryGetValue(InstanceName, out var sample))
            throw new InvalidOperationException("Instance '" + InstanceName + "' does not exist in the specified Category.");
        var previous = _last;
        _last = sample;
        if (sample.CounterType != PerformanceCounterType.Timer100Ns) return sample.RawValue;
        return previous is { } p ? CounterSample.Calculate(p, sample) : 0f;
    }

    public void Dispose() => _last = null;
}
