namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Represents gyroscope bias calibration data.
/// Bias is measured at the start (sensor at rest in cradle) and end (sensor at rest in cradle) of a run,
/// taking the average as the most accurate bias to apply throughout the run.
/// </summary>
public class GyroBiasCalibration
{
    /// <summary>
    /// Start-of-run bias measurement. Sensor was at rest in cradle during this period.
    /// </summary>
    public double? StartBiasX { get; set; }
    /// <summary>
    /// Each start value is null when the run-start rest period was not measured.
    /// </summary>
    public double? StartBiasY { get; set; }
    public double? StartBiasZ { get; set; }
    
    /// <summary>
    /// End-of-run bias measurement. Sensor was at rest in cradle during this period.
    /// </summary>
    public double? EndBiasX { get; set; }
    /// <summary>
    /// Each end value is null when the run-end rest period was missing; the applied value can then
    /// rest on one side only.
    /// </summary>
    public double? EndBiasY { get; set; }
    public double? EndBiasZ { get; set; }
    
    /// <summary>
    /// Applied bias: average of start and end measurements.
    /// This is subtracted from all gyro readings throughout the run.
    /// </summary>
    public double AppliedBiasX { get; set; }
    /// <summary>
    /// These stay zero unless set, so subtracting them leaves readings unchanged when no
    /// calibration happened.
    /// </summary>
    public double AppliedBiasY { get; set; }
    public double AppliedBiasZ { get; set; }
    
    /// <summary>
    /// Whether bias calibration was actually applied
    /// </summary>
    public bool WasApplied { get; set; }
    
    /// <summary>
    /// Start period for bias calibration (sensor at rest in cradle at run start).
    /// </summary>
    public DateTime? StartCalibrationPeriodStart { get; set; }
    /// <summary>
    /// Start and end bound the rest window whose readings produced the start bias.
    /// </summary>
    public DateTime? StartCalibrationPeriodEnd { get; set; }
    
    /// <summary>
    /// End period for bias calibration (sensor at rest in cradle at run end).
    /// </summary>
    public DateTime? EndCalibrationPeriodStart { get; set; }
    /// <summary>
    /// Bounds the closing rest window used for the end bias.
    /// </summary>
    public DateTime? EndCalibrationPeriodEnd { get; set; }

    /// <summary>
    /// Human-readable status message
    /// </summary>
    public string StatusMessage { get; set; } = "Not calibrated";
}
