/*
 * Outcome of one send: a success flag, an optional status code and an optional error message.
 */
namespace Dramedor.Connector.Models;

public sealed class ApiSendResult
{
    public bool IsSuccess { get; init; }

    public int? StatusCode { get; init; }

    public string? ErrorMessage { get; init; }
}
