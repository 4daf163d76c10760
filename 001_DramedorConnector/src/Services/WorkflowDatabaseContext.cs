/*
 * Holds the database connection string of the running workflow in an AsyncLocal, scoped the same
 * way as the API options. Push installs a value, and disposing the returned handle restores the
 * previous one.
 */
namespace Dramedor.Connector.Services;

internal static class WorkflowDatabaseContext
{
    private static readonly AsyncLocal<string?> CurrentConnectionString = new();

    public static string Current =>
        CurrentConnectionString.Value ??
        throw new InvalidOperationException("Brak konfiguracji bazy danych dla wykonywanego workflow.");

    /// <summary>
    /// Unlike Current, this yields null instead of throwing when nothing was pushed.
    /// </summary>
    public static string? CurrentOrDefault => CurrentConnectionString.Value;

    public static IDisposable Push(string connectionString)
    {
        var previous = CurrentConnectionString.Value;
        CurrentConnectionString.Value = connectionString;
        return new Restore(previous);
    }

    private sealed class Restore : IDisposable
    {
        private readonly string? _previous;

        public Restore(string? previous) => _previous = previous;

        public void Dispose() => CurrentConnectionString.Value = _previous;
    }
}
