/*
 * Holds one workflow's database connection string, which is empty unless configured.
 */
namespace Dramedor.Connector.Models;

public sealed class WorkflowDatabaseOptions
{
    public string ConnectionString { get; init; } = string.Empty;
}
