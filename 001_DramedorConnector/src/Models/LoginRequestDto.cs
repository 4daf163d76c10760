/*
 * Login request: Username, Password, Firma and Reason must all be set when it is created.
 */
namespace Dramedor.Connector.Models;

public sealed class LoginRequestDto
{
    public required string Username { get; init; }

    public required string Password { get; init; }

    public required int Firma { get; init; }

    public required string Reason { get; init; }
}
