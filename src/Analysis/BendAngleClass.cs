namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Bend angle in 15° classes.
/// </summary>
public enum BendAngleClass
{
    Unknown,
    Degree15,
    Degree30,
    Degree45,
    Degree60,
    Degree75,
    Degree90,
    Greater90
}
