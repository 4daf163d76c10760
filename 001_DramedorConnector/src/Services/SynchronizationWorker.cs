namespace Dramedor.Connector.Services;

/// <summary>
/// Calls SynchronizeAsync when the host starts and then every minute until it stops; whether a
/// workflow is due is decided by SynchronizationService.
/// </summary>
public sealed class SynchronizationWorker(
    ISynchronizationService synchronization,
    ILogger<SynchronizationWorker> logger) : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using PeriodicTimer timer = new(Interval);
        try
        {
            do
            {
                try
                {
                    await synchronization.SynchronizeAsync(stoppingToken);
                }
                catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
                {
                    logger.LogError(exception, "Synchronization pass failed.");
                }
            }
            while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}
