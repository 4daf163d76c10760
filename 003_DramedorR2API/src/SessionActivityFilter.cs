/*
 * For authenticated requests, rejects with 401, before the action runs, any request whose sid
 * claim has no active registry session. Afterwards, the session is refreshed only when the action
 * finished without an exception and with a 2xx status. Unauthenticated requests pass through
 * unchanged.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Dramedor.R2API;

public sealed class SessionActivityFilter : IAsyncActionFilter
{
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        if (context.HttpContext.User.Identity?.IsAuthenticated != true)
        {
            await next();
            return;
        }

        var sessionId = context.HttpContext.User.FindFirst("sid")?.Value;
        if (!R2SessionRegistry.TryGetActiveSession(sessionId, out var session) || session is null)
        {
            context.Result = new UnauthorizedObjectResult(new { success = false, error = "Sesja R2 wygasła lub nie istnieje" });
            return;
        }

        var executed = await next();
        // Results that carry no status code count as 200, so they also refresh the session.
        var statusCode = executed.Result is Microsoft.AspNetCore.Mvc.Infrastructure.IStatusCodeActionResult statusResult
            ? statusResult.StatusCode ?? StatusCodes.Status200OK
            : StatusCodes.Status200OK;
        if (executed.Exception is null && statusCode is >= StatusCodes.Status200OK and < StatusCodes.Status300MultipleChoices)
        {
            R2SessionRegistry.Touch(sessionId);
        }
    }
}
