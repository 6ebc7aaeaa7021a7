namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Analysis tier of a report.
/// </summary>
public enum ReportTier
{
    Standard,
    Advanced,
    Professional
}
