namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Quality metrics for weld detection results.
/// </summary>
public class WeldDetectionQuality
{
    /// <summary>
    /// Average confidence across all detected welds.
    /// </summary>
    public double AverageConfidence { get; set; }

    /// <summary>
    /// Standard deviation of weld intervals.
    /// </summary>
    public double IntervalStdDev { get; set; }

    /// <summary>
    /// Coefficient of variation of weld intervals (stddev / mean).
    /// </summary>
    public double IntervalCV { get; set; }

    /// <summary>
    /// Percentage of welds with high confidence.
    /// </summary>
    public double HighConfidencePercent { get; set; }

    /// <summary>
    /// Whether the detection is considered reliable.
    /// </summary>
    public bool IsReliable { get; set; }

    /// <summary>
    /// Overall quality score (0.0 to 1.0).
    /// </summary>
    public double OverallQualityScore { get; set; }

    /// <summary>
    /// Human-readable quality message.
    /// </summary>
    public string QualityMessage { get; set; } = "";
}
