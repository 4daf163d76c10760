/*
 * One outbox row as returned by the reservation query's OUTPUT columns; its strings default to
 * empty, not null.
 */
namespace Dramedor.Connector.Models;

public sealed class OutboxMessage
{
    public long Id { get; init; }

    public string MessageType { get; init; } = string.Empty;

    public string PayloadJson { get; init; } = string.Empty;

    public int RetryCount { get; init; }

    public DateTime CreatedAt { get; init; }
}
