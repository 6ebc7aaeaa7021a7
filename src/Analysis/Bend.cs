using System.Text.Json.Serialization;

namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Represents a bend event detected from orientation/gyroscope data
/// </summary>
public class Bend
{
    /// <summary>
    /// A fresh Guid string is generated per instance, so deserialization keeps the stored value
    /// only when the JSON supplies one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public int BendNumber { get; set; }

    /// <summary>
    /// Start time of the bend event
    /// </summary>
    public DateTime StartTime { get; set; }

    /// <summary>
    /// End time of the bend event
    /// </summary>
    public DateTime EndTime { get; set; }

    /// <summary>
    /// Duration of the bend
    /// </summary>
    [JsonIgnore]
    public TimeSpan Duration => EndTime - StartTime;

    public double AngleDegrees { get; set; }
    public BendAngleClass AngleClass { get; set; }
    public double PeakAngularVelocity { get; set; }
    public double AverageAngularVelocity { get; set; }
    public BendDirection Direction { get; set; }
    public BendAxis PrimaryAxis { get; set; }
    /// <summary>
    /// Null when diameter or speed is unknown, since radius depends on both settings.
    /// </summary>
    public double? RadiusMeters { get; set; }
    public double? RadiusDiameters { get; set; }
    public double? AveragePressure { get; set; }
    public double? MinPressure { get; set; }
    public double? MaxPressure { get; set; }
    public double? AverageTemperature { get; set; }
    public double? TiltAngle { get; set; }
    public double? ClockPosition { get; set; }
    /// <summary>
    /// Defaults to full confidence, so callers that never set it report 1.0.
    /// </summary>
    public double Confidence { get; set; } = 1.0;
    public string? Notes { get; set; }
    public bool IsDismissed { get; set; }
    public int? NearestWeldBefore { get; set; }
    public int? NearestWeldAfter { get; set; }
    public double? EstimatedSpeedMph { get; set; }
    public double? WeldIntervalSeconds { get; set; }
    public bool HadDifficulty { get; set; }
    public string? PerformanceNote { get; set; }
    public double? MaxNearbyVibrationMagnitude { get; set; }
    public bool HasHighShockNearby { get; set; }
    public bool IsClosestToPeakVibration { get; set; }
    public BendDifficultyLevel DifficultyLevel { get; set; }

    /// <summary>
    /// Explicit list of nearby stoppage event numbers
    /// </summary>
    public List<int> NearbyStoppageNumbers { get; set; } = new();

    /// <summary>
    /// Explicit list of nearby vibration event numbers
    /// </summary>
    public List<int> NearbyVibrationEventNumbers { get; set; } = new();

    /// <summary>
    /// Performance status for display
    /// </summary>
    [JsonIgnore]
    public string PerformanceStatus
    {
        get
        {
            // The arms assume the enum orders None/Normal below Minor, Moderate and Severe; any
            // value outside those three falls to "✓ Normal". Null nullable values print as empty
            // text, so a Severe bend with no stoppages and no vibration reading shows "(g shock)".
            return DifficultyLevel switch
            {
                BendDifficultyLevel.Severe => NearbyStoppageNumbers.Count > 0
                    ? $"🛑 Severe (Stopped #{string.Join(", #", NearbyStoppageNumbers)})"
                    : $"🛑 Severe ({MaxNearbyVibrationMagnitude:F1}g shock)",
                BendDifficultyLevel.Moderate => HasHighShockNearby || IsClosestToPeakVibration
                    ? $"⚠\uFE0F Moderate ({MaxNearbyVibrationMagnitude:F1}g)"
                    : $"⚠\uFE0F Moderate (Slow: {EstimatedSpeedMph:F1} mph)",
                BendDifficultyLevel.Minor => $"⚡ Minor ({MaxNearbyVibrationMagnitude:F1}g nearby)",
                _ => "✓ Normal"
            };
        }
    }

    /// <summary>
    /// Whether this bend had any issues
    /// </summary>
    [JsonIgnore]
    public bool HasIssues => DifficultyLevel >= BendDifficultyLevel.Minor;

    /// <summary>
    /// Uses only number, class, angle and start time for a compact log line.
    /// </summary>
    public override string ToString()
    {
        // Times are formatted with HH:mm:ss only, so bends on different days can show identical
        // times.
        return $"Bend #{BendNumber}: {AngleClass} ({AngleDegrees:F1}°) at {StartTime:HH:mm:ss}";
    }
}
