using Microsoft.AspNetCore.Http;
using System.Diagnostics.CodeAnalysis;

namespace Dramedor.R2API;

/// <summary>
/// Adds a stable correlation identifier to responses and log scopes.
/// A valid incoming X-Correlation-ID is preserved so callers can follow a request across systems.
/// </summary>
public sealed class CorrelationIdMiddleware(RequestDelegate next, ILogger<CorrelationIdMiddleware> logger)
{
    public const string HeaderName = "X-Correlation-ID";
    private const int MaximumCorrelationIdLength = 128;

    public async Task InvokeAsync(HttpContext context)
    {
        // Blank, over-long or control-character values are replaced by a fresh 32-hex-digit GUID;
        // an accepted value is trimmed after the length check, so it may be shorter than it
        // arrived.
        var correlationId = GetCorrelationId(context.Request.Headers[HeaderName]);
        // Setting TraceIdentifier makes framework logs and problem details carry the same id the
        // caller sees.
        context.TraceIdentifier = correlationId;
        context.Response.Headers[HeaderName] = correlationId;

        using var scope = logger.BeginScope(new Dictionary<string, object?>
        {
            ["CorrelationId"] = correlationId
        });

        // The log scope stays open until the rest of the pipeline completes, so every downstream
        // log entry is tagged.
        await next(context);
    }

    private static string GetCorrelationId(Microsoft.Extensions.Primitives.StringValues values) =>
        values.FirstOrDefault() is { } value &&
        !string.IsNullOrWhiteSpace(value) && value.Length <= MaximumCorrelationIdLength &&
        value.All(character => !char.IsControl(character))
            ? value.Trim()
            : Guid.NewGuid().ToString("N");
}
