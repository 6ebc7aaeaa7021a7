namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Configuration for bend detection algorithm
/// </summary>
public class BendDetectionConfig
{
    /// <summary>
    /// Angular velocity threshold to trigger bend start (rad/s)
    /// </summary>
    public double AngularVelocityThreshold { get; set; } = 7.5;

    /// <summary>
    /// Minimum bend angle to report (degrees)
    /// </summary>
    public double MinimumBendAngle { get; set; } = 20.0;

    /// <summary>
    /// Hysteresis percentage (0-1) for bend end detection
    /// </summary>
    public double HysteresisPercent { get; set; } = 0.15;

    /// <summary>
    /// Minimum duration for a bend event to be valid (seconds)
    /// </summary>
    public double MinimumDurationSeconds { get; set; } = 1.0;

    /// <summary>
    /// Whether to apply gyroscope bias calibration
    /// </summary>
    public bool ApplyGyroBiasCalibration { get; set; } = true;

    /// <summary>
    /// Minimum stationary time for calibration (seconds)
    /// </summary>
    public double CalibrationMinStationarySeconds { get; set; } = 60.0;

    /// <summary>
    /// Pipeline diameter in meters (for radius calculation)
    /// </summary>
    public double? PipelineDiameterMeters { get; set; }

    /// <summary>
    /// Estimated pig speed in meters/second (for radius calculation)
    /// </summary>
    public double? EstimatedPigSpeedMps { get; set; }

    /// <summary>
    /// Whether to filter out x-axis (roll) rotation if roll-compensated angle is not available
    /// </summary>
    public bool IgnoreXAxisRotation { get; set; } = true;
}
