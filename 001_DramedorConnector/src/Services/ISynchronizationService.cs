/*
 * Declares one cancellable asynchronous operation that runs a synchronization pass.
 */
namespace Dramedor.Connector.Services;

public interface ISynchronizationService
{
    Task SynchronizeAsync(CancellationToken cancellationToken);
}
