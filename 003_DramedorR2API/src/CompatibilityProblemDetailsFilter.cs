/*
 * Result filter that rewrites older-style error results into problem-details responses just before
 * they execute. A result qualifies when its status is 400 or above and its body is a JSON object:
 * either an ObjectResult whose value isn't already ProblemDetails, or a ContentResult whose text
 * parses as JSON. The body's error string becomes the detail, ForStatusCode supplies the title,
 * and the remaining members are copied as extensions. Any other result passes through unchanged.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Dramedor.R2API;

public sealed class CompatibilityProblemDetailsFilter : IAsyncResultFilter
{
    /// <summary>
    /// camelCase naming makes a serialized Error property appear as "error", matching the
    /// case-sensitive lookup below.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Standard ProblemDetails members, which are not copied as extensions so they don't clash with
    /// the real ones. Matching is case-sensitive, so a member named "Status" would still be copied.
    /// </summary>
    private static readonly HashSet<string> ReservedProperties = new()
    {
        "type", "title", "status", "detail", "instance"
    };

    public async Task OnResultExecutionAsync(ResultExecutingContext context, ResultExecutionDelegate next)
    {
        if (TryCreateProblemDetails(context.Result, context.HttpContext, out var replacement) && replacement != null)
        {
            context.Result = replacement;
        }

        await next();
    }

    private static bool TryCreateProblemDetails(IActionResult result, HttpContext context, out ObjectResult? replacement)
    {
        replacement = null;

        JsonElement legacyBody;
        int? statusCode;

        // ObjectResult.StatusCode is nullable, and null fails the >= 400 comparison, so results
        // without an explicit status are left alone.
        if (result is ObjectResult { Value: not ProblemDetails } objectResult
            && objectResult.StatusCode >= StatusCodes.Status400BadRequest
            && objectResult.Value != null)
        {
            legacyBody = JsonSerializer.SerializeToElement(objectResult.Value, JsonOptions);
            statusCode = objectResult.StatusCode;
        }
        else if (result is ContentResult { StatusCode: >= StatusCodes.Status400BadRequest, Content: { Length: > 0 } } contentResult)
        {
            try
            {
                using var document = JsonDocument.Parse(contentResult.Content!);
                // Clone copies the root out of the document so that it outlives the using
                // disposal.
                legacyBody = document.RootElement.Clone();
            }
            catch (JsonException)
            {
                // Content that isn't valid JSON, such as plain text, leaves the result unchanged.
                return false;
            }

            statusCode = contentResult.StatusCode;
        }
        else
        {
            return false;
        }

        if (legacyBody.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        // A missing, non-string or null error falls back to the generic message. Example:
        // {"error":42} gets the generic detail, while 42 is still copied as the error extension.
        var detail = legacyBody.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String
            ? error.GetString() ?? "Żądanie nie mogło zostać obsłużone."
            : "Żądanie nie mogło zostać obsłużone.";
        // Non-null here, because both accepted branches required a status of at least 400.
        var (title, _) = ApiProblemDetailsWriter.ForStatusCode(statusCode!.Value);

        var problemDetails = new ProblemDetails
        {
            Status = statusCode,
            Title = title,
            Detail = detail,
            Instance = context.Request.Path
        };

        foreach (var property in legacyBody.EnumerateObject())
        {
            if (!ReservedProperties.Contains(property.Name))
            {
                problemDetails.Extensions[property.Name] = property.Value.Clone();
            }
        }

        // Values from the older body win; success and error are filled in only when that body
        // lacked them.
        if (!problemDetails.Extensions.ContainsKey("success"))
        {
            problemDetails.Extensions["success"] = false;
        }

        if (!problemDetails.Extensions.ContainsKey("error"))
        {
            problemDetails.Extensions["error"] = detail;
        }

        // Always overwritten with the current request's trace id, even if the older body carried
        // its own.
        problemDetails.Extensions["correlationId"] = context.TraceIdentifier;
        replacement = new ObjectResult(problemDetails)
        {
            StatusCode = statusCode,
            ContentTypes = { "application/problem+json" }
        };

        return true;
    }
}
