namespace PigViewAnalytics.Core.Models;

/// <summary>
/// How a geometry calibration maps raw counts to a value.
/// </summary>
public enum CalibrationType
{
    Linear,
    Polynomial
}
