/*
 * Runs for the host's lifetime and, every fifteen minutes, takes the sessions that
 * R2SessionRegistry has just removed as expired and cleans up each one. In a worker process that
 * means calling ManageSessions.Delete; in any other process it means stopping the session's
 * worker. A failure on one session is logged and the loop moves on, and host shutdown ends the
 * loop quietly.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dramedor.R2API;

public sealed class R2SessionCleanupService : BackgroundService
{
    private static readonly TimeSpan CleanupInterval = TimeSpan.FromMinutes(15);
    private readonly ILogger<R2SessionCleanupService> logger;

    public R2SessionCleanupService(ILogger<R2SessionCleanupService> logger)
    {
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using PeriodicTimer timer = new(CleanupInterval);
        try
        {
            // PeriodicTimer waits a full interval before its first tick, so nothing is cleaned at
            // startup.
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                foreach (R2Session session in R2SessionRegistry.RemoveExpiredSessions())
                {
                    try
                    {
                        if (R2WorkerRuntime.IsWorker)
                        {
                            ManageSessions.Delete(session);
                        }
                        else
                        {
                            R2WorkerManager.Stop(session.SessionId, "session-expired");
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.LogWarning(ex, "Could not remove an expired R2 session directory.");
                    }
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}
