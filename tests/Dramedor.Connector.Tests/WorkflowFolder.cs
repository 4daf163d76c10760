/*
 * Sets up a throwaway temp directory holding an orders.db SQLite database seeded with three
 * orders, two 'new' and one 'done'. It writes workflow YAML files into that directory and deletes
 * everything on Dispose. Generated workflows read from and write to this same database through
 * ConnectionString. Tests can therefore run a workflow and then check each order's status, code
 * and error with ReadOrders.
 */
using Microsoft.Data.Sqlite;

namespace Dramedor.Connector.Tests;

/// <summary>
/// A temporary workflow folder with an SQLite database whose orders table the workflows read and
/// update.
/// </summary>
internal sealed class WorkflowFolder : IDisposable
{
    public WorkflowFolder()
    {
        // The name gets a unique suffix after the prefix, so separate instances never share a
        // folder or database.
        Path = Directory.CreateTempSubdirectory("dramedor-workflows-").FullName;
        ConnectionString = $"Data Source={System.IO.Path.Combine(Path, "orders.db")}";
        // code and error start as NULL; the workflow's onSuccess and onFailure queries fill them
        // in.
        Execute("CREATE TABLE orders (id INTEGER, name TEXT, status TEXT, code INTEGER, error TEXT);" +
                "INSERT INTO orders VALUES (1, 'a', 'new', NULL, NULL), (2, 'b', 'new', NULL, NULL), (3, 'c', 'done', NULL, NULL);");
    }

    public string Path { get; }

    public string ConnectionString { get; }

    /// <summary>
    /// Writes a workflow that sends each row of the source query to /orders and records the
    /// result in the orders table.
    /// </summary>
    public void AddWorkflow(string fileName, string name, string apiUrl, string sourceQuery, bool enabled = true,
        string password = "secret") =>
        File.WriteAllText(System.IO.Path.Combine(Path, fileName), $$$"""
            name: {{{name}}}
            enabled: {{{enabled.ToString().ToLowerInvariant()}}}
            vars:
              status: new
            database:
              connectionString: "{{{ConnectionString}}}"
            api:
              loginEndpoint: "{{{apiUrl}}}/login"
              refreshEndpoint: "{{{apiUrl}}}/refresh"
              username: connector
              password: '{{{password}}}'
              companyId: 1
            source:
              query: "{{{sourceQuery}}}"
              parameters:
                status: "{{ vars.status }}"
            transport:
              method: POST
              url: "{{{apiUrl}}}/orders"
              body: '{"id": {{ row.id }}, "name": "{{ row.name }}"}'
            result:
              onSuccess:
                query: "UPDATE orders SET status = 'sent', code = @code WHERE id = @id"
                parameters:
                  id: "{{ row.id }}"
                  code: "{{ result.statusCode }}"
              onFailure:
                query: "UPDATE orders SET status = 'failed', code = @code, error = @error WHERE id = @id"
                parameters:
                  id: "{{ row.id }}"
                  code: "{{ result.statusCode }}"
                  error: "{{ error.message }}"
            """);

    /// <summary>
    /// Rows come in id order. NULL code and error map to null through IsDBNull instead of failing
    /// in GetInt64 or GetString.
    /// </summary>
    public List<(long Id, string Status, long? Code, string? Error)> ReadOrders()
    {
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        using var command = new SqliteCommand("SELECT id, status, code, error FROM orders ORDER BY id", connection);
        using var reader = command.ExecuteReader();
        var rows = new List<(long, string, long?, string?)>();
        while (reader.Read())
            rows.Add((reader.GetInt64(0), reader.GetString(1), reader.IsDBNull(2) ? null : reader.GetInt64(2),
                reader.IsDBNull(3) ? null : reader.GetString(3)));
        return rows;
    }

    private void Execute(string sql)
    {
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        using var command = new SqliteCommand(sql, connection);
        command.ExecuteNonQuery();
    }

    public void Dispose()
    {
        // Pooled connections can keep orders.db open after their using blocks end, which could
        // make the recursive delete fail; clearing the pools first closes them.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Path, true);
    }
}
