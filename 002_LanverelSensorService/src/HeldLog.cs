/*
 * Wraps one logger so start-up lines are written at once and also held; ReplayTo later writes the
 * held Information-and-above lines to another logger and empties the list, and ReplayBeforeRefusal
 * does the same through a throwaway logger factory. A lock guards the list, so logging and replay
 * can run on different threads.
 */
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService;

// a logger that passes every line straight to the logger it wraps and holds a formatted copy of each
// line at Information and above, so the held lines can later be replayed to another logger such as
// the event log. Carries no scopes.
internal sealed class HeldLog : ILogger
{
    private readonly ILogger _inner;
    private readonly object _lock = new();
    /// <summary>
    /// Lines are kept as formatted text, so the state objects are not retained; the list grows
    /// until ReplayTo clears it.
    /// </summary>
    private readonly List<(LogLevel Level, EventId Id, string Message, Exception? Exception)> _held = new();

    public HeldLog(ILogger now) => _inner = now;

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    /// <summary>
    /// Every level but None counts as enabled, so the wrapped logger's own filter decides what it
    /// writes.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        _inner.Log(logLevel, eventId, state, exception, formatter);

        // Trace and Debug reach only the wrapped logger and are never held.
        if (logLevel is < LogLevel.Information or LogLevel.None)
            return;

        lock (_lock)
            _held.Add((logLevel, eventId, formatter(state, exception), exception));
    }

    public void ReplayTo(ILogger target)
    {
        lock (_lock)
        {
            // Replays in arrival order; the message string is the state and the formatter returns
            // it unchanged.
            foreach (var (logLevel, id, message, exception) in _held)
                target.Log<string>(logLevel, id, message, exception, static (m, _) => m);

            // Cleared after replay, so a second replay sends nothing.
            _held.Clear();
        }
    }

    // replays the held lines through a logger from a factory made for the purpose, disposing the factory
    // afterwards; a failure is written to standard error rather than thrown.
    public void ReplayBeforeRefusal(Func<ILoggerFactory> makeFactory, string category)
    {
        try
        {
            using var factory = makeFactory();
            ReplayTo(factory.CreateLogger(category));
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[host] the start-up lines could not be written to the event log: " + ex.GetType().Name + ": " + ex.Message);
        }
    }
}
