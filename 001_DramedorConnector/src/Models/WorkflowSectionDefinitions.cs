namespace Dramedor.Connector.Models;

/// <summary>
/// Defines plain workflow sections: a source query with named string parameters, an HTTP transport
/// with method, URL, headers and optional body, and SQL actions held for success and failure. Every
/// dictionary defaults to empty and ignores key case.
/// </summary>
public sealed class WorkflowSourceDefinition
{
    public string Query { get; init; } = string.Empty;

    public IReadOnlyDictionary<string, string> Parameters { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

public sealed class WorkflowTransportDefinition
{
    public string Method { get; init; } = "POST";

    public string Url { get; init; } = string.Empty;

    public IReadOnlyDictionary<string, string> Headers { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public string? Body { get; init; }
}

public sealed class WorkflowSqlActionDefinition
{
    public string Query { get; init; } = string.Empty;

    public IReadOnlyDictionary<string, string> Parameters { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

public sealed class WorkflowResultDefinition
{
    /// <summary>
    /// Either action may be null when none is declared for that outcome.
    /// </summary>
    public WorkflowSqlActionDefinition? OnSuccess { get; init; }

    public WorkflowSqlActionDefinition? OnFailure { get; init; }
}
