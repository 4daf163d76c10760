/*
 * Request body for one item: ExternalId, Type and Payload must be set when it is constructed.
 */
namespace Dramedor.Connector.Models;

public sealed class ApiRequestDto
{
    public required string ExternalId { get; init; }

    public required string Type { get; init; }

    public DateTime OccurredAtUtc { get; init; }

    public required object Payload { get; init; }
}
