namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Axis about which a bend turns.
/// </summary>
public enum BendAxis
{
    X,
    Y,
    Z
}
