/*
 * What the FPS verbs answer from: the settings, capture and the run recorder, plus two tables of
 * their own. AppSessions remembers which app processes of which owner used the page; when the last
 * of an owner's processes exits, that owner's Clarity runs are cleared. Presses holds the HUD key
 * presses per session and user until the app takes them, waking a waiting take when one arrives.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.Fps;

/// <summary>The FPS page: the pieces the FPS verbs answer from.</summary>
internal sealed class FpsPage
{
    public FpsPage(FpsSettings settings, CaptureSupervisor capture, RunRecorder runs, ILogger<FpsPage> logger)
    {
        Settings = settings;
        Capture = capture;
        Runs = runs;
        AppSessions = new AppSessionTable(owner => runs.ClearClarity(owner), logger);
    }

    public FpsSettings Settings { get; }
    public CaptureSupervisor Capture { get; }
    public RunRecorder Runs { get; }
    public AppSessionTable AppSessions { get; }
    public HudPresses Presses { get; } = new();

    /// <summary>
    /// The app processes that used the page, per owner. When an owner's last noted process exits,
    /// the owner's app session has closed and <c>closed</c> is called for it.
    /// </summary>
    internal sealed class AppSessionTable(Action<RunOwner> closed, ILogger? logger = null)
    {
        private readonly object _lock = new();
        private readonly Dictionary<int, (RunOwner Owner, Process Process)> _processes = new();

        /// <summary>Remembers <paramref name="pid"/> as an app process of <paramref name="owner"/>; a process already noted, or either unknown, is left as it is.</summary>
        public void Note(int? pid, RunOwner? owner)
        {
            if (pid is not { } id || owner is null) return;
            lock (_lock)
            {
                if (_processes.ContainsKey(id)) return;
                Process process;
                try
                {
                    process = Process.GetProcessById(id);
                    process.EnableRaisingEvents = true;
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    // Gone already, or not to be watched: nothing is noted.
                    return;
                }
                _processes[id] = (owner, process);
                process.Exited += (_, _) => Exited(id);
                // It may have exited before the handler was attached.
                if (process.HasExited) Exited(id);
            }
        }

        private void Exited(int pid)
        {
            RunOwner owner;
            lock (_lock)
            {
                if (!_processes.Remove(pid, out var entry)) return;
                entry.Process.Dispose();
                owner = entry.Owner;
                // Another process of the same owner keeps its app session open.
                if (_processes.Values.Any(p => owner.Is(p.Owner))) return;
            }
            try { closed(owner); }
            catch (Exception ex) { logger?.LogWarning(ex, "FPS: clearing the runs of a closed app session failed"); }
        }
    }

    /// <summary>One HUD key press.</summary>
    internal sealed record HudPress(long Seq, string Key, DateTime AtUtc);

    /// <summary>HUD key presses per session and user, held until taken.</summary>
    internal sealed class HudPresses
    {
        /// <summary>Presses held per session and user; older ones give way.</summary>
        public const int MaxHeld = 64;

        private readonly object _lock = new();
        private readonly Dictionary<(uint Session, string Sid), List<HudPress>> _held = new();
        private TaskCompletionSource _arrived = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private long _seq;

        /// <summary>Holds a press for the session and user; returns its sequence number.</summary>
        public long Add(uint session, string sid, string key, DateTime atUtc)
        {
            TaskCompletionSource arrived;
            long seq;
            lock (_lock)
            {
                var k = (session, sid.ToUpperInvariant());
                if (!_held.TryGetValue(k, out var list)) _held[k] = list = new List<HudPress>();
                if (list.Count >= MaxHeld) list.RemoveAt(0);
                seq = ++_seq;
                list.Add(new HudPress(seq, key, atUtc));
                arrived = _arrived;
                _arrived = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            arrived.TrySetResult();
            return seq;
        }

        /// <summary>
        /// Takes the session and user's held presses; when there are none, waits up to
        /// <paramref name="wait"/> (read on <paramref name="now"/>) for one to arrive.
        /// </summary>
        public async Task<IReadOnlyList<HudPress>> TakeOrWaitAsync(uint session, string sid, TimeSpan wait, Func<DateTime> now, CancellationToken ct)
        {
            var k = (session, sid.ToUpperInvariant());
            var deadline = now() + wait;
            while (true)
            {
                Task arrived;
                lock (_lock)
                {
                    if (_held.Remove(k, out var list) && list.Count > 0) return list;
                    arrived = _arrived.Task;
                }
                var left = deadline - now();
                if (left <= TimeSpan.Zero) return [];
                await Task.WhenAny(arrived, Task.Delay(left, ct)).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
            }
        }
    }
}
