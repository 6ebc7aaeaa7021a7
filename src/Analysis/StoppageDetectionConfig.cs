namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Configuration for stoppage detection
/// </summary>
public class StoppageDetectionConfig
{
    /// <summary>
    /// Largest deviation (g) between raw and filtered acceleration that still counts as standing still
    /// </summary>
    public double SpikeThreshold { get; set; } = 0.1;

    /// <summary>
    /// Shortest still period that counts as a stoppage
    /// </summary>
    public double MinimumDurationSeconds { get; set; } = 20.0;

    /// <summary>
    /// Still periods separated by at most this gap are merged into one stoppage
    /// </summary>
    public double MergeGapSeconds { get; set; } = 10.0;
}
