namespace PigViewAnalytics.Core.Models;

/// <summary>
/// Length unit of a geometry calibration.
/// </summary>
public enum GeometryUnits
{
    Inches,
    Millimeters,
    Centimeters
}
