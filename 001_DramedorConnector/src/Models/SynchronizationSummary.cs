/*
 * Settable counters for one run: rows reserved, rows that succeeded and rows that failed.
 */
namespace Dramedor.Connector.Models;

public sealed class SynchronizationSummary
{
    public int ReservedCount { get; set; }

    public int SucceededCount { get; set; }

    public int FailedCount { get; set; }
}
