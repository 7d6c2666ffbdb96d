/*
 * Loggers for code that has no injected one (static readers, start-up helpers). A logger taken
 * from For before the host exists forwards to nothing until Use hands over the host's factory,
 * then every such logger writes there, so static fields may take theirs early.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Logging.EventLog;

namespace Lanverel.SensorService;

internal static class ServiceLog
{
    private static volatile ILoggerFactory? s_factory;
    private static readonly ConcurrentDictionary<string, ILogger> s_loggers = new(StringComparer.Ordinal);

    public static ILogger<T> For<T>() => new Forwarding<T>(For(typeof(T)));

    public static ILogger For(Type type) => For(type.FullName ?? type.Name);

    public static ILogger For(string category) => s_loggers.GetOrAdd(category, c => new Forwarding(c));

    /// <summary>From now on every logger handed out writes through this factory.</summary>
    public static void Use(ILoggerFactory factory) => s_factory = factory;

    /// <summary>
    /// The event log keeps warnings and errors only; licence changes are logged at Information and
    /// are let through to it as well, so the machine's event log records them.
    /// </summary>
    public static void RouteLicenceChanges(ILoggingBuilder logging) =>
        logging.AddFilter<EventLogLoggerProvider>(typeof(Licensing.LicenseGate).FullName, LogLevel.Information);

    private sealed class Forwarding(string category) : ILogger
    {
        private ILoggerFactory? _made;
        private ILogger _inner = NullLogger.Instance;

        private ILogger Inner
        {
            get
            {
                var factory = s_factory;
                if (factory is not null && !ReferenceEquals(factory, _made))
                {
                    _inner = factory.CreateLogger(category);
                    _made = factory;
                }
                return _inner;
            }
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => Inner.BeginScope(state);
        public bool IsEnabled(LogLevel logLevel) => Inner.IsEnabled(logLevel);
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
            Inner.Log(logLevel, eventId, state, exception, formatter);
    }

    private sealed class Forwarding<T>(ILogger inner) : ILogger<T>
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => inner.BeginScope(state);
        public bool IsEnabled(LogLevel logLevel) => inner.IsEnabled(logLevel);
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
            inner.Log(logLevel, eventId, state, exception, formatter);
    }
}
