/*
 * Declares evaluation against a workflow execution context: rendering a template string, rendering
 * a map of string parameters to values of any type, and evaluating a single expression.
 */
using Dramedor.Connector.Models;

namespace Dramedor.Connector.Services;

public interface IWorkflowTemplateRenderer
{
    Task<string> RenderStringAsync(string template, WorkflowExecutionContext context, CancellationToken cancellationToken);
    Task<IReadOnlyDictionary<string, object?>> RenderParametersAsync(IReadOnlyDictionary<string, string> parameters, WorkflowExecutionContext context, CancellationToken cancellationToken);
    Task<object?> EvaluateExpressionAsync(string expression, WorkflowExecutionContext context, CancellationToken cancellationToken);
}
