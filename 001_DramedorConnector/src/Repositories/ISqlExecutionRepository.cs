/*
 * Declares parameterized SQL execution: one call returns rows as dictionaries from column name to
 * value, one returns a single scalar value, and one returns an integer result.
 */
namespace Dramedor.Connector.Repositories;

public interface ISqlExecutionRepository
{
    Task<IReadOnlyCollection<IReadOnlyDictionary<string, object?>>> QueryRowsAsync(
        string query,
        IReadOnlyDictionary<string, object?> parameters,
        CancellationToken cancellationToken);

    Task<object?> QueryScalarAsync(
        string query,
        IReadOnlyDictionary<string, object?> parameters,
        CancellationToken cancellationToken);

    Task<int> ExecuteAsync(
        string query,
        IReadOnlyDictionary<string, object?> parameters,
        CancellationToken cancellationToken);
}
