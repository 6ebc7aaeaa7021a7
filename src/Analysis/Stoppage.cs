using System.Text.Json.Serialization;

namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Represents a period in which the pig stood still, detected from accelerometer data
/// </summary>
public class Stoppage
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public int StoppageNumber { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }

    [JsonIgnore]
    public TimeSpan Duration => EndTime - StartTime;

    /// <summary>
    /// The times shown in the report. Nothing adjusts a detected stoppage, so they are the
    /// detected ones.
    /// </summary>
    [JsonIgnore]
    public DateTime EffectiveStartTime => StartTime;
    [JsonIgnore]
    public DateTime EffectiveEndTime => EndTime;
    [JsonIgnore]
    public TimeSpan EffectiveDuration => EffectiveEndTime - EffectiveStartTime;

    public StoppageType Classification { get; set; }
    public double AccelerometerVariance { get; set; }
    public double Confidence { get; set; }
    public double? AveragePressure { get; set; }
    public double? AverageTemperature { get; set; }
    public double? TiltAngle { get; set; }
    public double? ClockPosition { get; set; }
    public bool IsDismissed { get; set; }
    public bool IsUserModified { get; set; }
    public string? Notes { get; set; }
    public int? NearestWeldBefore { get; set; }
    public int? NearestWeldAfter { get; set; }
    public double? EstimatedSpeedMph { get; set; }
    public double? WeldIntervalSeconds { get; set; }
}
