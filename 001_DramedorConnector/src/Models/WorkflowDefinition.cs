/*
 * Describes one configured workflow: its name, an on/off flag that defaults to on, optional batch,
 * timeout and interval limits, and the file it came from. It also holds nested database, API,
 * source, transport and result settings. Each nested object starts as a fresh instance, so none is
 * null unless an initializer sets it so.
 */
namespace Dramedor.Connector.Models;

public sealed class WorkflowDefinition
{
    public string Name { get; init; } = string.Empty;

    public bool Enabled { get; init; } = true;

    public string? Description { get; init; }

    public int? BatchSize { get; init; }

    public int? TimeoutSeconds { get; init; }

    public int? IntervalMinutes { get; init; }

    public string SourceFilePath { get; init; } = string.Empty;

    /// <summary>
    /// The default dictionary ignores letter case in lookups; a dictionary supplied by an
    /// initializer keeps its own comparer.
    /// </summary>
    public IReadOnlyDictionary<string, object?> Variables { get; init; } = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

    public WorkflowDatabaseOptions Database { get; init; } = new WorkflowDatabaseOptions();

    public WorkflowApiOptions Api { get; init; } = new WorkflowApiOptions();

    public WorkflowSourceDefinition Source { get; init; } = new WorkflowSourceDefinition();

    public WorkflowTransportDefinition Transport { get; init; } = new WorkflowTransportDefinition();

    public WorkflowResultDefinition Result { get; init; } = new WorkflowResultDefinition();
}
