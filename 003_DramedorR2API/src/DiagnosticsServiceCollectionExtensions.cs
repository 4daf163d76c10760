/*
 * Registers diagnostics: binds DiagnosticsOptions from the "Diagnostics" section, adds problem
 * details, and adds two health checks, an always-healthy "self" tagged "live" and
 * R2ReadinessHealthCheck tagged "ready", which the health endpoints select by tag.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Dramedor.R2API;

internal static class DiagnosticsServiceCollectionExtensions
{
    public static IServiceCollection AddR2Diagnostics(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        services.Configure<DiagnosticsOptions>(configuration.GetSection(DiagnosticsOptions.SectionName));
        services.AddProblemDetails();
        services.AddHealthChecks()
            .AddCheck("self", () => HealthCheckResult.Healthy(), ["live"]);
        services.AddHealthChecks()
            .AddCheck<R2ReadinessHealthCheck>("r2-readiness", tags: ["ready"]);
        return services;
    }
}
