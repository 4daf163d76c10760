/*
 * Moves rows of dbo.Outbox through a claim-then-settle cycle on SQL Server using Dapper.
 * ReserveBatchAsync turns a batch of due Pending or Failed rows into Processing rows, together
 * with Processing rows whose lock has gone stale, stamps them with a worker name and returns them.
 * Each row is then settled by MarkAsSentAsync or MarkAsFailedAsync, and both clear the lock. Every
 * call opens its own connection from the configured database setting, so the only state calls
 * share is the table itself.
 */
using Dapper;
using Dramedor.Connector.Configuration;
using Dramedor.Connector.Models;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;

namespace Dramedor.Connector.Repositories;

public sealed class OutboxRepository : IOutboxRepository
{
    private readonly IOptions<DatabaseOptions> databaseOptions;

    /// <summary>
    /// A row still Processing this long after its reservation was left by a worker that stopped
    /// before marking it sent or failed, so it is reserved again. It is longer than a default batch
    /// takes when every request times out (100 rows of 30 s).
    /// </summary>
    private static readonly TimeSpan StaleLockTimeout = TimeSpan.FromHours(1);

    /// <summary>
    /// UPDLOCK with READPAST lets concurrent workers skip rows another worker holds, so no row is
    /// reserved twice; ROWLOCK keeps the locks narrow. Processing rows whose lock is stale are
    /// reserved again.
    /// </summary>
    private const string ReserveBatchSql = """
;WITH candidate AS
(
    SELECT TOP (@BatchSize)
        o.Id,
        o.MessageType,
        o.PayloadJson,
        o.RetryCount,
        o.CreatedAt
    FROM dbo.Outbox AS o WITH (UPDLOCK, READPAST, ROWLOCK)
    WHERE (o.Status IN (@PendingStatus, @FailedStatus)
      AND (o.NextAttemptAt IS NULL OR o.NextAttemptAt <= @UtcNow))
       OR (o.Status = @ProcessingStatus AND o.LockedAt <= @StaleLockedAt)
    ORDER BY o.CreatedAt, o.Id
)
UPDATE candidate
SET
    Status = @ProcessingStatus,
    LockedBy = @WorkerInstance,
    LockedAt = @UtcNow,
    UpdatedAt = @UtcNow
OUTPUT
    inserted.Id,
    inserted.MessageType,
    inserted.PayloadJson,
    inserted.RetryCount,
    inserted.CreatedAt;
""";

    private const string MarkAsSentSql = """
UPDATE dbo.Outbox
SET
    Status = @SentStatus,
    SentAt = @SentAtUtc,
    LastError = NULL,
    NextAttemptAt = NULL,
    LockedBy = NULL,
    LockedAt = NULL,
    UpdatedAt = @SentAtUtc
WHERE Id = @OutboxId;
""";

    private const string MarkAsFailedSql = """
UPDATE dbo.Outbox
SET
    Status = @FailedStatus,
    RetryCount = @RetryCount,
    LastError = @LastError,
    NextAttemptAt = @NextAttemptAtUtc,
    FailedAt = @FailedAtUtc,
    LockedBy = NULL,
    LockedAt = NULL,
    UpdatedAt = @FailedAtUtc
WHERE Id = @OutboxId;
""";

    public OutboxRepository(IOptions<DatabaseOptions> databaseOptions)
    {
        this.databaseOptions = databaseOptions;
    }

    /// <summary>
    /// utcNow is the due-time cutoff, the new LockedAt and UpdatedAt value, and the base of the
    /// stale cutoff. A batchSize of zero reserves nothing.
    /// </summary>
    public async Task<IReadOnlyCollection<OutboxMessage>> ReserveBatchAsync(
        int batchSize,
        string workerInstance,
        DateTime utcNow,
        CancellationToken cancellationToken)
    {
        using var connection = this.CreateConnection();

        // TOP with ORDER BY picks the oldest eligible rows, by CreatedAt and then Id. The returned
        // values come from OUTPUT inserted, so they are the values after the update.
        var items = await connection.QueryAsync<OutboxMessage>(
            new CommandDefinition(
                ReserveBatchSql,
                new
                {
                    BatchSize = batchSize,
                    WorkerInstance = workerInstance,
                    UtcNow = utcNow,
                    StaleLockedAt = utcNow - StaleLockTimeout,
                    PendingStatus = "Pending",
                    FailedStatus = "Failed",
                    ProcessingStatus = "Processing",
                },
                commandType: System.Data.CommandType.Text,
                cancellationToken: cancellationToken));

        // AsList returns Dapper's buffered list as it is when the result already is a List, and
        // copies it otherwise.
        return items.AsList();
    }

    /// <summary>
    /// Sent is not in the reservation filter, so the row is never picked up again. Error, retry
    /// time and lock are cleared and RetryCount is left unchanged. An unknown id updates nothing
    /// and raises no error.
    /// </summary>
    public async Task MarkAsSentAsync(
        long outboxId,
        DateTime sentAtUtc,
        CancellationToken cancellationToken)
    {
        using var connection = this.CreateConnection();

        await connection.ExecuteAsync(
            new CommandDefinition(
                MarkAsSentSql,
                new
                {
                    OutboxId = outboxId,
                    SentAtUtc = sentAtUtc,
                    SentStatus = "Sent",
                },
                commandType: System.Data.CommandType.Text,
                cancellationToken: cancellationToken));
    }

    /// <summary>
    /// The caller supplies the new RetryCount and next attempt time, and no backoff is worked out
    /// here. The row is reserved again only once NextAttemptAt is at or before the reservation's
    /// utcNow.
    /// </summary>
    public async Task MarkAsFailedAsync(
        long outboxId,
        int retryCount,
        string lastError,
        DateTime nextAttemptAtUtc,
        DateTime failedAtUtc,
        CancellationToken cancellationToken)
    {
        using var connection = this.CreateConnection();

        await connection.ExecuteAsync(
            new CommandDefinition(
                MarkAsFailedSql,
                new
                {
                    OutboxId = outboxId,
                    RetryCount = retryCount,
                    LastError = lastError,
                    NextAttemptAtUtc = nextAttemptAtUtc,
                    FailedAtUtc = failedAtUtc,
                    FailedStatus = "Failed",
                },
                commandType: System.Data.CommandType.Text,
                cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Always uses the global DatabaseOptions.Database value and never the per-workflow context
    /// that SqlExecutionRepository checks.
    /// </summary>
    private SqlConnection CreateConnection()
    {
        return new SqlConnection(this.databaseOptions.Value.Database);
    }
}
