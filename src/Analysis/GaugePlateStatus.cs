namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Condition of the gauge plate after the run; NotApplicable when no gauge plate was run.
/// </summary>
public enum GaugePlateStatus
{
    NotApplicable,
    NoDamage,
    MinorDeflection,
    ModerateDamage,
    SevereDamage
}
