/*
 * Carries the API options of the running workflow in an AsyncLocal, so code further along the same
 * async flow reads them through Current, which throws if none were pushed. Push returns a handle
 * whose disposal restores the previous options, so nested scopes unwind in order.
 */
using Dramedor.Connector.Models;

namespace Dramedor.Connector.Services;

internal static class WorkflowApiContext
{
    private static readonly AsyncLocal<WorkflowApiOptions?> CurrentOptions = new();

    public static WorkflowApiOptions Current =>
        CurrentOptions.Value ??
        throw new InvalidOperationException("Brak konfiguracji API dla wykonywanego workflow.");

    public static IDisposable Push(WorkflowApiOptions options)
    {
        var previous = CurrentOptions.Value;
        CurrentOptions.Value = options;
        return new Restore(previous);
    }

    private sealed class Restore : IDisposable
    {
        private readonly WorkflowApiOptions? _previous;

        public Restore(WorkflowApiOptions? previous) => _previous = previous;

        public void Dispose() => CurrentOptions.Value = _previous;
    }
}
