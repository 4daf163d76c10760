// Stand-in for Microsoft.Data.SqlClient.SqlConnection, compiled only off Windows where no SQL Server
// runs: it is Microsoft.Data.Sqlite's connection under the SQL Server name, so a workflow's
// connectionString is an SQLite one (e.g. "Data Source=orders.db") and its SQL is SQLite's.
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient;

public sealed class SqlConnection(string connectionString) : SqliteConnection(connectionString);
