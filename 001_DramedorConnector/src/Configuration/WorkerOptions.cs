/*
 * Holds timing and batching settings, each a positive integer: interval and maximum backoff in
 * minutes, request timeout and initial backoff in seconds, and a batch size defaulting to 100.
 */
using System.ComponentModel.DataAnnotations;

namespace Dramedor.Connector.Configuration;

public sealed class WorkerOptions
{
    public const string SectionName = "Worker";

    [Range(1, int.MaxValue)]
    public int IntervalMinutes { get; init; } = 5;

    [Range(1, int.MaxValue)]
    public int BatchSize { get; init; } = 100;

    [Range(1, int.MaxValue)]
    public int RequestTimeoutSeconds { get; init; } = 30;

    [Range(1, int.MaxValue)]
    public int InitialBackoffSeconds { get; init; } = 60;

    [Range(1, int.MaxValue)]
    public int MaxBackoffMinutes { get; init; } = 60;
}
