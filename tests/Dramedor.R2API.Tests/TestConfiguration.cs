/*
 * Builds an in-memory R2 configuration with nonexistent binary paths, company 1 allowed and the
 * given worker limit. It applies that configuration to the static R2Options and R2WorkerManager
 * and resets the manager's counters, so each test that calls it starts from the same process-wide
 * state.
 */
using Microsoft.Extensions.Configuration;

namespace Dramedor.R2API.Tests;

internal static class TestConfiguration
{
    /// <summary>
    /// Configures R2WorkerManager with the given worker limit and clears its counters.
    /// </summary>
    public static IConfiguration ConfigureWorkers(int maxWorkers)
    {
        // The paths point nowhere, so starting a real R2 worker fails, as the failed-login test
        // relies on.
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["R2:SessionRootPath"] = Path.Combine(Path.GetTempPath(), "dramedor-r2-tests", "sessions"),
                ["R2:BinPath"] = "/nonexistent/r2",
                ["R2:ApiDllPath"] = "/nonexistent/r2/R2PApi10.dll",
                ["R2:AllowedCompanies:0"] = "1",
                ["R2Worker:MaxWorkers"] = maxWorkers.ToString()
            })
            .Build();
        R2Options.Configure(configuration);
        R2WorkerManager.Configure(configuration);
        R2WorkerManager.ResetDiagnosticsForTests();
        return configuration;
    }
}
