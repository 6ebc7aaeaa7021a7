namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Motion model of an integrated distance segment.
/// </summary>
public enum SpeedSegmentType
{
    Normal,
    Acceleration,
    Deceleration,
    Stopped
}
