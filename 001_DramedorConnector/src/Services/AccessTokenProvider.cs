/*
 * Caches one bearer token for the R2 API and returns it while its JWT exp claim is more than five
 * minutes away. Otherwise the call takes a single-permit lock, checks the cache again, and tries
 * to refresh the cached token. It falls back to full authentication when the refresh is rejected
 * with TokenRefreshRejectedException, when forceRefresh is set, or when no token is cached.
 * Invalidate clears the cache without the lock, so the next call authenticates from scratch.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Dramedor.Connector.Services;

public sealed class AccessTokenProvider : IAccessTokenProvider
{
    private IApiAuthenticationClient _authenticationClient;

    private ILogger<AccessTokenProvider> _logger;

    /// <summary>
    /// A single permit means at most one caller refreshes or authenticates at a time; the others
    /// wait and then reuse the token it stored.
    /// </summary>
    private readonly SemaphoreSlim _syncLock;

    private string? _token;

    public AccessTokenProvider(IApiAuthenticationClient authenticationClient, ILogger<AccessTokenProvider> logger)
    {
        _authenticationClient = authenticationClient;
        _logger = logger;
        _syncLock = new SemaphoreSlim(1, 1);
    }

    public async Task<string> GetAccessTokenAsync(bool forceRefresh, CancellationToken cancellationToken)
    {
        // This fast path runs without the lock. Concurrent callers holding a valid token never
        // wait. The token is read once, so an Invalidate on another thread cannot clear it between
        // the check and the return.
        string? token = _token;
        if (!forceRefresh && HasUsableToken(token))
        {
            return token!;
        }

        await _syncLock.WaitAsync(cancellationToken);
        try
        {
            // Re-read under the lock, because a caller that waited here usually finds the token
            // the previous holder just stored.
            token = _token;
            if (!forceRefresh && HasUsableToken(token))
            {
                return token!;
            }

            // forceRefresh skips the refresh and goes straight to full authentication, and a null
            // or blank cached token, as after Invalidate, does the same.
            if (!forceRefresh && !string.IsNullOrWhiteSpace(token))
            {
                try
                {
                    return _token = await _authenticationClient.RefreshAsync(token, cancellationToken);
                }
                catch (TokenRefreshRejectedException ex)
                {
                    _logger.LogInformation("Dramedor.R2API session is no longer available; performing full authentication: {ErrorMessage}", ex.Message);
                }
            }

            return _token = await _authenticationClient.AuthenticateAsync(cancellationToken);
        }
        finally
        {
            _syncLock.Release();
        }
    }

    public void Invalidate()
    {
        _logger.LogInformation("Cached Dramedor.R2API access token has been invalidated.");
        _token = null;
    }

    private static bool HasUsableToken(string? token)
    {
        return !string.IsNullOrWhiteSpace(token)
               && TryGetExpiration(token, out DateTimeOffset expiration)
               && expiration > DateTimeOffset.UtcNow.Add(RefreshThreshold);
    }

    private static bool TryGetExpiration(string token, out DateTimeOffset expiration)
    {
        expiration = default;
        string[] parts = token.Split('.');
        // A token without exactly three dot-separated parts has no readable expiry and is treated
        // as unusable.
        if (parts.Length != 3)
        {
            return false;
        }

        try
        {
            string base64 = parts[1].Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of four: a 6-character segment gets two "=" characters and an
            // 8-character segment gets none.
            base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
            using JsonDocument jsonDocument = JsonDocument.Parse(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64)));
            // A missing exp claim, or a value that is not an integer such as 1.5, yields false.
            if (!jsonDocument.RootElement.TryGetProperty("exp", out JsonElement value) || !value.TryGetInt64(out long unixSeconds))
            {
                return false;
            }

            expiration = DateTimeOffset.FromUnixTimeSeconds(unixSeconds);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static readonly TimeSpan RefreshThreshold = TimeSpan.FromMinutes(5.0);
}
