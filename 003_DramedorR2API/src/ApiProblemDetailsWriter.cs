/*
 * Builds problem-details error responses and maps HTTP statuses to Polish title and message pairs.
 * WriteAsync sets the status code and the application/problem+json content type, then serializes
 * the body straight to the response stream. ForStatusCode is the lookup that other code uses to
 * pick a title, and any status it doesn't list gets a generic pair.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc;

namespace Dramedor.R2API;

public static class ApiProblemDetailsWriter
{
    public static async Task WriteAsync(HttpContext context, int statusCode, string title, string error)
    {
        ProblemDetails problemDetails = new()
        {
            Status = statusCode,
            Title = title,
            Detail = error,
            Instance = context.Request.Path
        };
        // Copying the detail into error and adding success=false keeps clients that read a
        // {success, error} envelope working; correlationId carries the request's TraceIdentifier
        // so the response can be matched to log entries.
        problemDetails.Extensions["success"] = false;
        problemDetails.Extensions["error"] = error;
        problemDetails.Extensions["correlationId"] = context.TraceIdentifier;

        // The status and content type must be set before serialization starts, because the first
        // write to the body sends the headers.
        context.Response.StatusCode = statusCode;
        context.Response.ContentType = "application/problem+json";
        // Web options produce camelCase names, and the request-aborted token stops the write if
        // the client disconnects.
        await JsonSerializer.SerializeAsync(context.Response.Body, problemDetails, JsonSerializerOptions.Web,
            context.RequestAborted);
    }

    public static (string Title, string Error) ForStatusCode(int statusCode)
    {
        // Example: 418 matches no arm and falls to the default "Błąd żądania" pair.
        return statusCode switch
        {
            StatusCodes.Status401Unauthorized => ("Brak uwierzytelnienia", "Wymagane jest prawidłowe uwierzytelnienie."),
            StatusCodes.Status403Forbidden => ("Brak dostępu", "Brak uprawnień do wykonania operacji."),
            StatusCodes.Status404NotFound => ("Nie znaleziono", "Nie znaleziono żądanego zasobu."),
            StatusCodes.Status405MethodNotAllowed => ("Niedozwolona metoda",
                "Metoda HTTP nie jest obsługiwana dla tego zasobu."),
            StatusCodes.Status500InternalServerError => ("Wewnętrzny błąd serwera", "Wystąpił nieoczekiwany błąd."),
            StatusCodes.Status503ServiceUnavailable => ("Usługa niedostępna", "Usługa jest tymczasowo niedostępna."),
            StatusCodes.Status504GatewayTimeout => ("Przekroczono czas operacji", "Usługa zależna nie odpowiedziała w wymaganym czasie."),
            _ => ("Błąd żądania", "Żądanie nie mogło zostać obsłużone.")
        };
    }
}
