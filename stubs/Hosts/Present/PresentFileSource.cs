// Stand-in for the live present capture (an ETW trace session over LanverelPresent.dll, which only
// Windows has): reads present events that a user appends to a text file and hands them to the
// service's own capture pipeline as if the trace had delivered them. Reached from the one
// OperatingSystem.IsWindows() branch where the capture supervisor picks its present source.
//
// The file is named by the stand-in machine file:
//   "presentEvents": { "file": "/tmp/lanverel-presents.txt" }
// One present a line, fields separated by spaces or commas:
//   pid presentMs displayMs gpuBusyMs mode type dropped [cpuStartMs [pcStartMs]]
// Times are milliseconds on the writer's own clock (any origin);
// displayMs, cpuStartMs and pcStartMs 0 mean unknown. mode is a present mode (HardwareFlip,
// HardwareCompositedWindowedFlip, HardwareComposed, ComposedCopy, Unknown, or its number), type a
// frame type (Application, Repeated, Generated, Unspecified, or its number), dropped 0/1 or
// true/false. Lines starting with '#' and blank lines are skipped.
// Only lines appended after Start are read. The first present read fixes the clock: it is released
// at once, and every later present when its time, counted from the first one's, has come. A present
// read while none is waiting whose time has passed by more than a second starts the clock anew, so
// a writer may append batches each on a clock of its own, one after the other has been released.
using System.Diagnostics;
using System.Globalization;
using System.Text;
using LibreHardwareMonitor.StandIn;
using Lanverel.SensorService.Fps.Capture;

namespace Lanverel.StandIn;

internal sealed class PresentFileSource : IPresentSource
{
    private readonly Queue<PresentEvent> _pending = new();
    private readonly StringBuilder _partial = new();
    private string? _file;
    private long _position;
    private bool _running;
    private bool _haveOrigin;
    private double _originMs;
    private long _originQpc;

    public string? Unavailable { get; private set; } = "capture_off";

    public bool Start()
    {
        if (_running) return true;
        _file = StandInMachine.Section("presentEvents")?["file"]?.GetValue<string>();
        if (string.IsNullOrEmpty(_file))
        {
            Unavailable = "capture_off";
            return false;
        }
        _position = File.Exists(_file) ? new FileInfo(_file).Length : 0;
        _partial.Clear();
        _pending.Clear();
        _haveOrigin = false;
        _running = true;
        Unavailable = null;
        return true;
    }

    public void Stop()
    {
        _running = false;
        Unavailable = "capture_off";
    }

    public int Drain(List<PresentEvent> into)
    {
        if (!_running) return 0;
        ReadAppended();
        var now = Stopwatch.GetTimestamp();
        var n = 0;
        while (_pending.Count > 0 && _pending.Peek().PresentQpc <= now)
        {
            into.Add(_pending.Dequeue());
            n++;
        }
        return n;
    }

    private void ReadAppended()
    {
        if (_file is null || !File.Exists(_file)) return;
        using var stream = new FileStream(_file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // A file cut shorter than what was read is read again from its start.
        if (stream.Length < _position) _position = 0;
        if (stream.Length == _position) return;
        stream.Position = _position;
        using var reader = new StreamReader(stream, Encoding.UTF8, false, 4096, leaveOpen: true);
        _partial.Append(reader.ReadToEnd());
        _position = stream.Length;
        var text = _partial.ToString();
        var lastNewline = text.LastIndexOf('\n');
        if (lastNewline < 0) return;
        // A line still being written stays for the next read.
        _partial.Clear().Append(text, lastNewline + 1, text.Length - lastNewline - 1);
        foreach (var line in text[..lastNewline].Split('\n'))
            if (Parse(line) is { } present) _pending.Enqueue(present);
    }

    private PresentEvent? Parse(string line)
    {
        var trimmed = line.Trim();
        if (trimmed.Length == 0 || trimmed[0] == '#') return null;
        var f = trimmed.Split([' ', ',', '\t'], StringSplitOptions.RemoveEmptyEntries);
        if (f.Length < 7
            || !int.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid)
            || !double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var presentMs)
            || !double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var displayMs)
            || !double.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var gpuBusyMs)
            || !Enum.TryParse<PresentMode>(f[4], true, out var mode)
            || !Enum.TryParse<FrameType>(f[5], true, out var type)
            || !TryFlag(f[6], out var dropped))
            return null;
        double cpuStartMs = 0, pcStartMs = 0;
        if (f.Length > 7) double.TryParse(f[7], NumberStyles.Float, CultureInfo.InvariantCulture, out cpuStartMs);
        if (f.Length > 8) double.TryParse(f[8], NumberStyles.Float, CultureInfo.InvariantCulture, out pcStartMs);
        if (!_haveOrigin || (_pending.Count == 0 && Qpc(presentMs) < Stopwatch.GetTimestamp() - Stopwatch.Frequency))
        {
            _haveOrigin = true;
            _originMs = presentMs;
            _originQpc = Stopwatch.GetTimestamp();
        }
        return new PresentEvent(pid, Qpc(presentMs), displayMs > 0 ? Qpc(displayMs) : 0, gpuBusyMs, mode, type, dropped,
            cpuStartMs > 0 ? Qpc(cpuStartMs) : 0, pcStartMs > 0 ? Qpc(pcStartMs) : 0);
    }

    private long Qpc(double ms) => _originQpc + (long)Math.Round((ms - _originMs) * Stopwatch.Frequency / 1000.0);

    private static bool TryFlag(string text, out bool value)
    {
        value = text is "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
        return value || text is "0" || text.Equals("false", StringComparison.OrdinalIgnoreCase);
    }

    public void Dispose() => Stop();
}
