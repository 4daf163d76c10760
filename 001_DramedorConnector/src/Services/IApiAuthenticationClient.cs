/*
 * Declares obtaining a token, either by signing in or by refreshing an existing token.
 */
namespace Dramedor.Connector.Services;

public interface IApiAuthenticationClient
{
    Task<string> AuthenticateAsync(CancellationToken cancellationToken);

    Task<string> RefreshAsync(string accessToken, CancellationToken cancellationToken);
}
