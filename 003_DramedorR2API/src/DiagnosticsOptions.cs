namespace Dramedor.R2API;

/// <summary>
/// Controls observability diagnostics exposed by the R2API process.
/// </summary>
public sealed class DiagnosticsOptions
{
    public const string SectionName = "Diagnostics";

    public bool EnableSystemStatus { get; set; } = true;

    /// <summary>
    /// Duration after which an R2 request is reported as slow.
    /// </summary>
    public int SlowOperationThresholdMilliseconds { get; set; } = 5_000;

    /// <summary>
    /// Time span, in minutes, over which recent errors are counted for status reporting.
    /// </summary>
    public int RecentErrorWindowMinutes { get; set; } = 15;

    public bool ReadinessCheckLicense { get; set; } = true;

    public bool ReadinessCheckR2Paths { get; set; } = true;

    public bool ReadinessCheckWorkerCapacity { get; set; } = true;
}
