/*
 * Declares asynchronous retrieval of the current collection of workflow definitions.
 */
using Dramedor.Connector.Models;

namespace Dramedor.Connector.Services;

public interface IWorkflowDefinitionProvider
{
    Task<IReadOnlyCollection<WorkflowDefinition>> GetDefinitionsAsync(CancellationToken cancellationToken);
}
