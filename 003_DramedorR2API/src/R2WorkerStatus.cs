/*
 * Snapshot of pool size, free slots, uptime and operation diagnostics, returned by GetStatus.
 */
using System;

namespace Dramedor.R2API;

public sealed record R2WorkerStatus(
    int ActiveWorkers,
    int MaxWorkers,
    int AvailableWorkerSlots,
    TimeSpan Uptime,
    int RecentErrors,
    long TotalOperations,
    long SlowOperations);
