namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Severity of a quality warning, in rising order.
/// </summary>
public enum QualityWarningSeverity
{
    Info,
    Warning,
    Critical
}
