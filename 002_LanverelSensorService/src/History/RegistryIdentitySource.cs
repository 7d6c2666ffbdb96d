/*
 * Reads the current identities of one change class (GPU drivers, the Windows build or the BIOS)
 * and returns either the whole set or a failure reason. All registry access goes through two
 * injected functions: one lists present display interfaces, the other maps a key path to its
 * values, or to null when the key is absent. The public constructor wires these to the display
 * adapter watcher and the 64-bit local machine hive. For GPU drivers, each PCI device instance is
 * followed through its Driver value into the Class key, and a single unreadable device fails the
 * whole class.
 */
using System.Linq;
using Lanverel.SensorService.Stability;

namespace Lanverel.SensorService.History;

/// <summary>The production identity source, reading the change classes' own source registry values.</summary>
internal sealed class RegistryIdentitySource : IChangeIdentitySource
{
    const string EnumKey = @"SYSTEM\CurrentControlSet\Enum";
    const string ClassKey = @"SYSTEM\CurrentControlSet\Control\Class";
    const string WindowsKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
    const string BiosKey = @"HARDWARE\DESCRIPTION\System\BIOS";

    /// <summary>
    /// Returns the interface paths of the display adapters that are present; each path is turned
    /// into a device instance id.
    /// </summary>
    readonly Func<IReadOnlyList<string>> _presentInterfaces;
    /// <summary>
    /// Returns a key's values by name, or null when the key does not exist; an exception it throws
    /// becomes a RegistryUnreadable failure.
    /// </summary>
    readonly Func<string, IReadOnlyDictionary<string, object>> _readKey;

    public RegistryIdentitySource() : this(DisplayAdapterWatcher.PresentInterfaces, ReadLocalMachineKey) { }

    internal RegistryIdentitySource(Func<IReadOnlyList<string>> presentInterfaces,
        Func<string, IReadOnlyDictionary<string, object>> readKey)
    {
        _presentInterfaces = presentInterfaces;
        _readKey = readKey;
    }

    /// <summary>Reads one change class's identities whole, or says why it could not.</summary>
    public IdentityRead Read(string kind)
    {
        // Any exception becomes a failed read and is never thrown to the caller, including
        // PlatformNotSupportedException from the reader off Windows.
        try
        {
            return kind switch
            {
                ChangeKind.GpuDriver => ReadGpuDrivers(),
                ChangeKind.Windows => ChangeIdentities.Windows(_readKey(WindowsKey)),
                ChangeKind.Bios => ChangeIdentities.Bios(_readKey(BiosKey)),
                _ => IdentityRead.Failed(kind, HistoryReasons.RegistryUnreadable),
            };
        }
        catch (Exception)
        {
            return IdentityRead.Failed(kind, HistoryReasons.RegistryUnreadable);
        }
    }

    IdentityRead ReadGpuDrivers()
    {
        // OfType drops the interfaces that yield no instance id, and the case-insensitive Distinct
        // reads a device reached through two interfaces only once.
        var instances = _presentInterfaces()
            .Select(ChangeIdentities.InstanceIdFromInterface)
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // No instance id at all is a failure. If instance ids exist but none is on PCI, the loop
        // is skipped and an empty set succeeds.
        if (instances.Count == 0)
            return IdentityRead.Failed(ChangeKind.GpuDriver, HistoryReasons.AdaptersUnlisted);

        var identities = new List<ChangeIdentity>();
        foreach (var instance in instances.Where(ChangeIdentities.OnPci))
        {
            var device = _readKey(EnumKey + @"\" + instance);
            var driver = device is null ? null : ChangeIdentities.Text(device, "Driver");
            // The Driver value is joined onto the Class key, so a path that escapes that key is refused.
            var target = driver is null || driver.Contains("..", StringComparison.Ordinal) || driver.StartsWith('\\')
                ? null
                : _readKey(ClassKey + @"\" + driver);
            // Failing the whole class here, rather than skipping the device, keeps a partial set
            // from being compared with the stored identities.
            if (target is null || ChangeIdentities.GpuDriver(instance, target) is not { } identity)
                return IdentityRead.Failed(ChangeKind.GpuDriver, HistoryReasons.DriverUnread);
            identities.Add(identity);
        }
        return IdentityRead.Ok(ChangeKind.GpuDriver, identities);
    }

    static IReadOnlyDictionary<string, object>? ReadLocalMachineKey(string path)
    {
        using var hive = Microsoft.Win32.RegistryKey.OpenBaseKey(
            Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
        using var key = hive.OpenSubKey(path);
        if (key is null)
            return null;
        var values = new Dictionary<string, object>(StringComparer.Ordinal);
        foreach (var name in key.GetValueNames())
            values[name] = key.GetValue(name)!;
        return values;
    }
}
