/*
 * Logs in and refreshes tokens over the DramedorR2API HttpClient, reading its settings through a
 * delegate chosen by the constructor. The public constructor copies six fields from the bound
 * ApiOptions on each call, and the internal one uses WorkflowApiContext.Current. AuthenticateAsync
 * posts the credentials as JSON, and RefreshAsync posts the current token in a bearer header. Both
 * read the body before checking the status, so a server error text can go into the exception. A
 * 401 on refresh raises TokenRefreshRejectedException, which AccessTokenProvider catches to fall
 * back to login; other failures raise InvalidOperationException.
 */
using Dramedor.Connector.Configuration;
using Dramedor.Connector.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Dramedor.Connector.Services;

/// <summary>
/// Performs login and token refresh against the named DramedorR2API HttpClient. The credentials
/// come from a delegate that is evaluated on every call.
/// </summary>
public sealed class ApiAuthenticationClient : IApiAuthenticationClient
{
    private readonly IHttpClientFactory _httpClientFactory;

    private readonly ILogger<ApiAuthenticationClient> _logger;

    /// <summary>
    /// Called at the start of each request, so the next call sees any change in the settings
    /// source.
    /// </summary>
    private readonly Func<WorkflowApiOptions> _getApiOptions;

    public ApiAuthenticationClient(IHttpClientFactory httpClientFactory, IOptions<ApiOptions> apiOptions, ILogger<ApiAuthenticationClient> logger)
        : this(httpClientFactory, logger, () => new WorkflowApiOptions
        {
            LoginEndpoint = apiOptions.Value.LoginEndpoint,
            RefreshEndpoint = apiOptions.Value.RefreshEndpoint,
            Username = apiOptions.Value.Username,
            Password = apiOptions.Value.Password,
            CompanyId = apiOptions.Value.CompanyId,
            LoginReason = apiOptions.Value.LoginReason
        })
    {
    }

    internal ApiAuthenticationClient(IHttpClientFactory httpClientFactory, ILogger<ApiAuthenticationClient> logger)
        : this(httpClientFactory, logger, () => WorkflowApiContext.Current)
    {
    }

    private ApiAuthenticationClient(IHttpClientFactory httpClientFactory, ILogger<ApiAuthenticationClient> logger, Func<WorkflowApiOptions> getApiOptions)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _getApiOptions = getApiOptions;
    }

    public async Task<string> AuthenticateAsync(CancellationToken cancellationToken)
    {
        WorkflowApiOptions workflowApi = _getApiOptions();
        HttpClient client = _httpClientFactory.CreateClient("DramedorR2API");
        // The company id is sent in the request's Firma property.
        LoginRequestDto request = new LoginRequestDto
        {
            Username = workflowApi.Username,
            Password = workflowApi.Password,
            Firma = workflowApi.CompanyId,
            Reason = workflowApi.LoginReason
        };

        using HttpResponseMessage response = await client.PostAsJsonAsync(workflowApi.LoginEndpoint, request, cancellationToken);
        // Read before the status check so that a failure can report the server's error text.
        LoginResponseDto? payload = await TryReadPayloadAsync(response, cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            // Without an error text the message falls back to the status, for example "401
            // Unauthorized".
            string message = payload?.Error ?? $"{(int)response.StatusCode} {response.ReasonPhrase}";
            _logger.LogWarning("Authentication to Dramedor.R2API failed with status code {StatusCode}.", (int)response.StatusCode);
            throw new InvalidOperationException("Authentication to Dramedor.R2API failed: " + message);
        }

        // A 2xx reply still fails if the body is missing, reports Success as false or carries a
        // blank token.
        if (payload == null || !payload.Success || string.IsNullOrWhiteSpace(payload.Token))
        {
            throw new InvalidOperationException("Authentication to Dramedor.R2API returned an invalid payload. Error: " + (payload?.Error ?? "<empty response>"));
        }

        _logger.LogInformation("Authentication to Dramedor.R2API succeeded for user {Username}.", workflowApi.Username);
        return payload.Token;
    }

    public async Task<string> RefreshAsync(string accessToken, CancellationToken cancellationToken)
    {
        WorkflowApiOptions workflowApi = _getApiOptions();
        HttpClient client = _httpClientFactory.CreateClient("DramedorR2API");
        using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, workflowApi.RefreshEndpoint);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        using HttpResponseMessage response = await client.SendAsync(request, cancellationToken);
        LoginResponseDto? payload = await TryReadPayloadAsync(response, cancellationToken);

        // Checked before the general failure test so that only a 401 leads the caller to a full
        // login.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new TokenRefreshRejectedException(payload?.Error ?? "Refresh tokenu został odrzucony przez Dramedor.R2API.");
        }

        if (!response.IsSuccessStatusCode || payload == null || !payload.Success || string.IsNullOrWhiteSpace(payload.Token))
        {
            string message = payload?.Error ?? $"{(int)response.StatusCode} {response.ReasonPhrase}";
            throw new InvalidOperationException("Token refresh failed: " + message);
        }

        _logger.LogInformation("Dramedor.R2API access token refreshed.");
        return payload.Token;
    }

    private static async Task<LoginResponseDto?> TryReadPayloadAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            // An empty or non-JSON body throws JsonException and becomes null, so callers fall
            // back to status-based messages.
            return await response.Content.ReadFromJsonAsync<LoginResponseDto>(cancellationToken);
        }
        catch (JsonException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            return null;
        }
    }
}

/// <summary>
/// Marks a refresh that the server refused with 401, as distinct from other refresh failures.
/// </summary>
public sealed class TokenRefreshRejectedException : Exception
{
    public TokenRefreshRejectedException(string message)
        : base(message)
    {
    }
}
