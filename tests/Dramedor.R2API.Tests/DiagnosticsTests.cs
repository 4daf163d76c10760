/*
 * Tests the readiness health check and the system-status endpoint against the process-wide
 * R2WorkerManager and R2SessionRegistry. Each test reserves a slot, and the second also registers
 * a session, then releases them so later tests start from free slots.
 */
using System.Text.Json;
using Dramedor.R2API.Controllers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Options;

namespace Dramedor.R2API.Tests;

public class DiagnosticsTests
{
    [Fact]
    public async Task ReadinessNamesEveryFailingCheck()
    {
        var configuration = TestConfiguration.ConfigureWorkers(1);
        // With a limit of one, taking the only slot makes worker-capacity fail alongside the other
        // checks.
        Assert.True(R2WorkerManager.TryReserveWorkerSlot());
        var check = new R2ReadinessHealthCheck(configuration, Options.Create(new DiagnosticsOptions()));

        var result = await check.CheckHealthAsync(new HealthCheckContext());

        Assert.Equal(HealthStatus.Unhealthy, result.Status);
        Assert.Equal("Niedostępne kontrole: license, r2, worker-capacity.", result.Description);
        R2WorkerManager.ReleaseWorkerSlot();
    }

    [Fact]
    public void StatusIsNotFoundWhenSwitchedOffAndReportsCountersWhenOn()
    {
        TestConfiguration.ConfigureWorkers(3);
        Assert.True(R2WorkerManager.TryReserveWorkerSlot());
        var sessionId = Guid.NewGuid().ToString("N");
        R2SessionRegistry.Create(sessionId, "jan");
        try
        {
            // With EnableSystemStatus false, the endpoint answers 404.
            var off = new SystemStatusController(Options.Create(new DiagnosticsOptions { EnableSystemStatus = false }));
            Assert.IsType<NotFoundResult>(off.GetStatus());

            var on = new SystemStatusController(Options.Create(new DiagnosticsOptions()));
            var status = JsonSerializer.SerializeToElement(Assert.IsType<OkObjectResult>(on.GetStatus()).Value);
            Assert.True(status.GetProperty("Ok").GetBoolean());
            Assert.Equal(3, status.GetProperty("MaxWorkers").GetInt32());
            // 3 maximum minus 1 reserved gives 2 available. Reserving a slot starts no worker, so
            // ActiveWorkers stays 0.
            Assert.Equal(2, status.GetProperty("AvailableWorkerSlots").GetInt32());
            Assert.Equal(0, status.GetProperty("ActiveWorkers").GetInt32());
            // Only a lower bound, because the registry is shared and may still hold sessions from
            // other tests.
            Assert.True(status.GetProperty("ActiveSessions").GetInt32() >= 1);
        }
        finally
        {
            R2SessionRegistry.Remove(sessionId, out _);
            R2WorkerManager.ReleaseWorkerSlot();
        }
    }
}
