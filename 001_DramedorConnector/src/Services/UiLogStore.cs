/*
 * Keeps a bounded, in-memory history of log messages for display. UiLogProvider gives each
 * category a UiLogger, which drops messages below Information and appends any exception's message
 * text to the formatted message. The logger then hands the result to the shared UiLogStore. The
 * store stamps each entry with the local time and the level's name, trims the oldest entries down
 * to about 500, and returns readers a snapshot array in oldest-first order.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace Dramedor.Connector.Services;

/// <summary>
/// Stores recent application logs for UI consumption.
/// </summary>
internal sealed class UiLogStore
{
    private const int Capacity = 500;
    private readonly ConcurrentQueue<UiLogEntry> _entries = new();

    public IReadOnlyCollection<UiLogEntry> GetEntries() => _entries.ToArray();

    public void Add(LogLevel level, string category, string message)
    {
        _entries.Enqueue(new UiLogEntry(DateTimeOffset.Now, level.ToString(), category, message));
        // Trimming runs after the enqueue, so the new entry is kept and the oldest are dropped;
        // with 501 queued, one dequeue brings the count back to 500.
        while (_entries.Count > Capacity && _entries.TryDequeue(out _))
        {
        }
    }
}

internal sealed record UiLogEntry(
    DateTimeOffset Timestamp,
    string Level,
    string Category,
    string Message);

/// <summary>
/// Adapts ILogger messages to the UI log store.
/// </summary>
internal sealed class UiLogProvider : ILoggerProvider
{
    private readonly UiLogStore _store;

    public UiLogProvider(UiLogStore store) => _store = store;

    public ILogger CreateLogger(string categoryName) => new UiLogger(_store, categoryName);

    public void Dispose()
    {
    }

    private sealed class UiLogger : ILogger
    {
        private readonly UiLogStore _store;
        private readonly string _category;

        public UiLogger(UiLogStore store, string category)
        {
            _store = store;
            _category = category;
        }

        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null!;

        /// <summary>
        /// Levels from Information upward pass; Trace and Debug are dropped before the formatter
        /// runs.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            var message = formatter(state, exception);
            if (exception is not null)
            {
                message = $"{message}: {exception.Message}";
            }

            _store.Add(logLevel, _category, message);
        }
    }
}
