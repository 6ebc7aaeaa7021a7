namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Severity of a pipeline section, in rising order.
/// </summary>
public enum SectionSeverity
{
    Low,
    Moderate,
    High,
    Severe
}
