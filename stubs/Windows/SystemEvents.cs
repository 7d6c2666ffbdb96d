// Stand-in for Microsoft.Win32.SystemEvents.PowerModeChanged (Windows' suspend and resume
// broadcasts). This machine's sleep is not seen by the service, so the events come from a file
// named in the stand-in machine file, section "power": { "events": "<path>" }: each line appended
// to it ("suspend" or "resume") raises one event. The file is polled twice a second
// while anyone listens; lines already there when listening starts are not replayed.
using LibreHardwareMonitor.StandIn;

namespace Microsoft.Win32;

public enum PowerModes
{
    Resume = 1,
    Suspend = 3,
}

public class PowerModeChangedEventArgs(PowerModes mode) : EventArgs
{
    public PowerModes Mode { get; } = mode;
}

public delegate void PowerModeChangedEventHandler(object sender, PowerModeChangedEventArgs e);

public static class SystemEvents
{
    private static readonly object s_lock = new();
    private static PowerModeChangedEventHandler? s_handlers;
    private static Timer? s_timer;
    private static long s_offset;

    public static event PowerModeChangedEventHandler PowerModeChanged
    {
        add
        {
            lock (s_lock)
            {
                s_handlers += value;
                if (s_timer is null && EventsFile() is { } path)
                {
                    s_offset = File.Exists(path) ? new FileInfo(path).Length : 0;
                    s_timer = new Timer(_ => Poll(path), null, 500, 500);
                }
            }
        }
        remove
        {
            lock (s_lock)
            {
                s_handlers -= value;
                if (s_handlers is null)
                {
                    s_timer?.Dispose();
                    s_timer = null;
                }
            }
        }
    }

    private static string? EventsFile() =>
        StandInMachine.Section("power")?["events"]?.GetValue<string>();

    private static void Poll(string path)
    {
        List<PowerModes> modes = [];
        lock (s_lock)
        {
            try
            {
                if (!File.Exists(path)) return;
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                if (stream.Length < s_offset) s_offset = 0;
                stream.Seek(s_offset, SeekOrigin.Begin);
                using var reader = new StreamReader(stream);
                var text = reader.ReadToEnd();
                var complete = text.LastIndexOf('\n') + 1;
                s_offset += System.Text.Encoding.UTF8.GetByteCount(text.AsSpan(0, complete));
                foreach (var line in text[..complete].Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    if (Enum.TryParse<PowerModes>(line, ignoreCase: true, out var mode))
                        modes.Add(mode);
            }
            catch (IOException) { return; }
        }
        foreach (var mode in modes)
            s_handlers?.Invoke(null!, new PowerModeChangedEventArgs(mode));
    }
}
