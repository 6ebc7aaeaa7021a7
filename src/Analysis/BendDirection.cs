namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Turning direction of a bend.
/// </summary>
public enum BendDirection
{
    Left,
    Right
}
