/*
 * Reply shape: a success flag with an optional remote identifier or error text.
 */
namespace Dramedor.Connector.Models;

public sealed class ApiResponseDto
{
    public bool Success { get; init; }

    public string? RemoteId { get; init; }

    public string? Error { get; init; }
}
