namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// How hard a bend was for the pig, in rising order.
/// </summary>
public enum BendDifficultyLevel
{
    None,
    Minor,
    Moderate,
    Severe
}
