namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// How weld amplitudes before and after a weld are compared when looking for notable features.
/// </summary>
public enum NotableFeatureComparisonMethod
{
    Distribution,
    Median,
    Percentile75,
    Both
}
