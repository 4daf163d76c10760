/*
 * Tests how errors reach the client. RunPipelineAsync puts CorrelationIdMiddleware in front of
 * ApiProblemDetailsMiddleware around a given endpoint, on a bare DefaultHttpContext whose body is
 * a MemoryStream that can be read back. The first test turns a thrown exception into a
 * problem+json 500 and the second checks which incoming correlation ids are echoed. The third runs
 * CompatibilityProblemDetailsFilter directly on a legacy anonymous error body.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dramedor.R2API.Tests;

public class ProblemDetailsTests
{
    [Fact]
    public async Task ExceptionBecomesProblemJsonCarryingTheEchoedCorrelationId()
    {
        // In the Production environment the exception text "native failure" stays out of the body;
        // only the generic message appears.
        var context = await RunPipelineAsync("client-42", _ => throw new InvalidOperationException("native failure"));

        Assert.Equal(StatusCodes.Status500InternalServerError, context.Response.StatusCode);
        Assert.Equal("application/problem+json", context.Response.ContentType);
        // The cast holds because RunPipelineAsync replaced the response body with a MemoryStream.
        var body = JsonDocument.Parse(((MemoryStream)context.Response.Body).ToArray()).RootElement;
        Assert.False(body.GetProperty("success").GetBoolean());
        Assert.Equal("Wystąpił nieoczekiwany błąd.", body.GetProperty("error").GetString());
        Assert.Equal("client-42", body.GetProperty("correlationId").GetString());
    }

    [Theory]
    [InlineData("client-42", "client-42")]
    [InlineData("", null)]
    [InlineData("bad\u0001id", null)]
    public async Task ValidCorrelationIdIsEchoedAndInvalidOneReplaced(string header, string? expected)
    {
        var context = await RunPipelineAsync(header, _ => Task.CompletedTask);

        var correlationId = context.Response.Headers[CorrelationIdMiddleware.HeaderName].ToString();
        // An expected id is used as the regex pattern; null falls back to the generated-id shape.
        // The same value must also become TraceIdentifier.
        Assert.Matches(expected ?? "^[0-9a-f]{32}$", correlationId);
        Assert.Equal(correlationId, context.TraceIdentifier);
    }

    [Fact]
    public async Task LegacyErrorBodyKeepsItsFields()
    {
        var actionContext = new ActionContext(
            new DefaultHttpContext { TraceIdentifier = "trace-7" }, new RouteData(), new ActionDescriptor());
        // The legacy shape carries success, error and missingParameters in an anonymous object.
        var executing = new ResultExecutingContext(actionContext, [], new BadRequestObjectResult(new
        {
            success = false,
            error = "Brakuje wymaganych parametrów tabeli",
            missingParameters = new[] { "X_I" }
        }), new object());

        // The filter replaces executing.Result before calling the next delegate, which only wraps
        // that result.
        await new CompatibilityProblemDetailsFilter().OnResultExecutionAsync(executing,
            () => Task.FromResult(new ResultExecutedContext(actionContext, [], executing.Result, new object())));

        var result = Assert.IsType<ObjectResult>(executing.Result);
        // error becomes Detail, and the other fields survive as JsonElement extensions.
        // correlationId is added as a string taken from TraceIdentifier.
        var problem = Assert.IsType<ProblemDetails>(result.Value);
        Assert.Equal(StatusCodes.Status400BadRequest, problem.Status);
        Assert.Equal("Brakuje wymaganych parametrów tabeli", problem.Detail);
        Assert.Equal("X_I", ((JsonElement)problem.Extensions["missingParameters"]!)[0].GetString());
        Assert.False(((JsonElement)problem.Extensions["success"]!).GetBoolean());
        Assert.Equal("trace-7", problem.Extensions["correlationId"]);
        Assert.Contains("application/problem+json", result.ContentTypes);
    }

    /// <summary>
    /// The correlation id comes first and the problem-details middleware second, as Program joins
    /// them.
    /// </summary>
    private static async Task<DefaultHttpContext> RunPipelineAsync(string correlationHeader, RequestDelegate endpoint)
    {
        var context = new DefaultHttpContext();
        context.Response.Body = new MemoryStream();
        context.Request.Headers[CorrelationIdMiddleware.HeaderName] = correlationHeader;
        var problems = new ApiProblemDetailsMiddleware(
            endpoint,
            NullLogger<ApiProblemDetailsMiddleware>.Instance,
            new HostingEnvironment { EnvironmentName = "Production" });
        // The problem-details middleware's InvokeAsync is the next delegate, so an endpoint
        // exception is handled inside the correlation scope and the response still carries the
        // header.
        await new CorrelationIdMiddleware(problems.InvokeAsync, NullLogger<CorrelationIdMiddleware>.Instance)
            .InvokeAsync(context);
        return context;
    }
}
