namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Part of the analysis that a quality warning concerns.
/// </summary>
public enum QualityWarningCategory
{
    WeldDetection,
    BendDetection,
    ShockDetection,
    SpeedProfile
}
