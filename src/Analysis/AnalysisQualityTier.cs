namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Outcome of an auto-tuning run.
/// </summary>
public enum AnalysisQualityTier
{
    Good,
    BestEffort,
    Unreliable
}
