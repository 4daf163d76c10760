/*
 * Declares access to an access token, with optional forced refresh and invalidation.
 */
namespace Dramedor.Connector.Services;

public interface IAccessTokenProvider
{
    Task<string> GetAccessTokenAsync(bool forceRefresh, CancellationToken cancellationToken);

    void Invalidate();
}
