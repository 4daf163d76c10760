/*
 * Runs caller-supplied parameterised SQL text and returns rows, a single value or an affected-row
 * count. Each call opens a fresh connection. Its connection string comes from
 * WorkflowDatabaseContext.CurrentOrDefault when that is not null, and from the configured database
 * otherwise. Parameters are copied from the dictionary into DynamicParameters, and database NULL
 * values come back as C# null.
 */
using Dapper;
using Dramedor.Connector.Configuration;
using Dramedor.Connector.Services;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;

namespace Dramedor.Connector.Repositories;

public sealed class SqlExecutionRepository : ISqlExecutionRepository
{
    private readonly IOptions<DatabaseOptions> databaseOptions;

    public SqlExecutionRepository(IOptions<DatabaseOptions> databaseOptions)
    {
        this.databaseOptions = databaseOptions;
    }

    public async Task<IReadOnlyCollection<IReadOnlyDictionary<string, object?>>> QueryRowsAsync(
        string query,
        IReadOnlyDictionary<string, object?> parameters,
        CancellationToken cancellationToken)
    {
        using var connection = this.CreateConnection();

        var rows = new List<IReadOnlyDictionary<string, object?>>();
        // Rows are read without buffering and copied one by one, so the whole result is in memory
        // before the connection is disposed. Cancellation reaches the reads through
        // WithCancellation.
        var result = connection.QueryUnbufferedAsync(
            query,
            ToDynamicParameters(parameters),
            commandType: System.Data.CommandType.Text);

        await foreach (var item in result.WithCancellation(cancellationToken))
        {
            // Each Dapper dynamic row is cast to a dictionary so its columns can be copied by
            // name.
            rows.Add(NormalizeRow((IDictionary<string, object?>)item));
        }

        return rows;
    }

    public async Task<object?> QueryScalarAsync(
        string query,
        IReadOnlyDictionary<string, object?> parameters,
        CancellationToken cancellationToken)
    {
        using var connection = this.CreateConnection();

        var result = await connection.ExecuteScalarAsync(
            new CommandDefinition(
                query,
                ToDynamicParameters(parameters),
                commandType: System.Data.CommandType.Text,
                cancellationToken: cancellationToken));

        // Both a NULL value and an empty result return null, so callers cannot tell them apart.
        return result is DBNull ? null : result;
    }

    public async Task<int> ExecuteAsync(
        string query,
        IReadOnlyDictionary<string, object?> parameters,
        CancellationToken cancellationToken)
    {
        using var connection = this.CreateConnection();

        // The count is the number of affected rows the server reports for the statement.
        return await connection.ExecuteAsync(
            new CommandDefinition(
                query,
                ToDynamicParameters(parameters),
                commandType: System.Data.CommandType.Text,
                cancellationToken: cancellationToken));
    }

    private SqlConnection CreateConnection()
    {
        // A non-null ambient workflow connection string takes priority, so each workflow's SQL
        // runs against its own database.
        var connectionString = WorkflowDatabaseContext.CurrentOrDefault ?? this.databaseOptions.Value.Database;
        return new SqlConnection(connectionString);
    }

    private static DynamicParameters ToDynamicParameters(IReadOnlyDictionary<string, object?> parameters)
    {
        var dynamicParameters = new DynamicParameters();
        // Keys become parameter names exactly as given and values keep their runtime types; an
        // empty dictionary adds no parameters.
        foreach (var parameter in parameters)
        {
            dynamicParameters.Add(parameter.Key, parameter.Value);
        }

        return dynamicParameters;
    }

    private static Dictionary<string, object?> NormalizeRow(IDictionary<string, object?> row)
    {
        // Keys ignore letter case, so a lookup for "ID" finds column "Id". Two columns whose names
        // differ only by case make ToDictionary throw.
        return row.ToDictionary(
            pair => pair.Key,
            pair => pair.Value is DBNull ? null : pair.Value,
            StringComparer.OrdinalIgnoreCase);
    }
}
