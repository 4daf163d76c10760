/*
 * Declares outbox storage. A batch of messages is reserved for a named worker at a given UTC time;
 * each message is then recorded as sent, or as failed with a retry count, an error, and the time
 * of its next attempt.
 */
using Dramedor.Connector.Models;

namespace Dramedor.Connector.Repositories;

public interface IOutboxRepository
{
    Task<IReadOnlyCollection<OutboxMessage>> ReserveBatchAsync(
        int batchSize,
        string workerInstance,
        DateTime utcNow,
        CancellationToken cancellationToken);

    Task MarkAsSentAsync(long outboxId, DateTime sentAtUtc, CancellationToken cancellationToken);

    Task MarkAsFailedAsync(
        long outboxId,
        int retryCount,
        string? lastError,
        DateTime nextAttemptAtUtc,
        DateTime failedAtUtc,
        CancellationToken cancellationToken);
}
