/*
 * Defines the data used while a workflow runs. An immutable context carries the definition,
 * variables, current row, send result, error text and system values; an HTTP request description
 * has method, URL, headers, body and timeout; and a run summary keeps settable counts of reserved,
 * succeeded and failed items.
 */
using System.Net.Http;

namespace Dramedor.Connector.Models;

public sealed record WorkflowExecutionContext
{
    public required WorkflowDefinition Workflow { get; init; }

    public required IReadOnlyDictionary<string, object?> Variables { get; init; }

    /// <summary>
    /// Row and System default to empty dictionaries that ignore case, so keys "ID" and "id" match
    /// and a context built without them never holds null here.
    /// </summary>
    public IReadOnlyDictionary<string, object?> Row { get; init; } = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

    public ApiSendResult? Result { get; init; }

    public string? ErrorMessage { get; init; }

    public IReadOnlyDictionary<string, object?> System { get; init; } =
        new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
}

public sealed class WorkflowHttpRequest
{
    public string WorkflowName { get; init; } = string.Empty;

    public string Method { get; init; } = HttpMethod.Post.Method;

    public string Url { get; init; } = string.Empty;

    public IReadOnlyDictionary<string, string> Headers { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public string? Body { get; init; }

    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(30);
}

public sealed class WorkflowRunSummary
{
    public int ReservedCount { get; set; }
    public int SucceededCount { get; set; }
    public int FailedCount { get; set; }
}
