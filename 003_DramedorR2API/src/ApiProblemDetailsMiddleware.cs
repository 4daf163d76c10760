/*
 * Catches any exception thrown further down the request pipeline and logs it with the request
 * method and path. If nothing has reached the client yet, it replaces the response with a 500
 * problem-details body written by ApiProblemDetailsWriter. The exception message is sent only in
 * the Development environment; elsewhere a fixed message is used.
 */
using Microsoft.Extensions.Hosting;

namespace Dramedor.R2API;

public sealed class ApiProblemDetailsMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<ApiProblemDetailsMiddleware> _logger;
    private readonly IHostEnvironment _environment;

    public ApiProblemDetailsMiddleware(RequestDelegate next,
        ILogger<ApiProblemDetailsMiddleware> logger,
        IHostEnvironment environment)
    {
        _next = next;
        _logger = logger;
        _environment = environment;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        try
        {
            await _next(context);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Unhandled API error for {Method} {Path}.", context.Request.Method,
                context.Request.Path);

            // Once headers have been sent, the status and body can no longer be replaced, so the
            // exception is rethrown instead.
            if (context.Response.HasStarted)
            {
                throw;
            }

            // Drops headers and status set by later middleware so they don't mix with the problem
            // response.
            context.Response.Clear();
            await ApiProblemDetailsWriter.WriteAsync(
                context,
                StatusCodes.Status500InternalServerError,
                "Wewnętrzny błąd serwera",
                _environment.IsDevelopment() ? exception.Message : "Wystąpił nieoczekiwany błąd.");
        }
    }

}
