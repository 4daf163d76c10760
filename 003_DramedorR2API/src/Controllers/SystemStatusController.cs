/*
 * Reports worker and session counters to authenticated callers by merging one R2WorkerManager
 * snapshot with the R2SessionRegistry session count into an anonymous object returned as 200 OK.
 * The EnableSystemStatus diagnostics option switches the route on or off.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace Dramedor.R2API.Controllers
{
    [ApiController]
    public sealed class SystemStatusController : ControllerBase
    {
        private readonly IOptions<DiagnosticsOptions> _options;

        public SystemStatusController(IOptions<DiagnosticsOptions> options)
        {
            _options = options;
        }

        [HttpGet("API/System/Status")]
        [Authorize]
        public IActionResult GetStatus()
        {
            // With the option off, the route answers 404, so it appears absent rather than
            // forbidden.
            if (!_options.Value.EnableSystemStatus)
            {
                return NotFound();
            }

            var workerStatus = R2WorkerManager.GetStatus();

            // The long cast truncates uptime to whole seconds, so 90.7 seconds is reported as 90.
            var status = new
            {
                Ok = true,
                UptimeSeconds = (long)workerStatus.Uptime.TotalSeconds,
                ActiveSessions = R2SessionRegistry.ActiveSessionCount,
                ActiveWorkers = workerStatus.ActiveWorkers,
                MaxWorkers = workerStatus.MaxWorkers,
                AvailableWorkerSlots = workerStatus.AvailableWorkerSlots,
                RecentErrors = workerStatus.RecentErrors,
                TotalOperations = workerStatus.TotalOperations,
                SlowOperations = workerStatus.SlowOperations,
            };

            return Ok(status);
        }
    }
}
