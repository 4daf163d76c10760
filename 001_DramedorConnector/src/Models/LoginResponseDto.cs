/*
 * Login reply: a success flag with an optional token or error text.
 */
namespace Dramedor.Connector.Models;

public sealed class LoginResponseDto
{
    public bool Success { get; init; }

    public string? Token { get; init; }

    public string? Error { get; init; }
}
