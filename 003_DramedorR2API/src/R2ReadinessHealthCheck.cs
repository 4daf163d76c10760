/*
 * Reports whether the API is ready to serve, running only the checks that DiagnosticsOptions
 * enables: a license check, a check that the configured R2 directories and library file exist, and
 * a free worker-slot check. Each enabled check that fails adds a short tag. The result is Healthy
 * when no tag was added, and otherwise Unhealthy with the tags joined, for example "license, r2".
 * All work runs synchronously and is returned as an already completed task.
 */
using Dramedor.Licensing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Options;

namespace Dramedor.R2API;

public sealed class R2ReadinessHealthCheck : IHealthCheck
{
    private readonly IConfiguration configuration;
    private readonly IOptions<DiagnosticsOptions> diagnosticsOptions;

    public R2ReadinessHealthCheck(
        IConfiguration configuration,
        IOptions<DiagnosticsOptions> diagnosticsOptions)
    {
        this.configuration = configuration;
        this.diagnosticsOptions = diagnosticsOptions;
    }

    public Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        DiagnosticsOptions options = diagnosticsOptions.Value;
        List<string> failures =
        [
        ];

        if (options.ReadinessCheckLicense && !IsLicenseReady())
        {
            failures.Add("license");
        }

        if (options.ReadinessCheckR2Paths && !AreR2PathsReady())
        {
            failures.Add("r2");
        }

        // A slot count of zero or below both count as no capacity.
        if (options.ReadinessCheckWorkerCapacity
            && R2WorkerManager.GetStatus().AvailableWorkerSlots <= 0)
        {
            failures.Add("worker-capacity");
        }

        return Task.FromResult(failures.Count == 0
            ? HealthCheckResult.Healthy("API jest gotowe.")
            : HealthCheckResult.Unhealthy("Niedostępne kontrole: "
                + string.Join(", ", failures) + "."));
    }

    /// <summary>
    /// Validates license.json from the application base directory. Validation, IO and access errors
    /// all report not ready, while any other exception escapes to the health-check runner.
    /// </summary>
    private static bool IsLicenseReady()
    {
        try
        {
            LicenseValidator.ValidateFile(
                Path.Combine(AppContext.BaseDirectory, "license.json"),
                LicenseProduct.R2API);
            return true;
        }
        catch (LicenseValidationException)
        {
            return false;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Binds the "R2" configuration section on every call, so changed settings show up on the next
    /// probe. A missing section or any blank path fails before the file system is touched.
    /// </summary>
    private bool AreR2PathsReady()
    {
        R2InstallationOptions? paths = configuration.GetSection("R2")
            .Get<R2InstallationOptions>();
        if (paths == null || string.IsNullOrWhiteSpace(paths.SessionRootPath)
            || string.IsNullOrWhiteSpace(paths.BinPath)
            || string.IsNullOrWhiteSpace(paths.ApiDllPath))
        {
            return false;
        }

        try
        {
            return Directory.Exists(paths.SessionRootPath)
                && Directory.Exists(paths.BinPath)
                && File.Exists(paths.ApiDllPath);
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }
}
